/*
 * Validates and condenses space-weather JSON using System.Text.Json: small readers pull bounded
 * text, numbers and booleans out of rows, and UTC parsing feeds freshness labels and age checks.
 * LastParallelValue and Coordinates reduce NOAA-style parallel arrays and coordinate grids to the
 * latest usable reading or a cleaned point set. HasCompleteCoreData is the strict gate for a
 * stored snapshot: it checks the schema version, range labels, fetch time and X-ray series, then
 * each present section against the fetch time. Times within five minutes past the reference moment
 * are accepted as clock skew. The ForTest wrappers parse a JSON string and pass its root to the
 * private method.
 */
namespace AuPropMonFull;

internal sealed partial class SpaceWeatherService
{
    static string BoundedText(System.Text.Json.JsonElement row, string name, int maximumLength)
    {
        var value = Text(row, name);
        // Rejects the whole value instead of trimming it: an over-long string or one with any
        // control character yields null, the same as a missing property.
        return value is null || value.Length > maximumLength || value.Any(char.IsControl) ? null : value;
    }

    static double? Number(System.Text.Json.JsonElement row, string name)
    {
        // Only a JSON number token counts, so a quoted "5" or a non-object row yields null rather
        // than a parsed value.
        return row.ValueKind == System.Text.Json.JsonValueKind.Object &&
            row.TryGetProperty(name, out var value) &&
            value.ValueKind == System.Text.Json.JsonValueKind.Number &&
            value.TryGetDouble(out var number)
                ? number
                : null;
    }

    static double BoundedNumberOrDefault(
        System.Text.Json.JsonElement row,
        string name,
        double minimum,
        double maximum,
        double fallback = 0)
    {
        // Missing, non-finite or out-of-range values all collapse to fallback; with bounds 0..9, a
        // value of 9.5 returns the fallback, not 9.
        return Number(row, name) is { } value && double.IsFinite(value) && value >= minimum && value <= maximum
            ? value
            : fallback;
    }

