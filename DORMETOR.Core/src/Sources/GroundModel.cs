using DORMETOR.Core.Ai;
using DORMETOR.Core.Geo;

namespace DORMETOR.Core.Sources;

/// Point-to-point simulation of the phase on the ground, shared by the drivers that move
/// the aircraft on the ground.
///
/// At dispatch the aircraft is Parked. A taxi clearance takes it to the holding point of
/// the departure runway (Holding), line-up puts it on the centreline (LiningUp, LinedUp),
/// and TAKE OFF starts the roll (TakeOffRoll). After touchdown the same model rolls the
/// aircraft out (RollOut) until the runway is vacated (Vacated), taxis in to the arrival
/// stand and shuts down there (Shutdown, Ended).
///
/// Inside, the path is metric and runs in a local flat frame around the field the aircraft
/// starts from. Where the aerodrome has a chart, the aircraft follows the chart's graph.
public sealed class GroundModel : IGroundControl
{
    /// Touch tolerance when dragging the aircraft along its cleared path.
    public const double DragSnapM = 80;

    /// Search radius for a stand when a parked aircraft is dropped on the chart.
    public const double DragStandM = 120;

    public const double TaxiKt = 15, TurnKt = 8, LineUpKt = 10, RollOutKt = 10;
    public const double HoldShortM = 30;
    /// The model shuts the engine down this many seconds after it stops on the arrival stand.
    public const double ShutdownSeconds = 30;

    const double Mps = 1852.0 / 3600; // metres per second in one knot
    const double AccelKtPerS = 2, BrakeKtPerS = 3, StopAccelMps2 = 1, TurnRateDegPerS = 45;

    public const double RollOutMinM = 300; // roll past touchdown before vacating
    public const double ExitLookAheadM = 900; // roll-out exits are candidates this far on

    readonly LocalFrame _frame;
    double _x, _y, _hdg, _kt;
    GroundPath? _path;
    /// <summary>
    /// Metres along _path.
    /// </summary>
    double _along;
    /// <summary>
    /// Metres along _path of the hold-short stop on an uncharted route.
    /// </summary>
    double? _stopAt;
    bool _holdShortDone;
    bool _takeOffCleared;
    string? _pendingParking;              // taxi-in requested while still rolling out
    bool _landed;
    List<string>? _gNodes;
    /// <summary>
    /// Index of the last node of _gNodes.
    /// </summary>
    int _gEnd;
    /// <summary>
    /// Index into _gNodes the aircraft is driving to. Null means hold at the current node.
    /// </summary>
    int? _gTarget;
    /// <summary>
    /// Charted roll-out in progress towards _rollExit.
    /// </summary>
    bool _gRoll;
    bool _gRollStopped;
    string? _rollExit;
    string? _preselect;                  // chart node to leave at, chosen during the roll-out
    string? _pendingTaxiIn;              // the taxi-in goes with the exit, not after it
    bool _taxiInCleared;
    string? _reachFrom;
    GroundExitOption? _expectedExit;
    string? _expectedFor;
    string? _pendingVacate;
    string? _autoVacateFailed;
    /// <summary>
    /// The state restored when a hold is released.
    /// </summary>
    GroundState _resume = GroundState.Taxiing;
    /// <summary>
    /// Distance along _path of each node in _gNodes.
    /// </summary>
    double[] _gAlong = Array.Empty<double>();
    readonly List<GraphStop> _gStops = new();
    /// <summary>
    /// "taxi", "vacate" or "taxiIn"; it decides MovingState and the end state.
    /// </summary>
    string _gKind = "";
    public List<GroundClick> Clicks { get; } = new();
    List<GroundNode> _reach = new();

    /// Moves the aircraft by hand: along its cleared path, or, parked without a
    /// clearance, onto another stand.
    public bool DragTo(double lat, double lon, out string? reason)
    {
        reason = null;
        if (!OnGroundPhase) { reason = "not in the ground phase"; return false; }
        switch (State)
        {
            case GroundState.LiningUp:
            case GroundState.LinedUp:
            case GroundState.RollOut:
                reason = "on the runway: the aircraft is not moved by hand there";
                return false;
            case GroundState.Holding:
                reason = "at holding point " + HoldingPointId + ": LINE UP / TAKE OFF with the clearance, or CLEAR FOR TAKEOFF";
                return false;
            case GroundState.HoldPosition:
                reason = HoldingShortOf is { } rwy
                    ? "holding short of runway " + rwy + ": wait for the crossing clearance"
                    : "holding position: CONTINUE first";
                return false;
            case GroundState.Shutdown:
            case GroundState.Ended:
                reason = "parked, engine off";
                return false;
        }
        var xy = _frame.ToXy(lat, lon);
        if (_path != null && (State is GroundState.Taxiing or GroundState.Vacating or GroundState.TaxiingIn
                or GroundState.Stopped || State == GroundState.Parked && _gNodes != null))
        {
            var (along, cross) = _path.Project(xy);
            if (cross > DragSnapM)
            {
                reason = "off your cleared taxi route: drag the aircraft along the drawn path, or ask for a new taxi clearance";
                return false;
            }
            return DragAlong(along, out reason);
        }
        if (State == GroundState.Parked && Departure?.Chart is { } g)
        {
            if (PlannedPath != null)
            {
                reason = "a taxi clearance waits for your readback: read it back, then taxi";
                return false;
            }
            // Nearest stand within DragStandM (120 m) of the drop point.
            if (g.Nearest(lat, lon, DragStandM, new[] { "stand" }) is not { } hit)
            {
                reason = "no taxi clearance yet: drop the aircraft on a stand, or ask for taxi";
                return false;
            }
            var (stand, _) = hit;
            if (NodeId != null && NodeId.Equals(stand.Id, StringComparison.OrdinalIgnoreCase))
            {
                reason = "already at " + stand.Name;
                return false;
            }
            (_x, _y) = Xy(stand);
            // Stands without a charted heading keep the current heading.
            _hdg = stand.HeadingDeg ?? _hdg;
            _kt = 0;
            NodeId = stand.Id;
            return true;
        }
        reason = State == GroundState.Parked ? "no taxi clearance yet: ask for taxi"
            : State == GroundState.Vacated ? "runway vacated: ask for taxi to your stand"
            : "no taxi clearance: ask for taxi";
        return false;
    }

    bool DragAlong(double along, out string? reason)
    {
        reason = null;
        var path = _path!;
        if (_gNodes != null)
        {
            int limit = LimitIdx();
            // A drag never goes past the clearance limit, so a runway crossing still needs its
            // clearance.
            double end = Math.Min(_gAlong[limit], path.Length);
            along = Math.Min(along, end);
            // A drag must move the aircraft at least 1 m forward. Within 1 m either way it counts
            // as already there.
            if (along < _along + 1)
            {
                reason = along < _along - 1
                    ? "behind you: the aircraft moves only forward along its cleared path"
                    : "the aircraft is already there";
                return false;
            }
            Place(along);
            NodeId = _gNodes[CurIdx()];
            // The first drag away from the stand ends the Parked state.
            if (State == GroundState.Parked) State = GroundState.Stopped;
            if (along >= end - 0.5)
            {
                // The target lay behind the limit now reached, so it is dropped.
                if (_gTarget is int t && t < limit) _gTarget = null;
                ArrivedGraph(limit);
                return true;
            }
            if (_gTarget is int target && _gAlong[target] <= along + 0.5)
            {
                _gTarget = null;
                State = GroundState.Stopped;
            }
            return true;
        }
        // A hold-short counts only if it has not been done and lies ahead.
        bool holdShort = _stopAt is { } stop && !_holdShortDone && stop >= _along;
        double stopAlong = holdShort ? _stopAt!.Value : path.Length;
        along = Math.Min(along, stopAlong);
        if (along < _along + 1)
        {
            reason = along < _along - 1
                ? "behind you: the aircraft moves only forward along its cleared path"
                : "the aircraft is already there";
            return false;
        }
        Place(along);
        // 0.05 m tolerance for floating-point rounding at the stop point.
        if (along >= stopAlong - 0.05)
        {
            if (holdShort)
            {
                _holdShortDone = true;
                HoldingShortOf = Route?.HoldShort;
                // The state to return to once the crossing clearance lifts the hold.
                _resume = State;
                State = GroundState.HoldPosition;
            }
            else Arrived();
        }
        return true;
    }

    void Place(double along)
    {
        // A drag places the aircraft at rest on the path, oriented with it.
        _along = along;
        (_x, _y, _hdg) = _path!.At(along);
        _kt = 0;
    }

    public GroundModel(GroundAerodrome? departure, GroundAerodrome? arrival)
    {
        if (departure == null && arrival == null)
            throw new ArgumentException("a ground model needs a departure or an arrival aerodrome");
        Departure = departure;
        Arrival = arrival;

        // The frame is centred on the field the aircraft starts from.
        var origin = departure ?? arrival!;
        // The local metric frame is centred on the reference point of the field the aircraft
        // starts from. The arrival field uses the same frame.
        _frame = new(origin.ArpLat, origin.ArpLon);

        if (departure != null)
        {
            (_x, _y) = _frame.ToXy(departure.Parking.Lat, departure.Parking.Lon);
            // Without a charted stand heading, the aircraft starts facing the aerodrome reference
            // point.
            _hdg = GeoMath.BearingDeg(departure.Parking.Lat, departure.Parking.Lon,
                departure.ArpLat, departure.ArpLon); // pointing towards the field's reference point
            State = GroundState.Parked;
            // With a chart, the aircraft moves to the charted stand node, overriding the parking
            // position above.
            InitGraphDeparture();
        }
        else
        {
            // TakeOffRoll keeps OnGroundPhase false until Touchdown starts the roll-out.
            State = GroundState.TakeOffRoll; // a pure arrival starts on the runway
        }
    }

    public GroundAerodrome? Departure { get; }
    public GroundAerodrome? Arrival { get; }
    public GroundState State { get; private set; } = GroundState.Initial;

    /// Position as the driver should put the aircraft.
    public (double Lat, double Lon) Position => _frame.ToLatLon(_x, _y);
    public double HeadingDeg => _hdg;
    public double SpeedKt => _kt;
    public TaxiRoute? Route { get; private set; }
    /// The holding point the taxi clearance named.
    public string? HoldingPointId { get; private set; }
    /// Runway the aircraft has stopped short of. Cleared by CONTINUE and by a
    /// crossing clearance; while it is set the aircraft waits short of the line.
    public string? HoldingShortOf { get; private set; }
    public string? VacateTaxiway { get; private set; }
    public string? ParkingTarget { get; private set; }
    public double ShutdownSecondsLeft { get; private set; }

    /// False before the phase has started and while the aircraft is rolling for take-off or airborne.
    public bool OnGroundPhase => State is not (GroundState.Initial or GroundState.TakeOffRoll
        or GroundState.Airborne);

    public bool InTurn => _path?.InTurn(_along) == true;

    /// True once the aircraft has touched down.
    public bool AfterLanding => _landed || State is GroundState.RollOut or GroundState.Vacating
        or GroundState.Vacated or GroundState.TaxiingIn or GroundState.Shutdown or GroundState.Ended;

    /// The aerodrome the phase is at: the departure before touchdown, the arrival after it.
    public GroundAerodrome? Current => AfterLanding ? Arrival : Departure;

    /// What lies ahead of the aircraft, as (lat, lon): the drawn path from wherever it is now.
    public IReadOnlyList<(double, double)> RemainingPath()
    {
        var path = RemainingPathCore();
        // With no path of its own ahead, the planned route stands in for it.
        return path.Count <= 1 && PlannedPath?.Count > 1 ? PlannedPath : path;
    }

