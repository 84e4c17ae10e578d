using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// A ground-control antenna: lat/lon, optional elevation and name, plus whether the
/// position is an approximate estimate.
public sealed record AntennaSpec(
    [property: JsonPropertyName("lat")] double Lat,
    [property: JsonPropertyName("lon")] double Lon,
    [property: JsonPropertyName("elevFt")] double? ElevFt = null,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("approx")] bool Approx = false);

/// A radio relay site with its position, elevation, the units it serves and whether
/// the position is approximate (approximate unless stated otherwise).
public sealed record RelaySite(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("lat")] double Lat,
    [property: JsonPropertyName("lon")] double Lon,
    [property: JsonPropertyName("elevFt")] double ElevFt,
    [property: JsonPropertyName("units")] List<string>? Units = null,
    [property: JsonPropertyName("approx")] bool Approx = true);

/// One row of the FIS frequency table. Freq is kept as the table's own string.
/// WarnFor lists the airspaces in which WarnMin applies; for any other airspace the
/// stock 5 is used. Absent means WarnMin always applies.
public sealed record FisUnit(
    [property: JsonPropertyName("unit")] string Unit,
    [property: JsonPropertyName("freq")] string Freq,
    [property: JsonPropertyName("warnMin")] int WarnMin = 5,
    [property: JsonPropertyName("designator")] string? Designator = null,
    [property: JsonPropertyName("note")] string? Note = null,
    [property: JsonPropertyName("warnFor")] List<string>? WarnFor = null)
{
    /// <summary>
    /// An empty WarnFor list gives 5 for every airspace, and once WarnFor is set a null key also
    /// gets 5. Keys match ignoring case, so "ctr" matches "CTR".
    /// </summary>
    public int WarnMinFor(string? airspaceKey) =>
        WarnFor is not null &&
            !WarnFor.Contains(airspaceKey, StringComparer.OrdinalIgnoreCase)
            ? 5 : WarnMin;
}

/// Radar coverage names for the west and east sides, the callsign, and the
/// flight-level thresholds keyed by label.
public sealed record AlpsRadarSpec(
    [property: JsonPropertyName("west")] string West,
    [property: JsonPropertyName("east")] string East,
    [property: JsonPropertyName("callsign")] string Callsign = "Alps Radar",
    [property: JsonPropertyName("thresholdFl")] Dictionary<string, int>? ThresholdFl = null);

/// Squawk assignment rules: the VFR code, reserved codes, a suffix no assigned code
/// may end in, and named code ranges.
public sealed record SquawkSpec(
    [property: JsonPropertyName("vfr")] string Vfr = "7000",
    [property: JsonPropertyName("reserved")] List<int>? Reserved = null,
    [property: JsonPropertyName("neverEndIn")] string NeverEndIn = "00",
    [property: JsonPropertyName("ranges")] Dictionary<string, List<int>>? Ranges = null)
{
    public bool IsAssignable(int code)
    {
        // Negatives stop here before D4 formatting, which would give "-0005".
        if (code < 0 || code > 7777) return false;
        // Reserved holds plain ints, so a reserved 0700 is listed as 700.
        if (Reserved?.Contains(code) == true) return false;
        // Zero padding lets the suffix test see leading zeros: 700 becomes "0700".
        var four = code.ToString("D4");
        // EndsWith with an empty suffix is always true, so this guard keeps an empty NeverEndIn
        // from rejecting every code.
        if (!string.IsNullOrEmpty(NeverEndIn) && four.EndsWith(NeverEndIn, StringComparison.Ordinal))
            return false;
        // Every digit must be 0 to 7, so 1238 passes the 7777 bound but is rejected here.
        return four.All(ch => ch >= '0' && ch <= '7');
    }
}
