/*
 * Decides whether parsed JSON payloads for space weather data are well-formed and consistent with
 * the time they were fetched. The payloads checked are source statuses, quality items, flares,
 * solar events, the Kp forecast, the solar summary, the outlook, shocks and high-speed streams.
 * Each validator returns false at the first failed check. They cap array lengths, require strictly
 * ordered timestamps, and allow timestamps at most a few minutes or days past fetchedAt. The shock
 * and stream validators also recompute derived fields such as level, arrival time and score, and
 * reject any mismatch. The small predicates at the end check one property each, and every one of
 * them fails when the property is absent.
 */
using System.Text.Json;

namespace AuPropMonFull;

sealed partial class SpaceWeatherService
{
    /// <summary>
    /// Accepts up to 64 entries with distinct source names. State "ok" needs a success time, no
    /// error text and no failure after the success. State "error" needs a failure time with no
    /// later success. For example, "ok" with success 10:00 and failure 10:05 is rejected. The
    /// lifted comparisons are false when either side is null, so a missing counterpart time never
    /// fails them.
    /// </summary>
    static bool IsValidSourceStatusPayload(JsonElement statuses, DateTimeOffset fetchedAt)
    {
        if (statuses.ValueKind != JsonValueKind.Array || statuses.GetArrayLength() > 64) return false;

        // The set ignores case, so "Abc" and "abc" count as duplicates.
        var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var status in statuses.EnumerateArray())
        {
            var source = BoundedText(status, "source", 300);
            var lastSuccess = ParseUtc(Text(status, "lastSuccess"));
            var lastFailure = ParseUtc(Text(status, "lastFailure"));
            var state = Text(status, "status");
            // sources.Add runs inside the short-circuit chain, so a name is recorded only after
            // the object, blank-name checks pass.
            var invalid = status.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(source)
                || !sources.Add(source) || (state != "ok" && state != "error")
                || !IsNullableUtc(status, "lastSuccess") || !IsNullableUtc(status, "lastFailure")
                || (lastSuccess.HasValue && lastSuccess.Value > fetchedAt.AddMinutes(5))
                || (lastFailure.HasValue && lastFailure.Value > fetchedAt.AddMinutes(5))
                || !IsBoundedInteger(status, "durationMilliseconds", 0, 600000)
                || !IsNullableShortText(status, "error", 160)
                || (state == "ok" && (!lastSuccess.HasValue || lastFailure > lastSuccess || Text(status, "error") != null))
                || (state == "error" && (!lastFailure.HasValue || lastSuccess > lastFailure));
            if (invalid) return false;
        }

