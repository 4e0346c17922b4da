/*
 * Turns raw space-weather feed payloads, which are NOAA JSON arrays and a plain-text 27-day
 * outlook, into bounded, deduplicated and sorted records. Each parser checks every row against
 * fixed value ranges and a time window around the supplied "now". Rows that fail the checks are
 * dropped, not clamped, and rows that share a key are then collapsed before sorting.
 * ReadKpForecastAsync fetches the Kp forecast and only caches a payload that yields at least one
 * point; otherwise it falls back to that cache and quarantines the cache if it is unusable. The
 * ForTest wrappers parse text and serialize a parser's result so each path can be run from
 * strings.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AuPropMonFull
{
    internal sealed partial class SpaceWeatherService
    {
        /// <summary>
        /// A row survives only if its time parses, is no more than 5 minutes past now, and its flux
        /// lies in [1e-10, 1]. For example, a flux of 2 or a row stamped 10 minutes ahead is
        /// removed before grouping.
        /// </summary>
        private static XrayPoint[] NormalizeXray(JsonElement root, DateTimeOffset now)
        {
            // A non-array root, such as an object or null, gives the same empty result as an empty
            // feed.
            if (root.ValueKind != JsonValueKind.Array) return Array.Empty<XrayPoint>();
            // Only the 0.1-0.8nm channel, the one flare classes are read from, is kept. Duplicate
            // timestamps keep the last row.
            // Ordinal order of the "O" strings is time order while they share one offset.
            return root.EnumerateArray()
                .Where(row => string.Equals(Text(row, "energy"), "0.1-0.8nm", StringComparison.OrdinalIgnoreCase))
                .Select(row => new
                {
                    Time = ParseUtc(Text(row, "time_tag")),
                    Flux = Number(row, "flux")
                })
                .Where(row => row.Time != null && row.Time <= now.AddMinutes(5) && row.Flux != null && row.Flux >= 1e-10 && row.Flux <= 1d)
                .Select(row => new XrayPoint(row.Time!.Value.ToString("O"), row.Flux!.Value))
                .GroupBy(row => row.Time, StringComparer.Ordinal)
                .Select(group => group.Last())
                .OrderBy(row => row.Time, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Invalid JSON makes JsonDocument.Parse throw. The document is disposed on return, after
        /// the points have been built from plain string and double values.
        /// </summary>
        internal static string NormalizeXrayForTest(string json, DateTimeOffset now)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(NormalizeXray(document.RootElement, now));
        }

        /// <summary>
        /// Kp must lie in [0, 9], and time must fall between 15 minutes before and 4 days after
        /// now. Grouping runs after the source filter, so an observed row can never outrank a
        /// predicted row at the same time. For two predicted rows at one time with Kp 4.33 and 5.0,
        /// the 5.0 row is kept.
        /// </summary>
        private static KpForecastPoint[] NormalizeKpForecast(JsonElement root, DateTimeOffset now)
        {
            // As with the X-ray feed, a non-array root yields no points.
            if (root.ValueKind != JsonValueKind.Array) return Array.Empty<KpForecastPoint>();
            // "observed" takes precedence over "origin". Only "predicted" rows from 15 minutes ago
            // to 4 days ahead survive. Of rows sharing a time, the highest Kp wins.
            return root.EnumerateArray()
                .Select(row => new
                {
                    Time = ParseUtc(Text(row, "time_tag")),
                    Kp = Number(row, "kp"),
                    Source = Text(row, "observed") ?? Text(row, "origin"),
                    Scale = BoundedText(row, "noaa_scale", 32)
                })
                .Where(row => row.Time != null && row.Time >= now.AddMinutes(-15) && row.Time <= now.AddDays(4) && row.Kp != null && row.Kp >= 0 && row.Kp <= 9 && row.Source != null
                    && string.Equals(row.Source, "predicted", StringComparison.OrdinalIgnoreCase))
                .Select(row => new KpForecastPoint(row.Time!.Value.ToString("O"), row.Kp!.Value, row.Scale))
                .GroupBy(row => row.Time, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(row => row.Kp).First())
                .OrderBy(row => row.Time, StringComparer.Ordinal)
                .ToArray();
        }

        internal static string NormalizeKpForecastForTest(string json, DateTimeOffset now)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(NormalizeKpForecast(document.RootElement, now));
        }

        /// <summary>
        /// The URL is tried twice. A payload that parses but normalizes to zero points is thrown as
        /// InvalidDataException, so it counts as a failed attempt and never overwrites the cache.
        /// </summary>
        private static async Task<KpForecastRead> ReadKpForecastAsync(string url, string cacheFile, CancellationToken cancellationToken)
        {
            Exception? lastError = null;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    using JsonDocument fresh = await ReadAsync(url, cancellationToken, 3, 1);
                    // Validation uses the current clock, so a forecast whose points all lie
                    // outside the window is rejected here.
                    if (NormalizeKpForecast(fresh.RootElement, DateTimeOffset.UtcNow).Length == 0)
                        throw new InvalidDataException("The NOAA Kp forecast contains no future point.");
                    // The raw text is re-parsed for the return value because `fresh` is disposed
                    // when this block exits.
                    string json = fresh.RootElement.GetRawText();
                    // A failed cache write is only traced; the fresh forecast is still returned.
                    try { await WriteJsonCacheAsync(cacheFile, json); }
                    catch (Exception error) { App.WriteTrace("The Kp forecast cache cannot be written: " + error.Message); }
                    return new KpForecastRead(JsonDocument.Parse(json), false, DateTimeOffset.UtcNow);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                catch (Exception error)
                {
                    // Only the most recent exception is kept for the failure record below.
                    lastError = error;
                    // The pause runs only between the two attempts, and the caller's token can
                    // cancel it.
                    if (attempt == 0) await Task.Delay(250, cancellationToken);
                }
            }

            // This point is reached only after both attempts have thrown.
            RecordSourceFailure(url, 0, lastError);
            if (lastError != null) LogSourceFailure(url, lastError);
            (string? cachedJson, DateTimeOffset savedAt) = ReadJsonCache(cacheFile);
            if (cachedJson != null)
            {
                try
                {
                    // This document has no using because a successful read hands it to
                    // KpForecastRead. On the other path it is disposed explicitly before
                    // quarantine.
                    JsonDocument cached = JsonDocument.Parse(cachedJson);
                    // The cache is re-validated against the current time, so a cache whose
                    // predicted points have all aged out of the window is quarantined rather than
                    // served.
                    if (NormalizeKpForecast(cached.RootElement, DateTimeOffset.UtcNow).Length != 0)
                    {
                        App.WriteTrace("The NOAA Kp forecast is empty or unavailable; using the last valid forecast.");
                        return new KpForecastRead(cached, true, savedAt);
                    }
                    cached.Dispose();
                    QuarantineCache(cacheFile, "contains no usable future Kp forecast point", savedAt);
                }
                catch (JsonException decodeError) { QuarantineCache(cacheFile, decodeError.Message, savedAt); }
            }
            // When both network and cache fail, the result is an empty array with SavedAt at
            // MinValue, which ForecastQuality reports as an unknown age.
            return new KpForecastRead(JsonDocument.Parse("[]"), false, DateTimeOffset.MinValue);
        }

        /// <summary>
        /// With no predictions, the result is Missing(). Otherwise the status is "stale" for a
        /// cache read and "fresh" for a network read, and the age is left null when SavedAt is
        /// MinValue.
        /// </summary>
        private static object ForecastQuality(int predictionCount, KpForecastRead read)
        {
            if (predictionCount == 0) return Missing();
            int? age = read.SavedAt == DateTimeOffset.MinValue ? null : ElapsedMinutes(read.SavedAt, DateTimeOffset.UtcNow);
            return new { status = read.FromCache ? "stale" : "fresh", ageMinutes = age };
        }

        /// <summary>
        /// A flare is keyed by its peak time and needs a peak no more than 5 minutes ahead and a
        /// max_xrlong flux in [1e-10, 1]. Rows that share a peak time keep the highest flux.
        /// Results are ordered newest first and capped at 200.
        /// </summary>
        private static object[] ParseFlares(JsonElement root, DateTimeOffset now)
        {
            if (root.ValueKind != JsonValueKind.Array) return Array.Empty<object>();
            return root.EnumerateArray()
                .Where(row => ParseUtc(Text(row, "max_time")) is { } value && value <= now.AddMinutes(5) && Number(row, "max_xrlong") is double flux && flux >= 1e-10 && flux <= 1d)
                .Select(row =>
                {
                    // The null-forgiving operator is backed by the Where clause, which already
                    // parsed this same field.
                    DateTimeOffset peak = ParseUtc(Text(row, "max_time"))!.Value;
                    DateTimeOffset? begin = ParseUtc(Text(row, "begin_time"));
                    DateTimeOffset? end = ParseUtc(Text(row, "end_time"));
                    // Comparisons with a null begin are false, so a missing begin needs no
                    // separate check. For example, a begin 30 hours before the peak is nulled, but
                    // the flare is still kept.
                    if (begin > peak || begin < peak.AddDays(-1)) begin = null;
                    // The end must fall within one day after the peak and not before it; otherwise
                    // only the end is dropped.
                    if (end < peak || end > peak.AddDays(1)) end = null;
                    string time = peak.ToString("O");
                    double? flux = Number(row, "max_xrlong");
                    string? flareClass = FlareClassFromFlux(flux!.Value);
                    return new
                    {
                        time,
                        flux,
                        flareClass,
                        beginTime = begin?.ToString("O"),
                        endTime = end?.ToString("O"),
                        satellite = Number(row, "satellite") is double sat && sat >= 0 && sat <= 100 ? sat : (double?)null
                    };
                })
                .GroupBy(row => row.time, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(row => row.flux).First())
                .OrderByDescending(row => ParseUtc(row.time))
                .Take(200)
                .Cast<object>()
                .ToArray();
        }

        /// <summary>
        /// Rows lacking an id, a peak within 3 days back to 5 minutes ahead, or a valid class are
        /// dropped. An invalid region or location becomes null but keeps the row. Duplicate ids
        /// keep their latest peak, and at most 100 rows are returned, newest first.
        /// </summary>
        private static object[] ParseDonkiFlares(JsonElement root, DateTimeOffset now)
        {
            if (root.ValueKind != JsonValueKind.Array) return Array.Empty<object>();
            DateTimeOffset cutoff = now.AddDays(-3);
            return root.EnumerateArray().Select(row =>
            {
                DateTimeOffset? peak = ParseUtc(Text(row, "peakTime"));
                double? regionDouble = Number(row, "activeRegionNum");
                // A value of 13664.0 gives 13664, while 13664.5 or 0 gives null. A null value
                // fails the first comparison, and && short-circuits before the null-forgiving
                // dereference.
                int? region = regionDouble >= 1 && regionDouble <= 99999 && regionDouble == Math.Truncate(regionDouble!.Value) ? (int)regionDouble.Value : null;
                string? source = BoundedText(row, "sourceLocation", 16);
                string? classType = BoundedText(row, "classType", 16);
                // For example, "n05w20" becomes "N05W20", while "N05" alone becomes null.
                string? sourceLocation = source != null && Regex.IsMatch(source, "^[NS]\\d{1,2}[EW]\\d{1,3}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ? source.ToUpperInvariant() : null;
                // For example, "m1.2" becomes "M1.2". A class letter outside A, B, C, M and X
                // fails the match, and the whole row is later dropped.
                string? flareClass = classType != null && Regex.IsMatch(classType, "^[ABCMX][0-9]+(?:\\.[0-9]+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ? classType.ToUpperInvariant() : null;
                string? id = BoundedText(row, "flrID", 160);
                return new { peak, activeRegion = region, sourceLocation, flareClass, id };
            }).Where(item => item.id != null && item.peak != null && item.peak >= cutoff && item.peak <= now.AddMinutes(5) && item.flareClass != null)
                .GroupBy(item => item.id!, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(item => item.peak).First())
                .OrderByDescending(item => item.peak)
                .Take(100)
                .Select(item => new { id = item.id, time = item.peak!.Value.ToString("O", CultureInfo.InvariantCulture), activeRegion = item.activeRegion, sourceLocation = item.sourceLocation, flareClass = item.flareClass })
                .Cast<object>()
                .ToArray();
        }

        internal static string ParseDonkiFlaresForTest(string json, DateTimeOffset now)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(ParseDonkiFlares(document.RootElement, now));
        }

        /// <summary>
        /// The issue line and the daily rows are matched line by line in multiline mode. Each daily
        /// row is a date followed by three integers for solar flux, Ap and Kp.
        /// </summary>
        private static object ParseOutlook27(string text)
        {
            string issued = Regex.Match(text, @"(?m)^:Issued:\s*(.+?)\s*$", RegexOptions.CultureInvariant).Groups[1].Value;
            // Text that does not match the exact format still appears raw in `issued`, while
            // issuedAt is left null.
            string? issuedUtc = DateTimeOffset.TryParseExact(issued, "yyyy MMM dd HHmm 'UTC'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset parsed) ? parsed.ToString("O", CultureInfo.InvariantCulture) : null;
            object[] rows = Regex.Matches(text, @"(?m)^(?<date>\d{4}\s+[A-Z][a-z]{2}\s+\d{1,2})\s+(?<flux>\d+)\s+(?<ap>\d+)\s+(?<kp>\d+)\s*$", RegexOptions.CultureInvariant).Cast<Match>()
                .Select(match =>
                {
                    // Each day is written as 12:00 UTC in fixed-width yyyy-MM-dd form, so the
                    // ordinal sort below is chronological. A repeated date keeps its last row.
                    string? date = DateTimeOffset.TryParseExact(match.Groups["date"].Value, "yyyy MMM d", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset day) ? day.ToString("yyyy-MM-dd'T'12:00:00'Z'", CultureInfo.InvariantCulture) : null;
                    double? solarFlux = double.TryParse(match.Groups["flux"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out double fluxValue) ? fluxValue : null;
                    double? ap = double.TryParse(match.Groups["ap"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out double apValue) ? apValue : null;
                    double? kp = double.TryParse(match.Groups["kp"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out double kpValue) ? kpValue : null;
                    return new { date, solarFlux, ap, kp };
                })
                .Where(row => row.date != null && row.solarFlux is >= 40 and <= 500 && row.ap is >= 0 and <= 400 && row.kp is >= 0 and <= 9)
                .GroupBy(row => row.date!, StringComparer.Ordinal)
                .Select(group => group.Last())
                .OrderBy(row => row.date, StringComparer.Ordinal)
                .Take(27)
                .Cast<object>()
                .ToArray();
            // Blank issue text becomes null. An input with no matching rows still returns this
            // object, with an empty points array.
            return new { issued = string.IsNullOrWhiteSpace(issued) ? null : issued, issuedAt = issuedUtc, source = "NOAA SWPC 27-day outlook", points = rows };
        }

        internal static string ParseOutlook27ForTest(string text)
        {
            return JsonSerializer.Serialize(ParseOutlook27(text));
        }

        /// <summary>
        /// Unlike the other wrappers, `now` is optional and defaults to the current UTC time.
        /// </summary>
        internal static string ParseFlaresForTest(string json, DateTimeOffset? now = null)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(ParseFlares(document.RootElement, now ?? DateTimeOffset.UtcNow));
        }
    }
}
