using DORMETOR.Core.Model;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Airspaces;

namespace DORMETOR.App.Hosting;

/// <summary>
/// State hub: latest aircraft snapshot and flight session, broadcast to WebSocket
/// clients.
/// </summary>
public sealed partial class StateHub
{
    /// <summary>
    /// Every member is nullable, so a limit can arrive with only some of node, name, kind and
    /// runway known. Readers should check each one rather than assume any is set.
    /// </summary>
    public sealed record GroundLimitView(string? Node, string? Name, string? Kind, string? Runway);
    /// <summary>
    /// Runway may be null, but DistNm is always present and is in nautical miles. Aligned and
    /// Clicked are separate flags, so any combination of the two can occur.
    /// </summary>
    public sealed record GroundFinalView(string? Runway, double DistNm, bool Aligned, bool Clicked);

    /// <summary>Session info strip at the top of the simulator display (read-only).</summary>
    public sealed record SimulationInfo(bool Running, string Departure, string Destination,
        double TimeFactor, string ConfiguredSource, IReadOnlyList<RoutePoint> Route, double? AltitudeFt);

    /// <summary>Traffic aircraft as seen on the map (Core.Flights). Climb is "climb", "descend" or
    /// "level"; Frame names the airspace unit the aircraft is in.</summary>
    public sealed record TrafficView(string Callsign, string Kind, string? Flight, string? Type, string? Band,
        double Lat, double Lon, double HeadingDeg, double SpeedKt, double AltFt, bool Heart,
        string Climb, string? Frame, string Simulator, string Source, bool Published, double TimeFactor);
}
