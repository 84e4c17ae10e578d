using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>One AI-ATC crossing rule authored inside a country's prompt (optional "crossings" key): the
/// pilot-read phraseology for a crossing, plus optional per-lane squawk overrides.</summary>
/// <param name="Wording">The crossing wording read to the pilot.</param>
/// <param name="Example">A sample pilot readback of the correct crossing (drives improvisation).</param>
/// <param name="Squawk">Optional single-value squawk for this crossing (fallback for all lanes).</param>
/// <param name="Transits">Optional per-lane squawk map: lane ⇒ readback squawks. When a named lane
/// carries a squawk it overrides <see cref="Squawk"/> and makes the crossing lane-specific.</param>
/// <param name="TransitRoute">Optional waypoint a squawk-lane flight is routed direct to on activation.
/// Null/blank ⇒ unchanged.</param>
/// <param name="Note">Free-text authoring note (why the squawks/wording are what they are).</param>
/// <param name="TransitWording">Optional scheduled-leg readback. When non-empty the crossing is a
/// reversible scheduled-leg override; null/blank ⇒ a flat one-way override.</param>
public sealed record CrossingSpec(
    [property: JsonPropertyName("wording")] string Wording,
    [property: JsonPropertyName("example")] string? Example = null,
    [property: JsonPropertyName("squawk")] int? Squawk = null,
    [property: JsonPropertyName("transits")] Dictionary<string, List<string>>? Transits = null,
    [property: JsonPropertyName("transitRoute")] string? TransitRoute = null,
    [property: JsonPropertyName("note")] string? Note = null,
    [property: JsonPropertyName("transitWording")] string? TransitWording = null);

/// <summary>One exit anchor / lane fix for the transit router: a named waypoint, optionally with a known
/// coordinate.</summary>
/// <param name="Name">Point name (waypoint/fix identifier).</param>
/// <param name="FullName">Optional full/descriptive name.</param>
/// <param name="Lat">Optional latitude (WGS84 decimal degrees).</param>
/// <param name="Lon">Optional longitude (WGS84 decimal degrees).</param>
/// <param name="Note">Optional free-text note.</param>
public sealed record TransitPoint(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("fullName")] string? FullName = null,
    [property: JsonPropertyName("lat")] double Lat = 0,
    [property: JsonPropertyName("lon")] double Lon = 0,
    [property: JsonPropertyName("note")] string? Note = null);

/// <summary>One flight-level band of a transit route: the readback unit that applies within the band.</summary>
/// <param name="Unit">Readback unit for this band (e.g. "HM-65", "MIRT-65", "MADER-65").</param>
/// <param name="MaxFt">Band ceiling in feet MSL at and below which this unit applies (null = no
/// ceiling).</param>
/// <param name="AboveFt">Optional band floor in feet MSL strictly above which this unit applies (null
/// = no floor).</param>
public sealed record TransitBand(
    [property: JsonPropertyName("unit")] string Unit,
    [property: JsonPropertyName("maxFt")] double? MaxFt = null,
    [property: JsonPropertyName("aboveFt")] double? AboveFt = null)
{
    /// <summary>True when this band covers the given winner altitude (feet MSL).</summary>
    public bool Covers(double altFt) =>
        (MaxFt is not double hi || altFt <= hi) && (AboveFt is not double lo || altFt > lo);
}

/// <summary>One route's optional "transitRoute" block in a country's prompt JSON: ordered
/// <see cref="TransitPoint"/>s plus <see cref="TransitBand"/>s for the readback units and flight
/// levels.</summary>
/// <param name="Id">Route id this block attaches to.</param>
/// <param name="Name">Human label (diagnostics only; not routed).</param>
/// <param name="Points">Ordered waypoints of the corridor.</param>
/// <param name="Directions">Lane scope: "both" (default), "forward" or "reverse".</param>
/// <param name="Bands">Altitude bands: the readback unit per flight-level band (low bands first).</param>
/// <param name="ReportExit">Whether to also report the route's exit anchor point upon transit
/// (default true).</param>
/// <param name="Source">Provenance note (published source + retrieval date).</param>
/// <param name="Approx">True when the points/altitudes are approximate.</param>
/// <param name="Note">Optional free-text note.</param>
public sealed record TransitRoute(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("points")] List<TransitPoint>? Points = null,
    [property: JsonPropertyName("directions")] string Directions = "both",
    [property: JsonPropertyName("bands")] List<TransitBand>? Bands = null,
    [property: JsonPropertyName("reportExit")] bool ReportExit = true,
    [property: JsonPropertyName("source")] string? Source = null,
    [property: JsonPropertyName("approx")] bool Approx = false,
    [property: JsonPropertyName("note")] string? Note = null)
{
    /// <summary>Readback unit for a winner at the given altitude: the first band (low-to-high) that
    /// covers it; null when the route declares no bands or none covers it.</summary>
    public string? UnitAt(double altFt) =>
        Bands?.FirstOrDefault(b => b.Covers(altFt))?.Unit;

    /// <summary>Lane scope helpers over <see cref="Directions"/> (exact lowercase values; null ⇒ both).</summary>
    public bool Forward => Directions is null or "both" or "forward";
    /// <summary>
    /// Matching is exact and case-sensitive, so each lane flag is true only for null, "both", or
    /// its own word. For example, "both" enables both lanes, "reverse" enables only Reverse, and
    /// "Reverse", "BOTH" or an empty string enable neither. A missing "directions" key takes the
    /// "both" default, while an explicit JSON null arrives as null and still counts as both.
    /// </summary>
    public bool Reverse => Directions is null or "both" or "reverse";
}
