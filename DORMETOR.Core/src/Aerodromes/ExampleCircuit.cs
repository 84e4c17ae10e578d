namespace DORMETOR.Core.Aerodromes;

using DORMETOR.Core;

using System.Collections.Generic;
using System.Text.Json.Serialization;
using SKSizeI = global::SkiaSharp.SKSizeI;


/// <summary>A named point shown on an aerodrome chart.</summary>
public sealed record ReportingPoint([property: JsonPropertyName("name")] string Name,
                                     [property: JsonPropertyName("fullName")] string? FullName,
                                     [property: JsonPropertyName("lat")] double Lat,
                                     [property: JsonPropertyName("lon")] double Lon,
                                     [property: JsonPropertyName("kind")] string Kind = "reporting",
                                     [property: JsonPropertyName("altitudeFt")] double? AltitudeFt = null,        // ft AMSL
                                     [property: JsonPropertyName("altitudeKind")] string? AltitudeKind = null,
                                     [property: JsonPropertyName("compulsory")] bool Compulsory = false,
                                     [property: JsonPropertyName("note")] string? Note = null,
                                     [property: JsonPropertyName("verify")] bool Verify = false,
                                     [property: JsonPropertyName("use")] string? Use = null,               // "in" | "out" | "both"
                                     [property: JsonPropertyName("firstContact")] bool FirstContact = false)
{
    /// <summary>
    /// Derived from Use, so it stays out of the JSON. A point with no Use counts as an entry. Any
    /// value other than "in" or "both", including "out", makes this false. The match is
    /// case-sensitive, so "In" is not an entry.
    /// </summary>
    [JsonIgnore]
    public bool IsEntry => Use is null or "in" or "both";
    /// <summary>
    /// Like IsEntry, this is left out of the JSON and treats a missing Use as allowed. A point
    /// without Use is therefore both entry and exit. A string outside "in", "out" and "both", or
    /// one in a different letter case, makes both properties false.
    /// </summary>
    [JsonIgnore]
    public bool IsExit => Use is null or "out" or "both";

    /// <summary>
    /// Identifier of the point; empty for markers that have none.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Icao { get; set; } = "";
}

/// <summary>A published VFR route that ties a set of points into one flight.</summary>
public sealed record VfrRoute(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("points")] List<string> Points,          // ordered point codes
    [property: JsonPropertyName("note")] string? Note = null,
    [property: JsonPropertyName("kind")] string? Kind = null)
{
}

/// <summary>Aggregate of every reporting point + route that defines a chart.</summary>
public sealed record ReportingPointSet([property: JsonPropertyName("points")] List<ReportingPoint> Points,
                                        [property: JsonPropertyName("routes")] List<VfrRoute> Routes,
                                        [property: JsonPropertyName("notes")] List<string> Notes)
{
}

/// <summary>Runway record with true and magnetic headings.</summary>
public sealed record Runway([property: JsonPropertyName("id")] string Id,         // "09", "16R", "20", "25"
                             [property: JsonPropertyName("trueDeg")] double TrueDeg,   // 0-360
                             [property: JsonPropertyName("magDeg")] double? MagDeg,    // 0-360
                             [property: JsonPropertyName("lengthM")] double? LengthM,  // metres
                             [property: JsonPropertyName("widthM")] double? WidthM,   // metres
                             [property: JsonPropertyName("surface")] string? Surface,
                             [property: JsonPropertyName("note")] string? Note)
{
}
