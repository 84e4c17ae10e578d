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
    public sealed partial record GroundClickView;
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

    /// <summary>Traffic aircraft as seen on the map (Core.Flights).</summary>
    public sealed record TrafficView(string Id, double Lat, double Lon, double AltFt, double GsKt,
        double TrackDeg, double VsFpm, bool OnGround, TrafficConflict Info);

    /// <summary>
    /// Message to the pilot through the bridge.
    /// </summary>
    public sealed partial record PilotMessage(string Id, SessionView? Session, FlightView? Route,
        AircraftState? Aircraft, SourceInfo Source, SimulationInfo Simulation,
        IReadOnlyList<NearbyAerodrome> NearbyAerodromes, IReadOnlyList<NearbyPoint> NearbyPoints,
        AirspaceSituation AirspaceSituation, IReadOnlyList<TrafficView> Traffic,
        IReadOnlyList<ScenarioCard> Cards, int TimeFactor,
        string? LastGroundLimitRunway, bool LastGroundLimitClicked, double? LastGroundLimitDistNm,
        string? LastGroundLimitExitUsed, bool LastGroundExitClicked,
        RoomView Room, string Mode, VoiceBlock Voice,
        AiOptions Ai, EndedView? EndedFlight, bool HasAlternate, string EndpointUrl);
}
