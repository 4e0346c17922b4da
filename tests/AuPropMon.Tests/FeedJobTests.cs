/*
 * Runs SpaceWeatherService end to end against feed answers written as files under FEEDS_ROOT, one
 * file per host and path. A test changes what a source returns by rewriting, deleting or
 * corrupting that file between calls. Each test lays out the answers it needs, then calls the
 * service several times on one instance, changing the files in between. That walks through fresh
 * reads, partial failures, refused content and fallback to the saved copies in the cache
 * directory. Times in the served bodies are built relative to the test's own clock so the
 * service's freshness windows accept them.
 */
using System.Globalization;
using System.Text.Json;
using Xunit;

namespace AuPropMonFull.Tests;

/// <summary>
/// The data job as the window runs it, through the stand-in feed servers (stubs/feeds.py): the
/// README's test command starts it and sets HTTPS_PROXY, SSL_CERT_FILE and FEEDS_ROOT.
/// </summary>
public sealed class FeedJobTests
{
    /// <summary>
    /// A short byte body that the image read accepts; the returned bytes are compared to it
    /// exactly, both on the fresh read and on the read from the cache.
    /// </summary>
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x04, 0x00, 0x04, 0x00, 0x03, 0x01, 0x11, 0x00, 0xFF, 0xD9];
    /// <summary>
    /// xUnit builds a new instance for every test, so an unset variable fails each test at
    /// construction with this message rather than inside a feed read.
    /// </summary>
    private readonly string _root = Environment.GetEnvironmentVariable("FEEDS_ROOT")
        ?? throw new InvalidOperationException("FEEDS_ROOT is not set: run the tests with the README's test command.");
    /// <summary>
    /// The seconds are removed here and At formats without fractions. Generated time tags therefore
    /// fall on whole minutes, so samples built a whole number of minutes apart line up minute by
    /// minute.
    /// </summary>
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow.AddSeconds(-DateTimeOffset.UtcNow.Second);

    /// <summary>
    /// Deleting the cache directory before every test means nothing saved by an earlier test can be
    /// served; the FromCache assertions rely on that.
    /// </summary>
    public FeedJobTests()
    {
        var cache = Path.Combine(AppDataPaths.DataDirectory, "cache");
        if (Directory.Exists(cache)) Directory.Delete(cache, true);
    }

    /// <summary>
    /// _now comes from UtcNow, so its clock time is UTC and the literal Z suffix is correct.
    /// </summary>
    private string At(TimeSpan offset) => _now.Add(offset).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// A string body goes out unchanged; anything else is serialised to JSON first. String
    /// arguments bind directly to the string overload.
    /// </summary>
    private void Serve(string hostAndPath, object body) =>
        Serve(hostAndPath, body as string ?? JsonSerializer.Serialize(body));

    /// <summary>
    /// hostAndPath is the request URL without its scheme, so "kp.gfz.de/app/json/index.json"
    /// becomes that relative file under FEEDS_ROOT; missing directories are created first.
    /// </summary>
    private void Serve(string hostAndPath, string body)
    {
        var path = Path.Combine(_root, hostAndPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, body);
    }

    private void ServeAllFeeds()
    {
        const string swpc = "services.swpc.noaa.gov/";
        // Ten minutes of two energy channels, of which only the long channel should survive. Its
        // flux rises to 1e-6 × 1.9 = 1.9e-6 at the newest minute, which the payload check expects
        // as the last of ten points.
        Serve(swpc + "json/goes/primary/xrays-3-day.json", Enumerable.Range(0, 10).SelectMany(index => new object[]
        {
            new { time_tag = At(TimeSpan.FromMinutes(index - 10)), flux = 1e-6 * (1 + index / 10.0), energy = "0.1-0.8nm" },
            new { time_tag = At(TimeSpan.FromMinutes(index - 10)), flux = 1e-8, energy = "0.05-0.4nm" }
        }));
        // A peak of 2.5e-5 should come out as flare class M2.5.
        Serve(swpc + "json/goes/primary/xray-flares-7-day.json", new[] { new { max_time = At(TimeSpan.FromHours(-2)), max_xrlong = 2.5e-5, begin_time = At(TimeSpan.FromMinutes(-130)), end_time = At(TimeSpan.FromMinutes(-110)), satellite = 18 } });
        // NOAA's Kp of 2.67 shares its time with GFZ's 3.333 below, and the payload is expected to
        // report the GFZ value and source.
        Serve(swpc + "products/noaa-planetary-k-index.json", new[] { new { time_tag = At(TimeSpan.FromHours(-3)), Kp = 2.67 } });
        // Two predicted rows share one time, with Kp 4.33 and 5.0, and a past observed row is
        // added. The expected series is GFZ's 3.333 followed by 5.0 carrying scale G1, so the
        // duplicate resolves to the higher row and the observed one is left out.
        Serve(swpc + "products/noaa-planetary-k-index-forecast.json", new object[]
        {
            new { time_tag = At(TimeSpan.FromHours(3)), kp = 4.33, observed = "predicted", noaa_scale = (string?)null },
            new { time_tag = At(TimeSpan.FromHours(3)), kp = 5.0, observed = "predicted", noaa_scale = "G1" },
            new { time_tag = At(TimeSpan.FromHours(-6)), kp = 1.0, observed = "observed", noaa_scale = (string?)null }
        });
        // The summary products give 515 km/s and Bz -9. Those are the metrics expected, not the
        // 520 and -10 of the newest one-minute samples below.
        Serve(swpc + "products/summary/solar-wind-speed.json", new[] { new { proton_speed = 515, time_tag = At(TimeSpan.FromMinutes(-1)) } });
        Serve(swpc + "products/summary/solar-wind-mag-field.json", new[] { new { bt = 14, bz_gsm = -9, time_tag = At(TimeSpan.FromMinutes(-1)) } });
        // The newest minute jumps from 400 to 520 km/s, 4 to 12 cm⁻³ and Bt 5 to 15 nT.
        Serve(swpc + "json/rtsw/rtsw_wind_1m.json", Enumerable.Range(1, 20).Select(age => new
        {
            time_tag = At(TimeSpan.FromMinutes(-age)), active = true, source = "DSCOVR",
            proton_speed = age == 1 ? 520 : 400, proton_density = age == 1 ? 12 : 4, overall_quality = 90
        }));
        // The Bt step from 5 to 15 gives the expected btJump of 10, just as 520 - 400 gives the
        // expected speedJump of 120.
        Serve(swpc + "json/rtsw/rtsw_mag_1m.json", Enumerable.Range(1, 20).Select(age => new
        {
            time_tag = At(TimeSpan.FromMinutes(-age)), active = true, source = "DSCOVR", bt = age == 1 ? 15 : 5, bz_gsm = age == 1 ? -10 : -1
        }));
        // Three coordinate triples go in, and the payload is expected to hold two aurora points.
        Serve(swpc + "json/ovation_aurora_latest.json", new Dictionary<string, object>
        {
            ["Observation Time"] = At(TimeSpan.FromMinutes(-10)),
            ["Forecast Time"] = At(TimeSpan.FromMinutes(20)),
            ["coordinates"] = new[] { new[] { 20, 65, 40 }, new[] { 21, 65, 3 }, new[] { -150, 70, 80 } }
        });
        Serve(swpc + "products/summary/10cm-flux.json", new { time_tag = At(TimeSpan.FromHours(-2)), flux = 152 });
        // A row dated yesterday whose second number, 120, is expected as sunspotNumber.
        Serve(swpc + "text/daily-solar-indices.txt", $"{_now.AddDays(-1):yyyy MM dd}  150  120  1000  0\n");
        // An issued line, a header and three day rows. In the first test this file is moved into
        // the cache before the service runs, so these rows reach the payload only as the saved
        // copy.
        Serve(swpc + "text/27-day-outlook.txt", $":Issued: {_now.AddDays(-1):yyyy MMM dd} 0000 UTC\n# table\n"
            + string.Join('\n', Enumerable.Range(0, 3).Select(day => $"{_now.AddDays(day):yyyy MMM dd}     150           5          2")));
        // Parallel arrays indexed together; the newest entry, three hours back, gives Kp 3.333 and
        // Hp30 3.667.
        Serve("kp.gfz.de/app/json/index.json", new
        {
            datetime = new[] { At(TimeSpan.FromHours(-6)), At(TimeSpan.FromHours(-3)) },
            Kp = new[] { 2.0, 3.333 },
            Hp30 = new[] { 2.0, 3.667 },
            status = new[] { "def", "now" }
        });
        // Empty lists answer these requests without adding any events.
        Serve("ccmc.gsfc.nasa.gov/DONKI-API/get/CME", "[]");
        Serve("ccmc.gsfc.nasa.gov/DONKI-API/get/FLR", "[]");
    }

    [Fact]
    public async Task GetAsyncBuildsThePayloadFromTheFeedsAndFallsBackToTheLastGoodOne()
    {
        ServeAllFeeds();
        // The outlook answers with an HTML page: it is refused, its source shows as failed, and
        // the saved copy is shown instead.
        const string outlook = "services.swpc.noaa.gov/text/27-day-outlook.txt";
        // The valid outlook is moved to the cache file name the service reads as its saved copy,
        // and the feed then answers with HTML. The payload therefore still has three outlook
        // points while sourceStatus marks the outlook as failed.
        Directory.CreateDirectory(Path.Combine(AppDataPaths.DataDirectory, "cache"));
        File.Move(Path.Combine(_root, outlook), Path.Combine(AppDataPaths.DataDirectory, "cache", "noaa-27-day-outlook.txt"));
        Serve(outlook, "<html>maintenance</html>");
        var service = new SpaceWeatherService();

        // The first call finds no saved payload for this range, so the payload must be built from
        // the feeds.
        var first = await service.GetAsync("3 nap", CancellationToken.None);
        Assert.False(first.FromCache);
        using (var payload = JsonDocument.Parse(first.Json))
        {
            var root = payload.RootElement;
            var metrics = root.GetProperty("metrics");
            Assert.Equal(3.333, metrics.GetProperty("kp").GetDouble());
            Assert.Equal("GFZ Potsdam", metrics.GetProperty("kpSource").GetString());
            Assert.Equal(3.667, metrics.GetProperty("hp30").GetDouble());
            Assert.Equal(515, metrics.GetProperty("speed").GetDouble());
            Assert.Equal(-9, metrics.GetProperty("bz").GetDouble());
            var xray = root.GetProperty("xray").EnumerateArray().ToArray();
            Assert.Equal(10, xray.Length);
            Assert.Equal(1.9e-6, xray[^1].GetProperty("flux").GetDouble(), 12);
            Assert.Equal("M2.5", root.GetProperty("flares")[0].GetProperty("flareClass").GetString());
            var forecast = root.GetProperty("kpForecast").EnumerateArray().ToArray();
            Assert.Equal([3.333, 5.0], forecast.Select(point => point.GetProperty("kp").GetDouble()));
            Assert.Equal("G1", forecast[1].GetProperty("scale").GetString());
            var shock = root.GetProperty("shock");
            Assert.Equal(120, shock.GetProperty("speedJump").GetDouble());
            Assert.Equal(10, shock.GetProperty("btJump").GetDouble());
            Assert.Equal("high", shock.GetProperty("level").GetString());
            Assert.Equal(2, root.GetProperty("aurora").GetProperty("points").GetArrayLength());
            Assert.Equal(120, root.GetProperty("solarSummary").GetProperty("sunspotNumber").GetDouble());
            Assert.Equal(3, root.GetProperty("outlook27").GetProperty("points").GetArrayLength());
            // sourceStatus entries are keyed by host and path, the same string used to lay out the
            // files.
            var outlookStatus = root.GetProperty("sourceStatus").EnumerateArray().Single(status => status.GetProperty("source").GetString() == outlook);
            Assert.Equal("error", outlookStatus.GetProperty("status").GetString());
            Assert.Contains("content check", outlookStatus.GetProperty("error").GetString());
        }

        // A missing wind feed, a broken magnetic body and a NOAA Kp error object: the summary
        // products and GFZ still complete the payload, and the failures show in sourceStatus.
        File.Delete(Path.Combine(_root, "services.swpc.noaa.gov/json/rtsw/rtsw_wind_1m.json"));
        Serve("services.swpc.noaa.gov/json/rtsw/rtsw_mag_1m.json", "{broken");
        Serve("services.swpc.noaa.gov/products/noaa-planetary-k-index.json", new { error = "maintenance" });
        // Each failure is reported per source, while the payload as a whole is still built fresh
        // from the sources that answered.
        var second = await service.GetAsync("3 nap", CancellationToken.None);
        Assert.False(second.FromCache);
        using (var payload = JsonDocument.Parse(second.Json))
        {
            var statuses = payload.RootElement.GetProperty("sourceStatus").EnumerateArray()
                .ToDictionary(status => status.GetProperty("source").GetString()!);
            var wind = statuses["services.swpc.noaa.gov/json/rtsw/rtsw_wind_1m.json"];
            Assert.Equal("error", wind.GetProperty("status").GetString());
            Assert.Contains("404", wind.GetProperty("error").GetString());
            Assert.Equal("error", statuses["services.swpc.noaa.gov/json/rtsw/rtsw_mag_1m.json"].GetProperty("status").GetString());
            Assert.Equal("ok", statuses["services.swpc.noaa.gov/products/summary/solar-wind-speed.json"].GetProperty("status").GetString());
        }

        // Every NOAA and GFZ feed gone: the last good payload of the range is served from the cache.
        Directory.Delete(Path.Combine(_root, "services.swpc.noaa.gov"), true);
        Directory.Delete(Path.Combine(_root, "kp.gfz.de"), true);
        // With every NOAA and GFZ file gone, the exact JSON of the second call comes back. So that
        // payload, failures included, was saved as the last good one for this range.
        var third = await service.GetAsync("3 nap", CancellationToken.None);
        Assert.True(third.FromCache);
        Assert.Equal(second.Json, third.Json);

        // A saved payload that is not valid for its range is moved aside, and the fresh one goes out.
        var saved7d = Path.Combine(AppDataPaths.DataDirectory, "cache", "space-weather-7d.json");
        // Garbage in the saved file for the other range must not be served. It is renamed with a
        // suffix matching the pattern below, leaving exactly one such file.
        File.WriteAllText(saved7d, "not a payload");
        var fourth = await service.GetAsync("7 nap", CancellationToken.None);
        Assert.False(fourth.FromCache);
        Assert.False(File.Exists(saved7d));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(saved7d)!, "space-weather-7d.json.*.serult"));
    }

    [Fact]
    public async Task GetHmiImageAsyncServesTheJpegAndRefusesABodyThatIsNotOne()
    {
        const string image = "sdo.gsfc.nasa.gov/assets/img/latest/latest_1024_HMIIC.jpg";
        // Writing an empty string creates the directories; the real bytes then replace the file.
        Serve(image, "");
        File.WriteAllBytes(Path.Combine(_root, image), Jpeg);
        var service = new SpaceWeatherService();

        var fresh = await service.GetHmiImageAsync(CancellationToken.None);
        Assert.False(fresh.FromCache);
        Assert.Equal(Jpeg, fresh.Bytes);

        // Once the saved copy is older than the interval, a new read is made; its HTML body is
        // refused and the saved JPEG is served instead.
        Serve(image, "<html>maintenance</html>");
        var saved = Path.Combine(AppDataPaths.DataDirectory, "cache", "sdo-hmi-latest.jpg");
        // Backdating the saved image by an hour makes it older than the refresh interval and
        // forces a new read, so the interval is measured against the file's write time.
        File.SetLastWriteTimeUtc(saved, DateTime.UtcNow.AddHours(-1));
        var fallback = await service.GetHmiImageAsync(CancellationToken.None);
        Assert.True(fallback.FromCache);
        Assert.Equal(Jpeg, fallback.Bytes);
    }
}
