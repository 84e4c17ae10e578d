using DORMETOR.Core.Ai;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Flights;

/// <summary>
/// One flight, driven by at most one session at a time. A simulated flight
/// carries a <see cref="Sources.SimulatedSource"/>, whose model the flight reads.
/// </summary>
public sealed class Flight
{
    public const string KindSim = "sim";
    public const string KindXPlane = "xplane";

    public required string Id { get; init; }
    public required string Kind { get; init; }
    public string Simulator { get; init; } = "";
    public string Callsign { get; set; } = "";
    public string AircraftType { get; set; } = "PA28";
    public required IAircraftSource Source { get; init; }
    /// <summary>
    /// On a simulated flight, 0.0 here is what Paused reports as paused.
    /// </summary>
    public double TimeFactor { get; set; } = 1.0;
    public string? Departure { get; set; }
    public string? Destination { get; set; }

    /// <summary>
    /// Time advance in force before the flight was paused, kept until it is resumed.
    /// </summary>
    public double? TimeFactorBeforePause { get; set; }

    /// <summary>
    /// Time advance before the room paused the flight. Kept apart from
    /// <see cref="TimeFactorBeforePause"/> so ending the room's pause leaves any
    /// pause asked for otherwise exactly as it was.
    /// </summary>
    public double? TimeFactorBeforeRoomPause { get; set; }

    public string Code { get; set; } = "";
    public DateTime CreatedUtc { get; } = DateTime.UtcNow;
    /// <summary>Session that currently flies it; null while nobody does.</summary>
    public string? OwnerSession { get; set; }

    private string? _roomId;

    /// <summary>Raised when the room changes, with the old and the new room.</summary>
    internal Action<Flight, string?, string?>? RoomChanged;

    public string? RoomId
    {
        get => _roomId;
        set
        {
            var old = _roomId;
            _roomId = value;
            // Raised only on a real change. Handlers see RoomId already holding the new room.
            if (old != value) RoomChanged?.Invoke(this, old, value);
        }
    }

    /// <summary>
    /// When the flight was left with nobody driving it. Null while somebody is
    /// driving it.
    /// </summary>
    public DateTime? OrphanedUtc { get; set; }

    /// <summary>
    /// Per-plane squawk and Com1 that win over what the client reports. With
    /// neither set the client's values are used exactly as they arrive.
    /// </summary>
    public int? SquawkOverride { get; set; }

    /// <summary>
    /// Squawk a flight has been given on request. Kept apart from
    /// <see cref="SquawkOverride"/>, which is what a user asked the plane to hold.
    /// </summary>
    public int? AssignedSquawk { get; set; }

    public double? Com1Override { get; set; }
    /// <summary>The route as resolved by the DCT resolver.</summary>
    public List<SimWaypoint> PlannedRoute { get; set; } = new();
    /// <summary>
    /// Used only when there is no model, as the index into PlannedRoute.
    /// </summary>
    public int PlannedNext { get; set; }

    public DateTime LastTrailUtc { get; set; }
    public GroundState PrevGround { get; set; }
    /// <summary>
    /// None whenever the flight has no model.
    /// </summary>
    public GroundState GroundState => Model?.GroundState ?? GroundState.None;

    public SimulatedSource.FlightModel? Model => (Source as SimulatedSource)?.Model;

    public AircraftState State => Source.Latest;
    /// <summary>
    /// This goes by Kind, while Model, Squawk, Route and Paused go by whether Source is a
    /// SimulatedSource.
    /// </summary>
    public bool IsSimulated => Kind == KindSim;

    /// <summary>
    /// Squawk and COM1: the model's own settings when the flight is simulated,
    /// otherwise the override, otherwise what the client reports.
    /// </summary>
    public int Squawk => Model is { } model ? model.Transponder : SquawkOverride ?? State?.TransponderCode ?? 0;
    /// <summary>
    /// A simulated flight ignores Com1Override and the client's value. With nothing known the
    /// result is 0.0.
    /// </summary>
    public double Com1Mhz => Model is { } model ? model.Com1Mhz : Com1Override ?? State?.Com1ActiveMhz ?? 0.0;

    public bool AutoRoutes { get; set; }
    public AutoRoutePlan? AutoPlan => (Source as SimulatedSource)?.Plan.Auto;
    public DateTime AutoCheckedUtc { get; set; }
    public double? AltitudeSelFt => Model?.AltitudeOverrideFt;
    public bool TransponderStandby => Model?.TransponderStandby ?? false;
    public string Mode => Model?.ModeText ?? "";
    /// <summary>
    /// A zero TimeFactor on a flight without a model never counts as paused.
    /// </summary>
    public bool Paused => Model is not null && TimeFactor == 0.0;

    /// <summary>
    /// Route and NextIndex both come from the model when there is one, so they always refer to the
    /// same list.
    /// </summary>
    public IReadOnlyList<SimWaypoint> Route => Model?.Route ?? PlannedRoute;
    public int NextIndex => Model?.WaypointIndex ?? PlannedNext;
    /// <summary>
    /// Null once the index has run past the last waypoint.
    /// </summary>
    public string? NextWaypoint => NextIndex < Route.Count ? Route[NextIndex].Name : null;

