namespace AuPropMonFull;

/// <summary>
/// The rules between the page (https://aupropmon.local/index.html, served from www/) and the
/// desktop side, which answers the data host https://data.aupropmon.local.
/// </summary>
internal static class DesktopBridgePolicy
{
    internal const string PageHost = "aupropmon.local";
    internal const string PageOrigin = "https://aupropmon.local";
    internal const string PageUrl = "https://aupropmon.local/index.html";
    internal const string DataOrigin = "https://data.aupropmon.local";
    private const string DataHost = "data.aupropmon.local";
    private static readonly string[] Ranges = ["6 óra", "24 óra", "3 nap", "7 nap", "30 nap"];

    /// <summary>
    /// The hosts that the program and its page link to: the WebView2 runtime download and the
    /// NASA API key sign-up.
    /// </summary>
    private static readonly string[] ExternalHosts = ["go.microsoft.com", "api.nasa.gov"];

    internal static bool TryParseDataRequest(string method, string uri, out string? range, out bool refresh)
    {
        range = null;
        refresh = false;
        if (!IsDataRequest(method, uri, "/space-weather", out var address)) return false;
        foreach (var part in address.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            var value = pair.Length == 2 ? Uri.UnescapeDataString(pair[1]) : "";
            if (pair[0] == "range") range = value;
            else if (pair[0] == "refresh") refresh = value == "1";
        }
        if (Ranges.Contains(range, StringComparer.Ordinal)) return true;
        range = null;
        refresh = false;
        return false;
    }

    internal static bool IsHmiImageRequest(string method, string uri) =>
        IsDataRequest(method, uri, "/hmi-image", out var address) && address.Query.Length == 0;

    internal static bool IsDocumentationRequest(string method, string uri) =>
        IsDataRequest(method, uri, "/documentation", out var address) && address.Query.Length == 0;

    private static bool IsDataRequest(string method, string uri, string path, out Uri address) =>
        Uri.TryCreate(uri, UriKind.Absolute, out address!) && method == "GET" && address.Scheme == Uri.UriSchemeHttps
        && address.IsDefaultPort && address.UserInfo.Length == 0
        && address.Host.Equals(DataHost, StringComparison.OrdinalIgnoreCase) && address.AbsolutePath == path;

    /// <summary>The page itself; a fragment is allowed, a query or another port is not.</summary>
    internal static bool IsTrustedLocalPage(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var address) && address.Scheme == Uri.UriSchemeHttps
        && address.IsDefaultPort && address.UserInfo.Length == 0 && address.Query.Length == 0
        && address.Host.Equals(PageHost, StringComparison.OrdinalIgnoreCase) && address.AbsolutePath == "/index.html";

    internal static bool IsTrustedMessageSource(string source) => IsTrustedLocalPage(source);

    internal static bool IsAllowedExternalLink(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var address) && address.Scheme == Uri.UriSchemeHttps
        && address.IsDefaultPort && address.UserInfo.Length == 0
        && ExternalHosts.Contains(address.Host, StringComparer.OrdinalIgnoreCase);

    /// <summary>A blob URL that the page made: its origin, then a GUID.</summary>
    internal static bool IsAllowedDownloadSource(string uri) =>
        uri.StartsWith("blob:" + PageOrigin + "/", StringComparison.Ordinal)
        && Guid.TryParseExact(uri[("blob:" + PageOrigin + "/").Length..], "D", out _);

    /// <summary>Only the last extension counts, in any case, so "a.csv.exe" is not a CSV.</summary>
    internal static bool HasExpectedDownloadExtension(string fileName, string extension) =>
        string.Equals(Path.GetExtension(fileName), extension, StringComparison.OrdinalIgnoreCase);

    internal static bool IsFiniteMetric(double value) => double.IsFinite(value);

    /// <summary>
    /// A shock at L1 coupled with a southward field: fresh wind and magnetic data from one aligned
    /// source, a shock score of at least 40 and Bz below zero, on a payload that is not stale.
    /// </summary>
    internal static bool IsCoupledL1Alert(bool dataStale, bool windFresh, bool magneticFresh, bool sourceAligned, double shockScore, double bz) =>
        !dataStale && windFresh && magneticFresh && sourceAligned
        && IsFiniteMetric(shockScore) && shockScore >= 40 && IsFiniteMetric(bz) && bz < 0;

    /// <summary>
    /// The aurora oval within sight of the observer: fresh aurora and Kp data, at least two
    /// readings in a row, and the nearest aurora point within the viewing range plus 50 km (half
    /// an OVATION grid cell), on a payload that is not stale.
    /// </summary>
    internal static bool IsAuroraReachAlert(bool dataStale, bool auroraFresh, bool kpFresh, int consecutiveReadings, double? nearestDistanceKm, double viewingRangeKm) =>
        !dataStale && auroraFresh && kpFresh && consecutiveReadings >= 2
        && nearestDistanceKm is { } distance && IsFiniteMetric(distance) && IsFiniteMetric(viewingRangeKm)
        && distance <= viewingRangeKm + 50;
}
