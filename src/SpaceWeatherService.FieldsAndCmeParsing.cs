/*
 * Turns one CME JSON record into a CmeModel and also holds the static state that every instance of
 * the service shares. That state includes one pooled HttpClient, locks and dictionaries for a
 * slow-source JSON cache with attempt times and cooldowns, per-source health records, and a
 * single-slot semaphore. ParseCme picks one analysis and checks each value against a range. From
 * the latest ENLIL run and its Earth impacts it works out the arrival window and status, and it
 * rejects the whole record when a nested array is too large. The test hooks expose the parser and
 * the limits, and NormalizeSourceName maps spacecraft labels to a fixed set of tokens.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AuPropMonFull;

internal sealed partial class SpaceWeatherService
{
    /// <summary>
    /// Timeout is infinite, so a request is bounded only by ConnectTimeout and any cancellation
    /// token the caller passes. Buffered bodies are capped at MaximumResponseBytes.
    /// </summary>
    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
        ConnectTimeout = TimeSpan.FromSeconds(8),
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        MaxConnectionsPerServer = 12
    })
    {
        Timeout = Timeout.InfiniteTimeSpan,
        MaxResponseContentBufferSize = MaximumResponseBytes
    };
    /// <summary>
    /// 16 × 1024 × 1024 = 16,777,216 bytes.
    /// </summary>
    private const long MaximumResponseBytes = 16L * 1024L * 1024L;
    private const int MaximumCmeAnalyses = 100;
    private const int MaximumCmeNestedRows = 500;
    private const int MaximumCmeInteractionCandidates = 200;
    private static readonly object SlowCacheLock = new();
    private static readonly Dictionary<string, (DateTimeOffset Fetched, string Json)> SlowJsonCache = new();
    private static readonly HashSet<string> SlowRefreshes = new();
    private static readonly Dictionary<string, DateTimeOffset> SlowAttemptTimes = new();
    private static readonly Dictionary<string, DateTimeOffset> SourceCooldownUntil = new();
    private static readonly Dictionary<string, Task<string>> SlowObjectReads = new();
    private static readonly object SourceStatusLock = new();
    private static readonly Dictionary<string, SourceStatus> SourceStatuses = new();
    private static readonly SemaphoreSlim HmiImageLock = new(1, 1);
    private sealed record SourceStatus(
        DateTimeOffset? LastSuccess,
        DateTimeOffset? LastFailure,
        long DurationMilliseconds,
        string? LastError,
        bool Healthy);
    private readonly string _cacheDirectory = Path.Combine(AppDataPaths.DataDirectory, "cache");
    private readonly object _requestLock = new();
    private readonly Dictionary<string, (Task<SpaceWeatherResult> Task, CancellationToken Token)> _inflightRequests = new();
    private static CmeModel? ParseCme(JsonElement item, DateTimeOffset now)
    {
        var id = BoundedText(item, "activityID", 160);
        if (id is null) return null;
        var start = ParseUtc(Text(item, "startTime"));
        // The start time must fall within the last 30 days and no more than 5 minutes ahead; with
        // now at 12:00, a start of 12:06 drops the record.
        if (start is null || start > now.AddMinutes(5) || start < now.AddDays(-30)) return null;
        var startText = start.Value.ToString("O");
        if (!item.TryGetProperty("cmeAnalyses", out var analyses) || analyses.ValueKind != JsonValueKind.Array)
            return null;
        var analysisRows = analyses.EnumerateArray().ToArray();
        if (analysisRows.Length > MaximumCmeAnalyses || analysisRows.Length == 0) return null;
        // When no row is flagged, LastOrDefault yields a default JsonElement whose ValueKind is
        // Undefined, so the last analysis is used instead.
        var selected = analysisRows.LastOrDefault(row => Boolean(row, "isMostAccurate") == true) is { ValueKind: not JsonValueKind.Undefined } preferred
            ? preferred
            : analysisRows[^1];
        var speed = Number(selected, "speed");
        // `not` binds tighter than `or`, so a missing speed, one under 100, or one over 5000
        // rejects the CME.
        if (speed is not >= 100 or > 5000) return null;
        var latitude = Number(selected, "latitude") is >= -90 and <= 90 ? Number(selected, "latitude") : null;
        var longitude = Number(selected, "longitude") is >= -180 and <= 180 ? Number(selected, "longitude") : null;
        var halfAngle = Number(selected, "halfAngle") is >= 0 and <= 180 ? Number(selected, "halfAngle") : null;
        JsonElement enlil = default;
        if (selected.TryGetProperty("enlilList", out var enlilRows) && enlilRows.ValueKind == JsonValueKind.Array)
        {
            if (enlilRows.GetArrayLength() > MaximumCmeNestedRows) return null;
            // Only the last ENLIL run is read; if there is none, enlil stays a default element.
            enlil = enlilRows.EnumerateArray().LastOrDefault();
        }
        var arrival = Text(enlil, "estimatedShockArrivalTime");
        var glancing = Boolean(enlil, "isEarthGB") == true;
        if (enlil.ValueKind == JsonValueKind.Object && enlil.TryGetProperty("impactList", out var impacts)
            && impacts.ValueKind == JsonValueKind.Array)
        {
            if (impacts.GetArrayLength() > MaximumCmeNestedRows) return null;
            foreach (var impact in impacts.EnumerateArray().Where(row =>
                string.Equals(Text(row, "location"), "Earth", StringComparison.OrdinalIgnoreCase)))
            {
                // The ENLIL arrival time wins; otherwise the first Earth impact's arrival time is
                // kept, while a glancing flag on any Earth impact marks the CME as glancing.
                arrival ??= Text(impact, "arrivalTime");
                glancing |= Boolean(impact, "isGlancingBlow") == true;
            }
        }
        string? linked = null;
        if (item.TryGetProperty("linkedEvents", out var links) && links.ValueKind == JsonValueKind.Array)
        {
            if (links.GetArrayLength() > MaximumCmeNestedRows) return null;
            // The first linked activity ID containing "-FLR-" is kept.
            linked = links.EnumerateArray().Select(row => BoundedText(row, "activityID", 160))
                .FirstOrDefault(linkedId => linkedId?.Contains("-FLR-", StringComparison.Ordinal) == true);
        }
        // Straight-line distance in degrees from latitude 0 and longitude 0; latitude 3 and
        // longitude 4 give 5. It is later compared with halfAngle to decide whether that point
        // lies inside the cone.
        var earthOffset = latitude is null || longitude is null ? (double?)null : Math.Sqrt(latitude.Value * latitude.Value + longitude.Value * longitude.Value);
        // Missing kp values are filtered out, so Max returns null when none of the three is
        // present.
        var kpMax = new[] { Number(enlil, "kp_90"), Number(enlil, "kp_135"), Number(enlil, "kp_180") }
            .Where(value => value is not null).DefaultIfEmpty().Max();
        var arrivalTime = ParseUtc(arrival);
        // An arrival before the start or more than 10 days after it is discarded, which gives the
        // status "no-impact".
        if (arrivalTime is not null && (arrivalTime < start || arrivalTime > start.Value.AddDays(10))) arrivalTime = null;
        var windowStart = arrivalTime?.AddHours(-12);
        var windowEnd = arrivalTime?.AddHours(12);
        // For an arrival at 18:00 the window runs from 06:00 to 06:00 the next day: now 05:00
        // gives enroute, 12:00 gives arrival-window, and 07:00 the next day gives passed.
        var status = arrivalTime is null ? "no-impact" : now < windowStart ? "enroute"
            : now <= windowEnd ? "arrival-window" : "passed";
        var durationHours = Number(enlil, "estimatedDuration");
        // The duration must lie in (0, 240] hours and kp in [0, 9]; a kp of 0 then becomes null in
        // the constructor call.
        if (durationHours is not > 0 or > 240) durationHours = null;
        if (kpMax is not >= 0 or > 9) kpMax = null;
        var peak = ParseUtc(Text(selected, "time21_5"));
        // A peak outside [start, start + 2 days] falls back to the start, and a missing peak also
        // ends up as startText.
        if (peak is not null && (peak < start || peak > start.Value.AddDays(2))) peak = start;
        var activeRegion = Number(item, "activeRegionNum");
        // The active region must be a whole number from 1 to 99999, so 12345.5 is dropped; a null
        // value short-circuits before .Value is read.
        if (activeRegion is not >= 1 or > 99999 || activeRegion != Math.Truncate(activeRegion.Value)) activeRegion = null;
        // The flags passed are halfAngle >= 60 and whether the offset lies within the half-angle.
        // The impact kind is "none" when there is no arrival. The note comes from the analysis,
        // then the record, then an empty string.
        return new CmeModel(id, startText, BoundedText(item, "sourceLocation", 100),
            activeRegion, linked, speed!.Value, latitude, longitude, halfAngle,
            BoundedText(selected, "type", 40), halfAngle >= 60,
            earthOffset is not null && halfAngle is not null && earthOffset <= halfAngle.Value,
            arrivalTime is null ? "none" : glancing ? "glancing" : "direct", arrivalTime?.ToString("O"),
            durationHours, kpMax is > 0 ? kpMax : null,
            peak?.ToString("O") ?? startText, BoundedText(selected, "note", 1000) ?? BoundedText(item, "note", 1000) ?? "",
            status, windowStart?.ToString("O"), windowEnd?.ToString("O"), "none", null, null);
    }
    /// <summary>
    /// Returns false if any coordinate is missing. The longitude gap wraps around 360: 170 and -170
    /// give min(340, 20) = 20, and with a latitude gap of 10 the distance is √500 ≈ 22.4, which is
    /// within 35.
    /// </summary>
    private static bool SimilarDirection(CmeModel first, CmeModel second)
    {
        if (first.Latitude is null || first.Longitude is null || second.Latitude is null || second.Longitude is null) return false;
        var latitude = first.Latitude.Value - second.Latitude.Value;
        var longitude = Math.Abs(first.Longitude.Value - second.Longitude.Value);
        longitude = Math.Min(longitude, 360 - longitude);
        return Math.Sqrt(latitude * latitude + longitude * longitude) <= 35;
    }
    internal static string ParseCmesForTest(string json, DateTimeOffset now)
    {
        using var document = JsonDocument.Parse(json);
        return JsonSerializer.Serialize(ParseCmes(document.RootElement, now));
    }
    /// <summary>
    /// Mirrors ParseCme's limits: 1 to 100 analyses, and 0 to 500 rows for each nested array.
    /// </summary>
    internal static bool AreCmeNestedCountsAllowedForTest(int analyses, int enlilRows, int impacts, int links)
        => analyses is > 0 and <= MaximumCmeAnalyses
           && enlilRows is >= 0 and <= MaximumCmeNestedRows
           && impacts is >= 0 and <= MaximumCmeNestedRows
           && links is >= 0 and <= MaximumCmeNestedRows;
    internal static int MaximumCmeInteractionCandidatesForTest => MaximumCmeInteractionCandidates;
    internal static string? NormalizeSourceName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Strips everything but letters and digits and upper-cases the rest, so "Solar-1" becomes
        // "SOLAR1".
        var cleaned = new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (cleaned.Contains("DSCOVR", StringComparison.Ordinal)) return "DSCOVR";
        if (cleaned.Contains("SOLAR1", StringComparison.Ordinal)) return "SOLAR1";
        // ACE must be a standalone token in the raw text, so "ace rtsw" maps to ACE while
        // "Surface" becomes "SURFACE"; input with no letters or digits gives null.
        return Regex.IsMatch(value, @"(^|[^A-Za-z0-9])ACE([^A-Za-z0-9]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            ? "ACE" : cleaned.Length == 0 ? null : cleaned;
    }
}
