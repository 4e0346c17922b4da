using System.Text.Json.Serialization;

namespace AuPropMonFull;

/// <summary>
/// The window's saved settings, stored by DesktopStateStore as desktop-state.json. The defaults
/// pass DesktopStateValidator.ValidateAndNormalize.
/// </summary>
internal sealed class DesktopState
{
    public int SchemaVersion { get; set; } = 1;
    public double Left { get; set; }
    public double Top { get; set; }
    public double Width { get; set; } = 1280;
    public double Height { get; set; } = 820;
    public bool HasBounds { get; set; }
    public bool Maximized { get; set; }
    public double ZoomFactor { get; set; } = 1.0;
    public bool StartHidden { get; set; }
    public int RecoveryCount { get; set; }
    public int AcceptedRequirementsVersion { get; set; }
    public string? NasaApiKeyProtected { get; set; } = "";
    /// <summary>A plain key from an older file; it is migrated and never written back.</summary>
    public string? LegacyNasaApiKey { get; set; } = "";

    /// <summary>Kept in memory only: the file holds the protected form.</summary>
    [JsonIgnore]
    public string NasaApiKey { get; set; } = "";
}
