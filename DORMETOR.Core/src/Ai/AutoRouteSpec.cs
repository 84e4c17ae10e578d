using System.Text.Json.Serialization;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Declarative default-route intent: the AI, not a file, supplies the route parameters.
/// With <see cref="Enabled"/> false the client keeps its legacy route.
/// </summary>
/// <param name="Enabled">false ⇒ no auto-route; the renderer keeps its legacy behaviour.</param>
/// <param name="CircuitSide">circuit orientation, e.g. "right" or "left".</param>
/// <param name="CircuitOffsetNm">lateral circuit offset, nautical miles.</param>
/// <param name="LegPoints">per-leg overrides, keyed by leg tag.</param>
/// <param name="Note">short free-text note.</param>
public sealed record AutoRouteSpec(
    [property: JsonPropertyName("enabled")] bool Enabled = false,
    [property: JsonPropertyName("circuitSide")] string? CircuitSide = null,
    [property: JsonPropertyName("circuitOffsetNm")] double? CircuitOffsetNm = null,
    [property: JsonPropertyName("legPoints")] Dictionary<string, double[]>? LegPoints = null,
    [property: JsonPropertyName("note")] string? Note = null);
