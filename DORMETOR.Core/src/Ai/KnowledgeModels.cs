using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

// ============================================================
// Typed views over Knowledge.* values.
//
// Shapes:
//   Taxi.Routes:    from + runway + via[] + holdingPoint (+ holdShort?, handToGround?, note?)
//   Taxi.Handover:  from + to + at? + source?
//   Sid.Routes / Star.Routes:
//                   name + points[] + legs[]? + join? + altFt/maxAltFt/minAltFt
//                   + optional `cross` + note?
//   Afis.Sectors:   name + spoken + minAltFt + bearingFrom + bearingTo
//   Afis.CircuitAltitudes: { altFt, side?, runway?, note? }
// ============================================================

/// <summary>Typed view over one <c>Taxi.Routes[rwy]</c> entry.</summary>
/// <param name="From">Starting point of the taxi route.</param>
/// <param name="Runway">Runway the route belongs to.</param>
/// <param name="Via">Waypoint tokens in order (taxiway + intersection letters).</param>
/// <param name="HoldingPoint">The holding point the route ends at.</param>
public sealed record TaxiRoute(
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("runway")] string Runway,
    [property: JsonPropertyName("via")] List<string> Via,
    [property: JsonPropertyName("holdingPoint")] string HoldingPoint,
    [property: JsonPropertyName("holdShort")] string? HoldShort = null,
    [property: JsonPropertyName("handToGround")] bool HandToGround = false,
    [property: JsonPropertyName("note")] string? Note = null);

/// <summary>Typed view over one <c>Taxi.Handover[rwy]</c> entry.</summary>
public sealed record HandoverRule(
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("to")] string To,
    [property: JsonPropertyName("at")] string? At = null,
    [property: JsonPropertyName("source")] string? Source = null)
{
    /// <summary>True when the stored <c>at</c> contains the phrase "hold short"
    /// (case-insensitive).</summary>
    public bool IsAtHoldShort => At?.Contains("hold short", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// True when the stored <c>at</c>, ignoring leading whitespace, starts with
    /// "holding point" (case-insensitive).
    /// </summary>
    public bool IsAtHoldingPoint =>
        At?.TrimStart().StartsWith("holding point", StringComparison.OrdinalIgnoreCase) == true;
}

/// <summary>Typed view over one entry in <c>Sid.Routes</c> / <c>Star.Routes</c>.</summary>
/// <param name="Name">SID / STAR designator.</param>
/// <param name="Points">Ordered waypoint list.</param>
/// <param name="Legs">Prose legs of the route, one step per phrase.</param>
/// <param name="Join">Waypoint at which the route joins its planned track, if stated.</param>
/// <param name="AltFt">Single-level altitude constraint, if stated.</param>
/// <param name="MaxAltFt">Ceiling constraint, if stated.</param>
/// <param name="MinAltFt">Floor constraint, if stated.</param>
/// <param name="Cross">When <c>true</c>, the route's waypoints are the aircraft's own
/// points rather than procedure fixes.</param>
/// <param name="Note">Free-form detail for the entry.</param>
public sealed record PublishedRoute(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("points")] List<string> Points,
    [property: JsonPropertyName("legs")] List<string>? Legs = null,
    [property: JsonPropertyName("join")] string? Join = null,
    [property: JsonPropertyName("altFt")] double? AltFt = null,
    [property: JsonPropertyName("maxAltFt")] double? MaxAltFt = null,
    [property: JsonPropertyName("minAltFt")] double? MinAltFt = null,
    [property: JsonPropertyName("cross")] bool Cross = false,
    [property: JsonPropertyName("note")] string? Note = null);

/// <summary>Typed view over one <c>Afis.Sectors[]</c> entry.</summary>
public sealed record AfisSector(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("spoken")] string Spoken,
    [property: JsonPropertyName("minAltFt")] double? MinAltFt,
    [property: JsonPropertyName("bearingFrom")] double? BearingFrom,
    [property: JsonPropertyName("bearingTo")] double? BearingTo);

/// <summary>Typed view over one <c>Afis.CircuitAltitudes[]</c> entry.</summary>
public sealed record CircuitSpec(
    [property: JsonPropertyName("altFt")] double AltFt,
    [property: JsonPropertyName("side")] string? Side = null,
    [property: JsonPropertyName("runway")] string? Runway = null,
    [property: JsonPropertyName("note")] string? Note = null);
