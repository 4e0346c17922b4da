using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace AuPropMonFull;

/// <summary>
/// Static holder for the startup self-test and the manifest check. Its only state is the compiled
/// reference pattern, so both entry points can be called repeatedly and in any order.
/// </summary>
internal static class SelfTest
{
    private static readonly Regex LocalReference = new(
        @"(?:src|href)\s*=\s*[""'](?<path>/[^""'#?]+)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns 0 when every check passes, otherwise the code of the first failing check. Codes are
    /// not grouped by subsystem, so the check behind a code is found by searching for it. The whole
    /// body sits in one try, so a throw from any check becomes 99 instead of that check's own code.
    /// </summary>
    internal static int Run()
    {
        try
        {
            // Resolves every package path against the full path of the application's base
            // directory, so the result does not depend on the process's current working directory.
            string root = Path.GetFullPath(AppContext.BaseDirectory);
            // Any stops at the first missing entry, and the result is 10 whichever file is absent.
            // Subfolder paths go through Path.Combine so they use the platform separator. Adding a
            // shipped file here makes its absence fatal at startup.
            if (new[]
                {
                    "AuPropMon.dll",
                    "AuPropMon.deps.json",
                    "AuPropMon.runtimeconfig.json",
                    Path.Combine("assets", "AuPropMon.ico"),
                    Path.Combine("assets", "tray-normal.png"),
                    Path.Combine("assets", "tray-hot.png"),
                    Path.Combine("www", "index.html"),
                    Path.Combine("www", "natural-earth-50m.geojson"),
                    Path.Combine("www", "Alarm.wav"),
                    "DOCUMENTATION.txt",
                    "REQUIREMENTS.txt",
                    "TESTING-GUIDE.txt"
                }.Any(path => !File.Exists(Path.Combine(root, path))))
            {
                return 10;
            }

            // The manifest is optional: without MANIFEST.sha256 the integrity walk is skipped
            // entirely. When it is present, every non-mutable file in the package must match it.
            if (File.Exists(Path.Combine(root, "MANIFEST.sha256")))
            {
                // A nonzero result passes through unchanged. It is 46 for a malformed manifest
                // line, 47 for a missing manifest, a listed file that is missing or outside the
                // root, a duplicate entry or any reparse point, 48 for a hash mismatch, 49 for an
                // empty manifest, 50 for an unlisted file, and 99 for an exception during the
                // walk.
                int integrityResult = VerifyPackageIntegrity(root);
                if (integrityResult != 0)
                {
                    return integrityResult;
                }
            }

            string documentation = File.ReadAllText(Path.Combine(root, "DOCUMENTATION.txt"));
            // The documentation must state the range as "between 1 and 99,999" with the thousands
            // comma and must not contain "between 0 and 99999". Both comparisons are ordinal, so a
            // change of case or spacing in either phrase changes the outcome.
            if (!documentation.Contains("between 1 and 99,999", StringComparison.Ordinal) ||
                documentation.Contains("between 0 and 99999", StringComparison.Ordinal))
            {
                return 151;
            }

            string helpDirectory = Path.Combine(root, "help");
            // EnumerateFiles with no search option looks only at the top level, so a help folder
            // holding only subfolders counts as empty and yields 11.
            if (!Directory.Exists(helpDirectory) || !Directory.EnumerateFiles(helpDirectory).Any())
            {
                return 11;
            }

            // A blank version string means no usable WebView2 runtime (20); if the call throws
            // instead, the outer catch turns that into 99.
            if (string.IsNullOrWhiteSpace(
                CoreWebView2Environment.GetAvailableBrowserVersionString(null)))
            {
                return 20;
            }

            // Demands exactly major version 10, so a newer runtime fails with 21 just like an
            // older one.
            if (Environment.Version.Major != 10)
            {
                return 21;
            }

            // The process architecture is checked, not the operating system's, so an x86 or Arm64
            // process on a 64-bit machine still returns 22.
            if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture !=
                System.Runtime.InteropServices.Architecture.X64)
            {
                return 22;
            }

            // Reads only the PE headers of AuPropMon.exe to confirm it is built for the Windows
            // GUI subsystem. The executable is not in the required-file list above, so if it is
            // absent the open throws and Run returns 99.
            using (FileStream stream = File.OpenRead(Path.Combine(root, "AuPropMon.exe")))
            using (PEReader reader = new(stream))
            {
                // If the image has no optional header, PEHeader is null and the comparison with
                // WindowsGui is unequal, so that case also returns 23.
                if (reader.PEHeaders.PEHeader?.Subsystem !=
                    Subsystem.WindowsGui)
                {
                    return 23;
                }
            }

            // Normalises www once; the same string later serves as the prefix that every resolved
            // asset path must start with.
            string wwwRoot = Path.GetFullPath(Path.Combine(root, "www"));
            string indexText = File.ReadAllText(Path.Combine(wwwRoot, "index.html"));
            // Each directive is matched as a plain substring anywhere in index.html. Only the
            // header name is compared ignoring case; the directive texts must match exactly,
            // including the quotes around self and none and the data host in connect-src.
            if (!indexText.Contains(
                    "Content-Security-Policy",
                    StringComparison.OrdinalIgnoreCase) ||
                !indexText.Contains(
                    "connect-src 'self' https://data.aupropmon.local",
                    StringComparison.Ordinal) ||
                !indexText.Contains(
                    "object-src 'none'",
                    StringComparison.Ordinal) ||
                !indexText.Contains(
                    "frame-src 'none'",
                    StringComparison.Ordinal) ||
                !indexText.Contains(
                    "worker-src 'none'",
                    StringComparison.Ordinal) ||
                !indexText.Contains(
                    "media-src 'self'",
                    StringComparison.Ordinal) ||
                !indexText.Contains(
                    "form-action 'none'",
                    StringComparison.Ordinal))
            {
                return 32;
            }

            string mapPath = Path.Combine(wwwRoot, "natural-earth-50m.geojson");
            // Bounds are inclusive: 100,000 and 6,000,000 bytes pass, 99,999 or 6,000,001 give 33.
            // The size is checked before the file is parsed, so an oversized map is never loaded
            // into memory.
            long mapLength = new FileInfo(mapPath).Length;
            if (mapLength < 100_000 || mapLength > 6_000_000)
            {
                return 33;
            }

            // A file that is not valid JSON throws in Parse and ends as 99, not 33.
            using (JsonDocument map = JsonDocument.Parse(File.ReadAllText(mapPath)))
            {
                JsonElement mapRoot = map.RootElement;
                // GetString throws if "type" holds a number, object or array rather than a string
                // or null, which also ends as 99. A null type fails the equality test and gives
                // 33.
                if (!mapRoot.TryGetProperty("type", out JsonElement mapType) ||
                    mapType.GetString() != "FeatureCollection" ||
                    !mapRoot.TryGetProperty("features", out JsonElement features) ||
                    features.ValueKind != JsonValueKind.Array)
                {
                    return 33;
                }

                // Accepts 1 to 500 features inclusive; an empty collection fails like an oversized
                // one.
                int featureCount = features.GetArrayLength();
                if (featureCount is < 1 or > 500)
                {
                    return 33;
                }
            }

            // The whole file is read before the 10,000,000-byte limit is checked, so the limit
            // bounds what is accepted rather than what is read.
            byte[] alarmSound = File.ReadAllBytes(Path.Combine(wwwRoot, "Alarm.wav"));
            // Both header reads are guarded for files shorter than the 44-byte canonical header.
            // The condition below tests the length first, and || short-circuits, so no later
            // BitConverter call can read past a short array.
            int alarmByteRate = alarmSound.Length >= 44
                ? BitConverter.ToInt32(alarmSound, 28)
                : 0;
            int alarmDataLength = alarmSound.Length >= 44
                ? BitConverter.ToInt32(alarmSound, 40)
                : 0;
            // Checks the canonical 44-byte RIFF/WAVE layout: "RIFF" at 0, a chunk size at 4 equal
            // to the file length minus 8, "WAVE" at 8, "fmt " at 12, format 1 (PCM) at 20, 1 or 2
            // channels at 22, a sample rate of 8–192 kHz at 24, 8, 16, 24 or 32 bits at 34, "data"
            // at 36, and a data size at 40 equal to the length minus 44. Files with extra chunks
            // between fmt and data therefore fail. BitConverter uses machine byte order, which
            // matches RIFF's little-endian fields on the x64 process required above.
            if (alarmSound.Length < 44 ||
                alarmSound.Length > 10_000_000 ||
                Encoding.ASCII.GetString(alarmSound, 0, 4) != "RIFF" ||
                Encoding.ASCII.GetString(alarmSound, 8, 4) != "WAVE" ||
                Encoding.ASCII.GetString(alarmSound, 12, 4) != "fmt " ||
                Encoding.ASCII.GetString(alarmSound, 36, 4) != "data" ||
                BitConverter.ToInt32(alarmSound, 4) != alarmSound.Length - 8 ||
                BitConverter.ToInt16(alarmSound, 20) != 1 ||
                BitConverter.ToInt16(alarmSound, 22) is < 1 or > 2 ||
                BitConverter.ToInt32(alarmSound, 24) is < 8_000 or > 192_000 ||
                BitConverter.ToInt16(alarmSound, 34) is not (8 or 16 or 24 or 32) ||
                alarmDataLength != alarmSound.Length - 44 ||
                alarmByteRate <= 0)
            {
                return 154;
            }

            // Divides the data bytes by the byte rate from the header. For example, 44,100 Hz mono
            // 16-bit gives 88,200 bytes per second, and a 441,000-byte data chunk lasts 5 seconds,
            // inside the allowed 0.5–60 seconds.
            double alarmDurationSeconds = (double)alarmDataLength / alarmByteRate;
            if (alarmDurationSeconds is < 0.5 or > 60)
            {
                return 154;
            }

            foreach (Match reference in LocalReference.Matches(indexText))
            {
                string relative = Uri.UnescapeDataString(reference.Groups["path"].Value)
                    .TrimStart('/')
                    .Replace('/', Path.DirectorySeparatorChar);
                // GetFullPath collapses ".." segments before the prefix test, so
                // "/../DOCUMENTATION.txt" resolves to the package root and fails with 30. Adding
                // the trailing separator stops a sibling folder such as "www2" from passing as a
                // prefix match.
                string candidate = Path.GetFullPath(Path.Combine(wwwRoot, relative));
                if (!candidate.StartsWith(wwwRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return 30;
                }

                if (!File.Exists(candidate))
                {
                    return 31;
                }
            }

            // A GET to the space-weather endpoint must parse, and the percent-encoded range
            // "3%20nap" must come back decoded as "3 nap"; a different result or a refusal gives
            // 40.
            if (!DesktopBridgePolicy.TryParseDataRequest(
                    "GET",
                    "https://data.aupropmon.local/space-weather?range=3%20nap",
                    out string? parsedRange,
                    out _) ||
                parsedRange != "3 nap")
            {
                return 40;
            }

            // The same URL with POST must be refused (41); only the method differs from the
            // accepted case.
            if (DesktopBridgePolicy.TryParseDataRequest(
                    "POST",
                    "https://data.aupropmon.local/space-weather?range=3%20nap",
                    out _,
                    out _))
            {
                return 41;
            }

            // A path other than space-weather must be refused (42) even with a valid range.
            if (DesktopBridgePolicy.TryParseDataRequest(
                    "GET",
                    "https://data.aupropmon.local/unknown?range=3%20nap",
                    out _,
                    out _))
            {
                return 42;
            }

            // An unknown range value on the right path must be refused (43), so ranges are checked
            // against a fixed set, not just parsed.
            if (DesktopBridgePolicy.TryParseDataRequest(
                    "GET",
                    "https://data.aupropmon.local/space-weather?range=ismeretlen",
                    out _,
                    out _))
            {
                return 43;
            }

            // Only the index page on the default HTTPS port of aupropmon.local is trusted. A
            // fragment is allowed, but an explicit port 444, a query string, another page on the
            // same host and a foreign host are all rejected (44).
            if (!DesktopBridgePolicy.IsTrustedMessageSource("https://aupropmon.local/index.html") ||
                !DesktopBridgePolicy.IsTrustedLocalPage(
                    "https://aupropmon.local/index.html#documentation-contents") ||
                DesktopBridgePolicy.IsTrustedMessageSource("https://aupropmon.local:444/index.html") ||
                DesktopBridgePolicy.IsTrustedLocalPage(
                    "https://aupropmon.local/index.html?redirect=https://example.com") ||
                DesktopBridgePolicy.IsTrustedLocalPage(
                    "https://aupropmon.local/masik-oldal.html") ||
                DesktopBridgePolicy.IsTrustedMessageSource("https://example.com/"))
            {
                return 44;
            }

            // External links must use HTTPS on the default port, carry no user information, and
            // point at one of the expected hosts. The plain-HTTP, port-444, "user@" and
            // foreign-host variants must each be refused (45).
            if (!DesktopBridgePolicy.IsAllowedExternalLink(
                    "https://go.microsoft.com/fwlink/p/?LinkId=2124703") ||
                !DesktopBridgePolicy.IsAllowedExternalLink("https://api.nasa.gov/") ||
                DesktopBridgePolicy.IsAllowedExternalLink("http://go.microsoft.com/") ||
                DesktopBridgePolicy.IsAllowedExternalLink("https://api.nasa.gov:444/") ||
                DesktopBridgePolicy.IsAllowedExternalLink("https://user@api.nasa.gov/") ||
                DesktopBridgePolicy.IsAllowedExternalLink("https://example.com/"))
            {
                return 45;
            }

            // Downloads are accepted only as blob URLs from the local origin whose identifier has
            // the GUID shape. A blob from another origin, a direct HTTPS file and a blob with a
            // non-GUID identifier are refused (117).
            if (!DesktopBridgePolicy.IsAllowedDownloadSource(
                    "blob:https://aupropmon.local/8b2fe1f2-8d33-4e76-8f13-0af2cb4f6168") ||
                DesktopBridgePolicy.IsAllowedDownloadSource(
                    "blob:https://example.com/8b2fe1f2-8d33-4e76-8f13-0af2cb4f6168") ||
                DesktopBridgePolicy.IsAllowedDownloadSource(
                    "https://aupropmon.local/export.csv") ||
                DesktopBridgePolicy.IsAllowedDownloadSource(
                    "blob:https://aupropmon.local/nem-azonosito"))
            {
                return 117;
            }

            // The name's final extension must equal the expected one, ignoring case: "Aurora.CSV"
            // passes for ".csv", while "Aurora.csv.exe" fails because only the last extension
            // counts. A ".csv" file also fails when ".exe" is expected.
            if (!DesktopBridgePolicy.HasExpectedDownloadExtension(
                    "Aurora.CSV",
                    ".csv") ||
                DesktopBridgePolicy.HasExpectedDownloadExtension(
                    "Aurora.exe",
                    ".csv") ||
                DesktopBridgePolicy.HasExpectedDownloadExtension(
                    "Aurora.csv.exe",
                    ".csv") ||
                DesktopBridgePolicy.HasExpectedDownloadExtension(
                    "Aurora.csv",
                    ".exe"))
            {
                return 142;
            }

            // The solar image endpoint accepts only GET on the exact local data URL. Another
            // method, any query string or another host gives 143.
            if (!DesktopBridgePolicy.IsHmiImageRequest(
                    "GET",
                    "https://data.aupropmon.local/hmi-image") ||
                DesktopBridgePolicy.IsHmiImageRequest(
                    "POST",
                    "https://data.aupropmon.local/hmi-image") ||
                DesktopBridgePolicy.IsHmiImageRequest(
                    "GET",
                    "https://data.aupropmon.local/hmi-image?x=1") ||
                DesktopBridgePolicy.IsHmiImageRequest(
                    "GET",
                    "https://example.com/hmi-image"))
            {
                return 143;
            }

            // Same rules as the image endpoint, applied to the documentation URL. A failure here
            // returns 152.
            if (!DesktopBridgePolicy.IsDocumentationRequest(
                    "GET",
                    "https://data.aupropmon.local/documentation") ||
                DesktopBridgePolicy.IsDocumentationRequest(
                    "POST",
                    "https://data.aupropmon.local/documentation") ||
                DesktopBridgePolicy.IsDocumentationRequest(
                    "GET",
                    "https://data.aupropmon.local/documentation?x=1") ||
                DesktopBridgePolicy.IsDocumentationRequest(
                    "GET",
                    "https://example.com/documentation"))
            {
                return 152;
            }

            byte[] minimalJpeg =
            [
                0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x0B, 0x08,
                0x10, 0x00, 0x10, 0x00, 0x03, 0x01, 0x11,
                0x00, 0xFF, 0xD9
            ];
            byte[] oversizedJpeg =
            [
                0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x0B, 0x08,
                0x40, 0x00, 0x40, 0x00, 0x03, 0x01, 0x11,
                0x00, 0xFF, 0xD9
            ];
            // minimalJpeg must be accepted, while the four-byte array and oversizedJpeg, which
            // repeats minimalJpeg with two bytes changed, must be rejected. The zero-filled buffer
            // has 0x1000001 = 16,777,217 bytes, one more than 16 MiB, and must be rejected on
            // size.
            if (!SpaceWeatherService.IsValidJpeg(minimalJpeg) ||
                SpaceWeatherService.IsValidJpeg([0xFF, 0xD8, 0xFF, 0xD9]) ||
                SpaceWeatherService.IsValidJpeg(oversizedJpeg) ||
                SpaceWeatherService.IsValidJpeg(new byte[0x1000001]))
            {
                return 144;
            }

            const string headers = "Content-Type: application/json; charset=utf-8\r\n" +
                "X-Content-Type-Options: nosniff\r\n" +
                "Cache-Control: no-store\r\n" +
                "Access-Control-Allow-Origin: https://aupropmon.local";
            if (!headers.Contains("X-Content-Type-Options: nosniff", StringComparison.Ordinal) ||
                !headers.Contains("Cache-Control: no-store", StringComparison.Ordinal) ||
                !headers.Contains(
                    "Access-Control-Allow-Origin: https://aupropmon.local",
                    StringComparison.Ordinal))
            {
                return 123;
            }

            // Zero and negative values count as finite metrics, while NaN and both infinities must
            // be rejected (124).
            if (!DesktopBridgePolicy.IsFiniteMetric(0) ||
                !DesktopBridgePolicy.IsFiniteMetric(-50.5) ||
                DesktopBridgePolicy.IsFiniteMetric(double.NaN) ||
                DesktopBridgePolicy.IsFiniteMetric(double.PositiveInfinity) ||
                DesktopBridgePolicy.IsFiniteMetric(double.NegativeInfinity))
            {
                return 124;
            }

            // With the second flag true in every case, the alert fires only when the first flag is
            // false, the third and fourth are true, the first number is at least 40 (40 passes,
            // 39.9 fails) and the last number is below zero (-0.1 passes, 0 fails). Flipping any
            // one of these gives false, otherwise 156.
            if (!DesktopBridgePolicy.IsCoupledL1Alert(false, true, true, true, 40, -0.1) ||
                DesktopBridgePolicy.IsCoupledL1Alert(false, true, true, false, 80, -10) ||
                DesktopBridgePolicy.IsCoupledL1Alert(false, true, true, true, 39.9, -8) ||
                DesktopBridgePolicy.IsCoupledL1Alert(false, true, true, true, 80, 0) ||
                DesktopBridgePolicy.IsCoupledL1Alert(false, true, false, true, 80, -10) ||
                DesktopBridgePolicy.IsCoupledL1Alert(true, true, true, true, 80, -10))
            {
                return 156;
            }

            // The alert needs the first flag false, the next two true and a count of at least 2 (1
            // fails). The fifth value must be present, and with the sixth at 850 a fifth of 900
            // passes while 901 fails. An infinite sixth value or a null fifth also yields no alert
            // (155).
            if (!DesktopBridgePolicy.IsAuroraReachAlert(false, true, true, 2,
                    900, 850) ||
                DesktopBridgePolicy.IsAuroraReachAlert(false, true, true, 2,
                    901, 850) ||
                DesktopBridgePolicy.IsAuroraReachAlert(false, false, true, 2,
                    800, 850) ||
                DesktopBridgePolicy.IsAuroraReachAlert(true, true, true, 2,
                    800, 850) ||
                DesktopBridgePolicy.IsAuroraReachAlert(false, true, false, 2,
                    800, 850) ||
                DesktopBridgePolicy.IsAuroraReachAlert(false, true, true, 1,
                    800, 850) ||
                DesktopBridgePolicy.IsAuroraReachAlert(false, true, true, 2,
                    null, 850) ||
                DesktopBridgePolicy.IsAuroraReachAlert(false, true, true, 2,
                    800, double.PositiveInfinity))
            {
                return 155;
            }

            // GPU, utility and frame-render process exits are auto-recoverable; browser and render
            // process exits are not. Render exits and unresponsive renderers require a page
            // reload, GPU exits do not, and only a browser process exit is fatal for a smoke test.
            // Any mismatch returns 157.
            if (!MainWindow.IsAutoRecoverableProcessFailure(
                    CoreWebView2ProcessFailedKind.GpuProcessExited) ||
                !MainWindow.IsAutoRecoverableProcessFailure(
                    CoreWebView2ProcessFailedKind.UtilityProcessExited) ||
                !MainWindow.IsAutoRecoverableProcessFailure(
                    CoreWebView2ProcessFailedKind.FrameRenderProcessExited) ||
                MainWindow.IsAutoRecoverableProcessFailure(
                    CoreWebView2ProcessFailedKind.BrowserProcessExited) ||
                MainWindow.IsAutoRecoverableProcessFailure(
                    CoreWebView2ProcessFailedKind.RenderProcessExited) ||
                !MainWindow.RequiresPageReload(
                    CoreWebView2ProcessFailedKind.RenderProcessExited) ||
                !MainWindow.RequiresPageReload(
                    CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) ||
                MainWindow.RequiresPageReload(
                    CoreWebView2ProcessFailedKind.GpuProcessExited) ||
                !MainWindow.IsSmokeTestFatalProcessFailure(
                    CoreWebView2ProcessFailedKind.BrowserProcessExited) ||
                MainWindow.IsSmokeTestFatalProcessFailure(
                    CoreWebView2ProcessFailedKind.GpuProcessExited))
            {
                return 157;
            }

            // JSON only counts as content when it is a non-empty array or object: "[]", "{}" and
            // "null" must all be rejected (120).
            if (!SpaceWeatherService.HasJsonContentForTest("[{\"value\":1}]") ||
                !SpaceWeatherService.HasJsonContentForTest("{\"value\":1}") ||
                SpaceWeatherService.HasJsonContentForTest("[]") ||
                SpaceWeatherService.HasJsonContentForTest("{}") ||
                SpaceWeatherService.HasJsonContentForTest("null"))
            {
                return 120;
            }

            // An unknown length (null) is allowed, as is exactly 16,777,216 bytes (16 MiB). One
            // byte more, or a negative length, is refused (121).
            if (!SpaceWeatherService.IsAllowedResponseLengthForTest(null) ||
                !SpaceWeatherService.IsAllowedResponseLengthForTest(16_777_216) ||
                SpaceWeatherService.IsAllowedResponseLengthForTest(16_777_217) ||
                SpaceWeatherService.IsAllowedResponseLengthForTest(-1))
            {
                return 121;
            }

            // The quarantine name appends ".", the UTC stamp as yyyyMMdd-HHmmss-fff, "-", the GUID
            // as 32 hex digits without dashes, and ".serult". For 2026-09-06 12:34:56.789 this
            // gives "20260906-123456-789", so two corrupt files saved in the same millisecond
            // still differ by GUID.
            if (SpaceWeatherService.CorruptCacheName(
                    "space-weather.json",
                    new DateTimeOffset(2026, 9, 6, 12, 34, 56, 789, TimeSpan.Zero),
                    Guid.Parse("00112233-4455-6677-8899-aabbccddeeff")) !=
                "space-weather.json.20260906-123456-789-" +
                "00112233445566778899aabbccddeeff.serult")
            {
                return 128;
            }


            // With a 3-minute interval, a source fetched 2 minutes ago is not retried, one fetched
            // exactly 3 minutes ago is, and so are a source never fetched (null) and one whose
            // timestamp is in the future. A future stamp therefore cannot block retries.
            DateTimeOffset slowNow = new(2026, 9, 5, 12, 0, 0, TimeSpan.Zero);
            if (SpaceWeatherService.ShouldRetrySlowSourceForTest(
                    slowNow.AddMinutes(-2), slowNow, TimeSpan.FromMinutes(3)) ||
                !SpaceWeatherService.ShouldRetrySlowSourceForTest(
                    slowNow.AddMinutes(-3), slowNow, TimeSpan.FromMinutes(3)) ||
                !SpaceWeatherService.ShouldRetrySlowSourceForTest(
                    null, slowNow, TimeSpan.FromMinutes(3)) ||
                !SpaceWeatherService.ShouldRetrySlowSourceForTest(
                    slowNow.AddMinutes(1), slowNow, TimeSpan.FromMinutes(3)))
            {
                return 122;
            }

            // This is the mirror of the retry rule: a 2-minute-old slow cache is fresh with a
            // 3-minute interval. Exactly 3 minutes old, or stamped 1 minute in the future, is not
            // fresh (133).
            if (!SpaceWeatherService.IsFreshSlowCacheForTest(
                    slowNow.AddMinutes(-2), slowNow, TimeSpan.FromMinutes(3)) ||
                SpaceWeatherService.IsFreshSlowCacheForTest(
                    slowNow.AddMinutes(-3), slowNow, TimeSpan.FromMinutes(3)) ||
                SpaceWeatherService.IsFreshSlowCacheForTest(
                    slowNow.AddMinutes(1), slowNow, TimeSpan.FromMinutes(3)))
            {
                return 133;
            }

            // Builds twelve backups named backup-00 to backup-11, each one minute newer than the
            // previous.
            DateTime backupBaseTime = new(2026, 9, 5, 12, 0, 0, DateTimeKind.Utc);
            (string fileName, DateTime lastWriteUtc)[] corruptBackups =
                Enumerable.Range(0, 12)
                    .Select(index =>
                        ($"backup-{index:00}.serult",
                            backupBaseTime.AddMinutes(index)))
                    .ToArray();
            // Keeping 10 of the 12 backups must select exactly the two oldest, newest first:
            // backup-01 then backup-00. Keeping 12 must select none (98).
            string[] cleanupResult =
                StorageMaintenance.SelectCorruptBackupsToRemove(
                    corruptBackups,
                    10);
            if (cleanupResult.Length != 2 ||
                cleanupResult[0] != "backup-01.serult" ||
                cleanupResult[1] != "backup-00.serult" ||
                StorageMaintenance.SelectCorruptBackupsToRemove(
                    corruptBackups,
                    12).Length != 0)
            {
                return 98;
            }

            // Normal sums are exact (10 + 20 = 30), while MaxValue - 2 + 6 clamps at long.MaxValue
            // instead of wrapping negative (126).
            if (StorageMaintenance.SaturatingAdd(10, 20) != 30 ||
                StorageMaintenance.SaturatingAdd(
                    long.MaxValue - 2,
                    6) != long.MaxValue)
            {
                return 126;
            }

            // These cases only compare paths and timestamps; nothing is created on disk. The
            // reference profile sits directly under the smoke root, was created two days ago and
            // belongs to a session started one day ago.
            string smokeRoot = Path.Combine(
                Path.GetTempPath(),
                "aupropmon-smoke-root");
            DateTime smokeProfileCreated = DateTime.UtcNow.AddDays(-2);
            DateTime smokeSessionStarted = DateTime.UtcNow.AddDays(-1);
            // The base case must be removable. A non-numeric name suffix ("x"), a profile created
            // now (after the session start), a directory that is also a reparse point, and a
            // same-named folder directly in the temp directory rather than under the smoke root
            // must each be kept (150).
            if (!StorageMaintenance.IsEligibleSmokeProfileForRemoval(
                    smokeRoot,
                    Path.Combine(smokeRoot, "webview2-smoke-123"),
                    smokeProfileCreated,
                    FileAttributes.Directory,
                    smokeSessionStarted) ||
                StorageMaintenance.IsEligibleSmokeProfileForRemoval(
                    smokeRoot,
                    Path.Combine(smokeRoot, "webview2-smoke-x"),
                    smokeProfileCreated,
                    FileAttributes.Directory,
                    smokeSessionStarted) ||
                StorageMaintenance.IsEligibleSmokeProfileForRemoval(
                    smokeRoot,
                    Path.Combine(smokeRoot, "webview2-smoke-123"),
                    DateTime.UtcNow,
                    FileAttributes.Directory,
                    smokeSessionStarted) ||
                StorageMaintenance.IsEligibleSmokeProfileForRemoval(
                    smokeRoot,
                    Path.Combine(smokeRoot, "webview2-smoke-123"),
                    smokeProfileCreated,
                    FileAttributes.Directory | FileAttributes.ReparsePoint,
                    smokeSessionStarted) ||
                StorageMaintenance.IsEligibleSmokeProfileForRemoval(
                    smokeRoot,
                    Path.Combine(
                        Path.GetTempPath(),
                        "webview2-smoke-123"),
                    smokeProfileCreated,
                    FileAttributes.Directory,
                    smokeSessionStarted))
            {
                return 150;
            }

            // Uses a unique scratch folder under the temp directory; the finally block below
            // removes it whatever happens inside.
            string portableRoot = Path.Combine(
                Path.GetTempPath(),
                $"AuPropMon-selftest-{Guid.NewGuid():N}");
            try
            {
                Directory.CreateDirectory(portableRoot);
                // Preparing portable storage must create both the data and logs folders and remove
                // its ".write-test-*" probe files afterwards. A probe left at the top of either
                // folder counts as a failure (152).
                if (!AppDataPaths.TryPreparePortableStorage(
                        Path.Combine(portableRoot, "portable-ok"),
                        out string portableData,
                        out string portableLogs) ||
                    !Directory.Exists(portableData) ||
                    !Directory.Exists(portableLogs) ||
                    Directory.EnumerateFiles(
                        portableData,
                        ".write-test-*",
                        SearchOption.TopDirectoryOnly).Any() ||
                    Directory.EnumerateFiles(
                        portableLogs,
                        ".write-test-*",
                        SearchOption.TopDirectoryOnly).Any())
                {
                    return 152;
                }

                // A plain file named "logs" occupies the place where the logs folder must go, so
                // preparation has to report failure instead of throwing or silently succeeding.
                string blockedApplicationRoot = Path.Combine(
                    portableRoot,
                    "portable-blocked");
                Directory.CreateDirectory(blockedApplicationRoot);
                File.WriteAllText(
                    Path.Combine(blockedApplicationRoot, "logs"),
                    "blokkolt");
                if (AppDataPaths.TryPreparePortableStorage(
                    blockedApplicationRoot,
                    out _,
                    out _))
                {
                    return 152;
                }

                // Twelve distinct 8,192-character payloads, made of "A" repeated through "L", all
                // written concurrently to one target file.
                string atomicTarget = Path.Combine(portableRoot, "state.json");
                string[] atomicContents = Enumerable.Range(0, 12)
                    .Select(index =>
                        new string((char)('A' + index), 8192))
                    .ToArray();
                // Task.Run wraps the writes so the blocking GetResult does not wait on the calling
                // thread's context. Task.WhenAll starts every write at once to force overlap.
                Task.Run(() =>
                {
                    return Task.WhenAll(
                        atomicContents.Select(content =>
                            AtomicFile.WriteAllTextAsync(
                                atomicTarget,
                                content)));
                })
                .GetAwaiter()
                .GetResult();
                // After the race the file must equal exactly one complete payload, never a mix,
                // and no "*.tmp-*" file may remain in the folder (138).
                if (!atomicContents.Contains(
                        File.ReadAllText(atomicTarget),
                        StringComparer.Ordinal) ||
                    Directory.EnumerateFiles(
                        portableRoot,
                        "*.tmp-*",
                        SearchOption.TopDirectoryOnly).Any())
                {
                    return 138;
                }

                // The synchronous writer must round-trip non-ASCII text exactly and replace the
                // earlier content.
                AtomicFile.WriteAllText(atomicTarget, "végső");
                if (File.ReadAllText(atomicTarget) != "végső")
                {
                    return 138;
                }

                // The binary writer gets the same treatment: the bytes must match exactly and no
                // temporary file may remain (145).
                string binaryTarget = Path.Combine(portableRoot, "image.jpg");
                byte[] binaryContents = [0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9];
                Task.Run(() =>
                {
                    return AtomicFile.WriteAllBytesAsync(binaryTarget, binaryContents);
                })
                .GetAwaiter()
                .GetResult();
                if (!File.ReadAllBytes(binaryTarget).AsSpan()
                        .SequenceEqual(binaryContents) ||
                    Directory.EnumerateFiles(
                        portableRoot,
                        "*.tmp-*",
                        SearchOption.TopDirectoryOnly).Any())
                {
                    return 145;
                }

                // Builds a tiny package of its own to drive VerifyPackageIntegrity through each
                // result code in turn. Every step depends on the file state left by the step
                // before it.
                string integrityRoot = Path.Combine(portableRoot, "integrity");
                Directory.CreateDirectory(integrityRoot);
                string payload = Path.Combine(integrityRoot, "payload.txt");
                string manifest = Path.Combine(
                    integrityRoot,
                    "MANIFEST.sha256");
                File.WriteAllText(payload, "eredeti");
                // The lowercase hex SHA-256 of the payload followed by two spaces and the name is
                // the one manifest line the parser accepts.
                string expectedHash = Convert.ToHexString(
                        System.Security.Cryptography.SHA256.HashData(
                            File.ReadAllBytes(payload)))
                    .ToLowerInvariant();
                File.WriteAllText(
                    manifest,
                    expectedHash + "  payload.txt" + Environment.NewLine);
                // An untouched payload listed with its correct hash must give 0.
                if (VerifyPackageIntegrity(integrityRoot) != 0)
                {
                    return 153;
                }

                // Changing the payload's content must give 48 for a hash mismatch.
                File.WriteAllText(payload, "módosított");
                if (VerifyPackageIntegrity(integrityRoot) != 48)
                {
                    return 153;
                }

                // The payload is restored, so the hash matches again, and an unlisted extra file
                // is added; the result must be 50.
                File.WriteAllText(payload, "eredeti");
                File.WriteAllText(
                    Path.Combine(integrityRoot, "kimaradt.txt"),
                    "nincs a jegyzékben");
                if (VerifyPackageIntegrity(integrityRoot) != 50)
                {
                    return 153;
                }

                // A manifest line that is too short for hash, two spaces and name must give 46.
                // This is detected before the extra file is considered.
                File.WriteAllText(manifest, "hibás jegyzék");
                if (VerifyPackageIntegrity(integrityRoot) != 46)
                {
                    return 153;
                }

                // With the manifest gone the result must be 47.
                File.Delete(manifest);
                if (VerifyPackageIntegrity(integrityRoot) != 47)
                {
                    return 153;
                }
            }
            finally
            {
                // Recursive delete of the scratch folder; it runs after any return inside the try
                // as well.
                if (Directory.Exists(portableRoot))
                {
                    Directory.Delete(portableRoot, recursive: true);
                }
            }

            // Every field here is out of range or unsupported, so validation must normalise them:
            // bounds dropped, width back to 1280, zoom back to 1.0, recovery count to 0 and
            // accepted requirements version to 1. The object is modified in place, and Height is
            // not checked afterwards.
            DesktopState unsafeState = new()
            {
                HasBounds = true,
                Width = 1_000_000,
                Height = 1,
                ZoomFactor = double.PositiveInfinity,
                RecoveryCount = -1,
                AcceptedRequirementsVersion = 999
            };
            DesktopStateValidator.ValidateAndNormalize(unsafeState);
            if (unsafeState.HasBounds ||
                unsafeState.Width != 1280 ||
                unsafeState.ZoomFactor != 1.0 ||
                unsafeState.RecoveryCount != 0 ||
                unsafeState.AcceptedRequirementsVersion != 1)
            {
                return 51;
            }

            // Valid values must survive untouched (zoom 1.2, StartHidden), and null secret fields
            // must become empty strings, as the Length reads below rely on.
            DesktopState validCompactState = new()
            {
                ZoomFactor = 1.2,
                StartHidden = true,
                NasaApiKeyProtected = null,
                LegacyNasaApiKey = null
            };
            DesktopStateValidator.ValidateAndNormalize(validCompactState);
            if (validCompactState.ZoomFactor != 1.2 ||
                !validCompactState.StartHidden ||
                validCompactState.NasaApiKeyProtected.Length != 0 ||
                validCompactState.LegacyNasaApiKey.Length != 0)
            {
                return 125;
            }

            // A short key padded with spaces normalises to empty, while a 40-character key is
            // returned unchanged (53).
            if (DesktopStateValidator.NormalizeNasaApiKey(" rövid ").Length != 0 ||
                DesktopStateValidator.NormalizeNasaApiKey(new string('A', 40)) !=
                    new string('A', 40))
            {
                return 53;
            }

            string plainKey = new('K', 40);
            // Protection may be unavailable and return null, in which case the save test is
            // skipped rather than failed.
            string? protectedKey = SecretProtection.Protect(plainKey);
            if (protectedKey is not null)
            {
                DesktopState secretState = new()
                {
                    NasaApiKey = plainKey,
                    NasaApiKeyProtected = protectedKey
                };
                // After preparing for save, the serialized state must not contain the plain key
                // anywhere, and the protected value must still decrypt back to it (54).
                DesktopStateValidator.PrepareSecretsForSave(secretState);
                string serialized = JsonSerializer.Serialize(secretState);
                if (serialized.Contains(plainKey, StringComparison.Ordinal) ||
                    SecretProtection.Unprotect(
                        secretState.NasaApiKeyProtected) != plainKey)
                {
                    return 54;
                }
            }

            // A protected value of 2,049 characters must be refused without an attempt to decrypt
            // it, yielding null (102).
            string oversizedProtectedSecret = new('A', 2_049);
            if (SecretProtection.Unprotect(oversizedProtectedSecret) is not null)
            {
                return 102;
            }

            // Schema version 2 must be rejected with InvalidDataException. Any other exception
            // type escapes to the outer catch and gives 99, and no exception at all gives 52.
            bool rejectedUnsupportedSchema = false;
            try
            {
                DesktopStateValidator.ValidateAndNormalize(
                    new DesktopState { SchemaVersion = 2 });
            }
            catch (InvalidDataException)
            {
                rejectedUnsupportedSchema = true;
            }

            if (!rejectedUnsupportedSchema)
            {
                return 52;
            }

            // Reference snapshot that the core-data checks mutate one field at a time. Each
            // mutation below uses Replace, so the replaced text must occur in this string exactly
            // as written.
            string validJson = """
                {"schemaVersion":1,"requestedRange":"3 nap","availableRange":"3 nap","fetchedAt":"2026-08-31T00:00:00Z","xray":[{"time":"2026-08-31T00:00:00Z","flux":1e-7}],"metrics":{"kp":3.0,"kpTime":"2026-08-31T00:00:00Z","kpStatus":"observed","kpSource":"GFZ Potsdam","hp30":3,"hp30Time":null,"hp30Status":null,"speed":420.0,"speedTime":"2026-08-31T00:00:00Z","bz":-2.0,"bt":8,"magTime":"2026-08-31T00:00:00Z"}}
                """;
            if (!SpaceWeatherService.HasCompleteCoreData(validJson))
            {
                return 60;
            }

            // A timestamp with an explicit "+00:00" offset must be accepted just like "Z"; every
            // timestamp in the snapshot is changed at once.
            if (!SpaceWeatherService.HasCompleteCoreData(
                    validJson.Replace(
                        "2026-08-31T00:00:00Z",
                        "2026-08-31T00:00:00+00:00",
                        StringComparison.Ordinal)))
            {
                return 65;
            }

            // The snapshot is tied to schema version 1; version 2 must be refused (61).
            if (SpaceWeatherService.HasCompleteCoreData(
                    validJson.Replace(
                        "\"schemaVersion\":1",
                        "\"schemaVersion\":2",
                        StringComparison.Ordinal)))
            {
                return 61;
            }

            // An unparseable timestamp in any position must invalidate the whole snapshot (62).
            if (SpaceWeatherService.HasCompleteCoreData(
                    validJson.Replace(
                        "2026-08-31T00:00:00Z",
                        "nem-időpont",
                        StringComparison.Ordinal)))
            {
                return 62;
            }

            // A flux of 2 lies outside the accepted X-ray range and must be refused (63).
            if (SpaceWeatherService.HasCompleteCoreData(
                    validJson.Replace(
                        "\"flux\":1e-7",
                        "\"flux\":2",
                        StringComparison.Ordinal)))
            {
                return 63;
            }

            // A Kp of 12.0 is outside the accepted range and must be refused (64).
            if (SpaceWeatherService.HasCompleteCoreData(
                    validJson.Replace(
                        "\"kp\":3.0",
                        "\"kp\":12.0",
                        StringComparison.Ordinal)))
            {
                return 64;
            }

            string canonicalJson = """
                {"schemaVersion":1,"requestedRange":"3 nap","availableRange":"3 nap","fetchedAt":"2026-08-31T00:00:00Z","xray":[{"time":"2026-08-31T00:00:00Z","flux":1e-7}],"metrics":{"kp":3.0,"kpTime":"2026-08-31T00:00:00Z","kpStatus":"observed","kpSource":"GFZ Potsdam","hp30":3,"hp30Time":null,"hp30Status":null,"speed":420.0,"speedTime":"2026-08-31T00:00:00Z","bz":-2.0,"bt":8,"magTime":"2026-08-31T00:00:00Z"}}
                """;
            // Same content as validJson, used as the base for the extended cases. Bt 800 and Hp30
            // 30 must each be refused (116).
            if (!SpaceWeatherService.HasCompleteCoreData(canonicalJson) ||
                SpaceWeatherService.HasCompleteCoreData(
                    canonicalJson.Replace("\"bt\":8", "\"bt\":800", StringComparison.Ordinal)) ||
                SpaceWeatherService.HasCompleteCoreData(
                    canonicalJson.Replace("\"hp30\":3", "\"hp30\":30", StringComparison.Ordinal)))
            {
                return 116;
            }

            // The optional aurora block is accepted with one three-number point, or with no points
            // and a null observation time. A point whose second number is 95, a two-number point
            // and a forecast time that is not a date must each make the snapshot incomplete (105).
            if (!SpaceWeatherService.HasCompleteCoreData("""
                {"schemaVersion":1,"requestedRange":"3 nap","availableRange":"3 nap","fetchedAt":"2026-08-31T00:00:00Z","xray":[{"time":"2026-08-31T00:00:00Z","flux":1e-7}],"metrics":{"kp":3.0,"kpTime":"2026-08-31T00:00:00Z","kpStatus":"observed","kpSource":"GFZ Potsdam","hp30":3,"hp30Time":null,"hp30Status":null,"speed":420.0,"speedTime":"2026-08-31T00:00:00Z","bz":-2.0,"bt":8,"magTime":"2026-08-31T00:00:00Z"},"aurora":{"observationTime":"2026-08-31T00:00:00Z","forecastTime":null,"source":"NOAA SWPC OVATION","points":[[20,65,40]]}}
                """) ||
                !SpaceWeatherService.HasCompleteCoreData("""
                {"schemaVersion":1,"requestedRange":"3 nap","availableRange":"3 nap","fetchedAt":"2026-08-31T00:00:00Z","xray":[{"time":"2026-08-31T00:00:00Z","flux":1e-7}],"metrics":{"kp":3.0,"kpTime":"2026-08-31T00:00:00Z","kpStatus":"observed","kpSource":"GFZ Potsdam","hp30":3,"hp30Time":null,"hp30Status":null,"speed":420.0,"speedTime":"2026-08-31T00:00:00Z","bz":-2.0,"bt":8,"magTime":"2026-08-31T00:00:00Z"},"aurora":{"observationTime":null,"forecastTime":null,"source":"NOAA SWPC OVATION","points":[]}}
                """) ||
                SpaceWeatherService.HasCompleteCoreData("""
                {"schemaVersion":1,"requestedRange":"3 nap","availableRange":"3 nap","fetchedAt":"2026-08-31T00:00:00Z","xray":[{"time":"2026-08-31T00:00:00Z","flux":1e-7}],"metrics":{"kp":3.0,"kpTime":"2026-08-31T00:00:00Z","kpStatus":"observed","kpSource":"GFZ Potsdam","hp30":3,"hp30Time":null,"hp30Status":null,"speed":420.0,"speedTime":"2026-08-31T00:00:00Z","bz":-2.0,"bt":8,"magTime":"2026-08-31T00:00:00Z"},"aurora":{"observationTime":"2026-08-31T00:00:00Z","forecastTime":null,"source":"NOAA SWPC OVATION","points":[[20,65,40]]}}
                """.Replace("[20,65,40]", "[20,95,40]", StringComparison.Ordinal)) ||
                SpaceWeatherService.HasCompleteCoreData("""
                {"schemaVersion":1,"requestedRange":"3 nap","availableRange":"3 nap","fetchedAt":"2026-08-31T00:00:00Z","xray":[{"time":"2026-08-31T00:00:00Z","flux":1e-7}],"metrics":{"kp":3.0,"kpTime":"2026-08-31T00:00:00Z","kpStatus":"observed","kpSource":"GFZ Potsdam","hp30":3,"hp30Time":null,"hp30Status":null,"speed":420.0,"speedTime":"2026-08-31T00:00:00Z","bz":-2.0,"bt":8,"magTime":"2026-08-31T00:00:00Z"},"aurora":{"observationTime":"2026-08-31T00:00:00Z","forecastTime":null,"source":"NOAA SWPC OVATION","points":[[20,65,40]]}}
                """.Replace("[20,65,40]", "[20,65]", StringComparison.Ordinal)) ||
                SpaceWeatherService.HasCompleteCoreData("""
                {"schemaVersion":1,"requestedRange":"3 nap","availableRange":"3 nap","fetchedAt":"2026-08-31T00:00:00Z","xray":[{"time":"2026-08-31T00:00:00Z","flux":1e-7}],"metrics":{"kp":3.0,"kpTime":"2026-08-31T00:00:00Z","kpStatus":"observed","kpSource":"GFZ Potsdam","hp30":3,"hp30Time":null,"hp30Status":null,"speed":420.0,"speedTime":"2026-08-31T00:00:00Z","bz":-2.0,"bt":8,"magTime":"2026-08-31T00:00:00Z"},"aurora":{"observationTime":"2026-08-31T00:00:00Z","forecastTime":null,"source":"NOAA SWPC OVATION","points":[[20,65,40]]}}
                """.Replace("\"forecastTime\":null", "\"forecastTime\":\"hibás\"", StringComparison.Ordinal)))
            {
                return 105;
            }

            // availableRange and kpSource are required: removing either must make the snapshot
            // incomplete (107). Each Replace includes the adjoining comma so the JSON stays well
            // formed.
            if (SpaceWeatherService.HasCompleteCoreData("""
                {"schemaVersion":1,"requestedRange":"3 nap","availableRange":"3 nap","fetchedAt":"2026-08-31T00:00:00Z","xray":[{"time":"2026-08-31T00:00:00Z","flux":1e-7}],"metrics":{"kp":3.0,"kpTime":"2026-08-31T00:00:00Z","kpStatus":"observed","kpSource":"GFZ Potsdam","hp30":3,"hp30Time":null,"hp30Status":null,"speed":420.0,"speedTime":"2026-08-31T00:00:00Z","bz":-2.0,"bt":8,"magTime":"2026-08-31T00:00:00Z"}}
                """.Replace("\"availableRange\":\"3 nap\",", "", StringComparison.Ordinal)) ||
                SpaceWeatherService.HasCompleteCoreData("""
                {"schemaVersion":1,"requestedRange":"3 nap","availableRange":"3 nap","fetchedAt":"2026-08-31T00:00:00Z","xray":[{"time":"2026-08-31T00:00:00Z","flux":1e-7}],"metrics":{"kp":3.0,"kpTime":"2026-08-31T00:00:00Z","kpStatus":"observed","kpSource":"GFZ Potsdam","hp30":3,"hp30Time":null,"hp30Status":null,"speed":420.0,"speedTime":"2026-08-31T00:00:00Z","bz":-2.0,"bt":8,"magTime":"2026-08-31T00:00:00Z"}}
                """.Replace(",\"kpSource\":\"GFZ Potsdam\"", "", StringComparison.Ordinal)))
            {
                return 107;
            }

            // [..^1] drops the closing brace so extra top-level properties can be appended and the
            // brace restored. For example "{…\"magTime\":…}}" becomes "{…}" + ",\"x\":1}".
            string trimmedCanonicalJson = canonicalJson.Trim();
            // Adds per-source quality records; "missing" with a null age and "stale" with 20
            // minutes must be accepted.
            string qualityJson = trimmedCanonicalJson[..^1] + ",\"dataQuality\":{\"xray\":{\"status\":\"fresh\",\"ageMinutes\":1},\"kp\":{\"status\":\"fresh\",\"ageMinutes\":2},\"hp30\":{\"status\":\"missing\",\"ageMinutes\":null},\"solarWind\":{\"status\":\"fresh\",\"ageMinutes\":1},\"magnetic\":{\"status\":\"stale\",\"ageMinutes\":20},\"solarIndices\":{\"status\":\"fresh\",\"ageMinutes\":60}}}";
            // Each mutation below must fail (111): an unknown status, a negative age, a missing
            // source that reports age 0, a fractional age of 20.5, and an X-ray source marked
            // fresh at 16 minutes.
            if (!SpaceWeatherService.HasCompleteCoreData(qualityJson) ||
                SpaceWeatherService.HasCompleteCoreData(
                    qualityJson.Replace("\"status\":\"stale\"", "\"status\":\"ismeretlen\"",
                        StringComparison.Ordinal)) ||
                SpaceWeatherService.HasCompleteCoreData(
                    qualityJson.Replace("\"ageMinutes\":20", "\"ageMinutes\":-1",
                        StringComparison.Ordinal)) ||
                SpaceWeatherService.HasCompleteCoreData(
                    qualityJson.Replace("\"status\":\"missing\",\"ageMinutes\":null",
                        "\"status\":\"missing\",\"ageMinutes\":0",
                        StringComparison.Ordinal)) ||
                SpaceWeatherService.HasCompleteCoreData(
                    qualityJson.Replace("\"ageMinutes\":20", "\"ageMinutes\":20.5",
                        StringComparison.Ordinal)) ||
                SpaceWeatherService.HasCompleteCoreData(
                    qualityJson.Replace("\"xray\":{\"status\":\"fresh\",\"ageMinutes\":1}",
                        "\"xray\":{\"status\":\"fresh\",\"ageMinutes\":16}",
                        StringComparison.Ordinal)))
            {
                return 111;
            }

            // Extends the snapshot with one flare and one Kp forecast point. Class M1.0 agrees
            // with flux 0.00001, the same mapping FlareClassFromFluxForTest checks further down.
            string validFlareAndForecastJson = trimmedCanonicalJson[..^1] + ",\"flares\":[{\"time\":\"2026-08-30T20:00:00Z\",\"flux\":0.00001,\"flareClass\":\"M1.0\",\"beginTime\":null,\"endTime\":null,\"satellite\":19}],\"kpForecast\":[{\"time\":\"2026-09-01T03:00:00Z\",\"kp\":4,\"scale\":null}]}";
            string mismatchedClass = validFlareAndForecastJson.Replace(
                "\"flareClass\":\"M1.0\"",
                "\"flareClass\":\"X1.0\"",
                StringComparison.Ordinal);
            string overlongClass = validFlareAndForecastJson.Replace(
                "\"flareClass\":\"M1.0\"",
                "\"flareClass\":\"" + new string('M', 33) + "\"",
                StringComparison.Ordinal);
            string invalidIntegerProperty = validFlareAndForecastJson.Replace(
                "\"satellite\":19",
                "\"satellite\":101",
                StringComparison.Ordinal);
            string invalidStringProperty = validFlareAndForecastJson.Replace(
                "\"satellite\":19",
                "\"satellite\":\"GOES\"",
                StringComparison.Ordinal);
            string invalidForecastKp = validFlareAndForecastJson.Replace(
                "\"kp\":4",
                "\"kp\":14",
                StringComparison.Ordinal);
            // The appended forecast point repeats the first point's time, so "not ascending" here
            // means equal times, which shows that times must strictly increase.
            string notAscendingKp = validFlareAndForecastJson.Replace(
                "]}", ",{\"time\":\"2026-09-01T03:00:00Z\",\"kp\":5,\"scale\":null}]}",
                StringComparison.Ordinal);
            // A second flare with the same time likewise breaks the strict ordering of the flare
            // list.
            string notAscendingFlares = validFlareAndForecastJson.Replace(
                "}],\"kpForecast\"",
                "},{\"time\":\"2026-08-30T20:00:00Z\",\"flux\":0.00002,\"flareClass\":\"M2.0\",\"beginTime\":null,\"endTime\":null,\"satellite\":19}],\"kpForecast\"",
                StringComparison.Ordinal);
            // The valid version must pass, while a string satellite, satellite 101, a class that
            // disagrees with the flux, a 33-character class, forecast Kp 14, and either repeated
            // time must each fail (112).
            if (!SpaceWeatherService.HasCompleteCoreData(validFlareAndForecastJson) ||
                SpaceWeatherService.HasCompleteCoreData(invalidStringProperty) ||
                SpaceWeatherService.HasCompleteCoreData(invalidIntegerProperty) ||
                SpaceWeatherService.HasCompleteCoreData(mismatchedClass) ||
                SpaceWeatherService.HasCompleteCoreData(overlongClass) ||
                SpaceWeatherService.HasCompleteCoreData(invalidForecastKp) ||
                SpaceWeatherService.HasCompleteCoreData(notAscendingKp) ||
                SpaceWeatherService.HasCompleteCoreData(notAscendingFlares))
            {
                return 112;
            }

            // Solar events may carry an active region number and a flare class; region 0 and an
            // unparseable class must each make the snapshot fail (149).
            string validSolarEventsJson = trimmedCanonicalJson[..^1] +
                ",\"solarEvents\":[{\"id\":\"2026-08-30T20:00:00-FLR-001\",\"time\":\"2026-08-30T20:00:00Z\",\"activeRegion\":4524,\"flareClass\":\"M1.0\"}]}";
            string invalidOptionalRegion = validSolarEventsJson.Replace(
                "\"activeRegion\":4524",
                "\"activeRegion\":0",
                StringComparison.Ordinal);
            string invalidOptionalClass = validSolarEventsJson.Replace(
                "\"flareClass\":\"M1.0\"",
                "\"flareClass\":\"ismeretlen\"",
                StringComparison.Ordinal);
            if (!SpaceWeatherService.HasCompleteCoreData(validSolarEventsJson) ||
                SpaceWeatherService.HasCompleteCoreData(invalidOptionalRegion) ||
                SpaceWeatherService.HasCompleteCoreData(invalidOptionalClass))
            {
                return 149;
            }

            // Adds the sunspot and flux summary and a one-point 27-day outlook.
            string validSunJson = trimmedCanonicalJson[..^1] + ",\"solarSummary\":{\"sunspotNumber\":120,\"solarFlux\":145,\"time\":\"2026-08-30T20:00:00Z\"},\"outlook27\":{\"issued\":\"2026 Aug 31\",\"issuedAt\":\"2026-08-31T00:00:00Z\",\"source\":\"NOAA\",\"points\":[{\"date\":\"2026-09-01T12:00:00Z\",\"solarFlux\":150,\"ap\":20,\"kp\":4}]}}";
            string invalidSolarFlux = validSunJson.Replace(
                "\"solarFlux\":145",
                "\"solarFlux\":900",
                StringComparison.Ordinal);
            string invalidOutlookAp = validSunJson.Replace(
                "\"ap\":20",
                "\"ap\":900",
                StringComparison.Ordinal);
            // Repeats the outlook date with different values; the duplicate must be refused like
            // an unsorted list.
            string notAscendingOutlook = validSunJson.Replace(
                "]}}",
                ",{\"date\":\"2026-09-01T12:00:00Z\",\"solarFlux\":151,\"ap\":21,\"kp\":5}]}}",
                StringComparison.Ordinal);
            // Solar flux 900, Ap 900 and a repeated outlook date must each fail (113).
            if (!SpaceWeatherService.HasCompleteCoreData(validSunJson) ||
                SpaceWeatherService.HasCompleteCoreData(invalidSolarFlux) ||
                SpaceWeatherService.HasCompleteCoreData(invalidOutlookAp) ||
                SpaceWeatherService.HasCompleteCoreData(notAscendingOutlook))
            {
                return 113;
            }

            // Adds a shock record with score 40 and level "watch", and a high-speed stream with
            // score 100 and level "active".
            string validShockJson = trimmedCanonicalJson[..^1] + ",\"shock\":{\"score\":40,\"level\":\"watch\",\"time\":\"2026-08-31T00:00:00Z\",\"source\":\"NOAA\",\"windSource\":\"NOAA\",\"magSource\":\"NOAA\",\"activeSelection\":true,\"sourceAligned\":true,\"transitMinutes\":60,\"earthEta\":\"2026-08-31T01:00:00Z\",\"speedJump\":50,\"densityRatio\":2,\"btJump\":3,\"pressure\":4,\"pressureRatio\":2,\"density\":5,\"bz\":-4,\"bt\":8,\"quality\":1},\"highSpeedStream\":{\"level\":\"active\",\"score\":100,\"confidence\":\"high\",\"time\":\"2026-08-31T00:00:00Z\",\"speed\":600,\"baselineSpeed\":400,\"speedRise\":200,\"durationMinutes\":180,\"compression\":true,\"possibleCoronalHoleOrigin\":true,\"source\":\"NOAA\"}}";
            string missingSourceAligned = validShockJson.Replace(
                "\"sourceAligned\":true,",
                "",
                StringComparison.Ordinal);
            string invalidSourceAligned = validShockJson.Replace(
                "\"sourceAligned\":true",
                "\"sourceAligned\":\"igen\"",
                StringComparison.Ordinal);
            string outOfRangeScore = validShockJson.Replace(
                "\"score\":40",
                "\"score\":140",
                StringComparison.Ordinal);
            // A shock level that disagrees with its score must fail, so the level is checked
            // against the score rather than only against a list of names. The same applies to the
            // stream score of 99 with level "active".
            string mismatchedLevel = validShockJson.Replace(
                "\"level\":\"watch\"",
                "\"level\":\"quiet\"",
                StringComparison.Ordinal);
            string mismatchedHighSpeedScore = validShockJson.Replace(
                "\"score\":100",
                "\"score\":99",
                StringComparison.Ordinal);
            string invalidStreamDuration = validShockJson.Replace(
                "\"durationMinutes\":180",
                "\"durationMinutes\":900",
                StringComparison.Ordinal);
            string invalidShockDensity = validShockJson.Replace(
                "\"density\":5",
                "\"density\":5000",
                StringComparison.Ordinal);
            // sourceAligned may be absent but must be a boolean when present. Shock score 140, a
            // mismatched level or stream score, a 900-minute duration and a density of 5000 must
            // each fail (114).
            if (!SpaceWeatherService.HasCompleteCoreData(validShockJson) ||
                !SpaceWeatherService.HasCompleteCoreData(missingSourceAligned) ||
                SpaceWeatherService.HasCompleteCoreData(invalidSourceAligned) ||
                SpaceWeatherService.HasCompleteCoreData(outOfRangeScore) ||
                SpaceWeatherService.HasCompleteCoreData(mismatchedLevel) ||
                SpaceWeatherService.HasCompleteCoreData(mismatchedHighSpeedScore) ||
                SpaceWeatherService.HasCompleteCoreData(invalidStreamDuration) ||
                SpaceWeatherService.HasCompleteCoreData(invalidShockDensity))
            {
                return 114;
            }

            // The snapshot requested "3 nap", so it must satisfy a request for that range and not
            // one for "7 nap" (108).
            if (!SpaceWeatherService.HasCompleteCoreDataForRangeForTest(
                    validJson,
                    "3 nap") ||
                SpaceWeatherService.HasCompleteCoreDataForRangeForTest(
                    validJson,
                    "7 nap"))
            {
                return 108;
            }

            // Adds a source-status row for one feed; status "ok" with a success time and a 120 ms
            // duration is valid.
            string canonicalDiagnosticsJson = trimmedCanonicalJson[..^1] +
                ",\"sourceStatus\":[{\"source\":\"services.swpc.noaa.gov/json\",\"status\":\"ok\",\"lastSuccess\":\"2026-08-31T00:00:00Z\",\"lastFailure\":null,\"durationMilliseconds\":120,\"error\":null}]}";
            string invalidDuration = canonicalDiagnosticsJson.Replace(
                "\"durationMilliseconds\":120",
                "\"durationMilliseconds\":-1",
                StringComparison.Ordinal);
            string invalidStatus = canonicalDiagnosticsJson.Replace(
                "\"status\":\"ok\"",
                "\"status\":\"error\"",
                StringComparison.Ordinal);
            string unknownSourceStatus = canonicalDiagnosticsJson.Replace(
                "\"status\":\"ok\"",
                "\"status\":\"talán\"",
                StringComparison.Ordinal);
            // A duration of -1, status "error" with both failure fields null, and an unknown
            // status must each fail (135).
            if (!SpaceWeatherService.HasCompleteCoreData(canonicalDiagnosticsJson) ||
                SpaceWeatherService.HasCompleteCoreData(invalidDuration) ||
                SpaceWeatherService.HasCompleteCoreData(invalidStatus) ||
                SpaceWeatherService.HasCompleteCoreData(unknownSourceStatus))
            {
                return 135;
            }

            // Uses the real clock, so the fetch time is always an hour ahead of now; a snapshot
            // claiming a future fetch must fail (109).
            DateTimeOffset futureFetchedAt = DateTimeOffset.UtcNow.AddHours(1);
            string futureFetchedJson = validJson.Replace(
                "\"fetchedAt\":\"2026-08-31T00:00:00Z\"",
                $"\"fetchedAt\":\"{futureFetchedAt:O}\"",
                StringComparison.Ordinal);
            if (SpaceWeatherService.HasCompleteCoreData(futureFetchedJson))
            {
                return 109;
            }

            // Two X-ray samples in descending time order must also give 109, sharing the code of
            // the future-fetch case.
            string unsortedXrayJson = validJson.Replace(
                "[{\"time\":\"2026-08-31T00:00:00Z\",\"flux\":1e-7}]",
                "[{\"time\":\"2026-08-31T00:01:00Z\",\"flux\":1e-7}," +
                "{\"time\":\"2026-08-31T00:00:00Z\",\"flux\":1e-7}]",
                StringComparison.Ordinal);
            if (SpaceWeatherService.HasCompleteCoreData(unsortedXrayJson))
            {
                return 109;
            }

            using JsonDocument xrayDocument = JsonDocument.Parse(
                SpaceWeatherService.NormalizeXrayForTest("""
                [{"time_tag":"2026-09-05T10:02:00Z","flux":2e-7,"energy":"0.1-0.8nm"},
                 {"time_tag":"2026-09-05T10:01:00Z","flux":1e-7,"energy":"0.1-0.8nm"},
                 {"time_tag":"2026-09-05T10:01:00Z","flux":1.5e-7,"energy":"0.1-0.8nm"},
                 {"time_tag":"hibás","flux":9e-7,"energy":"0.1-0.8nm"},
                 {"time_tag":"2026-09-05T11:00:00Z","flux":9e-7,"energy":"0.1-0.8nm"}]
                """, new DateTimeOffset(2026, 9, 5, 10, 3, 0, TimeSpan.Zero)));
            // With "now" at 10:03 the raw rows reduce to two. The row with a bad time and the
            // 11:00 row in the future are dropped, and of the two 10:01 rows the later one
            // (1.5e-7) replaces the first. The survivors are sorted ascending, and times come back
            // in round-trip form with "+00:00".
            JsonElement[] xraySamples = xrayDocument.RootElement.EnumerateArray().ToArray();
            if (xraySamples.Length != 2 ||
                xraySamples[0].GetProperty("time").GetString() !=
                    "2026-09-05T10:01:00.0000000+00:00" ||
                xraySamples[0].GetProperty("flux").GetDouble() != 1.5e-7)
            {
                return 90;
            }

            using JsonDocument parallelDocument = JsonDocument.Parse(
                SpaceWeatherService.LastParallelValueForTest("""
                {"datetime":["2026-09-05T09:30:00Z","hibás","2026-09-05T09:00:00Z",
                 "2026-09-05T12:00:00Z","2026-09-01T00:00:00Z"],
                 "Kp":[4.0,8.0,3.0,9.0,8.0],
                 "status":["observed","observed","observed","predicted","observed"]}
                """, "Kp", new DateTimeOffset(2026, 9, 5, 10, 0, 0, TimeSpan.Zero)));
            // The parallel arrays are read by index. With "now" at 10:00, the unparseable entry
            // and the predicted 12:00 entry are skipped, and the newest remaining time, 09:30,
            // wins with Kp 4. The time is returned in its original text, not reformatted.
            if (!parallelDocument.RootElement.TryGetProperty("value", out JsonElement parallelValue) ||
                parallelValue.GetDouble() != 4.0 ||
                !parallelDocument.RootElement.TryGetProperty("time", out JsonElement parallelTime) ||
                parallelTime.GetString() != "2026-09-05T09:30:00Z")
            {
                return 91;
            }

            using JsonDocument forecastDocument = JsonDocument.Parse(
                SpaceWeatherService.NormalizeKpForecastForTest("""
                [{"time_tag":"2026-09-06T03:00:00Z","kp":5,"observed":"predicted","noaa_scale":"G1"},
                 {"time_tag":"2026-09-05T15:00:00Z","kp":3,"observed":"predicted","noaa_scale":null},
                 {"time_tag":"2026-09-05T15:00:00Z","kp":4,"observed":"predicted","noaa_scale":null},
                 {"time_tag":"2026-09-05T15:00:00Z","kp":2,"observed":"predicted","noaa_scale":null},
                 {"time_tag":"hibás","kp":9,"observed":"predicted"},
                 {"time_tag":"2026-09-10T00:00:00Z","kp":9,"observed":"predicted"}]
                """, new DateTimeOffset(2026, 9, 5, 12, 0, 0, TimeSpan.Zero)));
            // With "now" at 12:00 on 5 September, the bad row and the 10 September row are
            // dropped. Of the three 15:00 rows with Kp 3, 4 and 2 only Kp 4 survives. The two
            // results come in time order: 15:00 then 03:00 the next day.
            JsonElement[] forecastSamples = forecastDocument.RootElement.EnumerateArray().ToArray();
            if (forecastSamples.Length != 2 ||
                forecastSamples[0].GetProperty("kp").GetDouble() != 4.0 ||
                forecastSamples[1].GetProperty("kp").GetDouble() != 5.0)
            {
                return 92;
            }

            using JsonDocument cmeDocument = JsonDocument.Parse(
                SpaceWeatherService.ParseCmesForTest("""
                [
                  {"activityID":"2026-08-30T00:00:00-CME-001","startTime":"2026-08-30T00:00:00Z",
                   "cmeAnalyses":[{"isMostAccurate":true,"speed":500,"latitude":5,
                     "longitude":10,"halfAngle":45,"time21_5":"2026-08-30T01:00:00Z",
                     "enlilList":[{"estimatedShockArrivalTime":"2026-09-02T12:00:00Z","isEarthGB":false}]}]},
                  {"activityID":"2026-08-30T12:00:00-CME-002","startTime":"2026-08-30T12:00:00Z",
                   "cmeAnalyses":[{"isMostAccurate":true,"speed":1000,"latitude":7,
                     "longitude":12,"halfAngle":50,"time21_5":"2026-08-30T13:00:00Z",
                     "enlilList":[{"estimatedShockArrivalTime":"2026-09-02T00:00:00Z","isEarthGB":false}]}]}
                ]
                """, new DateTimeOffset(2026, 9, 1, 0, 0, 0, TimeSpan.Zero)));
            // With "now" on 1 September, both CMEs are kept and the later start (CME-002) is
            // listed first, so rows are ordered newest first.
            JsonElement[] cmeRows = cmeDocument.RootElement.EnumerateArray().ToArray();
            if (cmeRows.Length != 2 ||
                cmeRows[0].GetProperty("id").GetString() != "2026-08-30T12:00:00-CME-002")
            {
                return 66;
            }

            // The faster later CME (1000 vs 500) must be marked as overtaking CME-001, with the
            // catch time given as a string (67).
            if (cmeRows[0].GetProperty("interaction").GetString() != "overtaking" ||
                cmeRows[0].GetProperty("interactsWith").GetString() !=
                    "2026-08-30T00:00:00-CME-001" ||
                cmeRows[0].GetProperty("catchTime").ValueKind != JsonValueKind.String)
            {
                return 67;
            }

            // Both CMEs carry Earth-directed model runs, so the interaction must be flagged as
            // Earth-relevant (85).
            if (!cmeRows[0].GetProperty("interactionEarthRelevant").GetBoolean())
            {
                return 85;
            }

            // Arrivals on 2 September lie after "now", so the status is "enroute" with both ends
            // of an arrival window filled (68).
            if (cmeRows[0].GetProperty("status").GetString() != "enroute" ||
                cmeRows[0].GetProperty("arrivalWindowStart").ValueKind != JsonValueKind.String ||
                cmeRows[0].GetProperty("arrivalWindowEnd").ValueKind != JsonValueKind.String)
            {
                return 68;
            }

            // Embeds the parser's own output as the cmes array, so the valid case checks that
            // parsing and validation agree. The mutations then edit the serialized fields by exact
            // text.
            string validCmeJson = trimmedCanonicalJson[..^1] + ",\"cmes\":" +
                cmeDocument.RootElement.GetRawText() + "}";
            string implausibleSpeed = validCmeJson.Replace(
                "\"speed\":1000",
                "\"speed\":9000",
                StringComparison.Ordinal);
            string invalidOptionalActiveRegion = validCmeJson.Replace(
                "\"activeRegion\":null",
                "\"activeRegion\":12.5",
                StringComparison.Ordinal);
            string zeroOptionalActiveRegion = validCmeJson.Replace(
                "\"activeRegion\":null",
                "\"activeRegion\":0",
                StringComparison.Ordinal);
            string invalidInteractionCombination = validCmeJson.Replace(
                "\"interaction\":\"overtaking\"",
                "\"interaction\":\"none\"",
                StringComparison.Ordinal);
            string invalidEarthRelevanceType = validCmeJson.Replace(
                "\"interactionEarthRelevant\":true",
                "\"interactionEarthRelevant\":\"igen\"",
                StringComparison.Ordinal);
            // Speed 9000, a fractional or zero active region, interaction "none" left next to a
            // partner, and a string for Earth relevance must each fail (115).
            if (!SpaceWeatherService.HasCompleteCoreData(validCmeJson) ||
                SpaceWeatherService.HasCompleteCoreData(implausibleSpeed) ||
                SpaceWeatherService.HasCompleteCoreData(
                    invalidOptionalActiveRegion) ||
                SpaceWeatherService.HasCompleteCoreData(
                    zeroOptionalActiveRegion) ||
                SpaceWeatherService.HasCompleteCoreData(
                    invalidInteractionCombination) ||
                SpaceWeatherService.HasCompleteCoreData(
                    invalidEarthRelevanceType))
            {
                return 115;
            }

            using JsonDocument donkiHistory = JsonDocument.Parse(
                SpaceWeatherService.MergeDonkiHistoryForTest(
                    """
                    [{"activityID":"old","startTime":"2026-07-01T00:00:00Z"},{"activityID":"same","startTime":"2026-08-20T00:00:00Z","note":"régi"}]
                    """,
                    """
                    [{"activityID":"same","startTime":"2026-08-20T00:00:00Z","note":"friss"},{"activityID":"new","startTime":"2026-08-31T00:00:00Z"},
                     {"activityID":"future","startTime":"2026-09-02T00:00:00Z"}]
                    """,
                    new DateTimeOffset(2026, 9, 1, 0, 0, 0, TimeSpan.Zero)));
            // With "now" on 1 September, the July row falls out of the window and the 2 September
            // row lies in the future. Only "same" and "new" remain (69).
            JsonElement[] donkiMerged = donkiHistory.RootElement.EnumerateArray().ToArray();
            if (donkiMerged.Length != 2 ||
                donkiMerged.Any(row => row.GetProperty("activityID").GetString() == "old"))
            {
                return 69;
            }

            // When both inputs share an activityID, the fresh copy replaces the stored one, so its
            // note must be "friss" (70).
            if (donkiMerged.Single(row => row.GetProperty("activityID").GetString() == "same")
                    .GetProperty("note").GetString() != "friss")
            {
                return 70;
            }

            // Three inputs share the last two arguments. The weak case has low speeds and no
            // compression; the other two differ only in the fifth argument (25 vs 80).
            HighSpeedStreamModel weakHighSpeed = SpaceWeatherService.ClassifyHighSpeedStream(
                390, 370, 20, false, 0, null, "teszt");
            HighSpeedStreamModel possibleCoronalHole = SpaceWeatherService.ClassifyHighSpeedStream(
                625, 390, 180, true, 25, null, "teszt");
            HighSpeedStreamModel shockDrivenStream = SpaceWeatherService.ClassifyHighSpeedStream(
                625, 390, 180, true, 80, null, "teszt");
            // A small rise at 390 should stay "quiet" and must not claim a coronal-hole origin
            // (80).
            if (weakHighSpeed.Level != "quiet" ||
                weakHighSpeed.PossibleCoronalHoleOrigin)
            {
                return 80;
            }

            // The 625 case with a 180-minute rise and compression must be "active" with high
            // confidence and a possible coronal-hole origin (81).
            if (possibleCoronalHole.Level != "active" ||
                possibleCoronalHole.Confidence != "high" ||
                !possibleCoronalHole.PossibleCoronalHoleOrigin)
            {
                return 81;
            }

            // Raising only the fifth argument to 80 must remove the coronal-hole origin while the
            // speed profile stays the same (82).
            if (shockDrivenStream.PossibleCoronalHoleOrigin)
            {
                return 82;
            }

            // With threshold 450 and "now" at 10:00, the samples at 10:00, 09:59 and 09:58 form an
            // unbroken run, so the answer is 2 minutes. The 09:30 sample lies beyond a gap and
            // must not stretch the run to 30.
            if (SpaceWeatherService.SustainedSpeedMinutesForTest(
                    """
                    [{"time_tag":"2026-09-05T10:00:00Z","proton_speed":600},
                     {"time_tag":"2026-09-05T09:59:00Z","proton_speed":590},
                     {"time_tag":"2026-09-05T09:58:00Z","proton_speed":580},
                     {"time_tag":"2026-09-05T09:30:00Z","proton_speed":570}]
                    """,
                    new DateTimeOffset(2026, 9, 5, 10, 0, 0, TimeSpan.Zero), 450) != 2)
            {
                return 95;
            }

            // Identical measurements score 75 without the final flag and 100 with it, so the flag
            // adds weight on top of the same inputs (96).
            if (SpaceWeatherService.CalculateShockScoreForTest(50, 2.5, 8, 2.5, -12, false) != 75 ||
                SpaceWeatherService.CalculateShockScoreForTest(50, 2.5, 8, 2.5, -12, true) != 100)
            {
                return 96;
            }

            using JsonDocument streamDocument = JsonDocument.Parse(
                SpaceWeatherService.SerializeHighSpeedStreamForTest(possibleCoronalHole));
            // The serialized stream must use the camel-case name "level" and not also carry
            // "Level", which the page-side data check depends on (83).
            if (!streamDocument.RootElement.TryGetProperty("level", out JsonElement streamLevel) ||
                streamLevel.GetString() != "active" ||
                streamDocument.RootElement.TryGetProperty("Level", out _))
            {
                return 83;
            }

            using JsonDocument flareDocument = JsonDocument.Parse(
                SpaceWeatherService.ParseFlaresForTest("""
                [{"max_time":"2026-09-04T10:10:00Z","max_class":"M2.5","max_xrlong":0.000025,
                  "begin_time":"2026-09-04T10:00:00Z","end_time":"2026-09-04T10:20:00Z",
                  "satellite":19},
                 {"max_time":"2026-09-04T10:10:00Z","max_class":"M1.0",
                  "max_xrlong":0.00001,"satellite":18},
                 {"max_time":"hibás","max_class":"X9.9",
                  "max_xrlong":0.00099,"satellite":19},
                 {"max_time":"2026-09-04T12:00:00Z","max_class":"X1.0",
                  "max_xrlong":0.0001,"satellite":19}]
                """, new DateTimeOffset(2026, 9, 4, 10, 15, 0, TimeSpan.Zero)));
            // With "now" at 10:15, the bad time and the 12:00 flare in the future are dropped. The
            // two 10:10 reports merge into one row that keeps M2.5 from satellite 19 (84).
            JsonElement[] flareRows = flareDocument.RootElement.EnumerateArray().ToArray();
            if (flareRows.Length != 1 ||
                flareRows[0].GetProperty("flareClass").GetString() != "M2.5" ||
                flareRows[0].GetProperty("satellite").GetDouble() != 19)
            {
                return 84;
            }

            using JsonDocument inconsistentFlareDocument = JsonDocument.Parse(
                SpaceWeatherService.ParseFlaresForTest(
                    $$"""
                    [{"max_time":"2026-09-04T10:10:00Z","begin_time":"2026-09-04T11:00:00Z",
                      "end_time":"2026-09-04T09:00:00Z","max_class":"{{new string('X', 33)}}",
                      "max_xrlong":0.0001,"satellite":101}]
                    """,
                    new DateTimeOffset(2026, 9, 4, 10, 15, 0, TimeSpan.Zero)));
            // A report with the begin after the peak, the end before it, a 33-character class and
            // satellite 101 is kept, but cleaned. The class is rebuilt from flux 0.0001 as X1.0,
            // and the satellite and both bounding times become null (129).
            JsonElement inconsistentFlare = inconsistentFlareDocument.RootElement
                .EnumerateArray().Single();
            if (inconsistentFlare.GetProperty("flareClass").GetString() != "X1.0" ||
                inconsistentFlare.GetProperty("satellite").ValueKind !=
                    JsonValueKind.Null ||
                inconsistentFlare.GetProperty("beginTime").ValueKind !=
                    JsonValueKind.Null ||
                inconsistentFlare.GetProperty("endTime").ValueKind !=
                    JsonValueKind.Null)
            {
                return 129;
            }

            // Class boundaries follow the decade of the flux: 1e-4 is X1.0, 1e-5 M1.0, 1e-6 C1.0,
            // 1e-7 B1.0 and 1e-8 A1.0. Just below X, 9.999e-5 / 1e-5 = 9.999 rounds to one decimal
            // as M10.0, not X1.0 (150).
            if (SpaceWeatherService.FlareClassFromFluxForTest(0.0001) != "X1.0" ||
                SpaceWeatherService.FlareClassFromFluxForTest(9.999e-5) != "M10.0" ||
                SpaceWeatherService.FlareClassFromFluxForTest(1e-5) != "M1.0" ||
                SpaceWeatherService.FlareClassFromFluxForTest(1e-6) != "C1.0" ||
                SpaceWeatherService.FlareClassFromFluxForTest(1e-7) != "B1.0" ||
                SpaceWeatherService.FlareClassFromFluxForTest(1e-8) != "A1.0")
            {
                return 150;
            }

            using JsonDocument remoteOvertakingDocument = JsonDocument.Parse(
                SpaceWeatherService.ParseCmesForTest("""
                [{"activityID":"a","startTime":"2026-09-01T00:00:00Z","cmeAnalyses":[{"speed":500,"latitude":5,"longitude":10,"halfAngle":45}]},
                 {"activityID":"b","startTime":"2026-09-01T12:00:00Z","cmeAnalyses":[{"speed":1000,"latitude":7,"longitude":12,"halfAngle":50}]}]
                """, new DateTimeOffset(2026, 9, 2, 0, 0, 0, TimeSpan.Zero)));
            // Same geometry as before but with no model runs or 21.5 solar-radius times: an
            // overtaking pair is still found, yet it must not be marked Earth-relevant (86).
            JsonElement overtakingRow = remoteOvertakingDocument.RootElement.EnumerateArray()
                .First(row => row.GetProperty("interaction").GetString() == "overtaking");
            if (overtakingRow.GetProperty("interactionEarthRelevant").GetBoolean())
            {
                return 86;
            }

            using JsonDocument duplicateCmeDocument = JsonDocument.Parse(
                SpaceWeatherService.ParseCmesForTest("""
                [{"activityID":"same","startTime":"2026-09-01T00:00:00Z","cmeAnalyses":[{"speed":500,"latitude":5,"longitude":10,"halfAngle":45,"time21_5":"2026-09-01T01:00:00Z","enlilList":[{"estimatedShockArrivalTime":"2026-08-31T20:00:00Z"}]}]},
                 {"activityID":"same","startTime":"2026-09-01T00:00:00Z","cmeAnalyses":[{"speed":600,"latitude":5,"longitude":10,"halfAngle":45,"time21_5":"2026-09-01T02:00:00Z","enlilList":[{"estimatedShockArrivalTime":"2026-08-31T20:00:00Z"}]}]},
                 {"activityID":"future","startTime":"2026-09-03T00:00:00Z","cmeAnalyses":[{"speed":900,"latitude":0,"longitude":0,"halfAngle":90}]}]
                """, new DateTimeOffset(2026, 9, 2, 0, 0, 0, TimeSpan.Zero)));
            // The two rows sharing activityID "same" collapse to one holding the later speed, 600.
            // Its listed arrival (31 August 20:00) falls before its own start, so impact is "none"
            // and arrivalTime null. The 3 September CME lies after "now" and is dropped (93).
            JsonElement[] duplicateCmeRows = duplicateCmeDocument.RootElement.EnumerateArray().ToArray();
            if (duplicateCmeRows.Length != 1 ||
                duplicateCmeRows[0].GetProperty("speed").GetDouble() != 600 ||
                duplicateCmeRows[0].GetProperty("impact").GetString() != "none" ||
                duplicateCmeRows[0].GetProperty("arrivalTime").ValueKind != JsonValueKind.Null)
            {
                return 93;
            }

            using JsonDocument oversizedTextDocument = JsonDocument.Parse(
                SpaceWeatherService.ParseCmesForTest(
                    $$"""
                    [{"activityID":"valid","startTime":"2026-09-01T00:00:00Z","sourceLocation":"{{new string('S', 101)}}","cmeAnalyses":[{"speed":500,"type":"{{new string('T', 41)}}","note":"{{new string('N', 1001)}}"}]},{"startTime":"2026-09-01T01:00:00Z","cmeAnalyses":[{"speed":600}]}]
                    """,
                    new DateTimeOffset(2026, 9, 2, 0, 0, 0, TimeSpan.Zero)));
            // A 101-character sourceLocation and a 41-character type become null, and a
            // 1,001-character note becomes an empty string. The second CME has no activityID and
            // is dropped, leaving one row (130).
            JsonElement oversizedTextRow = oversizedTextDocument.RootElement
                .EnumerateArray().Single();
            if (oversizedTextRow.GetProperty("id").GetString() != "valid" ||
                oversizedTextRow.GetProperty("sourceLocation").ValueKind != JsonValueKind.Null ||
                oversizedTextRow.GetProperty("type").ValueKind != JsonValueKind.Null ||
                oversizedTextRow.GetProperty("note").GetString() != "")
            {
                return 130;
            }

            using JsonDocument antimeridianDocument = JsonDocument.Parse(
                SpaceWeatherService.ParseCmesForTest("""
                [{"activityID":"west","startTime":"2026-09-01T00:00:00Z","cmeAnalyses":[{"speed":500,"latitude":5,"longitude":179,"halfAngle":40}]},
                 {"activityID":"east","startTime":"2026-09-01T12:00:00Z","cmeAnalyses":[{"speed":1000,"latitude":6,"longitude":-179,"halfAngle":40}]}]
                """, new DateTimeOffset(2026, 9, 2, 0, 0, 0, TimeSpan.Zero)));
            // Longitudes 179 and -179 are only 2 degrees apart across the ±180 line. If angular
            // distance did not wrap, these CMEs would look 358 degrees apart and no overtaking
            // would be found (94).
            if (!antimeridianDocument.RootElement.EnumerateArray()
                    .Any(row => row.GetProperty("interaction").GetString() == "overtaking"))
            {
                return 94;
            }

            using JsonDocument nearestCatchDocument = JsonDocument.Parse(
                SpaceWeatherService.ParseCmesForTest("""
                [{"activityID":"slow","startTime":"2026-09-01T00:00:00Z","cmeAnalyses":[{"speed":400,"latitude":4,"longitude":5,"halfAngle":35}]},
                 {"activityID":"middle","startTime":"2026-09-01T06:00:00Z","cmeAnalyses":[{"speed":500,"latitude":5,"longitude":6,"halfAngle":35}]},
                 {"activityID":"fast","startTime":"2026-09-01T12:00:00Z","cmeAnalyses":[{"speed":1000,"latitude":6,"longitude":7,"halfAngle":35}]}]
                """, new DateTimeOffset(2026, 9, 2, 0, 0, 0, TimeSpan.Zero)));
            // At constant speeds, "fast" (1000, from 12:00) reaches "middle" (500, from 06:00)
            // when 1000×6 h equals 500×12 h, at 18:00. It would reach "slow" (400, from 00:00)
            // only at 20:00, when 1000×8 h equals 400×20 h, so the nearest catch is middle at
            // 18:00 (100).
            JsonElement fastRow = nearestCatchDocument.RootElement.EnumerateArray()
                .Single(row => row.GetProperty("id").GetString() == "fast");
            if (fastRow.GetProperty("interactsWith").GetString() != "middle" ||
                fastRow.GetProperty("catchTime").GetString() !=
                    "2026-09-01T18:00:00.0000000+00:00")
            {
                return 100;
            }

            // The cooldown key keeps host, path and endpoint but drops scheme and query, so every
            // CME request shares one cooldown whatever its start date (101).
            if (SpaceWeatherService.DonkiApiBaseForTest !=
                    "https://ccmc.gsfc.nasa.gov/DONKI-API/get" ||
                SpaceWeatherService.SourceCooldownKeyForTest(
                    SpaceWeatherService.DonkiApiBaseForTest + "/CME?startDate=2026-10-04") !=
                    "ccmc.gsfc.nasa.gov/DONKI-API/get/CME")
            {
                return 101;
            }

            // The flare endpoint must get its own key, separate from CME, so a cooldown on one
            // does not block the other (146).
            if (SpaceWeatherService.SourceCooldownKeyForTest(
                    SpaceWeatherService.DonkiApiBaseForTest + "/FLR?startDate=2026-10-08") !=
                "ccmc.gsfc.nasa.gov/DONKI-API/get/FLR")
            {
                return 146;
            }

            using JsonDocument donkiFlareDocument = JsonDocument.Parse(
                SpaceWeatherService.ParseDonkiFlaresForTest("""
                [{"flrID":"2026-09-05T10:00:00-FLR-001","peakTime":"2026-09-05T10:05:00Z","classType":"M3.2","activeRegionNum":4524,"sourceLocation":"N12W34"},
                 {"flrID":"2026-09-05T10:00:00-FLR-001","peakTime":"2026-09-05T10:05:00Z","classType":"C1.0","activeRegionNum":4524},
                 {"flrID":"old","peakTime":"2026-09-01T10:00:00Z","classType":"X1.0","activeRegionNum":9999},
                 {"flrID":"future","peakTime":"2026-09-06T00:06:00Z","classType":"X1.0","activeRegionNum":4525},
                 {"flrID":"bad-class","peakTime":"2026-09-05T11:00:00Z","classType":"óriási","activeRegionNum":4524},
                 {"flrID":"bad-region","peakTime":"2026-09-05T12:00:00Z","classType":"C2.1","activeRegionNum":0}]
                """, new DateTimeOffset(2026, 9, 6, 0, 0, 0, TimeSpan.Zero)));
            // With "now" on 6 September 00:00, the older 1 September flare, the 00:06 flare in the
            // future and the unparseable class are dropped. The duplicated FLR-001 rows merge into
            // one that keeps region 4524 and location N12W34. Region 0 survives only as null. Rows
            // come newest first: the 12:00 C2.1 before the 10:05 event (147).
            JsonElement[] donkiFlareRows = donkiFlareDocument.RootElement.EnumerateArray().ToArray();
            if (donkiFlareRows.Length != 2 ||
                donkiFlareRows[0].GetProperty("flareClass").GetString() != "C2.1" ||
                donkiFlareRows[0].GetProperty("activeRegion").ValueKind != JsonValueKind.Null ||
                donkiFlareRows[1].GetProperty("activeRegion").GetInt32() != 4524 ||
                donkiFlareRows[1].GetProperty("sourceLocation").GetString() != "N12W34")
            {
                return 147;
            }

            // Source lists of 0 to 5000 CMEs are accepted; 5001 or a negative count are refused
            // (131).
            if (!SpaceWeatherService.IsAllowedCmeSourceCount(0) ||
                !SpaceWeatherService.IsAllowedCmeSourceCount(5000) ||
                SpaceWeatherService.IsAllowedCmeSourceCount(5001) ||
                SpaceWeatherService.IsAllowedCmeSourceCount(-1))
            {
                return 131;
            }

            // The DONKI flare list uses the same 0–5000 window (148).
            if (!SpaceWeatherService.IsAllowedDonkiFlareSourceCount(0) ||
                !SpaceWeatherService.IsAllowedDonkiFlareSourceCount(5000) ||
                SpaceWeatherService.IsAllowedDonkiFlareSourceCount(5001) ||
                SpaceWeatherService.IsAllowedDonkiFlareSourceCount(-1))
            {
                return 148;
            }

            // The nested limits accept 100 for the first count and 500 for the others. All zeros
            // must be refused, as must 101 in the first position or 501 in the second. Pairwise
            // interaction checks are capped at 200 candidates (134).
            if (!SpaceWeatherService.AreCmeNestedCountsAllowedForTest(
                    100, 500, 500, 500) ||
                SpaceWeatherService.AreCmeNestedCountsAllowedForTest(0, 0, 0, 0) ||
                SpaceWeatherService.AreCmeNestedCountsAllowedForTest(101, 0, 0, 0) ||
                SpaceWeatherService.AreCmeNestedCountsAllowedForTest(1, 501, 0, 0) ||
                SpaceWeatherService.MaximumCmeInteractionCandidatesForTest != 200)
            {
                return 134;
            }

            // The key appears both in the URL and on its own in the message; the result must
            // mention neither the key nor "api_key", and must be at most 160 characters (118).
            string redactedError = SpaceWeatherService.SafeErrorMessageForTest(
                "https://example.invalid/legacy?startDate=2026-09-01&api_key=" +
                "SZEMELYES_TESZTKULCS_1234567890",
                "Hiba a következő címen: https://example.invalid/legacy?startDate=2026-09-01" +
                "&api_key=SZEMELYES_TESZTKULCS_1234567890; kulcs: SZEMELYES_TESZTKULCS_1234567890");
            if (redactedError.Contains("SZEMELYES", StringComparison.Ordinal) ||
                redactedError.Contains("api_key", StringComparison.OrdinalIgnoreCase) ||
                redactedError.Length > 160)
            {
                return 118;
            }

            // Process-output redaction keeps the parameter name and the following "&startDate" but
            // swaps the value for "[API key hidden]" (119).
            string redactedPlainProcessOutput = App.RedactSensitiveTextForTest(
                "GET https://example.invalid/legacy?api_key=" +
                "SZEMELYES_TESZTKULCS_1234567890&startDate=2026-09-01");
            if (redactedPlainProcessOutput.Contains("SZEMELYES", StringComparison.Ordinal) ||
                !redactedPlainProcessOutput.Contains(
                    "api_key=[API key hidden]&startDate",
                    StringComparison.Ordinal))
            {
                return 119;
            }

            // A 200,000-character entry must be cut to exactly 131,072 characters. The start (with
            // the key already hidden) and the "-VEGE" end are kept, and a notice marks the omitted
            // middle (141).
            string boundedLogEntry = App.SanitizeLogEntryForTest(
                "ELEJE-api_key=SZEMELYES_TESZTKULCS_1234567890&x=1-" +
                new string('L', 200_000) + "-VEGE");
            if (boundedLogEntry.Length != 131_072 ||
                !boundedLogEntry.StartsWith(
                    "ELEJE-api_key=[API key hidden]&x=1-",
                    StringComparison.Ordinal) ||
                !boundedLogEntry.EndsWith("-VEGE", StringComparison.Ordinal) ||
                !boundedLogEntry.Contains(
                    "middle of an excessively long log entry omitted",
                    StringComparison.Ordinal) ||
                boundedLogEntry.Contains("SZEMELYES", StringComparison.Ordinal))
            {
                return 141;
            }

            // A 97-character wind source name is replaced by "unknown" before the two names are
            // joined with " / ", keeping the result at most 200 characters (136).
            string source = SpaceWeatherService.SourceForTest(
                "{\"source\":\"" + new string('W', 97) + "\"}",
                "{\"source\":\"NOAA DSCOVR\"}");
            if (source != "unknown / NOAA DSCOVR" || source.Length > 200)
            {
                return 136;
            }

            // Names match after dropping a "NOAA " prefix and punctuation, as with "NOAA SOLAR-1"
            // vs "SOLAR1". DSCOVR vs ACE do not match, "SPACE" must not match "ACE" even though it
            // ends with it, and a missing source never matches (158).
            if (!SpaceWeatherService.SourcesAlignedForTest(
                    "{\"source\":\"NOAA SOLAR-1\"}",
                    "{\"source\":\"SOLAR1\"}") ||
                !SpaceWeatherService.SourcesAlignedForTest(
                    "{\"source\":\"DSCOVR\"}",
                    "{\"source\":\"NOAA DSCOVR\"}") ||
                !SpaceWeatherService.SourcesAlignedForTest(
                    "{\"source\":\"ACE\"}",
                    "{\"source\":\"NOAA ACE\"}") ||
                SpaceWeatherService.SourcesAlignedForTest(
                    "{\"source\":\"DSCOVR\"}",
                    "{\"source\":\"ACE\"}") ||
                SpaceWeatherService.SourcesAlignedForTest(
                    "{\"source\":\"SPACE\"}",
                    "{\"source\":\"ACE\"}") ||
                SpaceWeatherService.SourcesAlignedForTest(
                    "{}",
                    "{\"source\":\"SOLAR1\"}"))
            {
                return 158;
            }

            // 75 lies within 0–100 and is returned as is, while 999 lies outside and must come
            // back as 0 (137).
            double boundedQuality = SpaceWeatherService.BoundedNumberOrDefaultForTest(
                "{\"quality\":75}", "quality", 0, 100, 0);
            double invalidQuality = SpaceWeatherService.BoundedNumberOrDefaultForTest(
                "{\"quality\":999}", "quality", 0, 100, 0);
            if (boundedQuality != 75 || invalidQuality != 0)
            {
                return 137;
            }

            using JsonDocument coordinateDocument = JsonDocument.Parse(
                SpaceWeatherService.CoordinatesForTest("""
                {"coordinates":[[20,65,40],[-340,65,40],[20,65,40],[380,65,40],[20,95,40],[20,65,140],[20,44,80],["hibás",65,40]]}
                """));
            // Of eight points only the first [20,65,40] survives. The -340 and 380 first values,
            // latitude 95, value 140, the repeated first point, [20,44,80] and the string entry
            // are all dropped (103).
            if (coordinateDocument.RootElement.GetArrayLength() != 1 ||
                coordinateDocument.RootElement[0][2].GetDouble() != 40)
            {
                return 103;
            }

            // A valid object needs a parseable observation time and at least one point. A bad
            // time, an empty point list, a forecast time earlier than the observation, and an
            // object carrying only a forecast two days ahead must each be refused (104).
            if (!SpaceWeatherService.IsValidOvationObjectForTest("""{"Observation Time":"2026-09-05T10:00:00Z","coordinates":[[20,65,40]]}""") ||
                SpaceWeatherService.IsValidOvationObjectForTest("""{"Observation Time":"hibás","coordinates":[[20,65,40]]}""") ||
                SpaceWeatherService.IsValidOvationObjectForTest("""{"Observation Time":"2026-09-05T10:00:00Z","coordinates":[]}""") ||
                SpaceWeatherService.IsValidOvationObjectForTest("""{"Observation Time":"2026-09-05T10:00:00Z","Forecast Time":"2026-09-05T09:00:00Z","coordinates":[[20,65,40]]}""") ||
                SpaceWeatherService.IsValidOvationObjectForTest($$"""{"Forecast Time":"{{DateTimeOffset.UtcNow.AddDays(2):O}}","coordinates":[[20,65,40]]}"""))
            {
                return 104;
            }

            DateTimeOffset cacheNow = new(2026, 9, 5, 12, 0, 0, TimeSpan.Zero);
            // A cache stamp may run up to 5 minutes ahead of "now", covering clock skew; 6 minutes
            // ahead is implausible (106).
            if (!SpaceWeatherService.IsPlausibleCacheTimestamp(
                    cacheNow.AddMinutes(5), cacheNow) ||
                SpaceWeatherService.IsPlausibleCacheTimestamp(
                    cacheNow.AddMinutes(6), cacheNow))
            {
                return 106;
            }

            // With a 24-hour limit the age is inclusive: exactly 24 hours is usable, 25 hours is
            // not. A stamp 6 minutes ahead fails too (110).
            if (!SpaceWeatherService.IsUsableCacheTimestamp(
                    cacheNow.AddHours(-24), cacheNow, TimeSpan.FromHours(24)) ||
                SpaceWeatherService.IsUsableCacheTimestamp(
                    cacheNow.AddHours(-25), cacheNow, TimeSpan.FromHours(24)) ||
                SpaceWeatherService.IsUsableCacheTimestamp(
                    cacheNow.AddMinutes(6), cacheNow, TimeSpan.FromHours(24)))
            {
                return 110;
            }

            // Future stamps count as 0 minutes old and 90 minutes back gives 90, while MinValue
            // saturates at int.MaxValue instead of overflowing (132).
            if (SpaceWeatherService.ElapsedMinutesForTest(cacheNow.AddMinutes(5), cacheNow) != 0 ||
                SpaceWeatherService.ElapsedMinutesForTest(cacheNow.AddMinutes(-90), cacheNow) != 90 ||
                SpaceWeatherService.ElapsedMinutesForTest(DateTimeOffset.MinValue, cacheNow) != int.MaxValue)
            {
                return 132;
            }

            using JsonDocument outlookDocument = JsonDocument.Parse(
                SpaceWeatherService.ParseOutlook27ForTest("""
                :Issued: 2026 Sep 04 1200 UTC
                2026 Sep 06 110 20 4
                2026 Sep 05 90 3 1
                2026 Sep 05 100 5 2
                érvénytelen
                """));
            // Lines hold date, solar flux, Ap and Kp. The unparseable line is skipped, and of the
            // two 5 September rows the later one (flux 100) replaces the first. Points come
            // ascending by date, so 6 September with Kp 4 is second, and the ":Issued:" line
            // becomes 12:00 UTC (88).
            if (outlookDocument.RootElement.GetProperty("points").GetArrayLength() != 2 ||
                outlookDocument.RootElement.GetProperty("points")[0].GetProperty("solarFlux").GetDouble() != 100 ||
                outlookDocument.RootElement.GetProperty("points")[1].GetProperty("kp").GetDouble() != 4 ||
                outlookDocument.RootElement.GetProperty("issuedAt").GetString() !=
                    "2026-09-04T12:00:00.0000000+00:00")
            {
                return 88;
            }

            // Twenty well-formed daily lines are accepted by the strict validator.
            string maximumOutlook = ":Issued: 2026 Sep 04 1200 UTC\n" + string.Join('\n',
                Enumerable.Range(1, 20).Select(day => $"2026 Sep {day} 100 5 2"));
            // The parser above tolerated the bad line and the repeated date, but the validator
            // must reject that text. It must also reject an HTML error page and values of 999 999
            // 99 (89).
            if (!SpaceWeatherService.IsValidOutlookTextForTest(maximumOutlook) ||
                SpaceWeatherService.IsValidOutlookTextForTest("""
                :Issued: 2026 Sep 04 1200 UTC
                2026 Sep 06 110 20 4
                2026 Sep 05 90 3 1
                2026 Sep 05 100 5 2
                érvénytelen
                """) ||
                SpaceWeatherService.IsValidOutlookTextForTest("<html>átmeneti hiba</html>") ||
                SpaceWeatherService.IsValidOutlookTextForTest(
                    maximumOutlook.Replace("100 5 2", "999 999 99", StringComparison.Ordinal)))
            {
                return 89;
            }

            DateTimeOffset solarNow = new(2026, 9, 5, 12, 0, 0, TimeSpan.Zero);
            using JsonDocument solarDocument = JsonDocument.Parse(
                SpaceWeatherService.SolarSummaryForTest("""
                {"time_tag":"2026-09-05T10:00:00Z","flux":155}
                """, """
                2026 09 05 140 111 0
                2026 09 04 130 99 0
                """, solarNow));
            using JsonDocument arraySolarDocument = JsonDocument.Parse(
                SpaceWeatherService.SolarSummaryForTest("""
                [{"time_tag":"2026-09-05T11:00:00Z","flux":160},
                 {"time_tag":"2026-09-05T09:00:00Z","flux":150}]
                """, """
                2026 09 05 140 111 0
                """, solarNow));
            // For a single object the flux comes straight from it (155), and the sunspot number
            // comes from the 5 September text row (111). For an array the newest sample, 11:00
            // with 160, wins over 09:00.
            if (solarDocument.RootElement.GetProperty("flux").GetDouble() != 155 ||
                solarDocument.RootElement.GetProperty("sunspots").GetDouble() != 111 ||
                arraySolarDocument.RootElement.GetProperty("flux").GetDouble() != 160)
            {
                return 134;
            }
            // Reached only when every check has passed; by now the scratch folder has already been
            // removed.
            return 0;
        }
        catch (Exception exception)
        {
            // The exception is logged before returning, and 99 replaces the code of whichever
            // check was running when it was thrown.
            App.WriteCrash(exception);
            return 99;
        }
    }

    /// <summary>
    /// Entry point for callers outside this class; it checks the installed package in the base
    /// directory and returns the same codes as the private overload.
    /// </summary>
    internal static int VerifyPackageIntegrity()
    {
        return VerifyPackageIntegrity(Path.GetFullPath(AppContext.BaseDirectory));
    }

    /// <summary>
    /// Returns 0 when every manifest entry is well formed, points inside root, exists once and
    /// hashes correctly, and every non-mutable file under root is listed. Otherwise it returns 46,
    /// 47, 48, 49 or 50, or 99 on an exception, stopping at the first problem. Entries are checked
    /// in file order.
    /// </summary>
    private static int VerifyPackageIntegrity(string root)
    {
        try
        {
            string manifestPath = Path.Combine(root, "MANIFEST.sha256");
            if (!File.Exists(manifestPath))
            {
                return 47;
            }

            // The lazy walk is materialised once so the reparse-point test and the unlisted-file
            // test below see the same snapshot of the tree.
            var entries = EnumeratePackageEntries(root).ToArray();
            // A junction or symbolic link anywhere in the walked tree rejects the package with 47
            // before any manifest line is read.
            bool rootContainsReparsePoint = entries.Any(entry => entry.isReparsePoint);
            if (rootContainsReparsePoint)
            {
                return 47;
            }

            // A trailing separator keeps a sibling such as "C:\app2" from passing the prefix test
            // for root "C:\app", and the TrimEnd avoids a doubled separator when the base
            // directory already ends with one.
            string rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
            // Full paths are compared ignoring case, so two lines naming the same file with
            // different case or with "./" segments count as duplicates and give 47.
            HashSet<string> manifestFiles = new(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in File.ReadAllLines(manifestPath))
            {
                // Each line must follow the sha256sum text layout: 64 hex digits, two spaces, then
                // at least one character of path, so 67 characters is the minimum. A blank line is
                // too short and gives 46.
                if (entry.Length < 67 || entry[64] != ' ' || entry[65] != ' ')
                {
                    return 46;
                }

                string hash = entry[..64];
                // Uri.IsHexDigit accepts both cases, matching the case-insensitive hash comparison
                // below.
                if (hash.Any(character => !Uri.IsHexDigit(character)))
                {
                    return 46;
                }

                string relative = entry[66..];
                // Paths must be relative and use forward slashes; a drive-qualified path or any
                // backslash is malformed (46) rather than merely missing.
                if (string.IsNullOrWhiteSpace(relative) ||
                    Path.IsPathFullyQualified(relative) ||
                    relative.Contains('\\', StringComparison.Ordinal))
                {
                    return 46;
                }

                string localRelative = relative.Replace('/', Path.DirectorySeparatorChar);
                // An entry such as "../other.dll" resolves outside root and gives 47, as do a
                // second mention of the same file and a file that does not exist.
                string absolute = Path.GetFullPath(Path.Combine(root, localRelative));
                if (!absolute.StartsWith(rootWithSeparator,
                        StringComparison.OrdinalIgnoreCase) ||
                    !manifestFiles.Add(absolute) ||
                    !File.Exists(absolute))
                {
                    return 47;
                }

                using FileStream stream = File.OpenRead(absolute);
                // The stream is disposed at the end of each iteration, so at most one package file
                // is open at a time.
                string actual = Convert.ToHexString(
                        System.Security.Cryptography.SHA256.HashData(stream))
                    .ToLowerInvariant();
                if (!actual.Equals(hash, StringComparison.OrdinalIgnoreCase))
                {
                    return 48;
                }
            }

            // A manifest with no lines lists nothing to vouch for, so it gives 49 rather than
            // passing.
            if (manifestFiles.Count == 0)
            {
                return 49;
            }

            // Every file yielded by the walk, apart from the manifest itself and anything under
            // top-level data or logs, must appear in the manifest. GetFullPath gives it the same
            // form as the manifest set's keys.
            bool unexpectedFile = entries
                .Where(entry => !entry.isDirectory)
                .Select(entry => entry.path)
                .Where(path => !path.Equals(manifestPath,
                    StringComparison.OrdinalIgnoreCase))
                .Where(path => !IsMutableApplicationFile(root, path))
                .Any(path => !manifestFiles.Contains(Path.GetFullPath(path)));
            return unexpectedFile ? 50 : 0;
        }
        catch
        {
            return 99;
        }
    }

    /// <summary>
    /// Depth-first walk of root using an explicit stack. Every file and folder entry is yielded,
    /// including reparse points, but it does not descend into reparse points or into the top-level
    /// data and logs folders. The iterator is lazy, so nothing is read until the caller enumerates
    /// it.
    /// </summary>
    private static IEnumerable<(string path, bool isDirectory, bool isReparsePoint)>
        EnumeratePackageEntries(string root)
    {
        Stack<string> pending = new();
        pending.Push(root);
        while (pending.TryPop(out string? directory))
        {
            foreach (string path in Directory.EnumerateFileSystemEntries(
                         directory,
                         "*",
                         SearchOption.TopDirectoryOnly))
            {
                // Attributes are read once per entry and give both flags; this throws if an entry
                // disappears mid-walk, which the caller turns into 99.
                FileAttributes attributes = File.GetAttributes(path);
                bool isDirectory = attributes.HasFlag(FileAttributes.Directory);
                bool isReparsePoint = attributes.HasFlag(
                    FileAttributes.ReparsePoint);
                yield return (path, isDirectory, isReparsePoint);
                if (isDirectory && !isReparsePoint &&
                    !IsMutableApplicationDirectory(root, path))
                {
                    pending.Push(path);
                }
            }
        }
    }

    /// <summary>
    /// Only the exact top-level names "data" and "logs" match, ignoring case; a nested folder such
    /// as "www\data" is still walked and must be listed.
    /// </summary>
    private static bool IsMutableApplicationDirectory(string root, string path)
    {
        string relative = Path.GetRelativePath(root, path);
        return relative.Equals("data", StringComparison.OrdinalIgnoreCase) ||
            relative.Equals("logs", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches files below top-level data or logs, using the separator so a file named
    /// "database.bin" at the root does not match "data".
    /// </summary>
    private static bool IsMutableApplicationFile(string root, string path)
    {
        string relative = Path.GetRelativePath(root, path);
        return relative.StartsWith("data" + Path.DirectorySeparatorChar,
                   StringComparison.OrdinalIgnoreCase) ||
            relative.StartsWith("logs" + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }
}
