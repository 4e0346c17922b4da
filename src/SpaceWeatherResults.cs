using System;

namespace AuPropMonFull
{
    /// <summary>
    /// Raw JSON text, unparsed; FromCache marks a cached copy rather than a network fetch.
    /// </summary>
    internal sealed record SpaceWeatherResult(string Json, bool FromCache);

    /// <summary>The HMI image bytes, whether they came from the cache or the network, and when they were saved.</summary>
    internal sealed record HmiImageResult(byte[] Bytes, bool FromCache, DateTimeOffset SavedAt);

    /// <summary>
    /// Times stay as unparsed strings; the nullable numbers are null when no value is given.
    /// </summary>
    internal sealed record CmeModel(string Id,
        string StartTime, string SourceLocation, double? ActiveRegion, string LinkedFlare,
        double Speed, double? Latitude, double? Longitude, double? HalfAngle, string Type, bool Halo,
        bool EarthAligned, string Impact, string ArrivalTime, double? Duration, double? KpMax, string AnalysisTime,
        string Note, string Status, string ArrivalWindowStart, string ArrivalWindowEnd,
        string Interaction, string InteractsWith, string CatchTime);
}
