/*
 * Builds one JSON payload of space-weather data for a requested time range by starting every feed
 * read at once, waiting for all of them, then filtering, combining and scoring the results.
 * Network URLs, cache file paths under _cacheDirectory and throttle intervals are handed to the
 * read helpers, which return parsed JSON documents or text. After the awaits, a single reference
 * time drives every freshness filter, so all rows are judged against the same instant. The
 * solar-wind and magnetic-field rows feed a shock score and a high-speed-stream classification.
 * The DONKI force-refresh flags are shared state that each call consumes and may put back.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace AuPropMonFull;

internal sealed partial class SpaceWeatherService
{
    /// <summary>
    /// Returns the serialized payload string; the range label picks only the X-ray file, while
    /// every other feed uses fixed windows.
    /// </summary>
    private async Task<string> GetFreshAsync(string range, CancellationToken cancellationToken)
    {
        // Any label other than the three listed, including "30 nap", falls through to the 7-day
        // file, which is why availableRange later reports "7 nap" for that request.
        var xrayPath = range switch
        {
            "6 óra" => "xrays-6-hour.json",
            "24 óra" => "xrays-1-day.json",
            "3 nap" => "xrays-3-day.json",
            _ => "xrays-7-day.json"
        };

        // Both the primary and secondary satellite URLs for the same file are passed as an ordered
        // list to the helper.
        var xrayTask = ReadFirstOptionalAsync(
            [
                $"https://services.swpc.noaa.gov/json/goes/primary/{xrayPath}",
                $"https://services.swpc.noaa.gov/json/goes/secondary/{xrayPath}"
            ],
            cancellationToken);
        var flareTask = ReadFirstOptionalAsync(
            [
                "https://services.swpc.noaa.gov/json/goes/primary/xray-flares-7-day.json",
                "https://services.swpc.noaa.gov/json/goes/secondary/xray-flares-7-day.json"
            ],
            cancellationToken);
        var kpTask = ReadOptionalAsync("https://services.swpc.noaa.gov/products/noaa-planetary-k-index.json", cancellationToken);
        const string kpForecastUrl = "https://services.swpc.noaa.gov/products/noaa-planetary-k-index-forecast.json";
        var forecastTask = ReadKpForecastAsync(kpForecastUrl, Path.Combine(_cacheDirectory, "noaa-kp-forecast.json"), cancellationToken);
        var speedTask = ReadOptionalAsync("https://services.swpc.noaa.gov/products/summary/solar-wind-speed.json", cancellationToken);
        var magTask = ReadOptionalAsync("https://services.swpc.noaa.gov/products/summary/solar-wind-mag-field.json", cancellationToken);
        // The Kp window spans 48 hours and the Hp30 window 24 hours, both ending at the same
        // gfzEnd; values are escaped so they can sit inside the query string.
        var gfzStart = Uri.EscapeDataString(NowMinus(TimeSpan.FromHours(48)));
        var gfzEnd = Uri.EscapeDataString(NowMinus(TimeSpan.Zero));
        var gfzTask = ReadOptionalObjectAsync($"https://kp.gfz.de/app/json/?start={gfzStart}&end={gfzEnd}&index=Kp", cancellationToken);
        var hp30Start = Uri.EscapeDataString(NowMinus(TimeSpan.FromHours(24)));
        var hp30Task = ReadOptionalObjectAsync($"https://kp.gfz.de/app/json/?start={hp30Start}&end={gfzEnd}&index=Hp30", cancellationToken);
        var ovationTask = ReadMemoryThrottledOptionalObjectAsync(
            "ovation",
            TimeSpan.FromMinutes(10),
            TimeSpan.FromMinutes(3),
            "https://services.swpc.noaa.gov/json/ovation_aurora_latest.json",
            Path.Combine(_cacheDirectory, "noaa-ovation.json"),
            cancellationToken);
        const string windUrl = "https://services.swpc.noaa.gov/json/rtsw/rtsw_wind_1m.json";
        var windTask = ReadOptionalAsync(windUrl, cancellationToken);
        const string magneticUrl = "https://services.swpc.noaa.gov/json/rtsw/rtsw_mag_1m.json";
        var magneticTask = ReadOptionalAsync(magneticUrl, cancellationToken);
        var fluxTask = ReadThrottledFirstOptionalAsync(
            "solar-flux",
            TimeSpan.FromMinutes(30),
            [
                "https://services.swpc.noaa.gov/products/summary/10cm-flux.json",
                "https://services.swpc.noaa.gov/json/f107_cm_flux.json"
            ],
            cancellationToken);
        var solarTextTask = ReadOptionalTextAsync("https://services.swpc.noaa.gov/text/daily-solar-indices.txt", cancellationToken);
        var outlookTask = ReadThrottledOptionalTextAsync("27-day-outlook",
            TimeSpan.FromHours(6), TimeSpan.FromMinutes(3), "https://services.swpc.noaa.gov/text/27-day-outlook.txt",
            Path.Combine(_cacheDirectory, "noaa-27-day-outlook.txt"), cancellationToken);
        // Dates are formatted with the invariant culture in UTC so the query does not depend on
        // the machine's locale; CME covers the last 7 days and flares the last 3.
        var donkiStart = DateTimeOffset.UtcNow.AddDays(-7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var donkiEnd = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var cmeCachePath = Path.Combine(_cacheDirectory, "donki-cme.json");
        // Reading and clearing the flag in one atomic step means two overlapping calls cannot both
        // treat the same request as their own.
        var cmeTryNow = Interlocked.Exchange(ref _forceCmeRefresh, 0) == 1;
        var cmeTask = ReadBackgroundThrottledFirstOptionalAsync(
            "donki-cme",
            TimeSpan.FromMinutes(15),
            [$"{DonkiApi}/CME?startDate={donkiStart}&endDate={donkiEnd}"],
            cmeCachePath,
            cmeTryNow,
            out var cmeUsedNetwork);
        // If a forced refresh was requested but the helper did not use the network, the flag is
        // set again so a later call retries.
        if (cmeTryNow && !cmeUsedNetwork) Interlocked.Exchange(ref _forceCmeRefresh, 1);
        var donkiFlareStart = DateTimeOffset.UtcNow.AddDays(-3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var donkiFlareEnd = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var donkiFlareCachePath = Path.Combine(_cacheDirectory, "donki-flare.json");
        var flareTryNow = Interlocked.Exchange(ref _forceFlareRefresh, 0) == 1;
        var donkiFlareTask = ReadBackgroundThrottledFirstOptionalAsync(
            "donki-flare",
            TimeSpan.FromMinutes(15),
            [$"{DonkiApi}/FLR?startDate={donkiFlareStart}&endDate={donkiFlareEnd}"],
            donkiFlareCachePath,
            flareTryNow,
            out var flareUsedNetwork);
        if (flareTryNow && !flareUsedNetwork) Interlocked.Exchange(ref _forceFlareRefresh, 1);

        // Every task was started before this line, so the feeds download concurrently; if any task
        // faults, this await rethrows and no payload is produced.
        await Task.WhenAll(xrayTask, flareTask, kpTask, forecastTask, speedTask, magTask, gfzTask, hp30Task, ovationTask, windTask, magneticTask, fluxTask, solarTextTask, outlookTask, cmeTask, donkiFlareTask);
        using var xrayDoc = await xrayTask;
        using var flareDoc = await flareTask;
        using var kpDoc = await kpTask;
        var forecastRead = await forecastTask;
        // forecastRead is kept alongside its document because ForecastQuality later reads it
        // together with the forecast length.
        using var forecastDoc = forecastRead.Document;
        using var speedDoc = await speedTask;
        using var magDoc = await magTask;
        using var gfzDoc = await gfzTask;
        using var hp30Doc = await hp30Task;
        using var ovationDoc = await ovationTask;
        using var windDoc = await windTask;
        using var magneticDoc = await magneticTask;
        using var fluxDoc = await fluxTask;
        var solarText = await solarTextTask;
        var outlook = await outlookTask;
        using var cmeDoc = await cmeTask;
        using var donkiFlareDoc = await donkiFlareTask;
        // Taken after all downloads finish and reused for every freshness check and for fetchedAt.
        var now = DateTimeOffset.UtcNow;

        var xray = NormalizeXray(xrayDoc.RootElement, now);
        var flares = ParseFlares(flareDoc.RootElement, now);
        // Keeps rows with Kp from 0 to 9 and a usable time, then takes the newest; this NOAA row
        // is only a fallback for the GFZ value.
        var kp = kpDoc.RootElement.AsRows()
            .Where(row => Number(row, "Kp") is >= 0 and <= 9 && IsUsableMeasurementTime(Text(row, "time_tag"), now))
            .OrderByDescending(row => ParseUtc(Text(row, "time_tag")))
            .FirstOrDefault();
        var speedProduct = speedDoc.RootElement.AsRows()
            .Where(row => Number(row, "proton_speed") is >= 150 and <= 3000 && IsUsableMeasurementTime(Text(row, "time_tag"), now))
            .OrderByDescending(row => ParseUtc(Text(row, "time_tag")))
            .FirstOrDefault();
        var magProduct = magDoc.RootElement.AsRows()
            .Where(row => Number(row, "bz_gsm") is >= -200 and <= 200 && IsUsableMeasurementTime(Text(row, "time_tag"), now))
            .OrderByDescending(row => ParseUtc(Text(row, "time_tag")))
            .FirstOrDefault();
        var gfzLatest = LastParallelValue(gfzDoc.RootElement, "Kp", "datetime", "status", now, TimeSpan.FromHours(48));
        // The GFZ value wins when present; kpSource in the payload reports which one was used.
        var liveKp = gfzLatest.Value ?? Number(kp, "Kp");
        var liveKpTime = gfzLatest.Time ?? Text(kp, "time_tag");
        var hp30Latest = LastParallelValue(hp30Doc.RootElement, "Hp30", "datetime", "status", now, TimeSpan.FromHours(24));
        var kpForecast = NormalizeKpForecast(forecastDoc.RootElement, now);
        var kpTimeline = kpForecast.ToList();
        // The live Kp point goes in front of the forecast; the null-forgiving operator relies on
        // IsUsableMeasurementTime having accepted the same time string.
        if (liveKp is not null && IsUsableMeasurementTime(liveKpTime, now))
            kpTimeline.Insert(0, new KpForecastPoint(ParseUtc(liveKpTime)!.Value.ToString("O", CultureInfo.InvariantCulture), liveKp.Value, null));
        // A root that is not an array yields no rows. Rows need speed 150 to 3000 and density 0 to
        // 1000, and are sorted newest first, so index 0 is the latest.
        var wind = windDoc.RootElement.ValueKind == JsonValueKind.Array
            ? windDoc.RootElement.EnumerateArray()
                .Where(row =>
                {
                    var speed = Number(row, "proton_speed");
                    var density = Number(row, "proton_density");
                    return speed is >= 150 and <= 3000 && density is >= 0 and <= 1000
                        && IsUsableMeasurementTime(Text(row, "time_tag"), now);
                })
                .OrderByDescending(row => ParseUtc(Text(row, "time_tag")))
                .ToArray()
            : [];
        var magneticField = magneticDoc.RootElement.ValueKind == JsonValueKind.Array
            ? magneticDoc.RootElement.EnumerateArray()
                .Where(row =>
                {
                    var bt = Number(row, "bt");
                    var bz = Number(row, "bz_gsm");
                    return bt is >= 0 and <= 200
                        && bz is >= -200 and <= 200
                        && IsUsableMeasurementTime(Text(row, "time_tag"), now);
                })
                .OrderByDescending(row => ParseUtc(Text(row, "time_tag")))
                .ToArray()
            : [];
        // Rows flagged active are preferred; when none are active, all filtered rows are used, and
        // the first is the newest because of the earlier sort.
        var activeWindRows = wind.Where(row => Boolean(row, "active") == true).ToArray();
        var activeMagRows = magneticField.Where(row => Boolean(row, "active") == true).ToArray();
        var preferredWind = (activeWindRows.Length != 0 ? activeWindRows : wind).FirstOrDefault();
        var preferredMagnetic = (activeMagRows.Length != 0 ? activeMagRows : magneticField).FirstOrDefault();
        var speedSeries = SelectActiveSeries(wind, activeWindRows, preferredWind);
        var magneticSeries = SelectActiveSeries(magneticField, activeMagRows, preferredMagnetic);
        var windTime = ParseUtc(Text(preferredWind, "time_tag"));
        var magneticTime = ParseUtc(Text(preferredMagnetic, "time_tag"));
        // Wind time anchors the shock timestamp; magnetic time is used only when no wind row
        // exists.
        var shockAnchor = windTime ?? magneticTime;
        var shockTime = shockAnchor?.ToString("O", CultureInfo.InvariantCulture);
        // The baseline is the rows whose AgeMinutes from the newest time falls between 8 and 15,
        // so the current reading is compared with a short window of earlier readings rather than
        // with a single row.
        var speedBaseline = speedSeries.Where(row => AgeMinutes(windTime, Text(row, "time_tag")) is >= 8 and <= 15).ToArray();
        var magneticBaseline = magneticSeries.Where(row => AgeMinutes(magneticTime, Text(row, "time_tag")) is >= 8 and <= 15).ToArray();
        // Median values make the baseline resistant to a single outlier row inside the window.
        var before = Median(speedBaseline.Select(row => Number(row, "proton_speed")));
        var beforeDensity = Median(speedBaseline.Select(row => Number(row, "proton_density")));
        var beforeBt = Median(magneticBaseline.Select(row => Number(row, "bt")));
        var after = Number(preferredWind, "proton_speed");
        var afterDensity = Number(preferredWind, "proton_density");
        var afterBt = Number(preferredMagnetic, "bt");
        var bz = Number(preferredMagnetic, "bz_gsm");
        var aligned = SourcesAligned(preferredWind, preferredMagnetic);
        // The Bt jump is only computed when both feeds agree per SourcesAligned and their newest
        // timestamps are at most 5 minutes apart. Otherwise btJump is null.
        var simultaneous = aligned && windTime.HasValue && magneticTime.HasValue
            && Math.Abs((windTime.Value - magneticTime.Value).TotalMinutes) <= 5;
        // Nullable arithmetic makes the jump null whenever either value is missing.
        var speedJump = after - before;
        // The baseline is floored at 0.1 and the ratio capped at 10000; for example, 20 after and
        // 5 before gives 4, while a baseline of 0 gives 20 / 0.1 = 200.
        var densityRatio = afterDensity.HasValue && beforeDensity.HasValue ? Math.Min(10000, afterDensity.Value / Math.Max(.1, beforeDensity.Value)) : (double?)null;
        var btJump = simultaneous ? afterBt - beforeBt : null;
        // Example: density 5 and speed 400 give 1.6726e-6 × 5 × 160000 ≈ 1.34, capped at 10000.
        var postShockPressure = after.HasValue && afterDensity.HasValue
            ? Math.Min(10000, 1.6726e-6 * afterDensity.Value * after.Value * after.Value)
            : (double?)null;
        // This value is not capped; the ratio below floors it at 0.01 and caps the result at
        // 10000.
        var preShockPressure = before.HasValue && beforeDensity.HasValue ? 1.6726e-6 * beforeDensity * before * before : null;
        var pressureRatio = preShockPressure.HasValue && postShockPressure.HasValue ? Math.Min(10000, postShockPressure.Value / Math.Max(.01, preShockPressure.Value)) : (double?)null;
        // Example: speed 400 gives 1.5e6 / 400 / 60 = 62.5, and Math.Round's default
        // round-half-to-even turns that into 62 minutes.
        int? transitMinutes = after.HasValue
            ? (int)Math.Round(1.5e6 / after.Value / 60.0)
            : null;
        // Formatted with "O", a round-trip ISO 8601 timestamp that is not affected by culture.
        var earthEta = windTime.HasValue && transitMinutes.HasValue
            ? windTime.Value.AddMinutes(transitMinutes.Value).ToString("O")
            : null;
        var score = CalculateShockScore(speedJump, densityRatio, btJump, pressureRatio, bz, simultaneous);
        // Speeds from rows between 90 and 180 minutes older than the newest give a slower
        // background median for comparison with the current speed.
        var speedContext = speedSeries.Where(row => AgeMinutes(windTime, Text(row, "time_tag")) is >= 90 and <= 180)
            .Select(row => Number(row, "proton_speed"))
            .ToArray();
        var sustainedMinutes = SustainedSpeedMinutes(speedSeries, windTime, 450);
        // Comparisons on null ratios are false, so a missing ratio never counts as compression;
        // the source text is bounded to 200 characters and defaults to "unknown".
        var highSpeedStream = ClassifyHighSpeedStream(after, Median(speedContext), sustainedMinutes, densityRatio >= 1.5 || pressureRatio >= 1.5, score, shockTime,
            BoundedText(preferredWind, "source", 200) ?? "unknown");
        // When no coordinate points are parsed, aurora quality is reported as missing regardless
        // of the timestamps.
        var ovation = Coordinates(ovationDoc.RootElement);
        var ovationObserved = ParseUtc(Text(ovationDoc.RootElement, "Observation Time"))?.ToString("O", CultureInfo.InvariantCulture);
        var ovationForecast = ParseUtc(Text(ovationDoc.RootElement, "Forecast Time"))?.ToString("O", CultureInfo.InvariantCulture);
        var summary = SolarSummary(fluxDoc.RootElement, solarText, now);
        const int schemaVersion = 1;
        var cmes = ParseCmes(cmeDoc.RootElement, now);

        var donkiFlares = ParseDonkiFlares(donkiFlareDoc.RootElement, now);
        // Summary products take precedence for the headline metrics, while the shock block keeps
        // the real-time wind and magnetic values computed above.
        var windSpeed = Number(speedProduct, "proton_speed") ?? after;
        var bzNow = Number(magProduct, "bz_gsm") ?? bz;
        var btNow = Number(magProduct, "bt") ?? afterBt;
        // The documents opened with using are disposed only when the method returns, after
        // serialization, so every JsonElement read here is still valid. Each Quality call gets a
        // time string and a per-feed number, and the CME and flare entries use the time their slow
        // caches were saved rather than the data time. Shock level is "high" from 65, "watch" from
        // 35 and "quiet" below. Quality is the higher of the two feeds' overall_quality values,
        // each bounded to 0 to 100 and defaulting to 0.
        return JsonSerializer.Serialize(new
        {
            schemaVersion,
            requestedRange = range,
            availableRange = range == "30 nap" ? "7 nap" : range,
            fetchedAt = now.ToString("O"),
            xray,
            flares,
            solarSummary = new
            {
                sunspotNumber = summary.Sunspots,
                solarFlux = summary.Flux,
                time = summary.Time
            },
            outlook27 = ParseOutlook27(outlook),
            dataQuality = new
            {
                xray = Quality(xray.LastOrDefault()?.Time, 15),
                kp = Quality(liveKpTime, 240),
                kpForecast = ForecastQuality(kpForecast.Length, forecastRead),
                hp30 = Quality(hp30Latest.Time, 90),
                solarWind = Quality(Text(preferredWind, "time_tag") ?? Text(speedProduct, "time_tag"), 15),
                magnetic = Quality(Text(preferredMagnetic, "time_tag") ?? Text(magProduct, "time_tag"), 15),
                solarIndices = Quality(summary.Time, 2160),
                aurora = ovation.Length == 0 ? Missing() : Quality(ovationForecast ?? ovationObserved, 90),
                cme = Quality(SlowCacheSavedAt("donki-cme")?.ToString("O", CultureInfo.InvariantCulture), 60),
                solarEvents = Quality(SlowCacheSavedAt("donki-flare")?.ToString("O", CultureInfo.InvariantCulture), 60)
            },
            kpForecast = kpTimeline,
            aurora = new
            {
                observationTime = ovationObserved,
                forecastTime = ovationForecast,
                source = "NOAA SWPC OVATION",
                points = ovation
            },
            metrics = new
            {
                kp = liveKp,
                kpTime = liveKpTime,
                kpStatus = gfzLatest.Status ?? "estimated",
                kpSource = gfzLatest.Value.HasValue ? "GFZ Potsdam" : "NOAA SWPC",
                hp30 = hp30Latest.Value,
                hp30Time = hp30Latest.Time,
                hp30Status = hp30Latest.Status,
                speed = windSpeed,
                speedTime = Text(speedProduct, "time_tag") ?? Text(preferredWind, "time_tag"),
                bz = bzNow,
                bt = btNow,
                magTime = Text(magProduct, "time_tag") ?? Text(preferredMagnetic, "time_tag")
            },
            shock = new
            {
                score,
                level = score >= 65 ? "high" : score >= 35 ? "watch" : "quiet",
                time = shockTime,
                source = Source(preferredWind, preferredMagnetic),
                windSource = BoundedText(preferredWind, "source", 200) ?? "unknown",
                magSource = BoundedText(preferredMagnetic, "source", 200) ?? "unknown",
                activeSelection = activeWindRows.Length != 0 || activeMagRows.Length != 0,
                sourceAligned = aligned,
                transitMinutes,
                earthEta,
                speedJump,
                densityRatio,
                btJump,
                pressure = postShockPressure,
                pressureRatio,
                density = afterDensity,
                bz,
                bt = afterBt,
                quality = Math.Max(
                    BoundedNumberOrDefault(preferredWind, "overall_quality", 0, 100, 0),
                    BoundedNumberOrDefault(preferredMagnetic, "overall_quality", 0, 100, 0))
            },
            highSpeedStream = HighSpeedStreamPayload(highSpeedStream),
            sourceStatus = SourceStatusSnapshot(),
            cmes,
            solarEvents = donkiFlares
        });
    }
}
