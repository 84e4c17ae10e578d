using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;

namespace DORMETOR.Core.Sources;

/// <summary>
/// Fake aircraft that flies a <see cref="SimulatedFlightPlan"/> and publishes
/// its state. Purpose: screenshots, demos, and developing the display/planner
/// without a simulator running.
///
/// Flight model, deliberately simple:
///  * ground: the aircraft sits at the departure lat/lon at the runway heading
///    and accelerates until rotation speed, then lifts off and climbs at the
///    plan climb rate;
///  * airborne: heads for the current waypoint at climb/cruise speed,
///    a waypoint is claimed when passed within the turn radius, and the
///    aircraft touches down at a <c>Land</c> waypoint.
/// The published state carries both the true heading and the magnetic one
/// (true minus the plan's MagVar).
/// </summary>
public sealed class SimulatedSource : AircraftSourceBase
{
    private readonly SimulatedFlightPlan _plan;
    private readonly TimeSpan _tick;

    /// <summary>Mode for manual (interactive) control from the display: fly to the
    /// next waypoint, hold at a named fix (racetrack), or hold a heading.</summary>
    public enum FlightMode { Route, Hold, Heading }

    /// <summary>The physics live in <see cref="FlightModel"/>, which has no clock
    /// and no I/O so it can be tested without running the source.
    /// <see cref="RunAsync"/> just feeds it wall-clock time — scaled by
    /// <see cref="SimulatedFlightPlan.TimeFactor"/> — and publishes its
    /// <see cref="FlightModel.State"/>.</summary>
    private readonly FlightModel _model;
    private readonly Func<DateTime> _clock;

