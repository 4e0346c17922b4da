using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Drawing = System.Drawing;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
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

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, where
/// System.Text.Json reads it.
/// </summary>
internal sealed record XrayPoint(
    [property: JsonPropertyName("time")] string Time,
    [property: JsonPropertyName("flux")] double Flux);

internal sealed record KpForecastPoint(
    [property: JsonPropertyName("time")] string Time,
    [property: JsonPropertyName("kp")] double Kp,
    [property: JsonPropertyName("scale")] string Scale);

/// <summary>
/// JsonDocument is IDisposable and rents pooled memory, so whoever holds this record must dispose
/// it.
/// </summary>
internal sealed record KpForecastRead(JsonDocument Document, bool FromCache, DateTimeOffset SavedAt);
