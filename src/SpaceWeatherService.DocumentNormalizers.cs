/*
 * Fetches space-weather JSON from a list of fallback URLs and reshapes its rows into
 * de-duplicated, time-ordered series for X-ray flux, Kp forecasts and CME events. ReadAsync tries
 * each URL in turn, reading and updating the shared per-source cooldown table under SlowCacheLock,
 * and returns the first document that loads. Each normalizer flattens the root with AsRows, drops
 * rows it cannot parse, collapses duplicates by key and sorts the survivors.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using static AuPropMonFull.App;
namespace AuPropMonFull;

internal sealed partial class SpaceWeatherService
{
    /// <summary>
    /// Returns the first URL that loads, with Changed true. When none loads, the result is an empty
    /// JSON array with Changed false. SkippedOnly is true only when at least one URL was on
    /// cooldown or answered 429 and none failed any other way, so callers can tell a throttled
    /// source from a broken one. An empty URL list yields SkippedOnly false.
    /// </summary>
    private static async Task<(JsonDocument Document, bool Changed, bool SkippedOnly)> ReadAsync(IEnumerable<string> urls, int timeoutSeconds)
    {
        bool rateLimited = false;
        bool failed = false;
        foreach (var currentUrl in urls)
        {
            var cooldownKey = SourceCooldownKey(currentUrl);
            lock (SlowCacheLock)
            {
                // A URL whose source is still cooling down is skipped without a request but still
                // counts as rate-limited.
                if (SourceCooldownUntil.TryGetValue(cooldownKey, out var cooldownUntil) && cooldownUntil > DateTimeOffset.UtcNow)
                {
                    rateLimited = true;
                    continue;
                }
                SourceCooldownUntil.Remove(cooldownKey);
            }
            // Each URL gets one attempt, so a failing source falls through to the next URL instead
            // of being retried.
            try { return (await ReadAsync(currentUrl, CancellationToken.None, timeoutSeconds, attempts: 1), true, false); }
            catch (Exception exception)
            {
                if (exception is HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests })
                {
                    rateLimited = true;
                    // A 429 stores a one-hour cooldown for this source key, which later calls
                    // honour before sending anything.
                    lock (SlowCacheLock) SourceCooldownUntil[cooldownKey] = DateTimeOffset.UtcNow.AddHours(1);
                }
                else
                {
                    failed = true;
                }
                LogSourceFailure(currentUrl, exception);
            }
        }
        // The caller owns the returned JsonDocument, this empty placeholder included.
        return (JsonDocument.Parse("[]"), false, rateLimited && !failed);
    }

    /// <summary>
    /// True for anything that is not a JSON number, cannot be read as a double, or reads as
    /// infinity or NaN.
    /// </summary>
    private static bool IsNonFiniteNumber(JsonElement value)
    {
        return value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number);
    }

    private static IReadOnlyList<XrayPoint> NormalizeXray(JsonDocument document)
    {
        // Rows whose satellite field is "8" are excluded, as are rows without a parsable time or
        // flux. Grouping is on the round-trip "O" time string; for each time, the last row in
        // document order wins.
        return document.RootElement.AsRows()
            .Where(row => Text(row, "satellite") != "8")
            .Select(row => (Time: ParseUtc(Text(row, "time_tag")), Value: Number(row, "observed_flux")))
            .Where(point => point.Time != null && point.Value != null)
            .Select(point => new XrayPoint(point.Time!.Value.ToString("O", CultureInfo.InvariantCulture), point.Value!.Value))
            .GroupBy(point => point.Time)
            .Select(group => group.Last())
            .OrderBy(point => point.Time)
            .ToArray();
    }

    /// <summary>
    /// Kp! cannot throw, because the range pattern in the first filter already rejected null Kp.
    /// When predicted rows tie on both time and Kp, the stable descending sort keeps the first one
    /// in the document.
    /// </summary>
    [SuppressMessage("Major Code Smell", "S1067:Expressions should not be too complex", Justification = "The retained three-day-forecast selection rules are explicit and deliberately preserved; class-wide behavioral tests cover their interaction.")]
    private static IReadOnlyList<KpForecastPoint> NormalizeKpForecast(JsonDocument document)
    {
        // Rows without a parsable time are dropped. Of the rows sharing a timestamp, the one with
        // the highest Kp wins.
        return document.RootElement.AsRows()
            // NOAA publishes 0-9. The strict comparison also removes NaN before any sorting.
            .Where(row => Text(row, "observed") == "predicted" && Number(row, "kp") is >= 0 and <= 9)
            .Select(row => (Time: ParseUtc(Text(row, "time_tag")), Kp: Number(row, "kp"), Scale: BoundedText(row, "noaa_scale", 32)))
            .Where(point => point.Time != null)
            .Select(point => new KpForecastPoint(
                point.Time!.Value.ToString("O", CultureInfo.InvariantCulture),
                point.Kp!.Value,
                point.Scale))
            .GroupBy(point => point.Time)
            .Select(group => group.OrderByDescending(point => point.Kp).First())
            .OrderBy(point => point.Time)
            .ToArray();
    }

    private static IReadOnlyList<object> NormalizeCme(
        JsonDocument document,
        DateTimeOffset now)
    {
        // ParseCme returns null for rows it rejects, and those are dropped. For each Id, the copy
        // with the latest AnalysisTime survives; an unparsable time sorts below any parsed one.
        // Events are listed newest start first, and ToList materializes them so the projection can
        // search the de-duplicated set.
        var events = document.RootElement.AsRows()
            .Select(item => ParseCme(item, now))
            .Where(item => item != null)
            .Cast<CmeModel>()
            .GroupBy(item => item.Id).Select(group => group.OrderByDescending(item => ParseUtc(item.AnalysisTime))
                                                           .First())
            .OrderByDescending(item => ParseUtc(item.StartTime))
            .ToList();
        return events.Select(item => new
        {
            id = item.Id,
            startTime = item.StartTime,
            sourceLocation = item.SourceLocation,
            activeRegion = item.ActiveRegion,
            linkedFlare = item.LinkedFlare,
            speed = item.Speed,
            latitude = item.Latitude,
            longitude = item.Longitude,
            halfAngle = item.HalfAngle,
            type = item.Type,
            halo = item.Halo,
            earthAligned = item.EarthAligned,
            impact = item.Impact,
            arrivalTime = item.ArrivalTime,
            duration = item.Duration,
            kpMax = item.KpMax,
            analysisTime = item.AnalysisTime,
            note = item.Note,
            status = item.Status,
            arrivalWindowStart = item.ArrivalWindowStart,
            arrivalWindowEnd = item.ArrivalWindowEnd,
            interaction = item.Interaction,
            interactsWith = item.InteractsWith,
            catchTime = item.CatchTime,
            interactionEarthRelevant = item.Interaction == "overtaking"
                && (item.Impact != "none" || events.Any(candidate => candidate.Id == item.InteractsWith && candidate.Impact != "none"))
        }).ToArray();
    }
}