    public SimulatedSource(
        SimulatedFlightPlan? plan = null,
        TimeSpan? tick = null,
        Func<DateTime>? clock = null)
    {
        _plan = plan ?? new SimulatedFlightPlan();
        // Publishes ten times a second unless a tick is given.
        _tick = tick ?? TimeSpan.FromMilliseconds(100);
        _model = new FlightModel(_plan);
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public override string Id => "sim";
    public override string DisplayName => "Simulated flight";

    /// <summary>The flight model itself, so the display's sim panel can drive it
    /// directly.</summary>
    public FlightModel Model => _model;

    /// <summary>The plan the simulated aircraft flies.</summary>
    public SimulatedFlightPlan Plan => _plan;

    /// <summary>The simulated aircraft's state and the commands that steer it.</summary>
    public sealed class FlightModel : DORMETOR.Core.Ai.IGroundControl
    {
    private readonly SimulatedFlightPlan _p;
    private double _lat;
    private double _lon;
    private double _altFt;
    private double _hdg;
    private double _tasKt;
    private double _vsFpm;
    private double _gsKt;
    private double _trk;
    private int _wpIndex;
    private bool _airborne;
    private bool _rollOut;
    private double _elapsed;
    private FlightMode _mode;
    private double _holdLat;
    private double _holdLon;
    private double _headingSel;
    private readonly GroundModel? _ground;
    private double? _altOverride;
    private double? _speedOverride;
    private double _holdRadiusNm = 0.5;
    private bool _holdRight = true;
    private string _holdName = "";

    public FlightModel(SimulatedFlightPlan p)
    {
        _p = p;
        _lat = p.DepartureLat;
        _lon = p.DepartureLon;
        _altFt = p.DepartureElevationFt;
        // A negative RunwayHeadingDeg means none is set: face the first route point, or north on
        // an empty route.
        _hdg = p.RunwayHeadingDeg >= 0
            ? p.RunwayHeadingDeg
            : p.Route.Count > 0
                ? GeoMath.BearingDeg(p.DepartureLat, p.DepartureLon, p.Route[0].Lat, p.Route[0].Lon)
                : 0;
        _trk = _hdg;
        _tasKt = 0;
        // Ramp → runway: the aircraft leaves the gate (or the runway it just vacated)
        // and taxis; the normal takeoff/airborne logic below takes over once rolling.
        if (p.GroundDeparture != null || p.GroundArrival != null)
            _ground = new GroundModel(p.GroundDeparture, p.GroundArrival);
        // A departure ground phase replaces the departure lat/lon and heading with the ground
        // model's starting position.
        if (_ground?.Departure != null)
        {
            var gp = _ground.Position;
            _lat = gp.Lat;
            _lon = gp.Lon;
            _hdg = _ground.HeadingDeg;
            _trk = _hdg;
        }
    }

    public int WaypointIndex => _wpIndex;
    public bool Airborne => _airborne;
    public bool Landed { get; private set; }

    /// <summary>Ground movement and ATC clearances for the airport phase (null on an airborne plan).</summary>
    public GroundModel? Ground => _ground;
    public DORMETOR.Core.Ai.GroundState GroundState => _ground?.State ?? DORMETOR.Core.Ai.GroundState.None;
    DORMETOR.Core.Ai.GroundState DORMETOR.Core.Ai.IGroundControl.State => GroundState;
    /// <summary>True once the ground phase has ended.</summary>
    public bool Ended { get; private set; }
    /// <summary>Commands from a GROUND controller (see <see cref="GroundModel"/>).</summary>
    public bool Taxi(DORMETOR.Core.Ai.TaxiRoute route) { lock (_p) return _ground?.Taxi(route) == true; }
    public bool HoldPosition() { lock (_p) return _ground?.Hold() == true; }
    /// <summary>
    /// The explicit IGroundControl members map to the ground commands. The public Hold and Continue
    /// with the same names steer the airborne mode instead.
    /// </summary>
    bool DORMETOR.Core.Ai.IGroundControl.Hold() => HoldPosition();
    public bool ContinueGround() { lock (_p) return _ground?.Continue() == true; }
    bool DORMETOR.Core.Ai.IGroundControl.Continue() => ContinueGround();
    public bool LineUp() { lock (_p) return _ground?.LineUp() == true; }
    public bool TakeOff() { lock (_p) return _ground?.TakeOff() == true; }
    public bool Vacate(string taxiway) { lock (_p) return _ground?.Vacate(taxiway) == true; }
    public bool TaxiTo(string parking) { lock (_p) return _ground?.TaxiTo(parking) == true; }
    /// <summary>Taxi to a ground node; false with the reason when refused.</summary>
    public bool Goto(string nodeId, out string reason)
    { lock (_p) { if (_ground == null) { reason = "no ground phase"; return false; } return _ground.Goto(nodeId, out reason); } }
    public bool Goto(string nodeId, bool free, out string reason)
    { lock (_p) { if (_ground == null) { reason = "no ground phase"; return false; }
                  return _ground.Goto(nodeId, free, out reason); } }
    /// <summary>Taxi to a chart node (<paramref name="free"/>: off the cleared route); false with the reason when refused.</summary>
    public bool GotoNode(string nodeId, out string? reason, bool free) { var ok = Goto(nodeId, free, out var r); reason = r; return ok; }
    public bool Cross(string runway) { lock (_p) return _ground?.Cross(runway) == true; }
    public bool ClearTakeOff() { lock (_p) return _ground?.ClearTakeOff(null) == true; }
    public bool ClearTakeOff(string? runway) { lock (_p) return _ground?.ClearTakeOff(runway) == true; }
    /// <summary>Use the given runway for the ground phase.</summary>
    public bool UseRunway(string runway, double headingDeg, double? lengthM)
    { lock (_p) return _ground?.UseRunway(runway, headingDeg, lengthM) == true; }
    /// <summary>Start the takeoff roll; false without a ground phase or when
    /// the ground model refuses.</summary>
    public bool Roll() { lock (_p) return _ground?.Roll() == true; }

    /// <summary>Put the aircraft back at the departure runway's threshold,
    /// lined up and stopped, leaving the ground phase
    /// (see <see cref="GroundModel.AbandonDeparture"/>).
    /// False when airborne, without a departure ground phase, after landing,
    /// or when the ground model refuses.</summary>
    public bool DepartWithoutGround()
    {
        // Every command here locks on the plan object. Monitor locks are re-entrant, so calling
        // JumpRefusal or JumpTo while already holding the lock does not deadlock.
        lock (_p)
        {
            if (_airborne) return false; // landing/flare underway: go-around, not take-off
            var g = _ground;
            if (g == null || !g.OnGroundPhase || g.AfterLanding) return false;
            var d = g.Departure;
            if (d == null) return false;
            if (!g.AbandonDeparture()) return false;
            var p = d.Threshold;
            _lat = p.Lat;
            _lon = p.Lon;
            _hdg = d.RunwayHeadingDeg;
            _trk = _hdg;
            // Writing the runway heading into the plan makes the next takeoff roll keep it,
            // instead of turning toward the first leg.
            _p.RunwayHeadingDeg = d.RunwayHeadingDeg;
            _tasKt = 0;
            _gsKt = 0;
            _vsFpm = 0;
            _rollOut = false;
            _mode = FlightMode.Route;
            return true;
        }
    }

    /// <summary>Why a jump now would do nothing, or null when it can be made.</summary>
    public string? JumpRefusal()
    {
        lock (_p)
        {
            var g = _ground;
            // A take-off roll in progress after the takeoff was given: jumps are allowed.
            if (g is { OnGroundPhase: true, AfterLanding: false, TakeOffGiven: true }
                && g.State is DORMETOR.Core.Ai.GroundState.TakeOffRoll)
                return null;
            // Any other ground phase refuses. The takeoff-roll case above must stay first, or this
            // would refuse jumps during the roll too.
            if (g is { OnGroundPhase: true })
                return g.AfterLanding
                    ? "on the ground after landing: drag moves the aircraft along the taxiways"
                    : "on the ground: drag moves the aircraft along the taxiways; CLEAR FOR TAKEOFF to depart";
            if (!_airborne && (Landed || _rollOut))
                return "landed: the aircraft stays on the ground";
            return null;
        }
    }

    /// <summary>Move the aircraft during a ground phase to a map position
    /// (drag). The taxiways constrain the move; false with the reason when
    /// not on the ground or the ground refused the spot.</summary>
    public bool GroundMove(double lat, double lon, out string reason)
    {
        lock (_p)
        {
            var g = _ground;
            if (g == null || !g.OnGroundPhase)
            {
                reason = "no ground phase: the aircraft stays where it is";
                return false;
            }
            if (!g.DragTo(lat, lon, out reason))
                return false;
            var pos = g.Position;
            _lat = pos.Lat;
            _lon = pos.Lon;
            _hdg = g.HeadingDeg;
            _trk = _hdg;
            _tasKt = g.SpeedKt;
            _gsKt = _tasKt;
            _vsFpm = 0;
            return true;
        }
    }
    public FlightMode Mode => _mode;

    /// <summary>A display name for the active mode — for the dashboard's sim panel.</summary>
    public string ModeText => _mode switch
    {
        FlightMode.Hold => "hold",
        FlightMode.Heading => "heading",
        _ => "route",
    };

    /// <summary>Name of the hold currently flown (when <see cref="Mode"/> is Hold).</summary>
    public string HoldName => _holdName;
    /// <summary>Selected heading (when <see cref="Mode"/> is Heading).</summary>
    public double HeadingSelected => _headingSel;
    /// <summary>The commanded level (see <see cref="SetAltitude"/>); null when following the route.</summary>
    public double? AltitudeOverrideFt => _altOverride;

    /// <summary>The commanded speed (<see cref="SetSpeed"/>); null when the
    /// route's speeds apply.</summary>
    public double? SpeedOverrideKt => _speedOverride;

    /// <summary>Speed selection: fly at <paramref name="speedKt"/> instead of
    /// the waypoints' speeds while not climbing or landing. Values outside
    /// 40–400 kt clear the selection.</summary>
    public void SetSpeed(double? speedKt)
        => _speedOverride = speedKt is > 40 and < 400 ? speedKt : null;

    /// <summary>Configured on final to land: the next waypoint is a landing
    /// or touch-and-go point, close in and low.</summary>
    public bool OnFinal
    {
        get { lock (_p) return OnFinalCore(); }
    }
    private bool OnFinalCore()
    {
        // Not on final while on the ground, during a ground phase, or with an empty route.
        if (!_airborne || _ground?.OnGroundPhase == true || _p.Route.Count == 0) return false;
        // The index is clamped, so an index past the last waypoint still reads the last one.
        var wp = _p.Route[Math.Min(_wpIndex, _p.Route.Count - 1)];
        // Final means the next point is within 4 nm and less than 1500 ft below the aircraft.
        return (wp.Land || wp.TouchGo)
               && GeoMath.DistanceNm(_lat, _lon, wp.Lat, wp.Lon) < 4.0
               && _altFt - wp.AltFt < 1500;
    }

    /// <summary>Go around: from final, fly a circuit (upwind, crosswind,
    /// downwind, base) inserted ahead of the approach point, then continue the
    /// route. False when not configured on final.</summary>
    public bool GoAround()
    {
        lock (_p)
        {
            if (!OnFinalCore()) return false;
            _wpIndex = Math.Min(_wpIndex, _p.Route.Count - 1);
            var wp = _p.Route[_wpIndex];
            // The circuit is flown 1000 ft above the landing point, and the base point is at 700
            // ft above it.
            var climbAlt = wp.AltFt + 1000;
            var runwayHdg = wp.Land && _p.LandingHeadingDeg >= 0
                ? _p.LandingHeadingDeg
                : GeoMath.BearingDeg(_lat, _lon, wp.Lat, wp.Lon);
            // Upwind 1.5 nm past the runway point, crosswind 1 nm to the left,
            // downwind back past the runway, then base 2 nm before it.
            var toEnd = GeoMath.NormalizeDeg(runwayHdg - 90);
            var climb = Math.Max(80, _p.ClimbSpeedKt + 10);
            var (upLat, upLon) = GeoMath.Destination(wp.Lat, wp.Lon, runwayHdg, 1.5);
            var (xwLat, xwLon) = GeoMath.Destination(upLat, upLon, toEnd, 1.0);
            var (dw0Lat, dw0Lon) = GeoMath.Destination(wp.Lat, wp.Lon, toEnd, 1.0);
            var (dwLat, dwLon) = GeoMath.Destination(dw0Lat, dw0Lon,
                GeoMath.NormalizeDeg(runwayHdg + 180), 1.5);
            var (baseLat, baseLon) = GeoMath.Destination(wp.Lat, wp.Lon,
                GeoMath.NormalizeDeg(runwayHdg + 180), 2.0);
            var pattern = new List<SimWaypoint>
            {
                new("GA upwind", upLat, upLon, climbAlt, climb, false, false),
                new("GA crosswind", xwLat, xwLon, climbAlt, climb, false, false),
                new("GA downwind", dw0Lat, dw0Lon, climbAlt, climb, false, false),
                new("GA downwind end", dwLat, dwLon, climbAlt, climb, false, false),
                new("GA base", baseLat, baseLon, wp.AltFt + 700, Math.Max(70, wp.SpeedKt), false, false),
            };
            var route = _p.Route.ToList();
            // Inserted at the current index, so the upwind point becomes the next fix. The
            // approach and landing point follow after the base point.
            route.InsertRange(_wpIndex, pattern);
            _p.Route = route;
            _mode = FlightMode.Route;
            _altOverride = null;
            // Stops any descent at once; the climb then follows from the upwind point's level.
            _vsFpm = Math.Max(_vsFpm, 0);
            return true;
        }
    }

    /// <summary>The active transponder code.</summary>
    public int Transponder => _p.Transponder;

    /// <summary>The transponder Standby setting
    /// (<see cref="SimulatedFlightPlan.TransponderStandby"/>).</summary>
    public bool TransponderStandby => _p.TransponderStandby;

    /// <summary>Set the transponder Standby setting; it is cleared on liftoff
    /// and on a jump.</summary>
    public void SetTransponderStandby(bool standby) => _p.TransponderStandby = standby;

    /// <summary>The COM1 active and standby frequencies.</summary>
    public double Com1Mhz => _p.Com1Mhz;
    public double Com1StandbyMhz => _p.Com1StandbyMhz;

    /// <summary>The route the model flies. Exposed read-only:
    /// mutate through SetRoute/DirectTo, never directly.</summary>
    public IReadOnlyList<SimWaypoint> Route => _p.Route;

    /// <summary>Whether the plan loops back to its first waypoint when the last one
    /// is reached.</summary>
    public bool Loop => _p.Loop;

    /// <summary>The ground elevation (ft MSL) used for the height above ground;
    /// null for the departure elevation.</summary>
    public void SetGroundFt(double? groundFt) => _groundFt = groundFt;

    /// <summary>Direct-to a map point: fly there next (and stop holding to get
    /// to it), at the commanded level or else at the present altitude, never
    /// below 1000 ft above the departure elevation.</summary>
    public void DirectTo(string name, double lat, double lon)
    {
        lock (_p)
        {
            // Without a commanded level, the altitude is floored at 1000 ft above the departure
            // field.
            var keep = _altOverride ?? Math.Max(_altFt, _p.DepartureElevationFt + 1000);
            // The point becomes the next waypoint (inserted ahead), the rest of
            // the route continues.
            var route = _p.Route.ToList();
            // Clamped to Count rather than Count − 1, so past the end the point is appended.
            var idx = Math.Clamp(_wpIndex, 0, route.Count);
            route.Insert(idx, new SimWaypoint(name, lat, lon, keep, _p.CruiseSpeedKt, false, false));
            _p.Route = route;
            _wpIndex = idx;
            _mode = FlightMode.Route;
        }
    }

    /// <summary>Command a level to fly instead of the route's; null or a
    /// non-positive value goes back to the route's levels.</summary>
    public void SetAltitude(double? altFt)
        => _altOverride = altFt is > 0 ? altFt : null;

    /// <summary>Put the aircraft at <paramref name="altFt"/> at once and hold it there.</summary>
    public void SetAltitudeNow(double altFt)
    {
        lock (_p)
        {
            _altOverride = altFt;
            _altFt = altFt;
            _vsFpm = 0;
        }
    }

    /// <summary>Set the active transponder code.</summary>
    public void SetTransponder(int code) => _p.Transponder = code;

    /// <summary>Set the COM1 active frequency, and the standby one when given.</summary>
    public void SetCom1(double activeMhz, double? standbyMhz = null)
    {
        _p.Com1Mhz = activeMhz;
        if (standbyMhz is { } sb) _p.Com1StandbyMhz = sb;
    }

    /// <summary>Swap the COM1 active and standby frequencies.</summary>
    public void SwapCom1()
        => (_p.Com1Mhz, _p.Com1StandbyMhz) = (_p.Com1StandbyMhz, _p.Com1Mhz);

    /// <summary>Hold at a fix, turning right (or left) around it.</summary>
    public void Hold(string name, double lat, double lon, bool right = true)
    {
        lock (_p)
        {
            _mode = FlightMode.Hold;
            _holdName = name;
            _holdLat = lat;
            _holdLon = lon;
            _holdRight = right;
        }
    }

    /// <summary>Hold at the present position.</summary>
    public void HoldHere() => Hold("present position", _lat, _lon);

    /// <summary>Fly the given heading until told otherwise.</summary>
    public void Heading(double deg)
    {
        lock (_p)
        {
            _mode = FlightMode.Heading;
            _headingSel = GeoMath.NormalizeDeg(deg);
        }
    }

    /// <summary>Go back to flying the route.</summary>
    public void Continue()
    {
        lock (_p)
            _mode = FlightMode.Route;
    }

    /// <summary>Replace the route handed to the model. The aircraft keeps its
    /// state; <paramref name="nextIndex"/> is the waypoint flown next, clamped
    /// into the route. A landed aircraft without a ground phase is made ready
    /// to take off again.</summary>
    public void SetRoute(IReadOnlyList<SimWaypoint> route, int nextIndex, bool? loop = null)
    {
        lock (_p)
        {
            _p.Route = route.ToList();
            if (loop is { } lp) _p.Loop = lp;
            // An empty route clamps the index to 0.
            _wpIndex = Math.Clamp(nextIndex, 0, Math.Max(0, _p.Route.Count - 1));
            _mode = FlightMode.Route;
            // Landed without a ground phase: back to the takeoff roll on the new route.
            if (Landed && _p.Route.Count > 0 && _ground == null)
            {
                Landed = false;
                _rollOut = false;
                _airborne = false;
                _tasKt = 0;
                _vsFpm = 0;
                // A negative runway heading makes the next roll steer toward the first leg.
                _p.RunwayHeadingDeg = -1;  // back to tracking the route
            }
        }
    }

    /// <summary>Replace a contiguous run of waypoints. Refused (false) when the
    /// run is out of range, already behind the aircraft, starts at the first
    /// waypoint once airborne or landed, or starts at the waypoint an airborne
    /// aircraft is within 2 nm of. Optionally sets the landing heading and,
    /// before landing, the arrival runway (name, heading, length in metres).</summary>
    public bool SpliceRoute(int from, int count, IReadOnlyList<SimWaypoint> with,
        double? landingHdg = null,
        (string Name, double HeadingDeg, double? LengthM)? arrivalRunway = null)
    {
        lock (_p)
        {
            // Refused when the run does not fit in the route, when it starts behind the next
            // waypoint, or when it would replace the first waypoint after takeoff or landing.
            if (from < 0 || from + count > _p.Route.Count || _wpIndex > from
                || (from == 0 && (_airborne || Landed)))
                return false;
            // An airborne aircraft about to reach the first point of the run
            // keeps it.
            if (from > 0 && _wpIndex == from && _airborne
                && GeoMath.DistanceNm(_lat, _lon, _p.Route[from].Lat, _p.Route[from].Lon) < 2.0)
                return false;
            var route = _p.Route.ToList();
            route.RemoveRange(from, count);
            route.InsertRange(from, with);
            _p.Route = route;
            if (landingHdg != null) _p.LandingHeadingDeg = landingHdg.Value;
            // Re-aim the arrival at the given runway, unless already landed.
            if (arrivalRunway is { } ar && _p.GroundArrival is { } g && _ground?.AfterLanding != true)
            {
                g.Runway = ar.Name;
                g.RunwayHeadingDeg = ar.HeadingDeg;
                // Lengths of 100 m or less leave the existing runway length unchanged.
                if (ar.LengthM is { } m && m > 100) g.RunwayLengthM = m;
            }
            return true;
        }
    }

    /// <summary>Click-to-jump: repositions the aircraft at route point
    /// <paramref name="index"/>, airborne, heading for the next point, so the
    /// display's evolution over the last few minutes of a route can be watched
    /// without flying the whole leg.
    /// <para>Refused (returns false) on an empty route or while
    /// <see cref="JumpRefusal"/> gives a reason.</para></summary>
    public bool JumpTo(int index)
    {
        lock (_p)
        {
            if (_p.Route.Count == 0 || JumpRefusal() != null) return false;
            index = Math.Clamp(index, 0, _p.Route.Count - 1);
            // A jump won't ever sit exactly on the landing point, so Land
            // waypoints snap back one.
            if (_p.Route[index].Land && index > 0)
                index--;
            var wp = _p.Route[index];
            _lat = wp.Lat;
            _lon = wp.Lon;
            // A commanded level wins. Otherwise the altitude is floored at 500 ft above the
            // departure field, so a jump never puts the aircraft at ground level.
            _altFt = _altOverride ?? Math.Max(wp.AltFt, _p.DepartureElevationFt + 500);
            // Waypoint speeds of 30 kt or less fall back to cruise speed.
            _tasKt = wp.SpeedKt > 30 ? wp.SpeedKt : _p.CruiseSpeedKt;
            _vsFpm = 0;
            _airborne = true;
            _rollOut = false;
            Landed = false;
            _mode = FlightMode.Route;
            // Relocated mid-flight: the transponder leaves standby.
            _p.TransponderStandby = false;
            _ground?.SetAirborne();
            // On the last point of a non-looping route the next index stays the same, so the check
            // below leaves the heading unchanged.
            var nextIdx = index + 1 < _p.Route.Count ? index + 1 : (_p.Loop ? 0 : index);
            _wpIndex = nextIdx;
            // Point the jump at the NEXT waypoint (like a normal Step would)
            // so the display's aircraft track lands roughly on the right leg.
            var nextWp = _p.Route[nextIdx];
            if (nextIdx != index)
                _hdg = GeoMath.BearingDeg(_lat, _lon, nextWp.Lat, nextWp.Lon);
            _trk = _hdg;
            return true;
        }
    }

    /// <summary>Jump to an arbitrary position on the leg after route point
    /// <paramref name="index"/>, at the level interpolated along that leg,
    /// heading for the leg's end. On the last point, as <see cref="JumpTo(int)"/>.</summary>
    public bool JumpTo(int index, double lat, double lon)
    {
        lock (_p)
        {
            if (_p.Route.Count == 0 || JumpRefusal() != null) return false;
            index = Math.Clamp(index, 0, _p.Route.Count - 1);
            if (index + 1 >= _p.Route.Count)
                return JumpTo(index);
            var wp = _p.Route[index];
            var next = _p.Route[index + 1];
            // Floored at 0.01 nm so two coincident route points do not divide by zero.
            var legNm = Math.Max(0.01, GeoMath.DistanceNm(wp.Lat, wp.Lon, next.Lat, next.Lon));
            // f is the distance from the leg start divided by the leg length, not a projection
            // onto the leg, so an off-leg click still falls in 0..1. On a 10 nm leg from 3000 to
            // 5000 ft, a point 4 nm from the start gives f 0.4 and 3800 ft.
            var f = Math.Clamp(GeoMath.DistanceNm(wp.Lat, wp.Lon, lat, lon) / legNm, 0.0, 1.0);
            _lat = lat;
            _lon = lon;
            var altOnLeg = wp.AltFt + (next.AltFt - wp.AltFt) * f;
            _altFt = _altOverride ?? Math.Max(altOnLeg, _p.DepartureElevationFt + 500);
            _tasKt = wp.SpeedKt > 30 ? wp.SpeedKt : _p.CruiseSpeedKt;
            _vsFpm = 0;
            _airborne = true;
            _rollOut = false;
            Landed = false;
            _mode = FlightMode.Route;
            _p.TransponderStandby = false;
            _ground?.SetAirborne();
            _wpIndex = index + 1;
            _hdg = GeoMath.BearingDeg(_lat, _lon, next.Lat, next.Lon);
            _trk = _hdg;
            return true;
        }
    }

    /// <summary>Climb rate interpolated from <see cref="SimulatedFlightPlan.ClimbRateFpm"/>
    /// at ground level to <see cref="SimulatedFlightPlan.ClimbRateFpmAt10000"/>
    /// at 10'000 ft, never below 200 fpm.</summary>
    private double ClimbRateAt(double altFt)
        => Math.Max(200.0, _p.ClimbRateFpm
                           + (_p.ClimbRateFpmAt10000 - _p.ClimbRateFpm) * Math.Clamp(altFt / 10000.0, 0.0, 1.0));

    private double GroundFt => _groundFt ?? _p.DepartureElevationFt;
    private double? _groundFt;

    public void Step(double dt)
    {
        // Does nothing for a non-positive dt, after the ground phase has ended, or once landed
        // without a ground model. With a ground model, the arrival taxi keeps stepping.
        if (dt <= 0 || Ended || Landed && _ground == null) return;
        _elapsed += dt;
        // Ground phases first: taxi/hold-short/lineup/takeoff happen on the
        // ground state machine, not in the airborne logic below.
        if (_ground is { OnGroundPhase: true } g)
        {
            g.Step(dt);
            var gp = g.Position;
            _lat = gp.Lat;
            _lon = gp.Lon;
            _hdg = g.HeadingDeg;
            _trk = _hdg;
            _tasKt = g.SpeedKt;
            _gsKt = _tasKt;
            _vsFpm = 0;
            if (g.State == DORMETOR.Core.Ai.GroundState.Ended)
                Ended = true;
            return;
        }
        // The same clamp as in OnFinalCore. An empty route gives null, and the airborne branch
        // then holds level.
        var wp = _p.Route.Count > 0 ? _p.Route[Math.Min(_wpIndex, _p.Route.Count - 1)] : null;
        // AGL is measured against GroundFt: the departure elevation unless SetGroundFt gave one.
        // On the first leg the heading stays put until 500 ft AGL or 240 s of sim time, so the
        // climb-out holds the runway heading.
        var agl = _altFt - GroundFt;
        // Ground phase: accelerate on the runway heading until rotation speed.
        if (!_airborne && !_rollOut)
        {
            // The heading is only set while still stopped, so it stays fixed for the whole takeoff
            // run.
            if (_tasKt < 1 && wp != null && _p.RunwayHeadingDeg < 0)
                _hdg = GeoMath.BearingDeg(_lat, _lon, wp.Lat, wp.Lon);   // track the first leg then
            if (_tasKt < 1 && _p.RunwayHeadingDeg >= 0)
                _hdg = _p.RunwayHeadingDeg;          // lined up on the runway
            // Accelerates at 2.5 kt/s and lifts off at a fixed 65 kt, about 26 s from a
            // standstill, whatever the plan's speeds.
            _tasKt = Math.Min(65, _tasKt + 2.5 * dt);
            _vsFpm = 0;
            if (_tasKt >= 65)
            {
                _airborne = true;
                _p.TransponderStandby = false;   // departing: the transponder comes to life
                _ground?.SetAirborne();          // the ground crew's job is done
            }
        }
        else
        {
            // Holding or heading: level flight outside the route logic, until
            // the display switches back to Route mode.
            if (_mode == FlightMode.Hold && _airborne)
            {
                var dtoHold = GeoMath.DistanceNm(_lat, _lon, _holdLat, _holdLon);
                var turn = _p.TurnRateDegPerSec * dt;
                // Beyond 1.2 × the radius (0.6 nm) the aircraft steers back to the fix. Inside it,
                // the aircraft circles at the turn rate in the chosen direction.
                if (dtoHold > _holdRadiusNm * 1.2)
                {
                    // Away from the fix: turn towards it.
                    var towards = GeoMath.BearingDeg(_lat, _lon, _holdLat, _holdLon);
                    _hdg = GeoMath.NormalizeDeg(_hdg + Math.Clamp(GeoMath.DeltaDeg(_hdg, towards), -turn, turn));
                }
                else
                {
                    _hdg = GeoMath.NormalizeDeg(_hdg + (_holdRight ? turn : -turn));
                }
                FlyLevel(dt, _altOverride ?? _altFt, _speedOverride ?? _p.CruiseSpeedKt);
            }
            else if (_mode == FlightMode.Heading && _airborne)
            {
                var turn = _p.TurnRateDegPerSec * dt;
                _hdg = GeoMath.NormalizeDeg(_hdg + Math.Clamp(GeoMath.DeltaDeg(_hdg, _headingSel), -turn, turn));
                // Without a commanded level, as a direct-to: never below 1000 ft above the departure field.
                FlyLevel(dt, _altOverride ?? Math.Max(_altFt, _p.DepartureElevationFt + 1000), _speedOverride ?? _p.CruiseSpeedKt);
            }
            else if (wp != null)
            {
                // Target level: the waypoint's on a landing or touch-and-go point,
                // otherwise the commanded level when one is set.
                double target;
                target = wp.Land || wp.TouchGo || _altOverride == null
                    ? wp.AltFt
                    : _altOverride.Value;
                var dist = GeoMath.DistanceNm(_lat, _lon, wp.Lat, wp.Lon);
                // Floored at 1 kt so the time to the landing point below never divides by zero.
                var gs = Math.Max(_gsKt, 1);
                var diff = target - _altFt;
                var taper = ClimbRateAt(_altFt);
                var rate = diff > 0 ? taper : _p.DescentRateFpm;
                // Full rate once more than 100 ft from the target, proportional below that, never
                // under 100 fpm, and zero inside 30 ft. At 1000 fpm with 50 ft to go this gives
                // 500 fpm.
                var vs = Math.Abs(diff) < 30
                    ? 0
                    : Math.Sign(diff) * Math.Min(rate, Math.Max(100, Math.Abs(diff) * rate / 100));
                // Land waypoint: reach the field at touchdown level.
                if ((wp.Land || wp.TouchGo) && diff < 0)
                {
                    var touchSec = dist / gs * 3600;
                    // The descent is spread evenly over the time left to the fix. 3 nm at 120 kt
                    // is 90 s, and 900 ft above gives −600 fpm. With a second or less left, the
                    // full descent rate applies.
                    vs = touchSec > 1 ? diff / touchSec * 60 : -_p.DescentRateFpm;
                }
                _vsFpm = Math.Clamp(vs, -_p.DescentRateFpm, taper);
                _altFt += _vsFpm / 60 * dt;
                // Snap to the target when this step would pass it, so the level never oscillates
                // around it.
                if (diff > 0 && _altFt > target || diff < 0 && _altFt < target) _altFt = target;
                // Climbing faster than 250 fpm limits the speed to the climb speed, except toward
                // a landing point.
                var wantTas = _vsFpm > 250 && !wp.Land
                    ? Math.Min(_p.ClimbSpeedKt, wp.SpeedKt)
                    : wp.SpeedKt;
                // A commanded speed applies outside climbs and landings.
                if (_speedOverride is { } ovrSpd && !wp.Land && !wp.TouchGo && _vsFpm <= 250)
                    wantTas = ovrSpd;
                // Speed changes by at most 2 kt per second of sim time.
                _tasKt += Math.Clamp(wantTas - _tasKt, -2 * dt, 2 * dt);
                // Turn towards the wind-corrected heading for the next fix.
                if (agl > 500 || _wpIndex > 0 || _elapsed > 240)
                {
                    var trackTo = GeoMath.BearingDeg(_lat, _lon, wp.Lat, wp.Lon);
                    var want = HeadingForTrack(trackTo);
                    var delta = GeoMath.DeltaDeg(_hdg, want);
                    var maxTurn = _p.TurnRateDegPerSec * dt;
                    _hdg = GeoMath.NormalizeDeg(_hdg + Math.Clamp(delta, -maxTurn, maxTurn));
                }
                // Claim the waypoint ahead of the turn onto the next leg: the
                // radius comes from the turn rate at the present ground speed
                // and the turn angle, floored at 0.3 nm.
                var turnRadius = 0.3;
                if (!wp.Land && !wp.TouchGo && _wpIndex + 1 < _p.Route.Count)
                {
                    var nextWp = _p.Route[_wpIndex + 1];
                    var turnAngle = Math.Abs(GeoMath.DeltaDeg(
                        GeoMath.BearingDeg(_lat, _lon, wp.Lat, wp.Lon),
                        GeoMath.BearingDeg(wp.Lat, wp.Lon, nextWp.Lat, nextWp.Lon)));
                    // Radius of a turn at the plan's turn rate and the present ground speed: gs /
                    // (rate in rad/s × 3600). At 120 kt and 3°/s that is 120 / (3600 × 0.0524) ≈
                    // 0.64 nm.
                    var bankRadNm = gs / (3600 * _p.TurnRateDegPerSec * Math.PI / 180);
                    // The lead distance is radius × tan(half the turn angle). The angle is capped
                    // at 120°, so a near reversal does not claim the fix miles early. A 90° turn
                    // at the radius above gives 0.64 nm; 120° or more gives about 1.1 nm.
                    turnRadius = Math.Max(0.3, bankRadNm * Math.Tan(Math.Min(turnAngle, 120) * Math.PI / 360));
                }
                // The second test catches a fix missed outside the turn radius: within 1 nm with
                // the fix more than 90° off the track means it is already behind.
                if (dist < turnRadius || dist < 1 && Math.Abs(GeoMath.DeltaDeg(_trk,
                        GeoMath.BearingDeg(_lat, _lon, wp.Lat, wp.Lon))) > 90)
                {
                    if (wp.Land)
                    {
                        _airborne = false;
                        _altFt = wp.AltFt;       // touchdown level reached already
                        _vsFpm = 0;
                        _rollOut = true;
                        if (_p.LandingHeadingDeg >= 0) _hdg = _p.LandingHeadingDeg;  // straight out on the runway
                        // With an arrival ground phase the ground model takes
                        // over the rollout.
                        if (_ground != null && _ground.Touchdown(_lat, _lon, _hdg, _tasKt))
                        {
                            // Touchdown accepted: the ground model now owns the rollout, and later
                            // steps go through the ground branch.
                            _rollOut = false;
                            Landed = true;
                        }
                    }
                    else if (_wpIndex + 1 < _p.Route.Count) _wpIndex++;
                    else if (_p.Loop) _wpIndex = 0;
                    else
                    {
                        // End of a one-way route: put the aircraft down at the
                        // last waypoint's level and roll out.
                        _rollOut = true;
                        _airborne = false;
                        _altFt = wp.AltFt;
                        _vsFpm = 0;
                    }
                }
            }
            else if (_airborne)
            {
                // Airborne with no target (empty route): hold the commanded
                // level or the present one.
                FlyLevel(dt, _altOverride ?? _altFt, _p.CruiseSpeedKt);
            }
        }
        if (_rollOut)
        {
            // Decelerates at 4 kt/s, so from 65 kt it takes about 16 s to reach Landed.
            _tasKt = Math.Max(0, _tasKt - 4 * dt);
            if (_tasKt <= 0.1) { _tasKt = 0; Landed = true; }
        }
        var (gs2, trk2) = GroundVector(_hdg, _tasKt);
        // On the ground the wind is ignored: ground speed equals TAS and the track follows the
        // heading.
        _gsKt = _airborne ? gs2 : _tasKt;
        _trk = _airborne ? trk2 : _hdg;
        // kt × s / 3600 gives the distance in nm.
        var dist2 = _gsKt * dt / 3600.0;
        var (la, lo) = GeoMath.Destination(_lat, _lon, _trk, dist2);
        _lat = la;
        _lon = lo;
    }

    /// <summary>Fly level at <paramref name="holdFt"/>/<paramref name="speedKt"/>:
    /// the vertical rate heads for the target level (climb-rate taper included) and sticks
    /// when close to it.</summary>
    private void FlyLevel(double dt, double holdFt, double speedKt)
    {
        var diff = holdFt - _altFt;
        var taper = ClimbRateAt(_altFt);
        // Uses the full rate until within 30 ft, with no proportional taper, unlike the route
        // logic. The clamp keeps the rate between the descent rate and the climb rate for this
        // altitude.
        _vsFpm = Math.Abs(diff) < 30 ? 0 : Math.Clamp(diff > 0 ? taper : -_p.DescentRateFpm, -_p.DescentRateFpm, taper);
        _altFt += _vsFpm / 60 * dt;
        if (diff > 0 && _altFt > holdFt || diff < 0 && _altFt < holdFt) _altFt = holdFt;
        _tasKt += Math.Clamp(speedKt - _tasKt, -2 * dt, 2 * dt);
    }

    /// <summary>Ground speed (kt) and track for a true heading flown at the
    /// current TAS in the plan's wind; zero-wind fast path kept separate.</summary>
    private (double gsKt, double trackDeg) GroundVector(double hdgDeg, double tasKt)
    {
        if (_p.WindKt <= 0) return (tasKt, hdgDeg);
        // True wind blows from WindDirDeg: the vectors add tailwind along the track.
        var h = hdgDeg * Math.PI / 180;
        // WindDirDeg is where the wind comes from, so 180° is added to get the direction it pushes
        // the aircraft.
        var w = (_p.WindDirDeg + 180) * Math.PI / 180;    // direction wind blows to
        var gx = tasKt * Math.Sin(h) + _p.WindKt * Math.Sin(w);   // east
        var gy = tasKt * Math.Cos(h) + _p.WindKt * Math.Cos(w);   // north
        // Atan2(east, north) gives a compass bearing clockwise from north. Heading 000 at 100 kt
        // with 20 kt from 270 gives gx 20 and gy 100: about 102 kt over the ground on a track of
        // about 11.3°.
        return (Math.Sqrt(gx * gx + gy * gy), GeoMath.NormalizeDeg(Math.Atan2(gx, gy) * 180 / Math.PI));
    }

    /// <summary>The true heading that makes the current TAS produce the given
    /// ground track with the plan's wind (plain track without wind or below
    /// 20 kt TAS).</summary>
    private double HeadingForTrack(double trackDeg)
    {
        if (_p.WindKt <= 0 || _tasKt < 20) return trackDeg;
        var w = _p.WindDirDeg * Math.PI / 180;
        var t = trackDeg * Math.PI / 180;
        // Crab angle from the wind triangle, asin(wind × sin(windFrom − track) / TAS). The clamp
        // keeps Asin defined when the crosswind exceeds the TAS. With 20 kt from 270, track 000
        // and 100 kt: asin(−0.2) ≈ −11.5°, so the heading is about 348.5.
        var crab = Math.Asin(Math.Clamp(_p.WindKt * Math.Sin(w - t) / _tasKt, -1, 1));
        return GeoMath.NormalizeDeg(trackDeg + crab * 180 / Math.PI);
    }

    public AircraftState State()
    {
        // Rolling out after landing: AGL reads zero even when the landing
        // point is above the ground elevation.
        var groundFt = _airborne || !_rollOut ? GroundFt : _altFt;
        // Floored at zero, so AGL never goes negative when the aircraft is below GroundFt.
        var agl = Math.Max(0, _altFt - groundFt);
        // Zulu time comes from the system clock, not the injected clock, and is not scaled by
        // TimeFactor.
        var now = DateTime.UtcNow;
        return new AircraftState
        {
            Latitude = _lat,
            Longitude = _lon,
            AltitudeMslFt = _altFt,
            AltitudeAglFt = agl,
            IndicatedAltitudeFt = _altFt,
            HeadingTrueDeg = _hdg,
            HeadingMagDeg = GeoMath.NormalizeDeg(_hdg - _p.MagneticVariationDeg),
            TrackDeg = _trk,
            GroundSpeedKt = _gsKt,
            IndicatedAirspeedKt = _tasKt,
            VerticalSpeedFpm = _vsFpm,
            QnhHpa = _p.QnhHpa,
            Com1ActiveMhz = _p.Com1Mhz,
            Com1StandbyMhz = _p.Com1StandbyMhz,
            TransponderCode = _p.Transponder,
            ZuluTimeSec = now.TimeOfDay.TotalSeconds,
            OnGround = !_airborne
        };
    }
    }

    protected override async Task RunAsync(CancellationToken ct)
    {
        SetStatus(true, "simulated flight from " + _plan.DepartureName);
        var sim = _model;
        // Published once before the first tick, so listeners see the starting position at once.
        Publish(sim.State());
        var last = _clock();
        using var timer = new PeriodicTimer(_tick);
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            var now = _clock();
            // TimeFactor turns wall time into sim time; a factor of 10 makes a 100 ms tick one
            // second of flight.
            var elapsed = (now - last).TotalSeconds * _plan.TimeFactor;   // sim-time seconds this tick
            last = now;
            AircraftState state;
            lock (_plan)
            {
                if (elapsed > 0)
                    sim.Step(Math.Min(elapsed, 5));
                state = sim.State();
            }
            Publish(state);
        }
    }

    /// <summary>A new <see cref="FlightModel"/> for a plan, starting from the
    /// plan's departure.</summary>
    public static FlightModel CreateModel(SimulatedFlightPlan plan) => new(plan);
}
