// Window placement, validation, key storage, and atomic settings persistence.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace AuPropMonFull;

internal static class DesktopStateStore
{
    /// <summary>
    /// Indented output keeps the saved state file readable by hand; only Save uses these options,
    /// while Load deserializes with the defaults.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    private static readonly string FilePath = Path.Combine(AppDataPaths.DataDirectory, "desktop-state.json");
    /// <summary>
    /// 256 KiB (262,144 bytes); a larger file is treated as corrupt before any of it is read.
    /// </summary>
    private const long MaximumStateBytes = 256 * 1024;

    public static DesktopState Load()
    {
        try
        {
            // A missing file makes FileInfo.Length throw FileNotFoundException, so a first run
            // also lands in the catch, which skips the move and writes defaults.
            if (new FileInfo(FilePath).Length > MaximumStateBytes)
                throw new InvalidDataException("The desktop state file is too large.");
            var json = File.ReadAllText(FilePath);
            var state = JsonSerializer.Deserialize<DesktopState>(json) ?? new DesktopState();
            DesktopStateValidator.ValidateAndNormalize(state);
            return state;
        }
        catch (Exception exception)
        {
            var defaults = new DesktopState();
            try
            {
                if (File.Exists(FilePath))
                {
                    // The millisecond timestamp plus a GUID gives each moved-aside copy a distinct
                    // name, so repeated failures never overwrite earlier copies.
                    var corruptPath = Path.Combine(Path.GetDirectoryName(FilePath)!, $"desktop-state.serult-{DateTimeOffset.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json");
                    File.Move(FilePath, corruptPath);
                    App.WriteTrace("Corrupt settings file moved aside: " + Path.GetFileName(corruptPath) + ". Error: " + exception.Message);
                }
                // Writing defaults straight away replaces the unreadable file, so the next Load
                // can succeed.
                Save(defaults);
            }
            catch (Exception preserveException)
            {
                App.WriteCrash(preserveException);
            }
            // Defaults are returned even when moving or saving fails; those errors only go to the
            // crash log.
            return defaults;
        }
    }

    public static bool Save(DesktopState state)
    {
        try
        {
            // This mutates the caller's state; a CryptographicException thrown here is caught
            // below, so nothing is written and Save returns false.
            DesktopStateValidator.PrepareSecretsForSave(state);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(state, SerializerOptions));
            return true;
        }
        catch (Exception exception)
        {
            App.WriteCrash(exception);
            return false;
        }
    }
}

internal static class DesktopStateValidator
{
    internal const int CurrentRequirementsVersion = 1;

    internal static void ValidateAndNormalize(DesktopState state)
    {
        if (state.SchemaVersion != 1)
            throw new InvalidDataException($"Unsupported desktop-state schema: {state.SchemaVersion}.");
        state.NasaApiKeyProtected ??= "";
        state.LegacyNasaApiKey ??= "";
        // NaN or infinity resets to 1; finite values are clamped, so 2.0 becomes 1.5 and 0.5
        // becomes 0.8.
        state.ZoomFactor = double.IsFinite(state.ZoomFactor) ? Math.Clamp(state.ZoomFactor, .8, 1.5) : 1;
        bool validBounds =
            double.IsFinite(state.Left) && double.IsFinite(state.Top) &&
            double.IsFinite(state.Width) && double.IsFinite(state.Height) &&
            Math.Abs(state.Left) <= 1_000_000 && Math.Abs(state.Top) <= 1_000_000 &&
            state.Width is >= 900 and <= 10_000 &&
            state.Height is >= 600 and <= 10_000;
        // Any single bad value discards all saved placement, e.g. a width of 800 resets the window
        // to 1280 by 820, not maximized.
        if (!validBounds)
        {
            state.HasBounds = false;
            state.Left = 0;
            state.Top = 0;
            state.Width = 1280;
            state.Height = 820;
            state.Maximized = false;
        }
        state.RecoveryCount = Math.Clamp(state.RecoveryCount, 0, 1_000_000);
        // A stored version above the current one, such as 5, is lowered to 1.
        state.AcceptedRequirementsVersion = Math.Clamp(state.AcceptedRequirementsVersion, 0, CurrentRequirementsVersion);
        string protectedKey = NormalizeNasaApiKey(SecretProtection.Unprotect(state.NasaApiKeyProtected));
        string legacyKey = NormalizeNasaApiKey(state.LegacyNasaApiKey);
        // The decrypted key takes precedence; the legacy plaintext value is used only when
        // decryption yields nothing valid.
        state.NasaApiKey = protectedKey.Length > 0 ? protectedKey : legacyKey;
        state.LegacyNasaApiKey = "";
        if (state.NasaApiKey.Length == 0)
        {
            state.NasaApiKeyProtected = "";
            return;
        }
        // A key that came only from the legacy field is encrypted here; if Protect returns null,
        // the protected field stays empty while NasaApiKey still holds the key.
        if (protectedKey.Length == 0)
            state.NasaApiKeyProtected = SecretProtection.Protect(state.NasaApiKey) ?? "";
    }

    internal static string NormalizeNasaApiKey(string? value)
    {
        string candidate = value?.Trim() ?? "";
        // A key must be 20 to 128 characters of ASCII letters, digits, hyphens or underscores once
        // trimmed, so a 19-character key becomes empty.
        if (candidate.Length is < 20 or > 128 || !candidate.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_'))
            return "";
        return candidate;
    }
    internal static void PrepareSecretsForSave(DesktopState state)
    {
        state.NasaApiKeyProtected ??= "";
        state.NasaApiKey = NormalizeNasaApiKey(state.NasaApiKey);
        state.LegacyNasaApiKey = "";
        if (state.NasaApiKey.Length == 0)
        {
            state.NasaApiKeyProtected = "";
            return;
        }
        string existing = NormalizeNasaApiKey(SecretProtection.Unprotect(state.NasaApiKeyProtected));
        // The stored ciphertext already decrypts to the same key, so it is kept rather than
        // re-encrypted.
        if (existing == state.NasaApiKey)
            return;
        string? protectedKey = SecretProtection.Protect(state.NasaApiKey);
        if (protectedKey is null)
            throw new CryptographicException("The NASA API key could not be encrypted for the current Windows user.");
        state.NasaApiKeyProtected = protectedKey;
    }
}