    public bool Landed => Model?.Landed ?? false;

    /// <summary>Persistable form of the route — same fields a flight plan uses.</summary>
    public IReadOnlyList<RoutePoint> RouteView() =>
        Route.Select(w => new RoutePoint(w.Name, w.Lat, w.Lon, w.AltFt, w.SpeedKt, w.Land, w.TouchGo)).ToList();

    /// <summary>
    /// The path ahead — every waypoint from the next one on, at the selected
    /// altitude where one is set, except landings and touch-and-gos, which keep
    /// their own. Null when a simulated flight is not flying its route, or when
    /// no waypoint is left.
    /// </summary>
    public IReadOnlyList<PathPoint>? PathAhead()
    {
        var model = Model;
        // Only a model outside "route" mode stops this. Flights without a model always go on.
        if (model is not null && model.ModeText != "route") return null;
        var route = Route;
        // With three waypoints and NextIndex 3, nothing is left, so the result is null rather than
        // an empty list.
        if (NextIndex >= route.Count) return null;
        // Read once so every point uses the same selection. With a selection of 4500, a 3000 ft
        // waypoint becomes 4500 and a 1200 ft landing stays 1200.
        var sel = AltitudeSelFt;
        return route.Skip(NextIndex)
            .Select(w => new PathPoint(w.Lat, w.Lon, !w.Land && !w.TouchGo ? sel ?? w.AltFt : w.AltFt))
            .ToList();
    }

    /// <summary>Add an entry to the flight's event log, keeping the newest 500.</summary>
    public void AddEvent(string kind, string text, string? unit = null)
    {
        // State is read outside the lock. With no state, the entry is placed at 0, 0, 0 ft.
        var s = State;
        lock (Events)
        {
            Events.Add(new FlightEvent(DateTime.UtcNow, kind, text, s?.Latitude ?? 0, s?.Longitude ?? 0, s?.AltitudeMslFt ?? 0, unit));
            // Drops the oldest entries first, so 501 entries lose the first one. Anything else
            // reading Events must lock it too.
            if (Events.Count > 500) Events.RemoveRange(0, Events.Count - 500);
        }
    }

    /// <summary>
    /// Put a condition on the map for a little while. A condition that is still
    /// true is added again on the next pass with a fresh deadline, replacing the
    /// entry with the same text.
    /// </summary>
    public void Advise(string kind, string text, int seconds = 90)
    {
        lock (Advisories)
        {
            // Matching goes by text only, so the same text under a different kind is replaced as
            // well.
            Advisories.RemoveAll(a => a.Text == text);
            // A zero or negative seconds value gives an entry that is already past its deadline.
            Advisories.Add(new Advisory(kind, text, DateTime.UtcNow, DateTime.UtcNow.AddSeconds(seconds)));
        }
    }

    /// <summary>
    /// Acknowledgement time per info category.
    /// </summary>
    public Dictionary<string, DateTime> Acknowledged { get; } = new();

    /// <summary>
    /// Clearances read to this flight, by kind.
    /// </summary>
    public Dictionary<string, Clearance> Clearances { get; } = new();

    /// <summary>
    /// When a controller addressed this flight last, by facility.
    /// </summary>
    public Dictionary<string, DateTime> Calls { get; } = new();

    /// <summary>
    /// The flight's event log — specific, timed things that happened to this
    /// flight. See <see cref="AddEvent"/>.
    /// </summary>
    public List<FlightEvent> Events { get; } = new();

    /// <summary>
    /// The current advisories — conditions that exist now. Each carries the
    /// deadline it drops off at. See <see cref="Advise"/>.
    /// </summary>
    public List<Advisory> Advisories { get; } = new();

    /// <summary>
    /// Flown position and altitude fixes.
    /// </summary>
    public List<double[]> Trail { get; } = new();

    /// <summary>
    /// Airspace crossing state from the previous advisories pass — which zones the
    /// flight was inside and which were ahead of it.
    /// </summary>
    public HashSet<string> PrevInside { get; set; } = new();
    public HashSet<string> PrevAhead { get; set; } = new();

    /// <summary>The squawk at the previous pass, -1 when unknown, so its change is announced once.</summary>
    public int PrevSquawk { get; set; } = -1;

    /// <summary>What the airspace pass found on the last tick.</summary>
    public AirspaceSituation Situation { get; set; } = new(
        Array.Empty<AirspaceHit>(), Array.Empty<AirspaceHit>(), Array.Empty<AirspaceHit>(), Array.Empty<AirspaceHit>());

    /// <summary>
    /// Other traffic this flight is in conflict with.
    /// </summary>
    public IReadOnlyList<TrafficConflict> Conflicts { get; set; } = Array.Empty<TrafficConflict>();
}
