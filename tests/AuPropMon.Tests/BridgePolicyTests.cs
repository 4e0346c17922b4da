/*
 * Pins the URL and value checks of DesktopBridgePolicy by pairing each accepted input with near
 * misses that differ in one part only: method, host, port, path, query, scheme, user info or a
 * threshold. All the methods are static and take plain strings or numbers, so every case runs
 * without a window or network. A maintainer changing a rule can see here which neighbouring inputs
 * must keep their answers.
 */
using Xunit;

namespace AuPropMonFull.Tests;

/// <summary>The rules between the page and the desktop side.</summary>
public sealed class BridgePolicyTests
{
    [Fact]
    public void DataRequestsNeedAGetOfAKnownRange()
    {
        // The range value arrives percent-encoded and is compared after decoding, so
        // "6%20%C3%B3ra" yields the label "6 óra". refresh=1 sets the flag; the next case shows
        // that a missing refresh parameter leaves it false while the call still succeeds.
        Assert.True(DesktopBridgePolicy.TryParseDataRequest("GET", "https://data.aupropmon.local/space-weather?range=6%20%C3%B3ra&refresh=1", out var range, out var refresh));
        Assert.Equal(("6 óra", true), (range, refresh));
        Assert.True(DesktopBridgePolicy.TryParseDataRequest("GET", "https://data.aupropmon.local/space-weather?range=3%20nap", out _, out refresh));
        Assert.False(refresh);
        // Each refusal changes one thing against a passing request: the method, then the path,
        // then the range label (only known labels pass), then the host.
        Assert.False(DesktopBridgePolicy.TryParseDataRequest("POST", "https://data.aupropmon.local/space-weather?range=3%20nap", out _, out _));
        Assert.False(DesktopBridgePolicy.TryParseDataRequest("GET", "https://data.aupropmon.local/other?range=3%20nap", out _, out _));
        Assert.False(DesktopBridgePolicy.TryParseDataRequest("GET", "https://data.aupropmon.local/space-weather?range=unknown", out _, out _));
        Assert.False(DesktopBridgePolicy.TryParseDataRequest("GET", "https://example.com/space-weather?range=3%20nap", out _, out _));
    }

    [Fact]
    public void OnlyThePageItselfIsTrusted()
    {
        // A fragment is allowed on the page URL, but plain http, another path or any query makes
        // it untrusted. The message-source check likewise refuses an explicit non-default port.
        Assert.True(DesktopBridgePolicy.IsTrustedMessageSource("https://aupropmon.local/index.html"));
        Assert.True(DesktopBridgePolicy.IsTrustedLocalPage("https://aupropmon.local/index.html#documentation-contents"));
        Assert.False(DesktopBridgePolicy.IsTrustedMessageSource("https://aupropmon.local:444/index.html"));
        Assert.False(DesktopBridgePolicy.IsTrustedLocalPage("https://aupropmon.local/index.html?redirect=https://example.com"));
        Assert.False(DesktopBridgePolicy.IsTrustedLocalPage("https://aupropmon.local/other.html"));
        Assert.False(DesktopBridgePolicy.IsTrustedLocalPage("http://aupropmon.local/index.html"));
    }

    [Fact]
    public void ExternalLinksGoOnlyToTheListedHostsOverHttps()
    {
        // Only https to the listed hosts passes. The refusals below show that the scheme, an
        // explicit port and user info before the host are each checked, not just the host name.
        Assert.True(DesktopBridgePolicy.IsAllowedExternalLink("https://go.microsoft.com/fwlink/p/?LinkId=2124703"));
        Assert.True(DesktopBridgePolicy.IsAllowedExternalLink("https://api.nasa.gov/"));
        Assert.False(DesktopBridgePolicy.IsAllowedExternalLink("http://go.microsoft.com/"));
        Assert.False(DesktopBridgePolicy.IsAllowedExternalLink("https://api.nasa.gov:444/"));
        Assert.False(DesktopBridgePolicy.IsAllowedExternalLink("https://user@api.nasa.gov/"));
        Assert.False(DesktopBridgePolicy.IsAllowedExternalLink("https://example.com/"));
    }

