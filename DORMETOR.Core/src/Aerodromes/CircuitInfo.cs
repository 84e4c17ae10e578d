using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DORMETOR.Core.Aerodromes;

/// <summary>Circuit info by altitude (VFR traffic pattern).</summary>
public sealed record CircuitInfo(
    [property: JsonPropertyName("altitudeFt")] double AltitudeFt,
    [property: JsonPropertyName("side")] string? Side,      // "west"/"east"
    [property: JsonPropertyName("runway")] string? Runway,  // "27","28R"
    [property: JsonPropertyName("note")] string? Note
);

/// <summary>Structured extra data for an aerodrome.</summary>
public sealed record AerodromeExtra(
    [property: JsonPropertyName("elevationFt")] double? ElevationFt,
    [property: JsonPropertyName("runways")] List<Runway>? Runways,
    [property: JsonPropertyName("circuit")] List<CircuitInfo>? Circuit,
    [property: JsonPropertyName("frequencies")] Dictionary<string,System.Text.Json.JsonElement>? Frequencies,
    [property: JsonPropertyName("adFrequency")] string? AdFrequency,
    [property: JsonPropertyName("arrivalAltitudesFt")] Dictionary<string,double>? ArrivalAltitudesFt,
    [property: JsonPropertyName("notes")] List<string>? Notes,
    [property: JsonPropertyName("heliport")] bool? Heliport,
    [property: JsonPropertyName("varDeg")] double? VarDeg,
    [property: JsonPropertyName("verify")] bool Verify = false,
    [property: JsonPropertyName("arp")] double[]? Arp = null            // [lat, lon]
);