    /// The planned taxi route, shown while the aircraft has no path of its own.
    public IReadOnlyList<(double, double)>? PlannedPath { get; set; }

    IReadOnlyList<(double, double)> RemainingPathCore()
    {
        var graph = GraphRemainingPath();
        if (graph != null) return graph;
        if (_path == null || State is GroundState.Holding or GroundState.LinedUp
            or GroundState.Vacated or GroundState.Shutdown or GroundState.Ended)
            return Array.Empty<(double, double)>();
        var rest = new List<(double, double)> { Position };
        for (int i = 1; i < _path.Points.Count; i++)
            if (_path.Cum[i] > _along + 0.5) rest.Add(_frame.ToLatLon(_path.Points[i].X, _path.Points[i].Y));
        return rest;
    }

    public bool SkippedGround { get; private set; }

    /// The dispatch says the aircraft is airborne; the ground phase never runs.
    public bool AbandonDeparture()
    {
        if (AfterLanding || Departure == null || !OnGroundPhase) return false;
        // Clears the path, the route and the clearance, so no ground step moves the aircraft
        // afterwards.
        _path = null; _along = 0; _stopAt = null; _kt = 0;
        _gNodes = null; _gStops.Clear(); _gTarget = null; NodeId = null;
        ControllerCleared = false; Route = null; HoldingPointId = null; HoldingShortOf = null;
        RunwayHint = null;
        SkippedGround = true; State = GroundState.TakeOffRoll;
        return true;
    }

    public void SetAirborne()
    {
        State = GroundState.Airborne;
        _path = null; _kt = 0;
    }

    public bool Touchdown(double lat, double lon, double headingDeg, double speedKt)
    {
        if (Arrival == null) return false;
        (_x, _y) = _frame.ToXy(lat, lon);
        // The roll-out starts at the touchdown speed.
        _hdg = headingDeg; _kt = speedKt;
        _path = null; _stopAt = null;
        State = GroundState.RollOut;
        _landed = true;
        // Without a chart this does nothing, and StepRollOut brakes along the runway heading.
        GraphTouchdown();
        return true;
    }

    /// A taxi clearance: the aircraft drives to the holding point.
    public bool Taxi(TaxiRoute route)
    {
        if (Departure?.Chart != null) return GraphTaxi(route);
        // Without a chart, a new clearance is taken only from the stand, during a taxi or during a
        // hold.
        if (Departure == null || (State != GroundState.Parked && State != GroundState.Taxiing && State != GroundState.HoldPosition)) return false;
        var procedures = Departure.Procedures;
        var hp = route.HoldingPoint != null ? procedures.HoldingPointById(route.HoldingPoint) : null;
        var vias = (route.Via ?? new()).Select(v => Polyline(procedures, v))
            .Where(l => l != null).Select(l => l!).ToList();
        if (hp == null && vias.Count == 0) return false;
        // The route ends at the holding point, or at the end of the last named taxiway.
        (double x, double y) end = hp != null ? _frame.ToXy(hp.Lat, hp.Lon) : vias[^1][^1];
        _path = GroundPath.Resolve((_x, _y), vias, end);
        _along = 0; _stopAt = null; _holdShortDone = false; HoldingShortOf = null;
        if (!string.IsNullOrWhiteSpace(route.HoldShort))
        {
            // The earliest marking serving the named runway along the path.
            var stop = (Along: double.MaxValue, Found: false);
            foreach (var h in (procedures.HoldingPoints ?? new()).Where(h => h.Serves(route.HoldShort)))
            {
                var (along, cross) = _path.Project(_frame.ToXy(h.Lat, h.Lon));
                // A marking counts if it lies within 60 m of the path and more than 5 m from
                // either end. The earliest along the path wins.
                if (cross < 60 && along > 5 && along < _path.Length - 5 && along < stop.Along)
                    stop = (along, true);
            }
            // The stop lies HoldShortM before the marking, never before the path start. A marking
            // 200 m along gives a stop at 170 m.
            if (stop.Found) _stopAt = Math.Max(0, stop.Along - HoldShortM);
        }
        Route = route;
        HoldingPointId = hp?.Id ?? route.HoldingPoint;
        State = GroundState.Taxiing;
        _resume = GroundState.Taxiing;
        return true;
    }

    /// ATC HOLD: the aircraft slows to a stop where it is. CONTINUE or TAKE OFF resume.
    public bool Hold()
    {
        if (State is not (GroundState.Taxiing or GroundState.LiningUp or GroundState.Vacating
            or GroundState.TaxiingIn)) return false;
        _resume = State;
        State = GroundState.HoldPosition;
        return true;
    }

    /// CONTINUE: resume a taxi the controller paused. False — and the hint names the
    /// next step — when the limit was not lifted: a hold short above all, since a
    /// crossing needs the clearance and not the word taxi.
    public bool Continue()
    {
        ContinueHint = null;
        // Holding short stays put until the crossing clearance lifts the limit.
        if (State == GroundState.HoldPosition && HoldingShortOf != null)
        {
            // CONTINUE never lifts a hold-short; only Cross does.
            ContinueHint = $"holding short of runway {HoldingShortOf}"
                + (HoldShortAt != null ? $" at {HoldShortAt}" : "") + ": wait for the crossing clearance";
            return false;
        }
        // At the holding point and on the runway, moving on is TAKE OFF's alone.
        if (State is GroundState.Holding or GroundState.LiningUp or GroundState.LinedUp)
        {
            ContinueHint = State == GroundState.Holding
                ? $"at holding point {HoldingPointId}: line up and take off only with the clearance (LINE UP / TAKE OFF)"
                : "on the runway: TAKE OFF once cleared";
            return false;
        }
        if (Graph) { var f = GraphContinue(); if (!f && ContinueHint == null)
                ContinueHint = "nothing to continue: CONTINUE resumes a taxi stopped by HOLD"; return f; }
        if (Resume()) return true;
        ContinueHint = "nothing to continue: CONTINUE resumes a taxi stopped by HOLD";
        return false;
    }
    public string? ContinueHint { get; private set; }
    /// <summary>
    /// Either a plain hold with a path to resume, or, under AUTO TAXI, a stop short of the
    /// clearance limit.
    /// </summary>
    public bool CanContinue => State == GroundState.HoldPosition && HoldingShortOf == null
        && (_path != null || _gNodes != null)
        || Graph && AutoTaxi && State == GroundState.Stopped && _gNodes != null && CurIdx() < LimitIdx();

    /// Release a hold: back to how it was when it stopped the aircraft. False when no
    /// hold is resumable.
    bool Resume()
    {
        if (State != GroundState.HoldPosition || _path == null) return false;
        HoldingShortOf = null;
        State = _resume;
        return true;
    }

    /// The line-up clearance. Refused with the reason in `RunwayHint`.
    public bool LineUp()
    {
        // Line up on the departure runway only, from a holding point of that runway.
        if (Departure == null || State != GroundState.Holding)
        {
            // The hint is set only when asking from a state where the departure runway is still
            // ahead.
            if (Departure != null && !AfterLanding && State is not (GroundState.LiningUp
                or GroundState.LinedUp))
                RunwayHint = RunwayRefusal();
            return false;
        }
        var hint = RunwayRefusal();
        if (hint != null) { RunwayHint = hint; return false; }
        if (GraphLineUp()) return true;
        var start = LineUpPoint();
        _path = new(new List<(double, double)> { (_x, _y), start });
        _along = 0; _stopAt = null;
        State = GroundState.LiningUp;
        _resume = GroundState.LiningUp;
        return true;
    }

    /// The take-off clearance: the departure roll.
    public bool TakeOff()
    {
        var hint = RunwayRefusal();
        if (hint != null) { RunwayHint = hint; return false; }
        // On a chart, the take-off clearance is recorded first; Roll then lines up or starts the
        // roll.
        if (Graph) return ClearTakeOff() && Roll();
        switch (State)
        {
            case GroundState.Holding:
            {
                // Line up first: the clearance is held until the aircraft is on the centreline.
                _takeOffCleared = true;
                return LineUp();
            }
            case GroundState.LiningUp:
            {
                _takeOffCleared = true; // roll the instant it is lined up
                return true;
            }
            case GroundState.LinedUp:
            {
                // From TakeOffRoll on, Step leaves the aircraft to the flight model.
                State = GroundState.TakeOffRoll;
                _kt = 0;
                return true;
            }
            default: return false;
        }
    }

    /// The vacate instruction after touchdown: a roll-out exit via the named taxiway.
    public bool Vacate(string taxiway)
    {
        if (Arrival?.Chart != null) return GraphVacateVia(taxiway);
        if (Arrival == null || (State != GroundState.RollOut && State != GroundState.Vacating)) return false;
        var exit = Polyline(Arrival.Procedures, taxiway);
        if (exit == null || exit.Count < 2) return false;

        // The exit joins the centreline at its point nearest to it.
        var (origin, dir) = Centreline(Arrival);
        int nearest = 0; double best = double.MaxValue;
        for (int i = 0; i < exit.Count; i++)
        {
            // The exit's joint nearest to the centreline, by perpendicular distance.
            double d = Math.Abs(Cross(exit[i], origin, dir));
            if (d < best) { best = d; nearest = i; }
        }
        var join = exit[nearest];
        double alongJoin = Dot(join, origin, dir);
        double alongNow = Dot((_x, _y), origin, dir);
        var pts = new List<(double, double)> { (_x, _y) };
        // When the join is more than 5 m ahead, the aircraft first rolls down the centreline to
        // abeam it and then turns off.
        if (alongJoin > alongNow + 5)                  // the join is still ahead on the runway
            pts.Add((origin.X + dir.X * alongJoin, origin.Y + dir.Y * alongJoin));
        pts.Add(join);
        // The taxiway runs either way from where it meets the centreline.
        if (nearest == 0) for (int i = 1; i < exit.Count; i++) pts.Add(exit[i]);
        else if (nearest == exit.Count - 1) for (int i = exit.Count - 2; i >= 0; i--) pts.Add(exit[i]);
        else for (int i = nearest + 1; i < exit.Count; i++) pts.Add(exit[i]);

        _path = new(pts);
        _along = 0; _stopAt = null;
        VacateTaxiway = taxiway;
        State = GroundState.Vacating;
        _resume = GroundState.Vacating;
        return true;
    }

