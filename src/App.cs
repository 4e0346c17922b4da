using System.Text;
using System.Text.RegularExpressions;

namespace AuPropMonFull;

/// <summary>
/// Logging for the whole program. This is a static class, not a WPF Application: the data service,
/// storage and settings code call it, and they must also run where the Windows Desktop runtime is
/// absent. Main (App.Main.cs) creates the WPF Application object itself.
/// </summary>
internal static partial class App
{
    private const int MaximumLogEntryLength = 131_072;
    private const string OmissionMarker = "\n[... middle of an excessively long log entry omitted ...]\n";
    private static readonly object LogLock = new();
    private static readonly Regex ApiKeyValue = new(
        @"(api_key=)[^&\s""'<>]+",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    internal static void WriteTrace(string message) => Append("trace.log", message);

    internal static void WriteCrash(Exception exception) => Append("crash.log", exception.ToString());

    private static void Append(string fileName, string text)
    {
        // Logging must never take the program down, so every failure here is swallowed.
        try
        {
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {SanitizeLogEntry(text)}{Environment.NewLine}";
            lock (LogLock)
            {
                Directory.CreateDirectory(AppDataPaths.LogDirectory);
                File.AppendAllText(Path.Combine(AppDataPaths.LogDirectory, fileName), line, Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Hides the value of an api_key parameter; the name and whatever follows the value stay, so
    /// a logged URL keeps its shape.
    /// </summary>
    private static string RedactSensitiveText(string text) => ApiKeyValue.Replace(text, "$1[API key hidden]");

    /// <summary>
    /// Redacts first, so a key in the kept head is hidden too, then keeps the head and the tail of
    /// an over-long entry with a marker between them, exactly MaximumLogEntryLength characters.
    /// </summary>
    private static string SanitizeLogEntry(string text)
    {
        var redacted = RedactSensitiveText(text);
        if (redacted.Length <= MaximumLogEntryLength) return redacted;
        var kept = MaximumLogEntryLength - OmissionMarker.Length;
        var head = kept / 2;
        return string.Concat(redacted.AsSpan(0, head), OmissionMarker, redacted.AsSpan(redacted.Length - (kept - head)));
    }

    internal static string RedactSensitiveTextForTest(string text) => RedactSensitiveText(text);

    internal static string SanitizeLogEntryForTest(string text) => SanitizeLogEntry(text);
}