    [Fact]
    public void DownloadsAreThePagesOwnCsvBlobs()
    {
        // A download must be a blob URL whose embedded origin is the page's own https origin and
        // whose last segment is an id of the form shown. A plain https file on the same host and
        // the "not-an-id" segment are both refused.
        Assert.True(DesktopBridgePolicy.IsAllowedDownloadSource("blob:https://aupropmon.local/8b2fe1f2-8d33-4e76-8f13-0af2cb4f6168"));
        Assert.False(DesktopBridgePolicy.IsAllowedDownloadSource("blob:https://example.com/8b2fe1f2-8d33-4e76-8f13-0af2cb4f6168"));
        Assert.False(DesktopBridgePolicy.IsAllowedDownloadSource("https://aupropmon.local/export.csv"));
        Assert.False(DesktopBridgePolicy.IsAllowedDownloadSource("blob:https://aupropmon.local/not-an-id"));
        // The extension test ignores case and looks only at the final extension, so "Xray.CSV"
        // passes while "Xray.csv.exe" ends in .exe and fails.
        Assert.True(DesktopBridgePolicy.HasExpectedDownloadExtension("Xray.CSV", ".csv"));
        Assert.False(DesktopBridgePolicy.HasExpectedDownloadExtension("Xray.csv.exe", ".csv"));
    }

    [Fact]
    public void ImageAndDocumentationRequestsAreExactGets()
    {
        // Both checks match the whole URL exactly: a query string, another host or the other
        // endpoint's path fails, as does any method but GET.
        Assert.True(DesktopBridgePolicy.IsHmiImageRequest("GET", "https://data.aupropmon.local/hmi-image"));
        Assert.False(DesktopBridgePolicy.IsHmiImageRequest("POST", "https://data.aupropmon.local/hmi-image"));
        Assert.False(DesktopBridgePolicy.IsHmiImageRequest("GET", "https://data.aupropmon.local/hmi-image?x=1"));
        Assert.True(DesktopBridgePolicy.IsDocumentationRequest("GET", "https://data.aupropmon.local/documentation"));
        Assert.False(DesktopBridgePolicy.IsDocumentationRequest("GET", "https://example.com/documentation"));
        Assert.False(DesktopBridgePolicy.IsDocumentationRequest("GET", "https://data.aupropmon.local/hmi-image"));
    }

    [Fact]
    public void CoupledL1AlertNeedsFreshAlignedDataAShockAndSouthwardBz()
    {
        // The first flag must be false and the other three true. The value must be at least 40
        // (39.9 fails), and the last argument must be strictly negative, so -0.1 passes but 0
        // fails even with a value of 80. A NaN value is refused, and IsFiniteMetric rejects
        // infinity while accepting ordinary negatives.
        Assert.True(DesktopBridgePolicy.IsCoupledL1Alert(false, true, true, true, 40, -0.1));
        Assert.False(DesktopBridgePolicy.IsCoupledL1Alert(false, true, true, true, 39.9, -8));
        Assert.False(DesktopBridgePolicy.IsCoupledL1Alert(false, true, true, true, 80, 0));
        Assert.False(DesktopBridgePolicy.IsCoupledL1Alert(true, true, true, true, 80, -10));
        Assert.False(DesktopBridgePolicy.IsCoupledL1Alert(false, false, true, true, 80, -10));
        Assert.False(DesktopBridgePolicy.IsCoupledL1Alert(false, true, false, true, 80, -10));
        Assert.False(DesktopBridgePolicy.IsCoupledL1Alert(false, true, true, false, 80, -10));
        Assert.False(DesktopBridgePolicy.IsCoupledL1Alert(false, true, true, true, double.NaN, -10));
        Assert.False(DesktopBridgePolicy.IsFiniteMetric(double.PositiveInfinity));
        Assert.True(DesktopBridgePolicy.IsFiniteMetric(-50.5));
    }

    [Fact]
    public void AuroraReachAlertNeedsFreshDataRepeatedWithinRange()
    {
        // The first flag must be false and the next two true, then a count of at least 2 (1
        // fails). With 850 as the last reading, 900 still passes and 901 fails, so that boundary
        // is inclusive. A null reading or an infinite one is refused.
        Assert.True(DesktopBridgePolicy.IsAuroraReachAlert(false, true, true, 2, 900, 850));
        Assert.False(DesktopBridgePolicy.IsAuroraReachAlert(false, true, true, 2, 901, 850));
        Assert.False(DesktopBridgePolicy.IsAuroraReachAlert(true, true, true, 2, 800, 850));
        Assert.False(DesktopBridgePolicy.IsAuroraReachAlert(false, false, true, 2, 800, 850));
        Assert.False(DesktopBridgePolicy.IsAuroraReachAlert(false, true, false, 2, 800, 850));
        Assert.False(DesktopBridgePolicy.IsAuroraReachAlert(false, true, true, 1, 800, 850));
        Assert.False(DesktopBridgePolicy.IsAuroraReachAlert(false, true, true, 2, null, 850));
        Assert.False(DesktopBridgePolicy.IsAuroraReachAlert(false, true, true, 2, 800, double.PositiveInfinity));
    }
}