    /// The taxi-in clearance: to the arrival stand. `parking` may name the stand or its sector.
    public bool TaxiTo(string parking)
    {
        if (Arrival?.Chart != null) return GraphTaxiTo(parking);
        if (Arrival == null) return false;
        var p = Arrival.Procedures;
        var stand = p.ParkingById(parking)
            ?? p.Parking?.FirstOrDefault(pk => string.Equals(pk.Sector, parking, StringComparison.OrdinalIgnoreCase));
        if (stand == null) return false;
        switch (State)
        {
            case GroundState.RollOut:
            {
                // The crew asked while still on the roll-out: take the exit first.
                var exit = p.VacateFor(Arrival.Runway);
                // Without a published exit for the runway, or when that vacate fails, the taxi-in
                // is refused.
                if (exit == null || !Vacate(exit)) return false;
                _pendingParking = stand.Id;
                ParkingTarget = stand.Id;
                return true;
            }
            case GroundState.Vacating:
            {
                _pendingParking = stand.Id;
                ParkingTarget = stand.Id;
                return true;
            }
            case GroundState.Vacated:
            case GroundState.TaxiingIn:
            {
                // Prefer the route from the stand that serves this runway and uses the exit
                // the aircraft left by.
                var routes = (p.TaxiRoutes ?? new()).Where(r =>
                    r.From.Equals(stand.Id, StringComparison.OrdinalIgnoreCase)
                    || (stand.Sector != null && r.From.Equals(stand.Sector, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                // Preference order: same runway and via the exit used, then via or from the exit,
                // then same runway, then any route from the stand.
                var cand = routes.FirstOrDefault(r => r.Runway == Arrival.Runway
                        && (r.Via ?? new()).Contains(VacateTaxiway ?? "", StringComparer.OrdinalIgnoreCase))
                    ?? routes.FirstOrDefault(r => (r.Via ?? new()).Contains(VacateTaxiway ?? "", StringComparer.OrdinalIgnoreCase)
                        || string.Equals(r.HoldingPoint, VacateTaxiway, StringComparison.OrdinalIgnoreCase))
                    ?? routes.FirstOrDefault(r => r.Runway == Arrival.Runway)
                    ?? routes.FirstOrDefault();
                // Routes are published from the stand, so the taxiway list is reversed. The exit
                // taxiway the aircraft is already on is skipped.
                var polylines = (cand?.Via ?? new()).AsEnumerable().Reverse() // stand end first
                    .Where(v => !v.Equals(VacateTaxiway ?? "", StringComparison.OrdinalIgnoreCase))
                    .Select(v => Polyline(p, v))
                    .Where(l => l != null).Select(l => l!).ToList();
                _path = GroundPath.Resolve((_x, _y), polylines,
                    _frame.ToXy(stand.Lat, stand.Lon));
                _along = 0; _stopAt = null; _pendingParking = null;
                ParkingTarget = stand.Id;
                State = GroundState.TaxiingIn;
                _resume = GroundState.TaxiingIn;
                return true;
            }
            default: return false;
        }
    }

    // ---- simulation ------------------------------------------------------------------

    public void Step(double dt)
    {
        // A zero or negative time step changes nothing.
        if (dt <= 0) return;
        if (GraphStep(dt)) return;
        switch (State)
        {
            case GroundState.Parked:
            case GroundState.Holding:
            case GroundState.LinedUp:
            case GroundState.Vacated:
            case GroundState.Ended:
            case GroundState.Stopped:
                _kt = 0; break;

            case GroundState.Shutdown:
                _kt = 0;
                ShutdownSecondsLeft = Math.Max(0, ShutdownSecondsLeft - dt);
                if (ShutdownSecondsLeft <= 0) State = GroundState.Ended;
                break;

            case GroundState.RollOut:
                StepRollOut(dt);
                break;

            case GroundState.Taxiing:
            case GroundState.HoldPosition:
            case GroundState.LiningUp:
            case GroundState.Vacating:
            case GroundState.TaxiingIn:
                StepPath(dt);
                break;

            case GroundState.TakeOffRoll:
            case GroundState.Airborne:
                break; // the ground model does not move the aircraft here
        }
    }

    void StepRollOut(double dt)
    {
        var (origin, dir) = Centreline(Arrival!);
        double along = Dot((_x, _y), origin, dir);
        double remaining = Arrival!.RunwayLengthM - 30 - along;
        // Decelerate so the rest of the runway covers the speed still carried.
        double target = remaining <= 0 ? 0 : Math.Min(RollOutKt, Math.Sqrt(2 * Math.Max(0, remaining)) / Mps);
        // The roll-out brakes at up to 4 kt/s, harder than the 3 kt/s of taxiing, and accelerates
        // at 2 kt/s.
        _kt += Math.Clamp(target - _kt, -4 * dt, AccelKtPerS * dt);
        // Speeds below 0.05 kt are set to zero so the aircraft comes to rest and does not creep.
        if (_kt < 0.05) _kt = 0;
        Advance(dt);
    }

    void StepPath(double dt)
    {
        if (_path == null) { _kt = 0; return; }
        double toGo = _path.Length - _along;
        if (_stopAt is { } stop && !_holdShortDone && stop >= _along) toGo = stop - _along;

        // Speed is set by the legs ahead, not only by what is under the aircraft now:
        // decelerate to TurnKt early enough to make the turn.
        double cap = State == GroundState.LiningUp ? LineUpKt
            : _path.InTurn(_along) ? TurnKt : TaxiKt;
        // Line-up keeps its flat LineUpKt and does not slow for turns.
        if (State != GroundState.LiningUp && _path.ToNextTurn(_along) is { } toTurn)
            cap = Math.Min(cap, Math.Sqrt(TurnKt * Mps * (TurnKt * Mps) + 2 * toTurn) / Mps);
        double target = State == GroundState.HoldPosition ? 0 : Math.Min(cap,
            Math.Sqrt(2 * Math.Max(0, toGo)) / Mps);
        _kt += Math.Clamp(target - _kt, -BrakeKtPerS * dt, AccelKtPerS * dt);
        if (_kt < 0.05) _kt = 0;

        double along = _along + _kt * Mps * dt;
        // Clamps the step at the hold-short point so the aircraft never passes it.
        if (_stopAt is { } s && !_holdShortDone && along >= s - 0.05) along = s; // hold short
        _along = Math.Min(along, _path.Length);
        var (nx, ny, hdg) = _path.At(_along);
        _x = nx; _y = ny;
        // Heading follows the path at up to 45°/s, 4.5° in a 0.1 s step, and freezes when stopped.
        if (_kt > 0.1)
            _hdg = GeoMath.NormalizeDeg(_hdg + Math.Clamp(GeoMath.DeltaDeg(_hdg, hdg), -TurnRateDegPerS * dt, TurnRateDegPerS * dt));

        if (_stopAt is { } stop2 && !_holdShortDone && _along >= stop2 - 0.05)
        {
            _holdShortDone = true; _kt = 0;
            // Record the runway the model just stopped the aircraft short of.
            HoldingShortOf = Route?.HoldShort;
            // A HOLD already in force keeps its own resume state.
            if (State != GroundState.HoldPosition) { _resume = State; State = GroundState.HoldPosition; }
            return;
        }
        // Arrival at the path end is not taken while held.
        if (_along >= _path.Length - 0.05 && State != GroundState.HoldPosition)
            Arrived();
    }

    void Arrived()
    {
        _kt = 0;
        switch (State)
        {
            case GroundState.Taxiing:                     // at the holding point
                State = GroundState.Holding;
                break;
            case GroundState.LiningUp:                    // lined up on the centreline
                // Snaps to the runway heading. With the take-off already cleared, the roll starts
                // at once.
                _hdg = Departure!.RunwayHeadingDeg;
                State = _takeOffCleared ? GroundState.TakeOffRoll : GroundState.LinedUp;
                break;
            case GroundState.Vacating:                    // runway vacated at the exit
                State = GroundState.Vacated;
                // Taxi-in requested during the roll-out starts here, once the runway is vacated.
                if (_pendingParking is { } pp) TaxiTo(pp); // the crew asked for the stand during the roll-out
                break;
            case GroundState.TaxiingIn:                   // at the arrival stand
                State = GroundState.Shutdown;
                ShutdownSecondsLeft = ShutdownSeconds;
                break;
        }
    }

    void Advance(double dt)
    {
        double step = _kt * Mps * dt;
        // Heading 0 is north (+y) and 90 is east (+x).
        _x += step * Math.Sin(_hdg * Math.PI / 180);
        _y += step * Math.Cos(_hdg * Math.PI / 180);
    }

    // ---- geometry ---------------------------------------------------------------------

    List<(double X, double Y)>? Polyline(AerodromeProcedures p, string taxiway)
    {
        if (p.Taxiways == null) return null;
        // The taxiway name is matched regardless of case.
        var key = p.Taxiways.Keys.FirstOrDefault(k => k.Equals(taxiway, StringComparison.OrdinalIgnoreCase));
        if (key == null) return null;
        // Taxiway points are [lat, lon]. Entries with fewer than two values are skipped.
        return p.Taxiways[key].Where(pt => pt.Length >= 2).Select(pt => _frame.ToXy(pt[0], pt[1])).ToList();
    }

    /// The active direction's threshold in frame metres, and the runway direction.
    ((double X, double Y) Origin, (double X, double Y) Dir) Centreline(GroundAerodrome g)
    {
        var (lat, lon) = g.Threshold;
        double brg = g.RunwayHeadingDeg * Math.PI / 180;
        // Unit vector along the runway heading. Dot gives metres along it from the threshold.
        return (_frame.ToXy(lat, lon), (Math.Sin(brg), Math.Cos(brg)));
    }

    static double Dot((double X, double Y) p, (double X, double Y) origin, (double X, double Y) dir)
        => (p.X - origin.X) * dir.X + (p.Y - origin.Y) * dir.Y;

    /// <summary>
    /// Signed perpendicular distance, positive to the right of the direction.
    /// </summary>
    static double Cross((double X, double Y) p, (double X, double Y) origin, (double X, double Y) dir)
        => (p.X - origin.X) * dir.Y - (p.Y - origin.Y) * dir.X;

    /// Where the line-up joins the centreline: the nearest point of it to the aircraft,
    /// and far enough back from the far end to leave room for a take-off.
    (double X, double Y) LineUpPoint()
    {
        var (origin, dir) = Centreline(Departure!);
        double along = Dot((_x, _y), origin, dir);
        // The line-up point keeps at least RollOutMinM of runway ahead. On a 2000 m runway it lies
        // at most 1700 m along.
        double keep = Math.Max(0, Departure!.RunwayLengthM - RollOutMinM);
        along = Math.Clamp(along, 0, keep);
        return (origin.X + dir.X * along, origin.Y + dir.Y * along);
    }

    /// Metres off the active runway's centreline, and metres along it from the
    /// threshold. Both NaN when no field is in scope.
    public double CentrelineOffsetM()
    {
        var g = Current;
        if (g == null) return double.NaN;
        var (origin, dir) = Centreline(g);
        return Math.Abs(Cross((_x, _y), origin, dir));
    }

    public double AlongRunwayM()
    {
        var g = Current;
        if (g == null) return double.NaN;
        var (origin, dir) = Centreline(g);
        return Dot((_x, _y), origin, dir);
    }

    // ---- text -------------------------------------------------------------------------

    public string Text()
    {
        var g = GraphText();
        if (g != null) return g;
        var ap = Current;
        string rw = ap == null ? "" : $" RWY {ap.Runway}";
        string via = Route?.Via is { Count: > 0 } vs ? $" via {string.Join(" ", vs)}" : "";
        return State switch
        {
            GroundState.Parked => $"PARKED {Departure?.Parking.Id}",
            GroundState.Taxiing => $"TAXIING{via} to holding point {HoldingPointId}{rw}"
                + (Route?.HoldShort is { } hs ? $", hold short RWY {hs}" : ""),
            GroundState.HoldPosition => HoldingShortOf is { } hsr
                ? $"HOLDING SHORT RWY {hsr}" : "HOLDING POSITION",
            GroundState.Holding => $"HOLDING POINT {HoldingPointId}{rw}",
            GroundState.LiningUp => $"LINING UP{rw}",
            GroundState.LinedUp => $"LINED UP{rw}",
            GroundState.TakeOffRoll => $"TAKE-OFF ROLL{rw}",
            GroundState.Airborne => "AIRBORNE",
            GroundState.RollOut => _kt > 0 ? $"ROLLING OUT{rw}" : $"STOPPED ON{rw}",
            GroundState.Vacating => $"VACATING via {VacateTaxiway}",
            GroundState.Vacated => $"RUNWAY VACATED via {VacateTaxiway}",
            GroundState.TaxiingIn => $"TAXIING to {ParkingTarget}",
            GroundState.Shutdown => $"PARKED {ParkingTarget} · engine off, flight ends in {Math.Ceiling(ShutdownSecondsLeft)} s",
            GroundState.Ended => "FLIGHT ENDED",
            _ => "",
        };
    }

    // ---- the airport graph (GroundChartAerodrome) -------------------------------------------

    public GroundChartAerodrome? Chart => Current?.Chart;
    public bool Graph => Chart != null && OnGroundPhase;
    public string? NodeId { get; private set; }
    public string? NodeName => NodeId == null ? null : Chart?.Node(NodeId)?.Name;
    public bool TakeOffCleared { get; private set; }
    public bool TakeOffGiven => TakeOffCleared || _takeOffCleared;
    /// The arrival stand the crew asked for, by name.
    public string? WantedParking { get; private set; }
    /// The node the aircraft is heading to, or rolling towards.
    public string? TargetNode => _gTarget is int t && _gNodes != null ? _gNodes[t]
        : _gRoll ? _rollExit : null;
    /// <summary>
    /// An empty kind, not null, when there is no clearance.
    /// </summary>
    public string? ClearanceKind => _gNodes != null ? _gKind : "";
    public bool HasClearance => _gNodes != null && Graph;
    /// The name of the marking the aircraft holds short at.
    public string? HoldShortAt { get; private set; }
    /// The node IDs of the cleared route, in route order. Empty with no clearance.
    public IReadOnlyList<string> ClearedNodes => _gNodes ?? (IReadOnlyList<string>)Array.Empty<string>();
    public bool ControllerCleared { get; set; }
    /// When set, a clearance runs to its end on its own, stopping only at its hold-short points.
    public bool AutoTaxi { get; set; }

    void InitGraphDeparture()
    {
        var g = Departure?.Chart;
        if (g == null || Departure!.StandNode == null) return;
        var node = g.Node(Departure.StandNode);
        if (node == null) return;
        (_x, _y) = _frame.ToXy(node.Lat, node.Lon);
        _hdg = node.HeadingDeg ?? _hdg;
        NodeId = node.Id;
    }

    (double X, double Y) Xy(GroundNode n) => _frame.ToXy(n.Lat, n.Lon);

    /// The aircraft's new path along the chart: from where it is now through the route's nodes.
    void SetGraphPath(GroundChartAerodrome g, GroundPathResult path, string kind)
    {
        var pts = new List<(double X, double Y)>();
        var cumAt = new double[path.Nodes.Count];
        double cum = 0;
        // The path starts at the aircraft itself, so every entry of cumAt includes the leg from
        // the aircraft to the first route node.
        AddPoint((_x, _y));
        for (int i = 0; i < path.Nodes.Count; i++)
        {
            if (i == 0) AddPoint(Xy(g.Node(path.Nodes[0])!));
            else
            {
                var e = path.Edges[i - 1];
                // An edge is stored in one direction only. When the route uses it the other way,
                // its coordinates are reversed so the path runs forwards.
                var coords = e.From.Equals(path.Nodes[i - 1], StringComparison.OrdinalIgnoreCase)
                    ? e.Coords : e.Coords.AsEnumerable().Reverse().ToList();
                // Chart edge coordinates are read as [lon, lat], the reverse of the taxiway
                // polylines in Polyline. Skip(1) drops the edge's first point, since it coincides
                // with the node just added.
                foreach (var c in coords.Skip(1)) AddPoint(_frame.ToXy(c[1], c[0]));
                AddPoint(Xy(g.Node(path.Nodes[i])!));
            }
            // cumAt[i] is the distance along the new path to route node i. CurIdx, LimitIdx and
            // the stop logic index into it in step with _gNodes.
            cumAt[i] = cum;
        }
        _path = new GroundPath(pts);
        // _gEnd is the index of the route's last node.
        _gNodes = path.Nodes.ToList(); _gAlong = cumAt; _gEnd = path.Nodes.Count - 1;
        _gTarget = null; _gKind = kind; _along = 0; _stopAt = null; _holdShortDone = false;
        // The clearance's limits, in route order: every runway the route crosses.
        _gStops.Clear();
        // Every runway the route crosses gets a stop at its holding marking, lifted only by Cross.
        foreach (var c in g.Crossings(path))
            _gStops.Add(new GraphStop { Index = c.HoldIndex, Runway = GroundChartAerodrome.Designator(c.Runway),
                Name = c.HoldName });
        HoldingShortOf = null; HoldShortAt = null;
        // The cleared route replaces the planned one on the map.
        PlannedPath = null;
        void AddPoint((double X, double Y) p)
        {
            if (pts.Count == 0) { pts.Add(p); return; }
            double d = GroundPath.Dist(pts[^1], p);
            // Points closer than 0.5 m to the previous one are dropped. `cum` grows only with
            // points that are kept, so _gAlong matches the distances of GroundPath built from
            // `pts`.
            if (d > 0.5) { cum += d; pts.Add(p); }
        }
    }

    /// Path from the aircraft to the arrival stand: the named one, else the one the crew
    /// asked for, else the aerodrome's default stand.
    public (GroundPathResult Path, string Name)? TaxiInPath(string? parking)
    {
        var g = Arrival?.Chart;
        if (g == null || !AfterLanding) return null;
        var stand = parking is { } ? ResolveStand(g, parking) : null;
        if (stand == null) stand = WantedParking is { } w ? ResolveStand(g, w) : null;
        if (stand == null && Arrival!.StandNode is { } sn) stand = g.Node(sn);
        if (stand == null) return null;
        // During the roll-out or a vacate with a route, the taxi-in is planned from the route's
        // end.
        var start = State is GroundState.RollOut or GroundState.Vacating && _gNodes != null
            ? _gNodes[_gEnd] : StartNode(g);
        if (start == null) return null;
        var path = g.Path(start, stand.Id, null);
        return path == null ? null : (path, stand.Name);
    }

    int CurIdx()
    {
        if (_gNodes == null) return 0;
        int i = 0;
        while (i + 1 < _gAlong.Length && _gAlong[i + 1] <= _along + 0.5) i++;
        return i;
    }

    /// The route node the aircraft may run to right now: the nearest stop not yet
    /// crossed ahead, else the route's end.
    int LimitIdx()
    {
        int cur = CurIdx();
        // The nearest uncrossed stop at or ahead of the current node, else the route's end.
        // Crossing a stop moves the limit to the next one.
        return _gStops.Where(s => !s.Crossed && s.Index >= cur).Select(s => s.Index).DefaultIfEmpty(_gEnd).Min();
    }

    string? StartNode(GroundChartAerodrome g)
    {
        var (lat, lon) = Position;
        // Within 3 m of the current node, the aircraft counts as at it.
        if (NodeId is { } id && g.Node(id) is { } cur
            && GeoMath.DistanceNm(lat, lon, cur.Lat, cur.Lon) * 1852 < 3)
            return id;
        // Between nodes, the next route node is used once the aircraft is more than 0.5 m past the
        // current one.
        if (_gNodes != null) return _gNodes[Math.Min(CurIdx() + (_along > _gAlong[CurIdx()] + 0.5 ? 1 : 0), _gEnd)];
        // Off the route, the nearest chart node within 200 m.
        return g.Nearest(lat, lon, 200)?.Item1.Id;
    }

    bool GraphTaxi(TaxiRoute route)
    {
        var dep = Departure!;
        var g = dep.Chart!;
        // A new clearance is taken from the stand, during a taxi or a stop, or at the
        // holding point before the take-off clearance.
        if (State is not (GroundState.Parked or GroundState.Taxiing or GroundState.HoldPosition or GroundState.Stopped)
            && (State != GroundState.Holding || TakeOffCleared))
            return false;
        var start = StartNode(g);
        if (start == null) return false;
        var res = g.DeparturePath(start, dep.Runway, route.HoldingPoint);
        // An unknown holding point falls back to any holding point of the runway.
        if (res == null && route.HoldingPoint != null) res = g.DeparturePath(start, dep.Runway, null);
        if (res == null) return false;
        var (hp, path) = res.Value;

        // The published route for the named taxiways, if there is one; else the named
        // taxiways as given, unless they cross the departure runway itself.
        var published = route.Via is { Count: > 0 } && route.HoldingPoint != null
            ? g.PublishedPath(start, route with { HoldingPoint = hp.Name }, dep.Runway) : null;
        if (published != null) path = published;
        else if (route.Via is { Count: > 0 })
        {
            var strict = g.Path(start, hp.Id, route.Via, 25, true);
            // The named taxiways are used only if that path does not cross the departure runway
            // itself.
            if (strict != null && !g.Crossings(strict).Any(c => GroundChartAerodrome.SameRunway(c.Runway, g.RunwayRefOf(dep.Runway) ?? dep.Runway)))
                path = strict;
        }

        SetGraphPath(g, path, "taxi");
        var xs = g.Crossings(path);
        // The first runway crossing becomes the route's hold-short.
        Route = new TaxiRoute(dep.Parking.Id, dep.Runway, path.ViaLetters, hp.Name,
            xs.Count > 0 ? GroundChartAerodrome.Designator(xs[0].Runway) : null, false, null);
        HoldingPointId = hp.Name;
        TakeOffCleared = false; _takeOffCleared = false;
        if (AutoTaxi)
        {
            // Under AUTO TAXI the aircraft runs to the route's end on its own.
            _gTarget = _gEnd; State = GroundState.Taxiing;
        }
        // A re-clearance stops a movement in progress until the new target is given.
        else if (State is GroundState.Taxiing or GroundState.HoldPosition or GroundState.Holding)
            { State = GroundState.Stopped; _kt = 0; }
        // RunwayHint is cleared with each new taxi clearance.
        _resume = GroundState.Taxiing; RunwayHint = null;
        return true;
    }

    /// The chart points the aircraft can go to right now: after touchdown, the nearby
    /// runway exits; otherwise the named points on the cleared route ahead, up to its
    /// limit. With `free`, every holding point, runway entry, threshold and stand the
    /// aircraft can reach.
    public IReadOnlyList<GroundNode> Available(bool free = false)
    {
        var g = Chart;
        if (g == null || !OnGroundPhase) return Array.Empty<GroundNode>();
        if (State == GroundState.RollOut) return VacateCandidates(g);
        if (free && FreeState)
            return Reachable(g).Where(n => n.Kind is "stand" or "holding"
                or "holdingIntermediate" or "runwayEntry" or "threshold").ToList();
        if (_gNodes == null || State is GroundState.Holding or GroundState.LiningUp or GroundState.LinedUp
            or GroundState.Shutdown or GroundState.Ended) return Array.Empty<GroundNode>();
        var res = new List<GroundNode>();
        int cur = CurIdx(), limit = LimitIdx();
        for (int i = cur + 1; i <= limit; i++)
        {
            var n = g.Node(_gNodes[i]);
            // The limit and named points only, not every polyline joint between them.
            if (n == null || (i != limit && !g.IsMilestone(n)) || res.Contains(n)) continue;
            res.Add(n);
        }
        // On a taxi-in the stand belongs to the list even beyond a stop.
        if (_gKind == "taxiIn" && limit < _gEnd && g.Node(_gNodes[_gEnd]) is { } end && !res.Contains(end))
            res.Add(end);
        return res;
    }

    bool FreeState => State is GroundState.Parked or GroundState.Taxiing or GroundState.HoldPosition
        or GroundState.Holding or GroundState.Vacated or GroundState.TaxiingIn or GroundState.Stopped;

    /// Every node the aircraft can reach from where it is.
    List<GroundNode> Reachable(GroundChartAerodrome g)
    {
        var start = StartNode(g);
        if (start == null) return new();
        bool at = AtNode(g, start);
        // The reachable set is recomputed only when the field, start node or at-node flag changes.
        string key = g.Icao + "|" + start + "|" + at;
        if (_reachFrom != key)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { start };
            var q = new Queue<string>(); q.Enqueue(start);
            var got = new List<GroundNode>();
            while (q.Count > 0)
                foreach (var (nb, _) in g.Neighbours(q.Dequeue()))
                    if (seen.Add(nb.Id)) { got.Add(nb); q.Enqueue(nb.Id); }
            // Off the start node, the start node itself is offered first, so the aircraft can go
            // back to it.
            if (!at && g.Node(start) is { } s0) got.Insert(0, s0); // the way back to the start node
            _reach = got;
            _reachFrom = key;
        }
        return _reach;
    }

    bool AtNode(GroundChartAerodrome g, string id)
    {
        if (g.Node(id) is not { } n) return false;
        var (lat, lon) = Position;
        return GeoMath.DistanceNm(lat, lon, n.Lat, n.Lon) * 1852 < 3;
    }

    /// A free destination: a path from the aircraft's place along the chart, or a
    /// refusal with its reason.
    bool FreeGoto(GroundChartAerodrome g, GroundNode node, out string? reason)
    {
        reason = null;
        if (!FreeState)
        {
            reason = State is GroundState.LiningUp or GroundState.LinedUp
                ? "on the runway: TAKE OFF, or wait"
                : "not possible while " + Text().ToLowerInvariant();
            return false;
        }
        var start = StartNode(g);
        if (start == null) { reason = "the aircraft is not on the chart"; return false; }
        if (start.Equals(node.Id, StringComparison.OrdinalIgnoreCase) && AtNode(g, start))
        { reason = $"already at {node.Name}"; return false; }
        var path = g.Path(start, node.Id, null);
        if (path == null) { reason = $"no way from here to {node.Name}"; return false; }
        // A hold in place stays in force: the new path waits for CONTINUE.
        bool held = State == GroundState.HoldPosition && HoldingShortOf == null;
        SetGraphPath(g, path, AfterLanding ? "taxiIn" : "taxi");
        // A free path carries no hold-short stops and no controller clearance.
        _gStops.Clear(); ControllerCleared = false;
        _gTarget = _gEnd;
        _resume = MovingState();
        State = held ? GroundState.HoldPosition : MovingState();
        if (node.Kind == "stand" && AfterLanding) WantedParking = node.Name;
        return true;
    }

    /// The chart node to taxi to — a stand, a taxiway point, a runway exit: a click on the
    /// map turned into a target.
    public bool Goto(string nodeId, out string? reason) => Goto(nodeId, false, out reason);

    public bool Goto(string nodeId, bool free, out string? reason)
    {
        reason = null;
        var g = Chart;
        string name = g?.Node(nodeId)?.Name ?? nodeId;
        // Every outcome is logged as a click.
        bool Done(bool ok, string? why) { Click(nodeId, name, ok, why); return ok; }
        if (g == null || !OnGroundPhase)
        { reason = "no airport chart for the aircraft's position"; return Done(false, reason); }
        var node = g.Node(nodeId);
        if (node == null) { reason = "unknown point " + nodeId; return Done(false, reason); }

        if (free && State is not (GroundState.RollOut or GroundState.Vacating))
            return Done(FreeGoto(g, node, out reason), reason);

        if (State == GroundState.RollOut)
        {
            var exits = VacateCandidates(g);
            bool stand = node.Kind == "stand";
            if (!stand && !exits.Any(x => x.Id == node.Id))
            { reason = node.Name + " is not a way off the runway from here: click a taxiway point next to the runway";
                return Done(false, reason); }
            // While rolling, or faster than 0.5 kt, the choice is stored and taken once the
            // roll-out stops.
            if (_gRoll || _kt > 0.5)
            {
                _preselect = node.Id; // leave there once the roll-out ends
                if (stand) WantedParking = node.Name;
                else RetargetRoll(g, node);
                return Done(true, "vacate there after the roll-out");
            }
            return Done(GraphVacate(node, out reason), reason);                   // already stopped: vacate now
        }
        // No clearance in force: the crew must be cleared to taxi first.
        if (_gNodes == null || (State == GroundState.Vacated && _gKind == "vacate"))
        {
            reason = State == GroundState.Parked ? "no taxi clearance yet: ask for taxi"
                : State == GroundState.Vacated ? "no taxi clearance yet: request taxi to "
                    + (node.Kind == "stand" ? node.Name : "your stand")
                : "no taxi clearance";
            // The crew's stand, remembered for the clearance to come.
            if (State == GroundState.Vacated && node.Kind == "stand") WantedParking = node.Name;
            return Done(false, reason);
        }
        if (State is GroundState.Holding or GroundState.LiningUp or GroundState.LinedUp)
        { reason = "at the holding point: the runway is the next step (line up / take off)";
            return Done(false, reason); }
        int cur = CurIdx(), limit = LimitIdx(), t = -1;
        for (int i = cur + 1; i <= _gEnd; i++)
            if (_gNodes[i].Equals(nodeId, StringComparison.OrdinalIgnoreCase)) { t = i; break; }
        if (t < 0)
        { reason = _gNodes.Take(cur + 1).Contains(nodeId, StringComparer.OrdinalIgnoreCase)
                ? node.Name + " is behind you" : node.Name + " is not on your cleared route";
            if (State == GroundState.Vacated && node.Kind == "stand") WantedParking = node.Name;
            return Done(false, reason); }
        // A taxi-in may target its stand even beyond an open stop. The stop still halts the
        // aircraft there.
        if (t > limit && !(_gKind == "taxiIn" && t == _gEnd)) // the stand ends a taxi-in
        {
            var stop = _gStops.FirstOrDefault(s => s.Index == limit && !s.Crossed);
            reason = stop != null
                ? "beyond your clearance limit: hold short of runway " + stop.Runway + " at " + stop.Name
                : "beyond your clearance limit " + g.Node(_gNodes[limit])?.Name; return Done(false, reason); }
        _gTarget = t;
        // A HOLD stays in force; the new target is kept for CONTINUE.
        if (State != GroundState.HoldPosition) State = MovingState();
        _resume = MovingState();
        return Done(true, null);
    }

    /// Set once a click on a runway has been accepted.
    public bool LandingClicked { get; private set; }
    public void ClickRunway(string runway, bool accepted, string? note = null)
    { if (accepted) LandingClicked = true; Click("RWY " + runway, "RWY " + runway, accepted, note); }

    GroundState MovingState() =>
        _gKind switch { "vacate" => GroundState.Vacating, "taxiIn" => GroundState.TaxiingIn, _ => GroundState.Taxiing };

    void Click(string id, string name, bool ok, string? note)
    {
        // Locked because the click list is public. Only the last 12 are kept.
        lock (Clicks) { Clicks.Add(new GroundClick(DateTime.UtcNow, id, name, ok, note));
            while (Clicks.Count > 12) Clicks.RemoveAt(0); }
    }

    /// Runway crossing clearance: the next hold-short line still ahead — on `runway` if
    /// given — is lifted, and an aircraft holding short of it moves on.
    public bool Cross(string? runway = null)
    {
        if (!Graph || _gNodes == null)
            return State == GroundState.HoldPosition && HoldingShortOf != null && Resume();
        int cur = CurIdx();
        // Prefers the nearest open stop on the named runway. Failing that, the nearest open stop
        // on any runway is lifted.
        var stop = _gStops.Where(s => !s.Crossed && s.Index >= cur
            && (runway == null || GroundChartAerodrome.SameRunway(s.Runway, runway)))
            .OrderBy(s => s.Index).FirstOrDefault()
            ?? _gStops.Where(s => !s.Crossed && s.Index >= cur).OrderBy(s => s.Index).FirstOrDefault();
        if (stop == null) return false;
        stop.Crossed = true;
        // Under AUTO TAXI, lifting a stop also re-arms the run to the route's end.
        if (AutoTaxi && _gTarget == null) _gTarget = _gEnd;
        if (State == GroundState.HoldPosition && HoldingShortOf != null)
        {
            HoldingShortOf = null; HoldShortAt = null;
            // With no target set, the lifted hold leaves the aircraft stopped until a destination
            // is clicked.
            State = _gTarget != null ? MovingState() : GroundState.Stopped;
        }
        else if (AutoTaxi && State is GroundState.Parked or GroundState.Vacated or GroundState.Stopped)
            State = MovingState();
        return true;
    }

    bool GraphContinue()
    {
        switch (State)
        {
            case GroundState.HoldPosition:
                if (HoldingShortOf != null) return false;
                if (_gNodes == null) return Resume();
                // Under AUTO TAXI, a hold with no target resumes to the route's end.
                if (AutoTaxi) _gTarget ??= _gEnd;
                State = _gTarget != null ? MovingState() : GroundState.Stopped;
                return true;
            case GroundState.Stopped:
                // Only under AUTO TAXI: resumes to the end of the cleared route.
                if (!AutoTaxi || _gNodes == null || CurIdx() >= LimitIdx()) return false;
                _gTarget = _gEnd; State = MovingState();
                return true;
            // At the holding point and on the runway, moving on is TAKE OFF's alone.
            case GroundState.Holding:
            case GroundState.LiningUp:
            case GroundState.LinedUp:
                return false;
            // No hold in force: nothing for CONTINUE to resume.
            case GroundState.Parked:
            case GroundState.Taxiing:
            case GroundState.RollOut:
            case GroundState.Vacating:
            case GroundState.Vacated:
            case GroundState.TaxiingIn:
                return false;
        }
        return false;
    }

    /// Line-up along the chart: the shortest way off the taxiways onto the departure
    /// runway, within 600 m of the aircraft. False when the chart offers none.
    bool GraphLineUp()
    {
        var dep = Departure;
        var g = dep?.Chart;
        if (dep == null || g == null || NodeId == null) return false;
        var rref = g.RunwayRefOf(dep.Runway);
        if (rref == null) return false;
        (GroundPathResult Path, double Length)? best = null;
        var entries = g.Nodes.Values.Where(n => GroundChartAerodrome.IsOnRunway(n)
            && g.RunwaysAt(n).Any(r => GroundChartAerodrome.SameRunway(r, rref)));
        foreach (var entry in entries)
        {
            var at = g.Node(NodeId)!;
            // Only runway entries within 600 m of the aircraft are considered.
            if (GeoMath.DistanceNm(at.Lat, at.Lon, entry.Lat, entry.Lon) * 1852 > 600) continue;
            var p = g.Path(NodeId, entry.Id, null);
            // Paths that already run along a runway edge are rejected.
            if (p == null || p.Edges.Any(e => e.OnRunway)) continue;
            if (best == null || p.LengthM < best.Value.Length)
                best = (p, p.LengthM);
        }
        if (best == null) return false;
        var pts = new List<(double X, double Y)> { (_x, _y) };
        foreach (var c in g.Polyline(best.Value.Path)) pts.Add(_frame.ToXy(c[1], c[0]));
        _path = new GroundPath(pts);
        // Line-up leaves the chart route; the rest is driven by StepPath.
        _gNodes = null; _gStops.Clear();
        _gTarget = null; ControllerCleared = false;
        NodeId = best.Value.Path.Nodes[^1];
        _along = 0; _stopAt = null;
        State = GroundState.LiningUp;
        _resume = GroundState.LiningUp;
        return true;
    }

    /// The hint the refused runway clearance carries back.
    public string? RunwayHint { get; private set; }

    /// The runway the holding point serves, when it is not the given runway.
    public string? WrongHoldingPointFor(string runway)
    {
        if (AfterLanding || Departure is not { } dep || HoldingPointId is not { } id
            || dep.Procedures.HoldingPointById(id) is not { Runway: { } served } hp)
            return null;
        return hp.Serves(runway) ? null : served;
    }

    /// Why a line-up or take-off clearance cannot be given here, or null when it can.
    public string? RunwayRefusal()
    {
        if (AfterLanding || Departure is not { } dep) return "no departure from here";
        if (State is GroundState.LiningUp or GroundState.LinedUp) return null; // already on the runway
        if (State != GroundState.Holding) return $"not at a holding point of runway {dep.Runway}: taxi to a holding point of runway {dep.Runway} first ({Text().ToLowerInvariant()})";
        if (WrongHoldingPointFor(dep.Runway) is { } served)
            return $"holding point {HoldingPointId} is the holding point of runway {served}, not of runway {dep.Runway}: taxi to a holding point of runway {dep.Runway}";
        // On a chart, a holding node tagged with another runway is refused even when the
        // procedures accept it.
        if (dep.Chart is { } g && NodeId is { } n && g.Node(n) is { Runway: { } rAt, Kind: { } k }
            && k.StartsWith("holding", StringComparison.Ordinal)
            && g.RunwayRefOf(dep.Runway) is { } rref
            && !GroundChartAerodrome.SameRunway(rAt, rref))
            return $"holding point {g.Node(n)!.Name} is the holding point of runway {rAt}, not of runway {dep.Runway}: taxi to a holding point of runway {dep.Runway}";
        return null;
    }

    /// Re-point the departure at another runway of the same airport. False, unchanged,
    /// after landing, once on the runway, or when the chart does not know the runway.
    public bool UseRunway(string runway, double headingDeg, double? lengthM = null)
    {
        if (AfterLanding || Departure is not { } dep || State is GroundState.LiningUp or GroundState.LinedUp or GroundState.TakeOffRoll)
            return false;
        // The same runway counts as accepted and is left unchanged.
        if (dep.Runway.Equals(runway, StringComparison.OrdinalIgnoreCase)) return true;
        if (dep.Chart is { } g && g.RunwayRefOf(runway) == null) return false;
        dep.Runway = runway;
        dep.RunwayHeadingDeg = headingDeg;
        // A length of 100 m or less is ignored, and the old length is kept.
        if (lengthM is > 100) dep.RunwayLengthM = lengthM.Value;
        return true;
    }

    /// The take-off clearance, before the roll. Refused when the holding point serves
    /// another runway than the one the clearance names.
    public bool ClearTakeOff(string? runway = null)
    {
        var d = runway ?? Departure?.Runway;
        if (d is { } d2 && WrongHoldingPointFor(d2) is { } served)
        { RunwayHint = $"holding point {HoldingPointId} is the holding point of runway {served}, not of runway {d2}: taxi to a holding point of runway {d2}"; return false; }
        RunwayHint = null;
        // Without a chart, the clearance is the take-off itself.
        if (!Graph) return TakeOff();
        if (State is not (GroundState.Taxiing or GroundState.HoldPosition or GroundState.Stopped
            or GroundState.Holding or GroundState.LiningUp or GroundState.LinedUp)) return false;
        TakeOffCleared = true;
        return true;
    }

    /// CLEAR FOR TAKEOFF without the tower's clearance: the crew goes on its own, so the
    /// clearance is taken as given and the roll starts, lining up first where needed. False
    /// where no take-off can start from here.
    public bool DeclineClearance()
    {
        if (RunwayRefusal() != null || State is not (GroundState.Holding or GroundState.LiningUp or GroundState.LinedUp))
            return false;
        TakeOffCleared = true;
        return Roll();
    }

    /// Starts the take-off once cleared: lines up first where needed.
    public bool Roll()
    {
        // On a chart, rolling needs ClearTakeOff first.
        if (!TakeOffCleared && Graph) return false;
        switch (State)
        {
            case GroundState.Holding:
                _takeOffCleared = true;
                return LineUp();
            case GroundState.LiningUp:
                _takeOffCleared = true;
                return true;
            case GroundState.LinedUp:
                State = GroundState.TakeOffRoll;
                _kt = 0;
                return true;
            default:
                return false;
        }
    }

    /// After touchdown on a charted runway: put the aircraft on the centreline and
    /// pick the exit the roll-out runs to.
    void GraphTouchdown()
    {
        var arr = Arrival;
        var g = arr?.Chart;
        // Touchdown drops every clearance, stop and exit plan left from before.
        _gNodes = null; _gStops.Clear(); _gTarget = null;
        _gRoll = false; _gRollStopped = false; _rollExit = null;
        NodeId = null; ControllerCleared = false;
        PlannedExit = null; _pendingVacate = null;
        if (arr == null || g == null) return;
        var rref = g.RunwayRefOf(arr.Runway);
        var rwy = g.Runways.FirstOrDefault(r => r.Ref == rref);
        var thr = rwy?.Thresholds.FirstOrDefault(t => t.Designator.Equals(arr.Runway, StringComparison.OrdinalIgnoreCase));
        var far = rwy?.Thresholds.FirstOrDefault(t => t != thr);
        if (rref == null || thr == null || far == null) return;
        var (x0, y0) = _frame.ToXy(thr.Lat, thr.Lon);
        var (x1, y1) = _frame.ToXy(far.Lat, far.Lon);
        double len = GroundPath.Dist((x0, y0), (x1, y1));
        // Unit vector from the landing threshold to the far threshold. `s` below is the metres
        // along it.
        var (dx, dy) = ((x1 - x0) / len, (y1 - y0) / len);
        double s = (_x - x0) * dx + (_y - y0) * dy;
        // A touchdown off the runway, or too far down it, is put at a plausible point.
        if (Math.Abs((_x - x0) * dy - (_y - y0) * dx) > 60 || s < 0 || s > len - RollOutMinM - 100)
            s = Math.Min(RollOutMinM, len / 3);
        _x = x0 + dx * s;
        _y = y0 + dy * s;
        _hdg = GroundPath.Heading((x0, y0), (x1, y1));
        var ahead = RunwayExits(g, rref)
            .Select(n => (Node: n, Along: (Xy(n).X - x0) * dx + (Xy(n).Y - y0) * dy))
            .Where(x => x.Along > s + 5).OrderBy(x => x.Along).ToList();
        GroundNode? exit = null;
        if (_preselect != null && g.Node(_preselect) is { } pre)
            exit = ahead.Where(x => x.Along >= s + 240).Select(x => x.Node)
                .FirstOrDefault(x => g.Neighbours(x.Id).Any(nb => nb.Item1.Id == pre.Id));
        exit ??= ExitTowardsStand(g, arr.Runway, s);
        // Fallbacks in order: the exit towards the stand, the first exit at least RollOutMinM past
        // touchdown, then the far threshold's node.
        exit ??= ahead.FirstOrDefault(x => x.Along >= s + RollOutMinM).Node;
        exit ??= g.Node(far.NodeId);
        if (exit == null) return;
        // The roll-out runs straight along the centreline to the exit's runway node. It turns off
        // only when a vacate follows.
        _path = new GroundPath(new List<(double, double)> { (_x, _y), Xy(exit) });
        _along = 0;
        _rollExit = exit.Id;
        _gRoll = true;
    }

    /// Runway nodes with a way off the runway.
    static IEnumerable<GroundNode> RunwayExits(GroundChartAerodrome g, string rref) =>
        g.Nodes.Values.Where(n => GroundChartAerodrome.IsOnRunway(n)
            && g.RunwaysAt(n).Any(r => GroundChartAerodrome.SameRunway(r, rref))
            && g.Neighbours(n.Id).Any(x => !x.Item2.OnRunway && !GroundChartAerodrome.IsOnRunway(x.Item1)));

    /// The taxiway points off the runway the aircraft can still reach from where it
    /// rolls, up to the next crossing runway, plus the arrival stand.
    List<GroundNode> VacateCandidates(GroundChartAerodrome g)
    {
        var arr = Arrival;
        var res = new List<GroundNode>();
        if (arr == null) return res;
        var rref = g.RunwayRefOf(arr.Runway) ?? arr.Runway;
        double h = _hdg * Math.PI / 180;
        double Ahead(GroundNode n)
        {
            var (nx, ny) = Xy(n);
            // Signed metres ahead of the aircraft along its heading. Negative values are behind
            // it.
            return (nx - _x) * Math.Sin(h) + (ny - _y) * Math.Cos(h);
        }
        double crossing = g.Nodes.Values
            .Where(n => GroundChartAerodrome.IsOnRunway(n) && g.RunwaysAt(n).Count >= 2
                && g.RunwaysAt(n).Any(r => GroundChartAerodrome.SameRunway(r, rref)))
            .Select(Ahead).Where(x => x > 20).DefaultIfEmpty(ExitLookAheadM).Min();
        foreach (var (exit, along) in RunwayExits(g, rref).Select(x => (x, Ahead(x))).OrderBy(x => x.Item2))
        {
            // Exits from 15 m behind up to the nearer of 900 m and the next crossing runway.
            if (along < -15 || along > Math.Min(ExitLookAheadM, crossing)) continue;
            // During a charted roll-out, exits nearer than DragStandM (120 m) are left out because
            // the aircraft cannot stop for them.
            if (_gRoll && along < DragStandM) continue;
            foreach (var (nb, edge) in g.Neighbours(exit.Id))
                if (!edge.OnRunway && !GroundChartAerodrome.IsOnRunway(nb) && !res.Contains(nb))
                    res.Add(nb);
        }
        if (arr.StandNode != null && g.Node(arr.StandNode) is { } stand && !res.Contains(stand))
            res.Add(stand);
        return res;
    }

    /// Leave the runway towards `target`. A stand is taxied to at once when the taxi-in is
    /// cleared; otherwise the vacate ends just off the runway.
    bool GraphVacate(GroundNode target, out string? reason)
    {
        reason = null;
        var g = Arrival!.Chart!;
        var start = NodeId ?? StartNode(g);
        if (start == null) { reason = "the aircraft is not on the chart"; return false; }
        var path = g.Path(start, target.Id, null);
        if (path == null || path.Nodes.Count < 2) { reason = "no way from here to " + target.Name; return false; }
        if (target.Kind == "stand")
        {
            WantedParking = target.Name;
            // With the taxi-in already cleared or pending, the vacate runs straight on to the
            // stand instead of stopping just off the runway.
            if (_taxiInCleared || _pendingTaxiIn != null)
            {
                SetGraphPath(g, path, "taxiIn");
                ParkingTarget = target.Name;
                _taxiInCleared = true;
                _pendingTaxiIn = null;
                _gTarget = _gEnd;
                State = GroundState.TaxiingIn;
                _resume = State;
                // The first taxiway name that is spoken becomes the vacate taxiway.
                VacateTaxiway = path.ViaLetters.FirstOrDefault(g.IsSpokenTaxiway);
                return true;
            }
            // The first node off the runway, or a holding marking a few nodes on.
            int cut = 1;
            while (cut < path.Nodes.Count - 1 && GroundChartAerodrome.IsOnRunway(g.Node(path.Nodes[cut])!)) cut++;
            // A holding marking up to three nodes further on becomes the vacate's end, so the
            // aircraft stops there and not at the runway's edge.
            for (int i = cut + 1; i < path.Nodes.Count - 1 && i <= cut + 3; i++)
                if (g.Node(path.Nodes[i])!.Kind.StartsWith("holding", StringComparison.Ordinal)) { cut = i; break; }
            // The shortened route keeps the edges up to the cut. Its length is rounded to 0.1 m.
            path = new GroundPathResult(path.Nodes.Take(cut + 1).ToList(), path.Edges.Take(cut).ToList(),
                Math.Round(path.Edges.Take(cut).Sum(e => e.LengthM), 1));
        }
        SetGraphPath(g, path, "vacate");
        _gStops.Clear();
        VacateTaxiway = path.ViaLetters.FirstOrDefault(g.IsSpokenTaxiway)
            ?? (g.IsSpokenTaxiway(target.Name) ? target.Name : null);
        _gTarget = _gEnd;
        State = GroundState.Vacating;
        _resume = State;
        return true;
    }

    bool GraphVacateVia(string taxiway)
    {
        var g = Arrival!.Chart!;
        if (State is not (GroundState.RollOut or GroundState.Vacating)) return false;
        VacateTaxiway = taxiway;
        // Already vacating: only the reported taxiway changes.
        if (State == GroundState.Vacating) return true;
        if (_gRoll)
        {
            // Still rolling: steer the roll-out to the exit, or keep the request for its end.
            if (ExitVia(g, taxiway, true) is { } exit)
            {
                _preselect = exit.Item2.Id;
                _pendingVacate = null;
                RetargetRollTo(exit.Item1, exit.Item2);
            }
            else _pendingVacate = taxiway;
            return true;
        }
        // Stopped: an exit onto the taxiway, else any vacate candidate that carries or bears its
        // name.
        if (ExitVia(g, taxiway, false) is { } found) return GraphVacate(found.Item2, out _);
        var named = VacateCandidates(g).Where(n => n.Kind != "stand"
            && (n.Taxiways.Any(t => t.Equals(taxiway, StringComparison.OrdinalIgnoreCase))
                || n.Name.Equals(taxiway, StringComparison.OrdinalIgnoreCase))).ToList();
        if (named.Count > 0) return GraphVacate(named[0], out _);
        // No exit yet. The request is kept, and AUTO TAXI tries it now.
        _pendingVacate = taxiway;
        if (AutoTaxi) TryAutoVacate(g);
        return true;
    }

    bool GraphTaxiTo(string parking)
    {
        var arr = Arrival!;
        var g = arr.Chart!;
        var stand = ResolveStand(g, parking)
            ?? (WantedParking != null ? ResolveStand(g, WantedParking) : null)
            ?? (arr.StandNode != null ? g.Node(arr.StandNode) : null);
        if (stand == null) return false;
        ParkingTarget = stand.Name;
        switch (State)
        {
            case GroundState.RollOut:
            case GroundState.Vacating:
                // Taken up once the runway is vacated.
                _pendingTaxiIn = stand.Id;
                _taxiInCleared = true;
                _pendingParking = null;
                return true;
            case GroundState.HoldPosition:
            case GroundState.Vacated:
            case GroundState.TaxiingIn:
            case GroundState.Stopped:
            {
                var start = StartNode(g);
                if (start == null) return false;
                var path = g.Path(start, stand.Id, null);
                if (path == null) return false;
                bool moving = State == GroundState.TaxiingIn;
                SetGraphPath(g, path, "taxiIn");
                _taxiInCleared = true;
                _pendingTaxiIn = null;
                // The taxi starts at once when it is already moving, under AUTO TAXI, or for the
                // stand the crew asked for. Otherwise it waits for a target.
                if (moving || AutoTaxi || WantedParking != null && WantedParking.Equals(stand.Name, StringComparison.OrdinalIgnoreCase))
                {
                    _gTarget = _gEnd;
                    State = GroundState.TaxiingIn;
                }
                else if (State != GroundState.Vacated) State = GroundState.Stopped;
                _resume = GroundState.TaxiingIn;
                return true;
            }
            default:
                return false;
        }
    }

    GroundNode? ResolveStand(GroundChartAerodrome g, string name)
    {
        // Stand names on the chart come first. A procedures stand id maps to the nearest chart
        // stand within 250 m.
        if (g.ByName(name) is { } n && n.Kind == "stand") return n;
        if (Arrival?.Procedures.ParkingById(name) is { } pk)
            return g.Nearest(pk.Lat, pk.Lon, 250, new[] { "stand" })?.Item1;
        return null;
    }

    /// One step along the chart. False when the graph does not drive the aircraft.
    bool GraphStep(double dt)
    {
        if (_gRoll && State == GroundState.RollOut) { StepRollOutGraph(dt); return true; }
        if (_gRollStopped && State == GroundState.RollOut)
        {
            _kt = 0;
            // After a stopped roll-out, a pending vacate request, or AUTO TAXI, tries to vacate.
            // If the state changes, the same step already moves along the new path.
            if ((AutoTaxi || _pendingVacate != null) && Arrival?.Chart is { } chart
                && TryAutoVacate(chart) && State != GroundState.RollOut)
                return GraphStep(dt);
            return true;
        }
        if (_gNodes == null || _path == null) return false;
        if (State is not (GroundState.Taxiing or GroundState.HoldPosition or GroundState.Vacating or GroundState.TaxiingIn))
        {
            if (State is GroundState.Parked or GroundState.Vacated or GroundState.Stopped) { _kt = 0; return true; }
            return false;
        }
        int cur = CurIdx(), limit = LimitIdx();
        // With no target, the aircraft brakes to the current node.
        int stopIdx = _gTarget is int t ? Math.Min(t, limit) : cur;
        double end = Math.Min(_gAlong[stopIdx], _path.Length);
        double toGo = Math.Max(0, end - _along);
        double cap = _path.InTurn(_along) ? TurnKt : TaxiKt;
        if (_path.ToNextTurn(_along) is { } toTurn)
            cap = Math.Min(cap, Math.Sqrt(TurnKt * Mps * (TurnKt * Mps) + 2 * toTurn) / Mps);
        double target = State == GroundState.HoldPosition ? 0 : Math.Min(cap, Math.Sqrt(2 * toGo) / Mps);
        _kt += Math.Clamp(target - _kt, -BrakeKtPerS * dt, AccelKtPerS * dt);
        if (_kt < 0.05) _kt = 0;
        double along = Math.Min(_along + _kt * Mps * dt, end);
        // Held and at rest, it stays exactly where it is.
        if (State == GroundState.HoldPosition && _kt == 0) along = _along;
        // The aircraft never moves backwards along the route.
        _along = Math.Max(_along, along);
        var (nx, ny, hdg) = _path.At(_along);
        _x = nx; _y = ny;
        if (_kt > 0.1)
            _hdg = GeoMath.NormalizeDeg(_hdg + Math.Clamp(GeoMath.DeltaDeg(_hdg, hdg), -TurnRateDegPerS * dt, TurnRateDegPerS * dt));
        if (_gAlong[CurIdx()] <= _along + 0.5) NodeId = _gNodes[CurIdx()];
        if (State != GroundState.HoldPosition && _gTarget != null && _along >= end - 0.05)
            ArrivedGraph(stopIdx);
        return true;
    }

    void StepRollOutGraph(double dt)
    {
        double toGo = Math.Max(0, _path!.Length - _along);
        double target = Math.Min(RollOutKt, Math.Sqrt(2 * toGo) / Mps);
        _kt += Math.Clamp(target - _kt, -4 * dt, AccelKtPerS * dt);
        if (_kt < 0.05) _kt = 0;
        _along = Math.Min(_along + _kt * Mps * dt, _path.Length);
        var (nx, ny, _) = _path.At(_along);
        _x = nx; _y = ny;
        // The roll-out ends at its exit node, or when it has stopped less than 1 m short of it.
        if (_path.Length - _along < 0.05 || _kt == 0 && toGo < 1)
        {
            _kt = 0;
            _gRoll = false;
            _gRollStopped = true;
            NodeId = _rollExit;
            _along = _path.Length;
            var pre = _preselect;
            _preselect = null;
            // An exit chosen during the roll has priority. If that vacate fails, the automatic
            // choice is tried.
            if (pre != null && Arrival?.Chart?.Node(pre) is { } node && GraphVacate(node, out _)) return;
            if (Arrival?.Chart is { } g) TryAutoVacate(g);
        }
    }

    void ArrivedGraph(int idx)
    {
        _kt = 0;
        NodeId = _gNodes![idx];
        // An open stop at the node turns the arrival into a hold-short.
        var stop = _gStops.FirstOrDefault(s => s.Index == idx && !s.Crossed);
        if (stop != null)
        {
            HoldingShortOf = stop.Runway;
            HoldShortAt = stop.Name;
            if (_gTarget == idx) _gTarget = null;
            _resume = MovingState();
            State = GroundState.HoldPosition;
            return;
        }
        if (_gTarget == idx) _gTarget = null;
        // Short of the route's end, the aircraft only stops.
        if (idx < _gEnd) { State = GroundState.Stopped; return; }
        var node = Chart?.Node(NodeId);
        switch (_gKind)
        {
            case "taxi":
                // A taxi ends at the holding point only if the end node is a holding marking.
                State = node != null && node.Kind.StartsWith("holding", StringComparison.Ordinal)
                    ? GroundState.Holding : GroundState.Stopped;
                if (State == GroundState.Holding) HoldingPointId = node!.Name;
                break;
            case "vacate":
                State = GroundState.Vacated;
                // A taxi-in cleared during the roll-out starts now.
                if (_pendingTaxiIn is { } pending && Chart?.Node(pending) is { } stand)
                    GraphTaxiTo(stand.Name);
                break;
            case "taxiIn":
                if (node?.Kind == "stand")
                {
                    State = GroundState.Shutdown;
                    ShutdownSecondsLeft = ShutdownSeconds;
                    ParkingTarget = node.Name;
                }
                else State = GroundState.Stopped;
                break;
            default:
                State = GroundState.Stopped;
                break;
        }
    }

    IReadOnlyList<(double, double)>? GraphRemainingPath()
    {
        if (!Graph) return null;
        if (_gRoll && _path != null)
        {
            var (ex, ey) = _path.Points[^1];
            return new[] { Position, _frame.ToLatLon(ex, ey) };
        }
        if (_gNodes == null || _path == null || State is GroundState.Holding or GroundState.LiningUp
            or GroundState.LinedUp or GroundState.Shutdown or GroundState.Ended)
            return null;
        var rest = new List<(double, double)> { Position };
        for (int i = 1; i < _path.Points.Count; i++)
            if (_path.Cum[i] > _along + 0.5) rest.Add(_frame.ToLatLon(_path.Points[i].X, _path.Points[i].Y));
        return rest;
    }

    /// The next hold-short line: runway, marking name and distance in metres.
    public (string Runway, string At, double DistM)? NextHoldShort()
    {
        if (HoldingShortOf is { } held) return (held, HoldShortAt ?? "", 0);
        if (!Graph || _gNodes == null) return null;
        int cur = CurIdx();
        var stop = _gStops.Where(s => !s.Crossed && s.Index >= cur).OrderBy(s => s.Index).FirstOrDefault();
        if (stop == null || Chart?.Node(_gNodes[stop.Index]) is not { } node) return null;
        var (lat, lon) = Position;
        return (stop.Runway, stop.Name, GeoMath.DistanceNm(lat, lon, node.Lat, node.Lon) * 1852);
    }

    /// The hold-short line the stopped aircraft is at, within `withinM` metres.
    public (string Runway, string At)? AtHoldShort(double withinM = 60)
    {
        if (HoldingShortOf is { } held) return (held, HoldShortAt ?? "");
        // Only a nearly stopped aircraft (below 1 kt) counts as at a hold-short it has not been
        // stopped by.
        if (SpeedKt >= 1 || State is not (GroundState.Taxiing or GroundState.HoldPosition or GroundState.Stopped))
            return null;
        if (NextHoldShort() is { } next && next.DistM <= withinM) return (next.Runway, next.At);
        return null;
    }

    /// The current clearance limit: node, name, kind and runway.
    public (string NodeId, string Name, string Kind, string? Runway)? Limit()
    {
        if (!Graph || _gNodes == null) return null;
        int idx = LimitIdx();
        var stop = _gStops.FirstOrDefault(s => s.Index == idx && !s.Crossed);
        string name = Chart?.Node(_gNodes[idx])?.Name ?? _gNodes[idx];
        if (stop != null) return (_gNodes[idx], stop.Name, "holdShort", stop.Runway);
        string kind = _gKind switch
        {
            "taxi" => "holdingPoint",
            "taxiIn" => "stand",
            "vacate" => "exit",
            _ => "point",
        };
        // Only a departure taxi names the runway of its limit.
        return (_gNodes[idx], name, kind, _gKind == "taxi" ? Current?.Runway : null);
    }

    string? GraphText()
    {
        if (!Graph) return null;
        var ap = Current!;
        string rw = " RWY " + ap.Runway;
        var lim = Limit();
        string hs = lim is { } l && l.Kind == "holdShort" ? $", hold short RWY {l.Runway} at {l.Name}" : "";
        string? target = TargetNode is { } tn ? Chart!.Node(tn)?.Name : null;
        return State switch
        {
            GroundState.Parked => _gNodes != null
                ? $"PARKED {Departure?.Parking.Id} · cleared via {string.Join(" ", Route?.Via ?? new List<string>())} to holding point {HoldingPointId}{rw}{hs}"
                : $"PARKED {Departure?.Parking.Id}",
            GroundState.Taxiing => "TAXIING to " + (target ?? NodeName) + hs,
            GroundState.Stopped => "STOPPED at " + NodeName + hs,
            GroundState.HoldPosition => HoldingShortOf is { } hsr
                ? $"HOLDING SHORT RWY {hsr} at {HoldShortAt}" : "HOLDING POSITION at " + NodeName,
            GroundState.Holding => "HOLDING POINT " + HoldingPointId + rw + (TakeOffCleared ? " · cleared for take-off" : ""),
            GroundState.LiningUp => "LINING UP" + rw,
            GroundState.LinedUp => "LINED UP" + rw + (TakeOffCleared ? " · cleared for take-off" : ""),
            GroundState.RollOut => _kt > 0 ? "ROLLING OUT" + rw : "STOPPED ON" + rw + " at " + NodeName,
            GroundState.Vacating => "VACATING to " + (target ?? NodeName),
            GroundState.Vacated => "RUNWAY VACATED at " + NodeName + (_gKind == "taxiIn" ? " · cleared to " + ParkingTarget : ""),
            GroundState.TaxiingIn => "TAXIING to " + (target ?? ParkingTarget) + hs,
            _ => null,
        };
    }

    /// The exit the roll-out was planned to, towards the arrival stand.
    public GroundExitOption? PlannedExit { get; private set; }

    string? ArrivalStandId(GroundChartAerodrome g)
        => (WantedParking != null ? ResolveStand(g, WantedParking)?.Id : null) ?? Arrival?.StandNode;

    /// The exit the arrival is expected to take: before touchdown the best one towards
    /// the stand, after it the planned exit while it is still the one the aircraft heads for.
    public GroundExitOption? ExpectedExit()
    {
        if (Arrival is not { } arr || arr.Chart is not { } g) return null;
        if (AfterLanding)
        {
            var e = PlannedExit;
            // After landing, the planned exit is reported only while neither the preselection nor
            // the roll-out target points elsewhere.
            if (e == null || _preselect != null && _preselect != e.OffNode
                || TargetNode != null && TargetNode != e.RunwayNode && TargetNode != e.OffNode)
                return null;
            return e;
        }
        var stand = ArrivalStandId(g);
        if (stand == null) return null;
        var key = arr.Runway + "|" + stand;
        if (_expectedFor != key)
        {
            // Before touchdown, the touchdown is taken as RollOutMinM past the threshold. The
            // result is cached per runway and stand.
            _expectedExit = GroundExits.Best(g, arr.Runway, stand, RollOutMinM, RollOutMinM);
            _expectedFor = key;
        }
        return _expectedExit;
    }

    GroundNode? ExitTowardsStand(GroundChartAerodrome g, string designator, double touchdownAlongM)
    {
        PlannedExit = null;
        var stand = ArrivalStandId(g);
        if (stand == null) return null;
        var key = designator + "|" + stand;
        // The exit cached before touchdown is reused only if it lies at least RollOutMinM past the
        // actual touchdown point.
        var best = _expectedFor == key && _expectedExit is { } cached && cached.AlongM >= touchdownAlongM + RollOutMinM
            ? cached
            : GroundExits.Best(g, designator, stand, touchdownAlongM, RollOutMinM);
        if (best == null || g.Node(best.RunwayNode) is not { } node) return null;
        PlannedExit = best;
        return node;
    }

    /// Re-point the roll-out at the runway node next to `off`, far enough ahead to stop for it.
    void RetargetRoll(GroundChartAerodrome g, GroundNode off)
    {
        if (!_gRoll || Arrival is not { } arr || g.RunwayRefOf(arr.Runway) is not { } rref) return;
        double h = _hdg * Math.PI / 180;
        double v = _kt * Mps;
        // Braking at 4 kt/s is about 2.06 m/s². At 40 kt (20.6 m/s) that needs about 103 m. Below
        // about 25 kt the 60 m floor applies.
        double need = Math.Max(60, v * v / (2 * 4 * Mps)); // stopping distance braking at 4 kt/s
        double Ahead(GroundNode n)
        {
            var (nx, ny) = Xy(n);
            return (nx - _x) * Math.Sin(h) + (ny - _y) * Math.Cos(h);
        }
        var on = g.Neighbours(off.Id).Select(x => x.Item1)
            .Where(n => GroundChartAerodrome.IsOnRunway(n)
                && g.RunwaysAt(n).Any(r => GroundChartAerodrome.SameRunway(r, rref)) && Ahead(n) > need)
            .OrderBy(Ahead).FirstOrDefault();
        if (on == null) return;
        _path = new GroundPath(new List<(double, double)> { (_x, _y), Xy(on) });
        _along = 0;
        _rollExit = on.Id;
        if (PlannedExit?.RunwayNode != on.Id || PlannedExit?.OffNode != off.Id) PlannedExit = null;
    }

    /// A runway exit onto `taxiway` (any, when null) ahead of the aircraft: the runway
    /// node and the node off the runway. The planned exit wins when it qualifies.
    (GroundNode RunwayNode, GroundNode Off)? ExitVia(GroundChartAerodrome g, string? taxiway, bool rolling)
    {
        if (Arrival is not { } arr || g.RunwayRefOf(arr.Runway) is not { } rref) return null;
        double h = _hdg * Math.PI / 180;
        double v = _kt * Mps;
        // Only a rolling aircraft needs stopping room. A stopped one may still take an exit up to
        // 15 m behind it.
        double need = rolling ? Math.Max(60, v * v / (2 * 4 * Mps)) : -15;
        double Ahead(GroundNode n)
        {
            var (nx, ny) = Xy(n);
            return (nx - _x) * Math.Sin(h) + (ny - _y) * Math.Cos(h);
        }
        bool Serves(GroundNode m, GroundEdge edge) => taxiway == null
            || (edge.Taxiway?.Equals(taxiway, StringComparison.OrdinalIgnoreCase) ?? false)
            || m.Taxiways.Any(t => t.Equals(taxiway, StringComparison.OrdinalIgnoreCase))
            || m.Name.Equals(taxiway, StringComparison.OrdinalIgnoreCase);
        (GroundNode, GroundNode)? first = null;
        foreach (var (on, _) in RunwayExits(g, rref).Select(n => (n, Ahead(n))).Where(x => x.Item2 > need).OrderBy(x => x.Item2))
            foreach (var (m, edge) in g.Neighbours(on.Id))
            {
                if (edge.OnRunway || GroundChartAerodrome.IsOnRunway(m) || m.Kind == "stand" || !Serves(m, edge)) continue;
                // The planned exit wins over the nearest one when both serve the taxiway.
                if (PlannedExit is { } planned && planned.RunwayNode == on.Id && planned.OffNode == m.Id) return (on, m);
                first ??= (on, m);
            }
        return first;
    }

    void RetargetRollTo(GroundNode runwayNode, GroundNode off)
    {
        _path = new GroundPath(new List<(double, double)> { (_x, _y), Xy(runwayNode) });
        _along = 0;
        _rollExit = runwayNode.Id;
        if (PlannedExit?.RunwayNode != runwayNode.Id || PlannedExit?.OffNode != off.Id) PlannedExit = null;
    }

    /// After the roll-out has stopped: vacate via the requested taxiway, or under
    /// AUTO TAXI via the planned or best exit. A failed attempt is not repeated
    /// until something changes.
    bool TryAutoVacate(GroundChartAerodrome g)
    {
        if (State != GroundState.RollOut || _gRoll) return false;
        // Failures are remembered per node, pending taxiway and AUTO TAXI setting. A new attempt
        // is made only after one of these changes.
        string key = $"{NodeId}|{_pendingVacate}|{AutoTaxi}";
        if (_autoVacateFailed == key) return false;
        GroundNode? off = null;
        if (_pendingVacate is { } named && ExitVia(g, named, false) is { } exit) off = exit.Item2;
        if (off == null && AutoTaxi)
        {
            if (PlannedExit is { } planned && planned.RunwayNode == NodeId) off = g.Node(planned.OffNode);
            if (off == null && Arrival is { } arr && ArrivalStandId(g) is { } stand
                && AlongChartRunway(g) is { } along
                && GroundExits.Best(g, arr.Runway, stand, along - 15, 0) is { } best)
                off = g.Node(best.OffNode);
            off ??= ExitVia(g, null, false)?.Item2;
        }
        if (off != null && GraphVacate(off, out _))
        {
            _pendingVacate = null;
            _autoVacateFailed = null;
            return true;
        }
        _autoVacateFailed = key;
        return false;
    }

    /// Metres along the charted arrival runway from its threshold.
    double? AlongChartRunway(GroundChartAerodrome g)
    {
        if (Arrival is not { } arr || g.RunwayRefOf(arr.Runway) is not { } rref) return null;
        var rwy = g.Runways.FirstOrDefault(r => r.Ref == rref);
        var thr = rwy?.Thresholds.FirstOrDefault(t => t.Designator.Equals(arr.Runway, StringComparison.OrdinalIgnoreCase));
        var far = rwy?.Thresholds.FirstOrDefault(t => t != thr);
        if (thr == null || far == null) return null;
        var (x0, y0) = _frame.ToXy(thr.Lat, thr.Lon);
        var (x1, y1) = _frame.ToXy(far.Lat, far.Lon);
        double len = GroundPath.Dist((x0, y0), (x1, y1));
        if (len < 1) return null;
        // Projection onto the threshold-to-threshold line, in metres from the landing threshold.
        return ((_x - x0) * (x1 - x0) + (_y - y0) * (y1 - y0)) / len;
    }

    sealed class GraphStop
    {
        /// <summary>
        /// Index into _gNodes of the holding marking.
        /// </summary>
        public required int Index { get; init; }
        public required string Runway { get; init; }
        public required string Name { get; init; }
        public bool Crossed { get; set; }
    }
}