    internal static double BoundedNumberOrDefaultForTest(
        string json,
        string name,
        double minimum,
        double maximum,
        double fallback = 0)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        return BoundedNumberOrDefault(document.RootElement, name, minimum, maximum, fallback);
    }

    static bool? Boolean(System.Text.Json.JsonElement row, string name)
    {
        // Only literal true or false tokens are read; strings like "true" and numbers yield null.
        return row.ValueKind == System.Text.Json.JsonValueKind.Object &&
            row.TryGetProperty(name, out var value) &&
            value.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                ? value.GetBoolean()
                : null;
    }

    static System.DateTimeOffset? ParseUtc(string value)
    {
        // AssumeUniversal treats a time without an offset as UTC and AdjustToUniversal shifts any
        // offset to +00:00, so "…T10:00:00+02:00" becomes 08:00 UTC; a null or unparsable string
        // yields null.
        return System.DateTimeOffset.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal |
                System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var date)
                ? date
                : null;
    }

    static bool IsUsableMeasurementTime(string value, System.DateTimeOffset now)
    {
        // Allows five minutes of clock skew: a reading stamped four minutes in the future is
        // usable, six minutes is not.
        return ParseUtc(value) is { } date && date <= now.AddMinutes(5);
    }

    static object Quality(string time, int staleMinutes)
    {
        var timestamp = ParseUtc(time);
        // Age is measured against the current clock, so the same input can turn from fresh to
        // stale between calls.
        int? minutes = timestamp is null ? null : ElapsedMinutes(timestamp.Value, System.DateTimeOffset.UtcNow);
        return new
        {
            status = minutes is null ? "missing" : minutes > staleMinutes ? "stale" : "fresh",
            ageMinutes = minutes
        };
    }

    static int ElapsedMinutes(System.DateTimeOffset timestamp, System.DateTimeOffset now)
    {
        // MinValue is special-cased so now minus MinValue is never computed, and such a timestamp
        // reads as the largest possible age.
        if (timestamp == System.DateTimeOffset.MinValue)
            return int.MaxValue;

        // Future timestamps clamp to zero minutes instead of going negative.
        var elapsed = System.Math.Max(0, (now - timestamp).TotalMinutes);
        // Math.Round defaults to round-half-to-even, so 2.5 minutes gives 2 and 3.5 gives 4; very
        // large ages saturate at int.MaxValue instead of overflowing the cast.
        return elapsed >= int.MaxValue ? int.MaxValue : (int)System.Math.Round(elapsed);
    }

    internal static int ElapsedMinutesForTest(System.DateTimeOffset timestamp, System.DateTimeOffset now)
    {
        return ElapsedMinutes(timestamp, now);
    }

    static object Missing() => new { status = "missing", ageMinutes = (int?)null };

    static string NowMinus(TimeSpan age)
    {
        var value = System.DateTimeOffset.UtcNow.Subtract(age);
        // Produces a second-precision UTC timestamp with invariant digits for the moment age
        // before now.
        return value.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
    }

    static (double? Value, string Time, string Status) LastParallelValue(
        System.Text.Json.JsonElement root,
        string valuesName,
        string timesName,
        string statusName,
        System.DateTimeOffset now,
        TimeSpan maximumAge)
    {
        // Without a values array there is nothing to pick, so the default tuple (all null) is
        // returned.
        if (!root.TryGetProperty(valuesName, out var valueArray) ||
            valueArray.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return default;
        }

        var values = valueArray.EnumerateArray().ToArray();
        // Missing times or statuses arrays become empty, which later makes every index fail the
        // times check or get a null status.
        var times = root.TryGetProperty(timesName, out var timeArray) &&
            timeArray.ValueKind == System.Text.Json.JsonValueKind.Array
                ? timeArray.EnumerateArray().ToArray()
                : [];
        var statuses = root.TryGetProperty(statusName, out var statusArray) &&
            statusArray.ValueKind == System.Text.Json.JsonValueKind.Array
                ? statusArray.EnumerateArray().ToArray()
                : [];
        (double? value, string time, string status) result = default;
        System.DateTimeOffset? resultTime = null;

        // Values, times and statuses are parallel arrays matched by index; a value is skipped
        // unless it is a number in 0..9 with a parseable time no more than five minutes ahead of
        // now and no older than maximumAge.
        for (var index = 0; index < values.Length; index++)
        {
            if (values[index].ValueKind != System.Text.Json.JsonValueKind.Number ||
                !values[index].TryGetDouble(out var candidate) ||
                candidate is < 0 or > 9 ||
                index >= times.Length ||
                times[index].ValueKind != System.Text.Json.JsonValueKind.String ||
                ParseUtc(times[index].GetString()) is not { } timestamp ||
                timestamp > now.AddMinutes(5) ||
                timestamp < now.Subtract(maximumAge))
            {
                continue;
            }

            // Keeps the entry with the latest timestamp, not the last index; on equal timestamps
            // the later index wins because only strictly older ones are skipped.
            if (resultTime is not null && timestamp < resultTime)
                continue;
            // A status longer than 40 characters or containing control characters is dropped to
            // null, but the value and time are still kept.
            var status = index < statuses.Length &&
                statuses[index].ValueKind == System.Text.Json.JsonValueKind.String &&
                statuses[index].GetString() is { Length: <= 40 } rawStatus &&
                !rawStatus.Any(char.IsControl)
                    ? rawStatus
                    : null;
            result = (candidate, times[index].GetString(), status);
            resultTime = timestamp;
        }

        return result;
    }

    internal static string LastParallelValueForTest(
        string json,
        string valuesName,
        System.DateTimeOffset now)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var result = LastParallelValue(
            document.RootElement,
            valuesName,
            "datetime",
            "status",
            now,
            TimeSpan.FromHours(48));
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            value = result.Value,
            time = result.Time,
            status = result.Status
        });
    }

    static double? Median(IEnumerable<double?> source)
    {
        var values = source.Where(value => value.HasValue).Select(value => value!.Value).Order().ToArray();
        // Picks the upper middle for even counts without averaging: {1, 2, 3, 4} gives 3, and an
        // input with no values gives null.
        return values.Length == 0 ? null : values[values.Length / 2];
    }

    static double? AgeMinutes(DateTimeOffset? latest, string older)
    {
        // Returns latest minus older in minutes, which is negative when the older time is actually
        // later; a missing latest time or an unparsable older string yields null.
        return latest is null || ParseUtc(older) is not { } earlier
            ? null
            : (latest.Value - earlier).TotalMinutes;
    }

    static double[][] Coordinates(System.Text.Json.JsonElement root)
    {
        if (!root.TryGetProperty("coordinates", out var value) ||
            value.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return [];
        }

        // Each point must be an array whose first three entries are numbers; extra entries are
        // ignored, and shorter arrays are dropped.
        return value.EnumerateArray()
            .Where(point => point.ValueKind == System.Text.Json.JsonValueKind.Array &&
                point.GetArrayLength() >= 3)
            .Where(point => point.EnumerateArray().Take(3)
                .All(value => value.ValueKind == System.Text.Json.JsonValueKind.Number))
            .Select(point => point.EnumerateArray().Take(3).Select(value => value.GetDouble()).ToArray())
            .Where(point => point.All(double.IsFinite) &&
                point[0] is >= -360 and <= 360 &&
                point[1] is >= 45 and <= 90 &&
                point[2] is >= 5 and <= 100)
            .Select(point => new[] { NormalizeLongitude(point[0]), point[1], point[2] })
            .DistinctBy(point => (point[0], point[1], point[2]))
            .Take(200000)
            .ToArray();
    }

    internal static string CoordinatesForTest(string json)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        return System.Text.Json.JsonSerializer.Serialize(Coordinates(document.RootElement));
    }

    static double NormalizeLongitude(double longitude)
    {
        // Maps any longitude into [-180, 180): 190 gives (370 % 360) - 180 = -170, and 180 itself
        // becomes -180; the negative branch fixes C#'s remainder sign, for example -200 gives -20
        // + 360 - 180 = 160.
        var value = (longitude + 180) % 360;
        if (value < 0)
            value += 360;
        return value - 180;
    }

    static string Source(System.Text.Json.JsonElement wind, System.Text.Json.JsonElement magnetic)
    {
        var windSource = BoundedText(wind, "source", 96) ?? "unknown";
        var magneticSource = BoundedText(magnetic, "source", 96) ?? "unknown";
        // A missing or rejected source becomes "unknown", so one missing side yields a label like
        // "X / unknown".
        return windSource == magneticSource ? windSource : $"{windSource} / {magneticSource}";
    }

    static bool SourcesAligned(System.Text.Json.JsonElement wind, System.Text.Json.JsonElement magnetic)
    {
        var windSource = NormalizeSourceName(BoundedText(wind, "source", 96));
        var magneticSource = NormalizeSourceName(BoundedText(magnetic, "source", 96));
        // Two missing sources are not aligned, because a null normalized wind source fails the
        // first check before any comparison.
        return windSource is not null &&
            string.Equals(windSource, magneticSource, StringComparison.Ordinal);
    }

    internal static bool SourcesAlignedForTest(string windJson, string magneticJson)
    {
        using var wind = System.Text.Json.JsonDocument.Parse(windJson);
        using var magnetic = System.Text.Json.JsonDocument.Parse(magneticJson);
        return SourcesAligned(wind.RootElement, magnetic.RootElement);
    }

    internal static string SourceForTest(string windJson, string magneticJson)
    {
        using var wind = System.Text.Json.JsonDocument.Parse(windJson);
        using var magnetic = System.Text.Json.JsonDocument.Parse(magneticJson);
        return Source(wind.RootElement, magnetic.RootElement);
    }

    /// <summary>
    /// Unknown labels, including null, fall back to the three-day key.
    /// </summary>
    static string RangeKey(string range) => range switch
    {
        "6 óra" => "6h",
        "24 óra" => "24h",
        "3 nap" => "3d",
        "7 nap" => "7d",
        "30 nap" => "30d",
        _ => "3d"
    };

    internal static bool HasCompleteCoreData(string json)
    {
        // Any parse error or unexpected element shape is caught below and reported as incomplete
        // instead of throwing.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object ||
                Number(root, "schemaVersion") != 1)
            {
                return false;
            }

            var requested = Text(root, "requestedRange");
            var loadedRange = Text(root, "availableRange");
            var loaded = ParseUtc(Text(root, "fetchedAt"));
            // Both range labels must be one of the five known values, and fetchedAt may be at most
            // five minutes in the future.
            if (requested is not ("6 óra" or "24 óra" or "3 nap" or "7 nap" or "30 nap") ||
                loadedRange is not ("6 óra" or "24 óra" or "3 nap" or "7 nap" or "30 nap") ||
                loaded is null ||
                loaded.Value > DateTimeOffset.UtcNow.AddMinutes(5) ||
                !root.TryGetProperty("xray", out var xray) ||
                xray.ValueKind != System.Text.Json.JsonValueKind.Array ||
                xray.GetArrayLength() is > 100000 or 0)
            {
                return false;
            }

            DateTimeOffset? previous = null;
            foreach (var sample in xray.EnumerateArray())
            {
                var time = ParseUtc(Text(sample, "time"));
                // Sample times must strictly increase and not pass the fetch time by more than
                // five minutes; duplicate timestamps fail, and flux must lie within 1e-10..1.
                if (time is null ||
                    time > loaded + TimeSpan.FromMinutes(5) ||
                    previous is not null && previous >= time ||
                    Number(sample, "flux") is not { } flux ||
                    flux is < 1e-10 or > 1)
                {
                    return false;
                }
                previous = time;
            }

            // Metrics are required, while every other section is checked only when present, so an
            // absent section passes but a malformed one fails the whole snapshot.
            return root.TryGetProperty("metrics", out var metrics) &&
                   metrics.ValueKind == System.Text.Json.JsonValueKind.Object &&
                   IsValidMetricsPayload(metrics, loaded.Value) &&
                   (!root.TryGetProperty("dataQuality", out var quality) ||
                       IsValidDataQuality(quality)) &&
                   (!root.TryGetProperty("flares", out var flares) ||
                       IsValidFlarePayload(flares, loaded.Value)) &&
                   (!root.TryGetProperty("kpForecast", out var forecast) ||
                       IsValidKpForecastPayload(forecast, loaded.Value)) &&
                   (!root.TryGetProperty("solarSummary", out var summary) ||
                       IsValidSolarSummary(summary, loaded.Value)) &&
                   (!root.TryGetProperty("outlook27", out var outlook) ||
                       IsValidOutlookPayload(outlook, loaded.Value)) &&
                   (!root.TryGetProperty("shock", out var shock) ||
                       IsValidShockPayload(shock, loaded.Value)) &&
                   (!root.TryGetProperty("highSpeedStream", out var highSpeedStream) ||
                       IsValidHighSpeedStreamPayload(highSpeedStream, loaded.Value)) &&
                   (!root.TryGetProperty("cmes", out var cmes) ||
                       IsValidCmePayload(cmes, loaded.Value)) &&
                   (!root.TryGetProperty("solarEvents", out var events) ||
                       IsValidSolarEventPayload(events, loaded.Value)) &&
                   (!root.TryGetProperty("sourceStatus", out var sourceStatus) ||
                       IsValidSourceStatusPayload(sourceStatus, loaded.Value)) &&
                   (!root.TryGetProperty("aurora", out var aurora) ||
                       IsValidAuroraPayload(aurora, loaded.Value));
        }
        catch
        {
            return false;
        }
    }

    static bool IsValidAuroraPayload(System.Text.Json.JsonElement aurora, DateTimeOffset fetchedAt)
    {
        if (aurora.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !IsShortText(aurora, "source", 200) ||
            !IsNullableUtc(aurora, "observationTime") ||
            !IsNullableUtc(aurora, "forecastTime") ||
            !aurora.TryGetProperty("points", out var points) ||
            points.ValueKind != System.Text.Json.JsonValueKind.Array ||
            points.GetArrayLength() > 200000)
        {
            return false;
        }

        var observationTime = ParseUtc(Text(aurora, "observationTime"));
        var forecastTime = ParseUtc(Text(aurora, "forecastTime"));
        // Comparisons with a missing time are false, so absent times pass; times may run up to 24
        // hours past fetch, but a forecast time before the observation time is rejected.
        if (observationTime > fetchedAt.AddHours(24) ||
            forecastTime > fetchedAt.AddHours(24) ||
            observationTime is not null &&
                forecastTime is not null &&
                forecastTime < observationTime)
        {
            return false;
        }

        foreach (var point in points.EnumerateArray())
        {
            // Unlike Coordinates, which filters and normalizes, this check fails on the first bad
            // point: each must be exactly three finite numbers with longitude already in
            // -180..180.
            if (point.ValueKind != System.Text.Json.JsonValueKind.Array ||
                point.GetArrayLength() != 3)
            {
                return false;
            }
            var values = point.EnumerateArray().ToArray();
            if (values.Any(value => value.ValueKind != System.Text.Json.JsonValueKind.Number ||
                    !value.TryGetDouble(out var number) || !double.IsFinite(number)))
            {
                return false;
            }

            var longitude = values[0].GetDouble();
            var latitude = values[1].GetDouble();
            var probability = values[2].GetDouble();
            if (longitude is < -180 or > 180 ||
                latitude is < 45 or > 90 ||
                probability is < 5 or > 100)
            {
                return false;
            }
        }

        return true;
    }

    static bool IsValidMetricsPayload(System.Text.Json.JsonElement metrics, DateTimeOffset fetchedAt)
    {
        // kp, speed and bz are required numbers with physical bounds, while hp30 and bt may be
        // absent within their own bounds.
        if (!IsShortText(metrics, "kpSource", 100) ||
            Number(metrics, "kp") is not { } kp ||
            kp is < 0 or > 9 ||
            Number(metrics, "speed") is not { } speed ||
            speed is < 150 or > 3000 ||
            Number(metrics, "bz") is not { } bz ||
            bz is < -200 or > 200 ||
            !IsNullableBoundedNumber(metrics, "hp30", 0, 9) ||
            !IsNullableBoundedNumber(metrics, "bt", 0, 200) ||
            !IsNullableUtc(metrics, "kpTime") ||
            !IsNullableUtc(metrics, "hp30Time") ||
            !IsNullableUtc(metrics, "speedTime") ||
            !IsNullableUtc(metrics, "magTime") ||
            !IsNullableShortText(metrics, "kpStatus", 40) ||
            !IsNullableShortText(metrics, "hp30Status", 40))
        {
            return false;
        }

        // Missing or unparsable timestamps pass; a present one must not be more than five minutes
        // past the fetch time.
        return new[] { "kpTime", "hp30Time", "speedTime", "magTime" }.All(name =>
            ParseUtc(Text(metrics, name)) is not { } timestamp ||
            timestamp <= fetchedAt.AddMinutes(5));
    }

    static bool IsValidDataQuality(System.Text.Json.JsonElement quality)
    {
        if (quality.ValueKind != System.Text.Json.JsonValueKind.Object)
            return false;

        (string Name, int StaleMinutes)[] requiredChannels =
        [
            ("xray", 15),
            ("kp", 240),
            ("hp30", 90),
            ("solarWind", 15),
            ("magnetic", 15),
            ("solarIndices", 2160)
        ];
        (string Name, int StaleMinutes)[] optionalChannels =
        [
            ("cme", 60),
            ("kpForecast", 180),
            ("aurora", 90),
            ("solarEvents", 60)
        ];
        // Each required channel must exist and pass with its own stale threshold in minutes, for
        // example 15 for X-ray and 2160 for solar indices.
        if (requiredChannels.Any(entry =>
                !quality.TryGetProperty(entry.Name, out var value) ||
                !IsValidQualityItem(value, entry.StaleMinutes)))
        {
            return false;
        }

        // Optional channels are checked only when present, using the same per-channel thresholds.
        return optionalChannels.All(entry =>
            !quality.TryGetProperty(entry.Name, out var value) ||
            IsValidQualityItem(value, entry.StaleMinutes));
    }
}
