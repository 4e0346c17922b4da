/*
 * Housekeeping pass over the app's data, cache and log directories. It deletes temporary files and
 * WebView2 smoke-test profiles older than a day, and trims corrupt backups to the ten newest per
 * directory. It then measures directory sizes and counts the backups that remain, returning all of
 * this as a StorageSnapshot. Each delete and scan is wrapped so that a failure is traced and the
 * pass moves on, leaving the snapshot to show what could actually be removed and read.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using static AuPropMonFull.App;
namespace AuPropMonFull;
/// <summary>
/// Byte totals are recursive, so DataBytes includes the webview2 and cache folders below the data
/// root. The Removed counts come from this pass, while CorruptBackups is the number left
/// afterwards.
/// </summary>
[SuppressMessage("Design", "MA0048:File name must match type name", Justification = "Keeps the existing value object and its storage accounting in one focused source file.")]
internal sealed record StorageSnapshot(
    long DataBytes, long WebViewBytes, long CacheBytes, long LogBytes, int CorruptBackups,
    int RemovedTemporaryFiles, int RemovedCorruptBackups, int RemovedSmokeProfiles)
{
    /// <summary>
    /// Divides by 1,048,576 and shows one decimal in the current culture, so 1,572,864 bytes
    /// becomes "1.5 MB".
    /// </summary>
    public static string MiB(long bytes) => $"{bytes / 1024.0 / 1024.0:0.0} MB";
}

internal static class StorageMaintenance
{
    /// <summary>
    /// Lets only one pass run at a time, so two callers never delete or measure the same files
    /// concurrently.
    /// </summary>
    private static readonly object RunLock = new();

    internal static StorageSnapshot Run()
    {
        lock (RunLock) return RunCore();
    }

    private static StorageSnapshot RunCore()
    {
        int removedTemporaryFiles = 0;
        int removedCorruptBackups = 0;
        // Anything written within the last 24 hours is kept; both sides of every comparison are
        // UTC.
        var cutoff = DateTime.UtcNow.AddDays(-1);
        foreach (var directory in MaintenanceDirectories())
        {
            if (!Directory.Exists(directory)) continue;
            try
            {
                // Scans the top level only. Each file has its own try, so one locked file does not
                // stop the rest, and the outer try covers the enumeration itself failing.
                foreach (var file in Directory.EnumerateFiles(directory, "*.tmp-*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(file) >= cutoff) continue;
                        File.Delete(file);
                        removedTemporaryFiles++;
                    }
                    catch (Exception cleanupError) { WriteTrace("Temporary file could not be deleted: " + Path.GetFileName(file) + " — " + cleanupError.Message); }
                }
            }
            catch (Exception scanError) { WriteTrace("Temporary-file scan failed: " + scanError.Message); }
            try
            {
                // Trimming is done per directory. A file whose write time cannot be read gets
                // DateTime.MinValue, so it ranks oldest and is among the first removed.
                foreach (var file in SelectCorruptBackupsToRemove(Directory.EnumerateFiles(directory, "*.serult*", SearchOption.TopDirectoryOnly).Select(file => (file, SafeLastWriteTimeUtc(file)))))
                {
                    try { File.Delete(file); removedCorruptBackups++; }
                    catch (Exception cleanupError) { WriteTrace("Old corrupt backup could not be deleted: " + Path.GetFileName(file) + " — " + cleanupError.Message); }
                }
            }
            catch (Exception scanError) { WriteTrace("Corrupt-backup maintenance failed: " + scanError.Message); }
        }
        // Deletions finish before sizes are measured, so the totals exclude anything this pass
        // removed.
        int removedSmokeProfiles = RemoveExpiredSmokeProfiles(AppDataPaths.DataDirectory, cutoff);
        var webView2 = Path.Combine(AppDataPaths.DataDirectory, "webview2");
        var cache = Path.Combine(AppDataPaths.DataDirectory, "cache");
        return new(DirectorySize(AppDataPaths.DataDirectory), DirectorySize(webView2), DirectorySize(cache), DirectorySize(AppDataPaths.LogDirectory), CountCorruptBackups(), removedTemporaryFiles, removedCorruptBackups, removedSmokeProfiles);
    }

    private static int RemoveExpiredSmokeProfiles(string dataRoot, DateTime cutoff)
    {
        if (!Directory.Exists(dataRoot)) return 0;
        int removed = 0;
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(dataRoot, "webview2-smoke-*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var attributes = File.GetAttributes(directory);
                    var lastWrite = Directory.GetLastWriteTimeUtc(directory);
                    if (!IsEligibleSmokeProfileForRemoval(dataRoot, directory, lastWrite, attributes, cutoff)) continue;
                    // A profile is kept if the process named in its folder is still alive, or if
                    // any link or junction is found anywhere inside it.
                    if (IsSmokeProcessRunning(directory) || ContainsReparsePoint(directory)) continue;
                    Directory.Delete(directory, true);
                    removed++;
                }
                catch (Exception cleanupError)
                {
                    WriteTrace("Old WebView2 test profile could not be deleted: " + Path.GetFileName(directory) + " — " + cleanupError.Message);
                }
            }
        }
        catch (Exception scanError)
        {
            WriteTrace("WebView2 test-profile scan failed: " + scanError.Message);
        }
        return removed;
    }

    private static bool IsSmokeProcessRunning(string directory)
    {
        var name = Path.GetFileName(directory);
        // A name without a numeric suffix is treated as running, which keeps the profile.
        // GetProcessById throws ArgumentException when no process has that id, and that is the
        // only case read as not running; any other error counts as running. A new process that
        // reuses the id also keeps the profile.
        if (!name.StartsWith("webview2-smoke-", StringComparison.Ordinal) || !int.TryParse(name["webview2-smoke-".Length..], out var processId)) return true;
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch
        {
            return true;
        }
    }

    private static bool ContainsReparsePoint(string directory)
    {
        // Walks the tree depth-first with an explicit stack. Any enumeration or attribute error
        // returns true, so an unreadable profile is kept, not deleted.
        var pending = new Stack<string>();
        pending.Push(directory);
        while (pending.TryPop(out var current))
        {
            try
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(current, "*", SearchOption.TopDirectoryOnly))
                {
                    var attributes = File.GetAttributes(entry);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) return true;
                    if ((attributes & FileAttributes.Directory) != 0) pending.Push(entry);
                }
            }
            catch
            {
                return true;
            }
        }
        return false;
    }

    internal static bool IsEligibleSmokeProfileForRemoval(string dataRoot, string candidate, DateTime lastWrite, FileAttributes attributes, DateTime cutoff)
    {
        try
        {
            // Both paths are made absolute and stripped of trailing separators, so "C:\data" and
            // "C:\data\" compare equal. Only direct children of the root qualify, matched
            // case-insensitively, and any path error means not eligible.
            var root = Path.GetFullPath(dataRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullCandidate = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(Path.GetDirectoryName(fullCandidate), root, StringComparison.OrdinalIgnoreCase)) return false;
            if ((attributes & FileAttributes.ReparsePoint) != 0 || lastWrite >= cutoff) return false;
            var name = Path.GetFileName(fullCandidate);
            // The name must be "webview2-smoke-" followed by a positive integer:
            // "webview2-smoke-1234" passes, while "webview2-smoke-0" and "webview2-smoke-x" fail.
            return name.StartsWith("webview2-smoke-", StringComparison.Ordinal) && int.TryParse(name["webview2-smoke-".Length..], out var processId) && processId > 0;
        }
        catch
        {
            return false;
        }
    }

    private static DateTime SafeLastWriteTimeUtc(string file)
    {
        try { return File.GetLastWriteTimeUtc(file); }
        catch { return DateTime.MinValue; }
    }

    internal static string[] SelectCorruptBackupsToRemove(IEnumerable<(string File, DateTime LastWriteUtc)> backups, int retainCount = 10)
    {
        // Throws on a negative retainCount. Backups are ordered newest first, with ties broken by
        // name ignoring case so the choice is repeatable, and everything past the first
        // retainCount is returned. With twelve backups and the default of ten, the two oldest are
        // selected; with ten or fewer, none are.
        ArgumentOutOfRangeException.ThrowIfNegative(retainCount);
        return backups
            .OrderByDescending(item => item.LastWriteUtc)
            .ThenBy(item => item.File, StringComparer.OrdinalIgnoreCase)
            .Skip(retainCount)
            .Select(item => item.File)
            .ToArray();
    }

    private static long DirectorySize(string directory)
    {
        // A missing directory counts as 0. Files and folders flagged as reparse points are neither
        // counted nor followed, and unreadable entries are skipped silently, so the total can fall
        // short of the real size.
        if (!Directory.Exists(directory)) return 0;
        long total = 0;
        var pending = new Stack<string>();
        pending.Push(directory);
        while (pending.TryPop(out var current))
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(current, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        if ((info.Attributes & FileAttributes.ReparsePoint) == 0) total = SaturatingAdd(total, info.Length);
                    }
                    catch { }
                }
                foreach (var child in Directory.EnumerateDirectories(current, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Push(child);
                    }
                    catch { }
                }
            }
            catch { }
        }
        return total;
    }

    internal static long SaturatingAdd(long left, long right)
    {
        // Caps the sum at long.MaxValue instead of wrapping, which relies on left being
        // non-negative. For example, with left = long.MaxValue - 5 and right = 10, the check 10 >
        // 5 holds and the result is long.MaxValue.
        return right > long.MaxValue - left ? long.MaxValue : left + right;
    }

    /// <summary>
    /// The case-insensitive Distinct stops a directory from being cleaned or counted twice when two
    /// entries resolve to the same path string.
    /// </summary>
    private static IEnumerable<string> MaintenanceDirectories() => new[]
    {
        AppDataPaths.DataDirectory,
        Path.Combine(AppDataPaths.DataDirectory, "cache"),
        AppDataPaths.LogDirectory
    }.Distinct(StringComparer.OrdinalIgnoreCase);

    private static int CountCorruptBackups()
    {
        int count = 0;
        foreach (var directory in MaintenanceDirectories())
        {
            if (!Directory.Exists(directory)) continue;
            // A directory that cannot be listed adds nothing, rather than failing the whole count.
            try { count += Directory.EnumerateFiles(directory, "*.serult*", SearchOption.TopDirectoryOnly).Count(); }
            catch { }
        }
        return count;
    }
}
