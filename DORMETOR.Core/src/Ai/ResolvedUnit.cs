namespace DORMETOR.Core.Ai;

/// <summary>
/// One side of an aircraft pairing, as the speech pipeline needs it: the location write
/// role prefix (<see cref="Locations.AiPrefix"/>), the spoken callsign source
/// (<see cref="Locations.AiCallsign"/>) and the corporate controller name
/// (<see cref="Locations.AiControllerName"/>). Built either on a live unit (delivery) or
/// from registry metadata alone (the filter generator, which holds no live unit catalog).
/// </summary>
public sealed record ResolvedUnit(string Key, string? Name, string? Frequency, string? Icao = null);