        return true;
    }

    /// <summary>
    /// "missing" requires ageMinutes to be present and null. "fresh" and "stale" require a whole
    /// number from 0 to int.MaxValue. A fresh age must also be no more than freshMinutes: with
    /// freshMinutes 15, a fresh age of 20 fails but a stale age of 20 passes. A stale age is not
    /// required to exceed the limit.
    /// </summary>
    static bool IsValidQualityItem(JsonElement item, int freshMinutes)
    {
        var status = Text(item, "status");
        var invalid = item.ValueKind != JsonValueKind.Object
            || (status != "fresh" && status != "stale" && status != "missing");
        // The property must exist even for "missing", because failing TryGetProperty rejects the
        // item.
        if (invalid || !item.TryGetProperty("ageMinutes", out var age)) return false;
        invalid = status == "missing"
            ? age.ValueKind != JsonValueKind.Null
            : age.ValueKind != JsonValueKind.Number || !age.TryGetDouble(out var value)
              || !double.IsFinite(value) || value != Math.Truncate(value) || value < 0 || value > int.MaxValue;
        // GetDouble is reached only when the number checks above passed.
        if (!invalid && status == "fresh") invalid = age.GetDouble() > freshMinutes;
        return !invalid;
    }

    /// <summary>
    /// Flares must run newest first, because an earlier entry at or before the current one is
    /// rejected. Flux must lie between 1e-10 and 1, and flareClass must equal
    /// FlareClassFromFlux(flux). beginTime may be up to one day before time and endTime up to one
    /// day after.
    /// </summary>
    static bool IsValidFlarePayload(JsonElement flares, DateTimeOffset fetchedAt)
    {
        if (flares.ValueKind != JsonValueKind.Array || flares.GetArrayLength() > 1000) return false;
        DateTimeOffset? previous = null;
        foreach (var flare in flares.EnumerateArray())
        {
            var time = ParseUtc(Text(flare, "time"));
            var beginTime = ParseUtc(Text(flare, "beginTime"));
            var endTime = ParseUtc(Text(flare, "endTime"));
            var flux = Number(flare, "flux");
            // The negated range test also rejects NaN, since both comparisons are false for it.
            var invalid = flare.ValueKind != JsonValueKind.Object || !time.HasValue
                || time > fetchedAt.AddMinutes(5) || !flux.HasValue
                || !(flux.Value >= 1.0E-10 && flux.Value <= 1.0)
                || Text(flare, "flareClass") != FlareClassFromFlux(flux.Value)
                || !IsNullableUtc(flare, "beginTime") || !IsNullableUtc(flare, "endTime")
                || !IsNullableBoundedNumber(flare, "satellite", 0, 100)
                || (previous.HasValue && previous.Value <= time)
                || (beginTime.HasValue && (beginTime > time || beginTime < time.Value.AddDays(-1)))
                || (endTime.HasValue && (endTime < time || endTime > time.Value.AddDays(1)));
            if (invalid) return false;
            previous = time;
        }

        return true;
    }

    /// <summary>
    /// Up to 100 events with case-sensitive unique ids. Times must be strictly descending and fall
    /// between three days before and five minutes after fetchedAt. activeRegion is a nullable whole
    /// number from 1 to 99999. Both patterns ignore case, so "m2" and "s5w10" match, while "M" and
    /// "N12" do not.
    /// </summary>
    static bool IsValidSolarEventPayload(JsonElement events, DateTimeOffset fetchedAt)
    {
        if (events.ValueKind != JsonValueKind.Array || events.GetArrayLength() > 100) return false;
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        DateTimeOffset? previous = null;
        foreach (var solarEvent in events.EnumerateArray())
        {
            var id = BoundedText(solarEvent, "id", 160);
            var time = ParseUtc(Text(solarEvent, "time"));
            // Falling back to an empty string keeps a null from reaching Regex.IsMatch. An empty
            // class then fails the class pattern.
            var flareClass = BoundedText(solarEvent, "flareClass", 16) ?? "";
            // sourceLocation is optional. If present it must be null or short text, and any string
            // must look like N12E34.
            if (solarEvent.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(id)
                || !identifiers.Add(id) || !time.HasValue
                || time < fetchedAt.AddDays(-3) || time > fetchedAt.AddMinutes(5)
                || (previous.HasValue && time >= previous)
                || !IsNullableBoundedInteger(solarEvent, "activeRegion", 1, 99999)
                || (solarEvent.TryGetProperty("sourceLocation", out _) && !IsNullableShortText(solarEvent, "sourceLocation", 16))
                || (Text(solarEvent, "sourceLocation") is string source
                    && !System.Text.RegularExpressions.Regex.IsMatch(source, "^[NS]\\d{1,2}[EW]\\d{1,3}$",
                        System.Text.RegularExpressions.RegexOptions.CultureInvariant
                        | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                || !System.Text.RegularExpressions.Regex.IsMatch(flareClass,
                    "^[ABCMX][0-9]+(?:\\.[0-9]+)?$",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant
                    | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                return false;
            }

            previous = time;
        }

        return true;
    }

    /// <summary>
    /// Points must be strictly ascending, from one day before to four days after fetchedAt, with kp
    /// from 0 to 9. The scale property must be present, though it may be null.
    /// </summary>
    static bool IsValidKpForecastPayload(JsonElement forecast, DateTimeOffset fetchedAt)
    {
        if (forecast.ValueKind != JsonValueKind.Array || forecast.GetArrayLength() > 1000) return false;
        DateTimeOffset? previous = null;
        foreach (var point in forecast.EnumerateArray())
        {
            var time = ParseUtc(Text(point, "time"));
            var kpLevel = Number(point, "kp");
            // kpLevel is tested for presence before the lifted comparisons, so a missing kp is
            // rejected, not silently passed.
            var invalid = point.ValueKind != JsonValueKind.Object || !time.HasValue
                || (previous.HasValue && time <= previous)
                || time < fetchedAt.AddDays(-1) || time > fetchedAt.AddDays(4)
                || !kpLevel.HasValue || kpLevel < 0 || kpLevel > 9
                || !IsNullableShortText(point, "scale", 32);
            if (invalid) return false;
            previous = time;
        }

        return true;
    }

    /// <summary>
    /// Passes only when the property exists and is a string or null.
    /// </summary>
    static bool IsNullableText(JsonElement root, string name) => root.TryGetProperty(name, out var value)
        && (value.ValueKind == JsonValueKind.String || value.ValueKind == JsonValueKind.Null);

    /// <summary>
    /// Null passes. A number passes if it is finite and within the inclusive bounds. Anything else,
    /// including an absent property, fails.
    /// </summary>
    static bool IsNullableBoundedNumber(JsonElement root, string name, double minimum, double maximum) => root.TryGetProperty(name, out var value)
        && (value.ValueKind == JsonValueKind.Null
            || (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var parsed)
                && double.IsFinite(parsed) && parsed >= minimum && parsed <= maximum));

    /// <summary>
    /// Same as the bounded-number check but also rejects fractions: 3.0 passes, 3.5 fails.
    /// </summary>
    static bool IsNullableBoundedInteger(JsonElement root, string name, double minimum, double maximum) => root.TryGetProperty(name, out var value)
        && (value.ValueKind == JsonValueKind.Null
            || (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var parsed)
                && double.IsFinite(parsed) && parsed == Math.Truncate(parsed) && parsed >= minimum && parsed <= maximum));

    /// <summary>
    /// sunspotNumber may be 0 to 1000 and solarFlux 40 to 500. Any observation time must be no more
    /// than five minutes after the fetch.
    /// </summary>
    static bool IsValidSolarSummary(JsonElement summary, DateTimeOffset fetchedAt)
    {
        if (summary.ValueKind != JsonValueKind.Object || !IsNullableBoundedNumber(summary, "sunspotNumber", 0, 1000)
            || !IsNullableBoundedNumber(summary, "solarFlux", 40, 500)
            || !IsNullableUtc(summary, "time")) return false;
        var observed = ParseUtc(Text(summary, "time"));
        return !observed.HasValue || observed <= fetchedAt.AddMinutes(5);
    }

    static bool IsValidOutlookPayload(JsonElement outlook, DateTimeOffset fetchedAt)
    {
        // When Text yields null for source, the fallback int.MaxValue exceeds 200 and the outlook
        // is rejected. The points array is capped at 27.
        if (outlook.ValueKind != JsonValueKind.Object || !IsNullableText(outlook, "issued")
            || !IsNullableUtc(outlook, "issuedAt")
            || (Text(outlook, "source")?.Length ?? int.MaxValue) > 200
            || !outlook.TryGetProperty("points", out var points) || points.ValueKind != JsonValueKind.Array
            || points.GetArrayLength() > 27)
        {
            return false;
        }

        var issued = ParseUtc(Text(outlook, "issuedAt"));
        if (issued.HasValue && issued.Value > fetchedAt.AddMinutes(5)) return false;
        DateTimeOffset? previous = null;
        foreach (var point in points.EnumerateArray())
        {
            var date = ParseUtc(Text(point, "date"));
            // Dates must rise strictly and end no later than 32 days after fetchedAt.
            if (point.ValueKind != JsonValueKind.Object || !date.HasValue || (previous.HasValue && date <= previous)
                || date > fetchedAt.AddDays(32))
            {
                return false;
            }

            var flux = Number(point, "solarFlux");
            var geomagneticIndex = Number(point, "ap");
            var kpIndex = Number(point, "kp");
            // Every point needs all three values: solarFlux 40 to 500, ap 0 to 400 and kp 0 to 9.
            if (!flux.HasValue || flux < 40 || flux > 500 || !geomagneticIndex.HasValue
                || geomagneticIndex < 0 || geomagneticIndex > 400 || !kpIndex.HasValue
                || kpIndex < 0 || kpIndex > 9)
            {
                return false;
            }

            previous = date;
        }

        return true;
    }

    /// <summary>
    /// score must be a whole number from 0 to 100. sourceAligned is optional, but if present it
    /// must be a boolean.
    /// </summary>
    static bool IsValidShockPayload(JsonElement shock, DateTimeOffset fetchedAt)
    {
        if (shock.ValueKind != JsonValueKind.Object || !IsBoundedInteger(shock, "score", 0, 100)
            || Text(shock, "level") is not ("quiet" or "watch" or "high") || !IsNullableUtc(shock, "time")
            || !IsNullableUtc(shock, "earthEta") || !IsShortText(shock, "source", 200)
            || !IsShortText(shock, "windSource", 200)
            || !IsShortText(shock, "magSource", 200)
            || !IsBooleanValue(shock, "activeSelection")
            || (shock.TryGetProperty("sourceAligned", out _) && !IsBooleanValue(shock, "sourceAligned"))
            || Number(shock, "quality") is not { } quality || quality < 0 || quality > 100
            || !IsNullableBoundedInteger(shock, "transitMinutes", 0, 1000)
            || !IsNullableBoundedNumber(shock, "speedJump", -3000, 3000)
            || !IsNullableBoundedNumber(shock, "densityRatio", 0, 10000)
            || !IsNullableBoundedNumber(shock, "btJump", -400, 400)
            || !IsNullableBoundedNumber(shock, "pressure", 0, 10000)
            || !IsNullableBoundedNumber(shock, "pressureRatio", 0, 10000)
            || !IsNullableBoundedNumber(shock, "density", 0, 1000)
            || !IsNullableBoundedNumber(shock, "bz", -200, 200)
            || !IsNullableBoundedNumber(shock, "bt", 0, 200))
        {
            return false;
        }

        var observed = ParseUtc(Text(shock, "time"));
        var earthEta = ParseUtc(Text(shock, "earthEta"));
        var transit = Number(shock, "transitMinutes");
        // The null-forgiving operator relies on score having passed IsBoundedInteger above.
        // Thresholds: 65 and up is high, 35 to 64 is watch, otherwise quiet. A score of 50 must
        // come with "watch".
        var expectedLevel = Number(shock, "score")!.Value switch
        {
            >= 65 => "high",
            >= 35 => "watch",
            _ => "quiet"
        };
        if (Text(shock, "level") != expectedLevel) return false;
        // Observation time may be at most five minutes ahead and arrival at most two days ahead of
        // the fetch.
        if ((observed.HasValue && observed > fetchedAt.AddMinutes(5)) || (earthEta.HasValue && earthEta > fetchedAt.AddDays(2))) return false;
        // An arrival time needs both time and transitMinutes, and must equal their sum exactly.
        // For example, 12:00 plus 90 minutes must give 13:30.
        return !earthEta.HasValue || (observed.HasValue && transit.HasValue
            && earthEta.Value == observed.Value.AddMinutes(transit.Value));
    }

    static bool IsValidHighSpeedStreamPayload(JsonElement stream, DateTimeOffset fetchedAt)
    {
        // Read before the shape check so the pattern below can require a whole number from 0 to
        // 720.
        var durationMinutes = Number(stream, "durationMinutes");
        var invalidShape = stream.ValueKind != JsonValueKind.Object
            || Text(stream, "level") is not ("quiet" or "watch" or "active")
            || Number(stream, "score") is not { } scoreValue || scoreValue < 0 || scoreValue > 100
            || Text(stream, "confidence") is not ("low" or "medium" or "high")
            || !IsNullableUtc(stream, "time") || !IsNullableBoundedNumber(stream, "speed", 150, 3000)
            || !IsNullableBoundedNumber(stream, "baselineSpeed", 150, 3000)
            || !IsNullableBoundedNumber(stream, "speedRise", -3000, 3000)
            || durationMinutes is not { } duration || duration < 0
            || duration > 720 || duration != Math.Truncate(duration)
            || !IsBooleanValue(stream, "compression")
            || !IsBooleanValue(stream, "possibleCoronalHoleOrigin")
            || !IsShortText(stream, "source", 200);
        if (invalidShape) return false;
        var speed = Number(stream, "speed");
        var baselineSpeed = Number(stream, "baselineSpeed");
        var speedRise = Number(stream, "speedRise");
        var compression = Boolean(stream, "compression")!.Value;
        var score = Number(stream, "score")!.Value;
        // The shape check only bounds score, so fractional scores are rejected here.
        if (score != Math.Truncate(score)) return false;
        var scoreInteger = (int)score;
        // expectedRise exists only when both speeds do, for example 600 − 400 = 200.
        var expectedRise = speed.HasValue && baselineSpeed.HasValue ? speed.Value - baselineSpeed.Value : (double?)null;
        // Level: 65 and up is active, 35 to 64 is watch, otherwise quiet. Confidence: 80 and up is
        // high, 55 to 79 is medium, otherwise low.
        var expectedLevel = scoreInteger switch { >= 65 => "active", >= 35 => "watch", _ => "quiet" };
        var expectedConfidence = scoreInteger switch { >= 80 => "high", >= 55 => "medium", _ => "low" };
        // The score must match CalculateHighSpeedStreamScore exactly. speedRise must be present
        // exactly when expectedRise is, within 0.001 of it, so 200.0005 passes. A possible
        // coronal-hole origin requires an active level and a duration of at least 120 minutes. The
        // duration cast is safe because it was checked to be a whole number from 0 to 720.
        if (scoreInteger != CalculateHighSpeedStreamScore(speed, speedRise, (int)durationMinutes!.Value, compression)
            || speedRise.HasValue != expectedRise.HasValue
            || (speedRise.HasValue && Math.Abs(speedRise.Value - expectedRise!.Value) > 0.001)
            || Text(stream, "level") != expectedLevel
            || Text(stream, "confidence") != expectedConfidence
            || (Boolean(stream, "possibleCoronalHoleOrigin")!.Value
                && (expectedLevel != "active" || Number(stream, "durationMinutes") is { } minutes && minutes < 120)))
        {
            return false;
        }

        var observed = ParseUtc(Text(stream, "time"));
        return !observed.HasValue || observed <= fetchedAt.AddMinutes(5);
    }

    /// <summary>
    /// Requires a JSON true or false literal. Null or absent fails.
    /// </summary>
    static bool IsBooleanValue(JsonElement root, string name) => root.TryGetProperty(name, out var value)
        && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False);

    /// <summary>
    /// Unlike the nullable version, null and absent both fail.
    /// </summary>
    static bool IsBoundedInteger(JsonElement root, string name, double minimum, double maximum) => root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var parsed)
        && double.IsFinite(parsed) && parsed == Math.Truncate(parsed) && parsed >= minimum && parsed <= maximum;

    static bool IsShortText(JsonElement root, string name, int maximumLength)
    {
        var value = Text(root, name);
        // Rejects null and any control character, such as a newline.
        return value is not null && value.Length <= maximumLength && !value.Any(char.IsControl);
    }

    static bool IsNullableShortText(JsonElement root, string name, int maximumLength)
    {
        // An absent property fails, while an explicit null is accepted.
        if (!root.TryGetProperty(name, out var value)) return false;
        if (value.ValueKind == JsonValueKind.Null) return true;
        if (value.ValueKind != JsonValueKind.String) return false;
        var text = value.GetString();
        return text is not null && text.Length <= maximumLength && !text.Any(char.IsControl);
    }
}
