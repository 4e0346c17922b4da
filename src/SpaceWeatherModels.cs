/*
 * Immutable records for space-weather data: a scored high-speed stream assessment, X-ray flux and
 * Kp forecast points bound to lowercase JSON keys, and a Kp forecast read tagged with cache origin
 * and save time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AuPropMonFull;

internal sealed record HighSpeedStreamModel(
    string Level,
    int Score,
    string Confidence,
    string Time,
    double? Speed,
    double? BaselineSpeed,
    double? SpeedRise,
    int DurationMinutes,
    bool Compression,
    bool PossibleCoronalHoleOrigin,
    string Source);

internal sealed record XrayPoint(
    [property: JsonPropertyName("time")] string Time,
    [property: JsonPropertyName("flux")] double Flux);

internal sealed record KpForecastPoint(
    [property: JsonPropertyName("time")] string Time,
    [property: JsonPropertyName("kp")] double Kp,
    [property: JsonPropertyName("scale")] string Scale);

/// <summary>
/// JsonDocument is IDisposable, so whoever ends up holding this record should dispose Document.
/// </summary>
internal sealed record KpForecastRead(JsonDocument Document, bool FromCache, DateTimeOffset SavedAt);
