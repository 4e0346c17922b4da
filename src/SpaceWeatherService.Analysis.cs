using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AuPropMonFull;

/// <summary>
/// The analysis members that GetFreshAsync and the payload checks call: field reading, flare
/// classes, the shock and high-speed-stream scores, the DONKI history merge and the checks on what
/// the slow sources return.
/// </summary>
internal sealed partial class SpaceWeatherService
{
    static string? Text(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Like the other IsNullable checks, the property must exist; JSON null passes, and a string
    /// passes only when ParseUtc reads it.
    /// </summary>
    static bool IsNullableUtc(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value)
        && (value.ValueKind == JsonValueKind.Null
            || (value.ValueKind == JsonValueKind.String && ParseUtc(value.GetString()!) is not null));

    /// <summary>
    /// The letter is chosen from the flux before the multiplier is rounded, so 9.999e-5 gives
    /// M10.0 and only 1e-4 and above give X.
    /// </summary>
    static string FlareClassFromFlux(double flux)
    {
        var (letter, scale) = flux switch
        {
            >= 1e-4 => ('X', 1e-4),
            >= 1e-5 => ('M', 1e-5),
            >= 1e-6 => ('C', 1e-6),
            >= 1e-7 => ('B', 1e-7),
            _ => ('A', 1e-8)
        };
        return letter + (flux / scale).ToString("0.0", CultureInfo.InvariantCulture);
    }

    internal static string FlareClassFromFluxForTest(double flux) => FlareClassFromFlux(flux);

    /// <summary>
    /// Five signals each give up to 15 points at full strength: a speed jump of 50 km/s, a density
    /// or pressure ratio of 2.5, a Bt jump of 8 nT and a Bz of -12 nT. When the wind and magnetic
    /// jumps come from one aligned source at the same moment they confirm each other, and the sum
    /// is raised by a third. Missing or non-finite values give no points.
    /// </summary>
    static int CalculateShockScore(double? speedJump, double? densityRatio, double? btJump, double? pressureRatio, double? bz, bool simultaneous)
    {
        static double Part(double? value, double full) =>
            value is { } number && double.IsFinite(number) ? Math.Clamp(number / full, 0, 1) * 15 : 0;
        var sum = Part(speedJump, 50) + Part(densityRatio - 1, 1.5) + Part(btJump, 8)
            + Part(pressureRatio - 1, 1.5) + Part(-bz, 12);
        return (int)Math.Clamp(Math.Round(simultaneous ? sum * 4 / 3 : sum), 0, 100);
    }

    internal static int CalculateShockScoreForTest(double? speedJump, double? densityRatio, double? btJump, double? pressureRatio, double? bz, bool simultaneous) =>
        CalculateShockScore(speedJump, densityRatio, btJump, pressureRatio, bz, simultaneous);

    /// <summary>
    /// Active rows when there are any, otherwise all rows; either way only the rows of the
    /// preferred row's spacecraft, so a baseline never mixes two sources.
    /// </summary>
    static JsonElement[] SelectActiveSeries(JsonElement[] allRows, JsonElement[] activeRows, JsonElement preferredRow)
    {
        var source = Text(preferredRow, "source");
        return (activeRows.Length != 0 ? activeRows : allRows).Where(row => Text(row, "source") == source).ToArray();
    }

    /// <summary>
    /// The minutes of the unbroken run at or above the threshold that ends at the newest sample.
    /// A sample below the threshold or a gap of more than five minutes ends the run. The result is
    /// capped at 720, the most the payload allows.
    /// </summary>
    static int SustainedSpeedMinutes(IEnumerable<JsonElement> series, DateTimeOffset? latestTime, double threshold)
    {
        if (latestTime is null) return 0;
        var samples = series
            .Select(row => (Time: ParseUtc(Text(row, "time_tag")!), Speed: Number(row, "proton_speed")))
            .Where(sample => sample.Time is not null && sample.Time <= latestTime && sample.Speed is not null)
            .OrderByDescending(sample => sample.Time)
            .ToArray();
        if (samples.Length == 0 || samples[0].Speed < threshold) return 0;
        var runStart = samples[0].Time!.Value;
        foreach (var sample in samples.Skip(1))
        {
            if (sample.Speed < threshold || runStart - sample.Time!.Value > TimeSpan.FromMinutes(5)) break;
            runStart = sample.Time.Value;
        }
        return (int)Math.Min(720, Math.Round((samples[0].Time!.Value - runStart).TotalMinutes));
    }

    internal static int SustainedSpeedMinutesForTest(string json, DateTimeOffset latestTime, double threshold)
    {
        using var document = JsonDocument.Parse(json);
        return SustainedSpeedMinutes(document.RootElement.AsRows().ToArray(), latestTime, threshold);
    }

    /// <summary>
    /// Up to 40 points for a speed from 400 to 600 km/s, 25 for a rise of up to 200 km/s over the
    /// baseline, 20 for a run of up to 180 minutes above 450 km/s and 15 for compression.
    /// IsValidHighSpeedStreamPayload recomputes it, so it must stay a function of these inputs.
    /// </summary>
    static int CalculateHighSpeedStreamScore(double? speed, double? speedRise, int durationMinutes, bool compression)
    {
        static double Part(double? value, double full, double points) =>
            value is { } number && double.IsFinite(number) ? Math.Clamp(number / full, 0, 1) * points : 0;
        var sum = Part(speed - 400, 200, 40) + Part(speedRise, 200, 25) + Part(durationMinutes, 180, 20) + (compression ? 15 : 0);
        return (int)Math.Clamp(Math.Round(sum), 0, 100);
    }

    /// <summary>
    /// The score bands give the level (65 active, 35 watch) and the confidence (80 high, 55
    /// medium). A coronal-hole origin is possible only for an active stream that has lasted at
    /// least 120 minutes without a high shock, which would explain the fast wind instead.
    /// </summary>
    internal static HighSpeedStreamModel ClassifyHighSpeedStream(double? speed, double? baselineSpeed, int durationMinutes, bool compression, int shockScore, string? shockTime, string source)
    {
        var speedRise = speed - baselineSpeed;
        var score = CalculateHighSpeedStreamScore(speed, speedRise, durationMinutes, compression);
        var level = score >= 65 ? "active" : score >= 35 ? "watch" : "quiet";
        var confidence = score >= 80 ? "high" : score >= 55 ? "medium" : "low";
        // The time is null when no wind or magnetic row was usable; the payload allows that.
        return new HighSpeedStreamModel(level, score, confidence, shockTime!, speed, baselineSpeed, speedRise,
            durationMinutes, compression, level == "active" && durationMinutes >= 120 && shockScore < 65, source);
    }

    static object HighSpeedStreamPayload(HighSpeedStreamModel model) => new
    {
        level = model.Level,
        score = model.Score,
        confidence = model.Confidence,
        time = model.Time,
        speed = model.Speed,
        baselineSpeed = model.BaselineSpeed,
        speedRise = model.SpeedRise,
        durationMinutes = model.DurationMinutes,
        compression = model.Compression,
        possibleCoronalHoleOrigin = model.PossibleCoronalHoleOrigin,
        source = model.Source
    };

    internal static string SerializeHighSpeedStreamForTest(HighSpeedStreamModel model) =>
        JsonSerializer.Serialize(HighSpeedStreamPayload(model));

    static bool HasCompleteCoreDataForRange(string json, string range)
    {
        if (!HasCompleteCoreData(json)) return false;
        using var document = JsonDocument.Parse(json);
        return Text(document.RootElement, "requestedRange") == range;
    }

    internal static bool HasCompleteCoreDataForRangeForTest(string json, string range) => HasCompleteCoreDataForRange(json, range);

    /// <summary>
    /// Joins the saved DONKI rows with a fresh answer by their id (activityID for CMEs, flrID for
    /// flares); a fresh row replaces a saved one. Rows without an id or a readable start, and rows
    /// outside the window that ParseCme keeps (30 days back to 5 minutes ahead), are dropped.
    /// </summary>
    static string MergeDonkiHistory(string savedJson, string freshJson, DateTimeOffset now)
    {
        using var saved = JsonDocument.Parse(savedJson);
        using var fresh = JsonDocument.Parse(freshJson);
        var rows = new Dictionary<string, (DateTimeOffset Start, JsonElement Row)>(StringComparer.Ordinal);
        foreach (var row in saved.RootElement.AsRows().Concat(fresh.RootElement.AsRows()))
        {
            var id = Text(row, "activityID") ?? Text(row, "flrID");
            var start = ParseUtc((Text(row, "startTime") ?? Text(row, "beginTime") ?? Text(row, "peakTime"))!);
            if (id is null || start is null || start > now.AddMinutes(5) || start < now.AddDays(-30)) continue;
            rows[id] = (start.Value, row);
        }
        return JsonSerializer.Serialize(rows.Values.OrderBy(item => item.Start).Select(item => item.Row));
    }

    internal static string MergeDonkiHistoryForTest(string savedJson, string freshJson, DateTimeOffset now) =>
        MergeDonkiHistory(savedJson, freshJson, now);

    /// <summary>
    /// The OVATION object is kept only with at least one usable point, readable times, a forecast
    /// not before the observation and neither more than a day ahead of now.
    /// </summary>
    static bool IsValidOvationObject(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Coordinates(root).Length == 0) return false;
            // Each time may be absent or null; when present as text it must be readable.
            bool Readable(string name) => !root.TryGetProperty(name, out _) || IsNullableUtc(root, name);
            if (!Readable("Observation Time") || !Readable("Forecast Time")) return false;
            var observed = ParseUtc(Text(root, "Observation Time")!);
            var forecast = ParseUtc(Text(root, "Forecast Time")!);
            var latest = DateTimeOffset.UtcNow.AddHours(24);
            return !(observed > latest) && !(forecast > latest) && !(forecast < observed);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal static bool IsValidOvationObjectForTest(string json) => IsValidOvationObject(json);

    private static readonly Regex OutlookRow = new(
        @"^(?<date>\d{4}\s+[A-Z][a-z]{2}\s+\d{1,2})\s+(?<flux>\d+)\s+(?<ap>\d+)\s+(?<kp>\d+)\s*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Stricter than ParseOutlook27: a readable :Issued: line, and every line that is not a
    /// header (':' or '#') or blank must be a row in range, with dates strictly rising, 1 to 27
    /// rows. An error page or a half-written file is never kept.
    /// </summary>
    static bool IsValidOutlookText(string text)
    {
        var issued = Regex.Match(text, @"(?m)^:Issued:\s*(.+?)\s*$", RegexOptions.CultureInvariant).Groups[1].Value;
        if (!DateTimeOffset.TryParseExact(issued, "yyyy MMM dd HHmm 'UTC'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _))
            return false;
        DateTimeOffset? previous = null;
        var rows = 0;
        foreach (var line in text.Split('\n').Select(line => line.Trim()))
        {
            if (line.Length == 0 || line[0] is ':' or '#') continue;
            var match = OutlookRow.Match(line);
            if (!match.Success
                || !DateTimeOffset.TryParseExact(match.Groups["date"].Value, "yyyy MMM d", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowInnerWhite, out var date)
                || date <= previous
                || !int.TryParse(match.Groups["flux"].Value, CultureInfo.InvariantCulture, out var flux) || flux is < 40 or > 500
                || !int.TryParse(match.Groups["ap"].Value, CultureInfo.InvariantCulture, out var ap) || ap is < 0 or > 400
                || !int.TryParse(match.Groups["kp"].Value, CultureInfo.InvariantCulture, out var kp) || kp is < 0 or > 9)
            {
                return false;
            }
            previous = date;
            rows++;
        }
        return rows is >= 1 and <= 27;
    }

    internal static bool IsValidOutlookTextForTest(string text) => IsValidOutlookText(text);
}
