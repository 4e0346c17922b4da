/*
 * Validates, summarizes and builds space-weather data for CMEs and solar activity. SolarSummary
 * reads a JSON solar-flux feed and a plain-text daily table and returns sunspot number, flux and a
 * timestamp, using the table when the feed gives no usable flux or time; SolarSummaryForTest
 * serializes that result. ParseCmes turns raw CME JSON into deduplicated models, marks a faster
 * event that catches an earlier one as overtaking, and emits up to 12 objects whose field names
 * match what IsValidCmePayload checks. That validator checks a payload against the time it was
 * fetched and rejects it if any single item fails.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AuPropMonFull;

internal sealed partial class SpaceWeatherService
{
    /// <summary>
    /// An empty array passes because the loop has nothing to reject, and the first bad item ends
    /// the check with false.
    /// </summary>
    private static bool IsValidCmePayload(JsonElement cmes, DateTimeOffset fetchedAt)
    {
        // The limit of 12 is the same cap ParseCmes applies when it takes its output.
        if (cmes.ValueKind != JsonValueKind.Array || cmes.GetArrayLength() > 12) return false;
        foreach (JsonElement item in cmes.EnumerateArray())
        {
            // Checks shape item by item: required and nullable strings with length limits, ranges
            // for numbers (speed must be 100 to 5000), required booleans, and fixed word sets for
            // impact, status and interaction.
            if (
                item.ValueKind != JsonValueKind.Object
                || !IsShortText(item, "id", 160)
                || Number(item, "speed") is not ({ } speed and >= 100 and <= 5000)
                || !IsShortText(item, "note", 1000)
                || !IsNullableShortText(item, "sourceLocation", 100)
                || !IsNullableShortText(item, "linkedFlare", 160)
                || !IsNullableShortText(item, "type", 40)
                || !IsNullableBoundedNumber(item, "latitude", -90, 90)
                || !IsNullableBoundedNumber(item, "longitude", -180, 180)
                || !IsNullableBoundedNumber(item, "halfAngle", 0, 180)
                || !IsNullableBoundedNumber(item, "duration", 0, 240)
                || !IsNullableBoundedInteger(item, "activeRegion", 1, 99999)
                || !IsNullableBoundedNumber(item, "kpMax", 0, 9)
                || !IsBooleanValue(item, "halo")
                || !IsBooleanValue(item, "earthAligned")
                || Text(item, "impact") is not ("none" or "glancing" or "direct")
                || Text(item, "status") is not ("no-impact" or "enroute" or "arrival-window" or "passed")
                || Text(item, "interaction") is not ("none" or "overtaking")
                || !IsNullableShortText(item, "interactsWith", 160)
                || !IsNullableUtc(item, "arrivalTime")
                || !IsNullableUtc(item, "arrivalWindowStart")
                || !IsNullableUtc(item, "arrivalWindowEnd")
                || !IsNullableUtc(item, "catchTime")
                || !IsBooleanValue(item, "interactionEarthRelevant"))
                return false;
            // Each of these is null when the field is absent or cannot be parsed, and the checks
            // below depend on that.
            var start = ParseUtc(Text(item, "startTime"));
            var analysis = ParseUtc(Text(item, "analysisTime"));
            var arrival = ParseUtc(Text(item, "arrivalTime"));
            var windowStart = ParseUtc(Text(item, "arrivalWindowStart"));
            var windowEnd = ParseUtc(Text(item, "arrivalWindowEnd"));
            var catchTime = ParseUtc(Text(item, "catchTime"));
            var interaction = Text(item, "interaction");
            var interactionRelevant = Boolean(item, "interactionEarthRelevant") == true;
            // Timing rules: start may be at most 5 minutes ahead of fetch time and at most 30 days
            // old. Analysis comes 0 to 2 days after start, and arrival 0 to 10 days after start.
            // Arrival and both window ends are present together or all absent, and the window is
            // exactly ±12 hours around arrival, so arrival 12:00 needs 00:00 to 00:00 the next
            // day. "none" forbids a partner, a catch time and relevance. "overtaking" needs a
            // partner other than its own id and a catch time 0 to 10 days after start.
            if (
                start is null
                || start > fetchedAt.AddMinutes(5)
                || start < fetchedAt.AddDays(-30)
                || analysis is null
                || analysis < start
                || analysis > start!.Value.AddDays(2)
                || (
                    arrival is { } candidateArrival
                    && (
                        candidateArrival < start
                        || candidateArrival > start.Value.AddDays(10)
                    )
                )
                || (
                    (arrival is null)
                    != (
                        windowStart is null
                        || windowEnd is null
                    )
                )
                || (
                    windowStart is { } candidateWindowStart
                    && (
                        candidateWindowStart > arrival
                        || windowEnd is not { } candidateWindowEnd
                        || candidateWindowEnd < arrival
                        || (
                            arrival is { } arrivalValue
                            && (
                                candidateWindowStart != arrivalValue.AddHours(-12)
                                || candidateWindowEnd != arrivalValue.AddHours(12)
                            )
                        )
                    )
                )
                || (
                    interaction == "none"
                    && (
                        Text(item, "interactsWith") is not null
                        || catchTime is not null
                        || interactionRelevant))
                || (
                    interaction == "overtaking"
                    && (
                        Text(item, "interactsWith") is not { } interactsWith
                        || interactsWith == Text(item, "id")
                        || catchTime is not { } candidateCatchTime
                        || candidateCatchTime < start
                        || candidateCatchTime > start.Value.AddDays(10)))
            ) return false;
        }
        // Reached only when every item passed all the checks above.
        return true;
    }

    /// <summary>
    /// Each part of the tuple can be null on its own, for example flux from the feed together with
    /// no sunspot count if the table has no usable row.
    /// </summary>
    private static (double? Sunspots, double? Flux, string? Time) SolarSummary(
        JsonElement fluxRoot,
        string daily,
        DateTimeOffset now)
    {
        double? solarFlux = null;
        string? recordedAt = null;
        // Accepts either an array or a single object. Rows count only with flux 40 to 500 and a
        // parseable time no more than 5 minutes after now, and the newest of those wins.
        var flux = (fluxRoot.ValueKind == JsonValueKind.Array
                ? fluxRoot.EnumerateArray().ToArray()
                : fluxRoot.ValueKind == JsonValueKind.Object
                    ? [fluxRoot]
                    : Array.Empty<JsonElement>())
            .Select(row => new
            {
                Value = Number(row, "flux"),
                Time = Text(row, "time_tag"),
                Instant = ParseUtc(Text(row, "time_tag"))
            })
            .Where(row => row.Value is >= 40 and <= 500
                && row.Instant is not null
                && row.Instant <= now.AddMinutes(5))
            .OrderByDescending(row => row.Instant)
            .FirstOrDefault();
        // The kept time is re-emitted in round-trip "O" format, whatever form the feed gave it in.
        if (flux?.Instant is not null)
        {
            solarFlux = flux.Value;
            recordedAt = flux.Instant.Value.ToString("O", CultureInfo.InvariantCulture);
        }
        // Matches lines that start with year, month and day followed by two integer columns and
        // more whitespace. Group 4 is read as flux and group 5 as sunspot number. Rows dated after
        // now plus one day are ignored, and the latest remaining row is used.
        var row = Regex.Matches(
                daily,
                @"(?m)^\s*(\d{4})\s+(\d{2})\s+(\d{2})\s+(\d+)\s+(\d+)\s+")
            .Cast<Match>()
            .Select(item => new
            {
                Item = item,
                Day = DateTimeOffset.TryParseExact(
                    $"{item.Groups[1].Value} {item.Groups[2].Value} {item.Groups[3].Value}",
                    "yyyy MM dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var parsed)
                    ? (DateTimeOffset?)parsed
                    : null
            })
            .Where(item => item.Day is not null && item.Day <= now.AddDays(1))
            .OrderByDescending(item => item.Day)
            .FirstOrDefault()?.Item;
        double? sunspots = null;
        if (row is not null)
        {
            // A sunspot number outside 0 to 1000 is dropped and stays null.
            if (
                double.TryParse(row.Groups[5].Value, out var sunspotNumber)
                && sunspotNumber is >= 0 and <= 1000
            ) sunspots = sunspotNumber;
            // The table's flux is used only when the JSON feed gave no value, and it must pass the
            // same 40 to 500 range.
            if (
                solarFlux is null
                && double.TryParse(row.Groups[4].Value, out var dailyFlux)
                && dailyFlux is >= 40 and <= 500
            ) solarFlux = dailyFlux;
            // With no feed time, the time is built from the row's date fields at 20:00 UTC.
            recordedAt ??=
                $"{row.Groups[1].Value}-{row.Groups[2].Value}-{row.Groups[3].Value}T20:00:00Z";
        }
        return (sunspots, solarFlux, recordedAt);
    }

    /// <summary>
    /// JsonDocument.Parse throws on malformed JSON. The result serializes as lowercase sunspots,
    /// flux and time, with nulls kept.
    /// </summary>
    internal static string SolarSummaryForTest(
        string fluxJson,
        string daily,
        DateTimeOffset now)
    {
        using var document = JsonDocument.Parse(fluxJson);
        var (sunspots, flux, time) = SolarSummary(
            document.RootElement,
            daily,
            now);
        return JsonSerializer.Serialize(new
        {
            sunspots,
            flux,
            time
        });
    }

    /// <summary>
    /// Returns anonymous objects, not CmeModel, so callers get the same field names the validator
    /// checks.
    /// </summary>
    private static object[] ParseCmes(JsonElement root, DateTimeOffset now)
    {
        // Input that is not an array yields an empty result rather than an error.
        if (root.ValueKind != JsonValueKind.Array) return [];
        // Items ParseCme rejects become null and are dropped. For a repeated id, the copy with the
        // latest analysis time is kept. Events are then sorted by start, and only the most recent
        // MaximumCmeInteractionCandidates remain for the pairwise search.
        var events = root.EnumerateArray()
            .Select(item => ParseCme(item, now))
            .Cast<CmeModel>()
            .Where(item => item is not null)
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(item => ParseUtc(item.AnalysisTime))
                .First())
            .OrderBy(item => ParseUtc(item.StartTime))
            .TakeLast(MaximumCmeInteractionCandidates)
            .ToList();
        // Index 0 is skipped because the earliest event has no earlier event to catch.
        for (var index = 1; index < events.Count; index++)
        {
            var cme = events[index];
            var start = ParseUtc(cme.StartTime);
            if (start is null) continue;
            CmeModel? leader = null;
            DateTimeOffset? catchTime = null;
            foreach (var candidate in events.Take(index))
            {
                var candidateStart = ParseUtc(candidate.StartTime);
                // A follower must be at least 100 faster than the earlier event and travelling in
                // a similar direction.
                if (
                    candidateStart is null
                    || cme.Speed < candidate.Speed + 100
                    || !SimilarDirection(candidate, cme)
                ) continue;
                // The leader's head start is its speed times the launch gap, and the follower
                // closes that gap at the speed difference. For example, a leader at 400, a
                // follower at 600 launched 7200 s later gives 400*7200/200 = 14400 s after the
                // follower's start.
                var catchSeconds = candidate.Speed
                    * (start.Value - candidateStart.Value).TotalSeconds
                    / (cme.Speed - candidate.Speed);
                // Dividing the astronomical unit in km treats speed as km/s. At 600 that gives
                // about 249330 s to reach 1 AU.
                var maximumTransit = 1.495978707e8 / cme.Speed;
                // The catch must happen after launch and before the follower would reach 1 AU.
                if (catchSeconds <= 0 || catchSeconds >= maximumTransit) continue;
                var crossing = start.Value.AddSeconds(catchSeconds);
                // The earliest crossing wins, and on a tie the earlier candidate already held is
                // kept.
                if (catchTime is not null && crossing >= catchTime) continue;
                leader = candidate;
                catchTime = crossing;
            }
            // Only the follower is changed, through a record copy; the leader keeps its own
            // interaction fields.
            if (leader is not null && catchTime is not null)
                events[index] = cme with
                {
                    Interaction = "overtaking",
                    InteractsWith = leader.Id,
                    CatchTime =
                        catchTime.Value.ToString("O")
                };
        }
        // Output is newest first and capped at 12. interactionEarthRelevant is true only for an
        // overtaking event where it or its leader, found by id among all candidates, has an impact
        // other than "none".
        return events
            .OrderByDescending(item => ParseUtc(item.StartTime))
            .Take(12)
            .Select(item => new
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
                interactionEarthRelevant = item.Interaction == "overtaking" && (
                    item.Impact != "none"
                    || events.Any(candidate =>
                        candidate.Id == item.InteractsWith
                        && candidate.Impact != "none"))
            })
            .ToArray();
    }
}
