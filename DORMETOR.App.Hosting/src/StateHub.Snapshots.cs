using System.Text.Json;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;
using DORMETOR.Core.Exams;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Settings;

namespace DORMETOR.App.Hosting;

/// <summary>
/// Builds the state snapshots that the pilot and controller consoles poll.
/// </summary>
public sealed partial class StateHub
{
    private static IReadOnlyList<AdvisoryView> Advisories(Flight f)
    {
        // ToList runs inside the lock, so the caller gets a copy taken while the list was held,
        // not a live enumeration.
        lock (f.Advisories)
            return f.Advisories.Select(static a => new AdvisoryView(a.Kind, a.Text, T(a.Utc))).ToList();
    }

    /// <summary>Calls made but not yet answered. "bust|…" keys are operational anomalies (a
    /// crossing with no clearance), never calls made, so they never reach the pilot console. "landed" is a
    /// taxi-in call's own ledger entry; no controller acknowledges it, so it never joins the pending list either.</summary>
    private static IReadOnlyDictionary<string, string> Calls(Flight f)
    {
        // The dictionary is built inside the lock for the same reason: the result must not
        // enumerate f.Calls after the lock is released.
        lock (f.Calls)
            return f.Calls.Where(kv => !kv.Key.StartsWith("bust|") && kv.Key != "landed")
                .ToDictionary(kv => kv.Key, kv => T(kv.Value));
    }

    private static IReadOnlyList<EventView> Events(Flight f, int max)
    {
        // Keeps only the newest max events, e.g. 55 events with max 40 skips 15. With int.MaxValue
        // the difference is negative, so nothing is skipped. Positions are rounded to 4 decimals,
        // about 11 m of latitude.
        lock (f.Events)
            return f.Events.Skip(Math.Max(0, f.Events.Count - max))
                .Select(static e => new EventView(T(e.Utc), e.Kind, e.Text,
                    Math.Round(e.Lat, 4), Math.Round(e.Lon, 4), Math.Round(e.AltFt), e.Unit)).ToList();
    }

    /// <summary>Every controller-visible event, for the trace document assembled at the end.</summary>
    public static IReadOnlyList<EventView> AllEvents(Flight f)
        => Events(f, int.MaxValue);

    /// <summary>The nearest reporting point within 15 NM, with its distance, bearing and the
    /// seconds to reach it at the current ground speed.</summary>
    private NearbyPoint? NextPoint(Flight f, AircraftState? st)
    {
        if (st is null) return null;
        // The nearest-points results are value items, so an empty result gives a default item with
        // a null Point rather than a null item. That is why Point is checked below.
        var pt = _aerodromes.NearestReportingPoints(st.Latitude, st.Longitude, 15, 1).FirstOrDefault();
        if (pt.Point is null) return null;
        // Seconds to the point are distance / ground speed * 3600, e.g. 6 NM at 120 kt gives 180
        // s. At 10 kt or less it reports 0, which keeps a parked aircraft from showing a huge or
        // infinite time.
        return new NearbyPoint(pt.Point.Icao ?? "", pt.Point.Name, pt.Point.FullName ?? pt.Point.Name, pt.Point.Lat, pt.Point.Lon,
            Math.Round(pt.DistanceNm, 1), Math.Round(pt.BearingDeg), pt.Point.Kind, pt.Point.AltitudeFt, pt.Point.Compulsory,
            st.GroundSpeedKt > 10 ? Math.Round(pt.DistanceNm / st.GroundSpeedKt * 3600) : 0);
    }

    public AtcFlightView AtcView(Flight f)
    {
        var sim = f.Model;
        return new AtcFlightView(f.Id, f.Callsign, f.Kind, f.Simulator, f.AircraftType,
            f.Squawk, f.AssignedSquawk, f.Com1Mhz, _flights.UnitOnFrequency(f),
            f.State, f.Source.IsConnected, f.Source.StatusText,
            f.Departure, f.Destination, f.RouteView(), f.NextIndex, f.NextWaypoint,
            f.AltitudeSelFt, f.Landed, PilotOnline(f), f.TimeFactor,
            f.Paused, f.Mode, sim?.HoldName, sim is { ModeText: "heading" } ? sim.HeadingSelected : null,
            f.Situation, f.Conflicts, Acked(f), Clearances(f), Advisories(f), Calls(f),
            Events(f, 40), NextPoint(f, f.State), f.Code, Audio?.MicOf(ParticipantOfFlight(f)), VoiceOf(f), AiIn(FlightManager.RoomIdOf(f))?.ViewOf(f), GroundOf(f), f.TransponderStandby, AutoOf(f, false));
    }

    /// <summary>The self-driving plan — runways, routes, holding point, join, exit, stand and first call.
    /// With lines, the taxi line still to be walked before departure, or the vacate line after landing,
    /// rides along too.</summary>
    public AutoRouteView? AutoOf(Flight f, bool lines)
    {
        var r = f.AutoPlan;
        if (r is null) return null;
        var d = r.Departure; var a = r.Arrival;
        IReadOnlyList<double[]>? line = null;
        // Lines are only requested by the pilot snapshot. The controller view passes false and
        // never carries them.
        if (lines && f.Model is { } sim)
        {
            // the taxi line while it still has to be walked — once cleared, it is gone
            if (!sim.Airborne && !f.Landed && sim.Ground is { AfterLanding: false, HasClearance: false } && d?.Taxi is { } tx)
                line = tx.Line;
            // the vacate line after landing until taxi-in is granted, or while on final
            else if (a?.Vacate is { } vc && (sim.Ground is { AfterLanding: true } gr
                    && (!gr.HasClearance || gr.ClearanceKind != "taxiIn")
                    && gr.State is not (GroundState.Parked or GroundState.Stopped or GroundState.Taxiing)
                || sim.Airborne && _flights.FinalOf(f) is not null))
                line = vc.Line;
        }
        var plan = FlightManager.AutoText(r);
        return new AutoRouteView(plan,
            d?.Runway, d?.Route, d?.Taxi?.HoldingPoint, d?.Taxi?.Via,
            a?.Runway, a?.Route, a?.Join, a?.Overfly ?? false,
            a?.Vacate?.Exit, a?.Vacate?.Side, a?.Vacate?.Stand ?? a?.Parking, a?.FirstCall, line);
    }

    /// <summary>Aerodromes this flight's route touches — departure, each touch-and-go, and destination — in route
    /// order. A touch-and-go waypoint whose name is no aerodrome is matched to the nearest aerodrome
    /// within 0.6 NM of it.</summary>
    private List<(Aerodrome a, string role)> RouteAerodromes(Flight? f)
    {
        var result = new List<(Aerodrome a, string role)>();
        if (f is null) return result;
        if (AerodromeOf(f.Departure) is { HasPosition: true } d) result.Add((d, "departure"));
        foreach (var wp in f.Route)
        {
            // Landing waypoints add nothing, and non-touch-and-go waypoints leave h null. Only
            // touch-and-go waypoints can add an aerodrome here.
            if (!wp.Land)
            {
                // a touch-and-go waypoint names the aerodrome it represents — synthesized
                // names would otherwise just miss this lookup, so the nearest aerodrome stands in.
                Aerodrome? h = (wp.TouchGo ? AerodromeOf(wp.Name) ?? _aerodromes.Nearest(wp.Lat, wp.Lon, 0.6, 1).Select(t => t.Aerodrome).FirstOrDefault() : null);
                // Touch-and-go entries are de-duplicated by ICAO. Departure and destination are
                // added regardless, so a circuit from one aerodrome lists it as both.
                if (h is { HasPosition: true } && !result.Any(x => x.a.Icao == h.Icao && x.role == "touch-go"))
                    result.Add((h, "touch-go"));
            }
        }
        if (AerodromeOf(f.Destination) is { HasPosition: true } dest) result.Add((dest, "destination"));
        return result;
    }

    /// <summary>Controller-visible airspace units (CTR, TMA, FIZ), with the room's own on/off state.</summary>
    private IReadOnlyList<UnitView> Units(string roomId)
    {
        // Unit keys are matched case-insensitively against the room's inactive set.
        var inactive = _flights.InactiveUnitsOf(roomId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _airspaces.All.Where(a => a.Type is "CTR" or "TMA" or "FIZ")
            .GroupBy(a => a.UnitKey)
            .Select(g =>
            {
                // The first airspace of each unit supplies name, type and class. Hx is true if any
                // airspace of the unit has it.
                var first = g.First();
                var hit = new AirspaceHit(first.Name, first.Designator, first.Type,
                    first.LowerText, first.UpperText, 0, 0, null, null, "alert", null, false, null, true);
                return new UnitView(first.UnitKey, FlightManager.UnitLabel(hit), first.Type,
                    g.Any(x => x.Hx), !inactive.Contains(first.UnitKey), first.Class, _aerodromes.FrequencyFor(first.Designator, first.Type));
            })
            .OrderBy(static u => u.Type).ThenBy(static u => u.Name).ToList();
    }

    /// <summary>The controller's console — frames, whole airspace, the traffic lists, and the scenario's hand grips. One
    /// message for everything a warm booth needs, sent on one cadence.</summary>
    public AtcMessage AtcSnapshot(Session? session)
    {
        // every read is bounded to the session's room
        var rid = FlightManager.RoomIdOf(session);
        // The exam mic is looked up only for a real session. A null session passes null to MicOf.
        return new AtcMessage("atc", SessionOf(session, "atc"),
            _flights.FlightsIn(rid).Select(AtcView).ToList(), Units(rid),
            _flights.ScenariosOf(rid).Values.ToList(), ClientsIn(rid),
            _flights.PilotsOnlineIn(rid), _flights.ControllersOnlineIn(rid), Now(),
            ExamBlock(), _flights.TimeFactorOverrideOf(rid),
            // the station's exam participant mic, and whether the exam kit is offered
            Audio?.MicOf(session is null ? null : Exams?.ParticipantOf(ExamManager.ParticipantKey(session.Id), null)), ExamKitEnabled,
            // controller view: the room block, the build edition, and the observer flag that keeps
            // this console read-only
            RoomBlock(session, forController: true),
            Edition, session?.Observer ?? false,
            VoiceBlockOf(session, forController: true), AiRoomBlock(rid), _flights.RoomPaused(rid), RoomPausedSince(rid));
    }

    /// <summary>"2026-12-04T10:15:09.123Z" of the room's pause moment — the dashboard banner
    /// runs the pause branch's count-UP off it. Null if the room is not paused at read time.</summary>
    private string? RoomPausedSince(string? roomId)
    {
        // An unknown room id falls back to the default room's pause state. "O" gives the
        // round-trip ISO 8601 form.
        var u = (_flights.FindRoom(roomId) ?? _flights.DefaultRoom).PausedSinceUtc;
        return u is null ? null
            : u.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>What a pilot's screen sees — its own flight, the aerodromes and reporting points around it,
    /// the airspace it is in or approaching, and the traffic nearby.</summary>
    public PilotMessage PilotSnapshot(Session? session)
    {
        var f = _flights.FlightOf(session?.Id);
        var st = f?.State;
        var route = RouteAerodromes(f);
        // Without a position the pilot gets no aerodromes, even with a route. When the route
        // touches aerodromes they replace the nearest-five list, with distance and bearing left at
        // 0 and marked published.
        var near = st is null
            ? new List<NearbyAerodrome>()
            : route.Count > 0
                ? route.Select(static t => new NearbyAerodrome(t.a.Icao, t.a.Name, t.a.Name,
                    t.a.Lat, t.a.Lon, 0, 0, KindOf(t.a), null, true, t.role)).ToList()
                : _aerodromes.Nearest(st.Latitude, st.Longitude, _settings.AerodromeRadiusNm, 5)
                    .Select(static t => new NearbyAerodrome(t.Aerodrome.Icao, t.Aerodrome.Name, t.Aerodrome.Name,
                        t.Aerodrome.Lat, t.Aerodrome.Lon, Math.Round(t.DistanceNm, 1), Math.Round(t.BearingDeg),
                        KindOf(t.Aerodrome), null, t.Aerodrome.FromManuals)).ToList();
        // Up to 4 reporting points within 25 NM.
        var points = st is null ? new List<NearbyPoint>()
            : _aerodromes.NearestReportingPoints(st.Latitude, st.Longitude, TrafficVisibilityNm, 4)
                .Select(static t => new NearbyPoint(t.Point.Icao ?? "", t.Point.Name, t.Point.FullName ?? t.Point.Name, t.Point.Lat, t.Point.Lon,
                    Math.Round(t.DistanceNm, 1), Math.Round(t.BearingDeg), t.Point.Kind, t.Point.AltitudeFt, t.Point.Compulsory)).ToList();

        // The flight plan in lat/lon: the pilot's own map draws the route from these.
        IReadOnlyList<RoutePoint> route2 = f?.RouteView() ?? Array.Empty<RoutePoint>();
        var sim = f?.Model;
        StateHub.FlightView? flight = null;

        if (f is not null)
        {
            // Standby frequency falls back from the model to the reported state, then 0. The owner
            // flag compares the flight's owner session with this session.
            flight = new StateHub.FlightView(f.Id, f.Callsign, f.Kind, f.Simulator, f.AircraftType,
                f.Squawk, f.AssignedSquawk, f.Com1Mhz, sim?.Com1StandbyMhz ?? st?.Com1StandbyMhz ?? 0,
                _flights.UnitOnFrequency(f), f.Departure, f.Destination, f.TimeFactor, f.Paused, f.Mode,
                sim?.HoldName, sim is { ModeText: "heading" } ? sim.HeadingSelected : null,
                route2, f.NextIndex, f.NextWaypoint,
                f.AltitudeSelFt, f.Landed, f.OwnerSession == session?.Id, Acked(f),
                Clearances(f), Advisories(f), Calls(f), Events(f, 20), f.Code, GroundOf(f), f.TransponderStandby, AutoOf(f, true));
        }

        var sim2 = f?.IsSimulated == true;
        var dep = f?.Departure;
        var des = f?.Destination;
        var timeFactor = f?.TimeFactor ?? 1.0;
        // An empty or missing simulator name defaults to "X-Plane". A missing flight gets time
        // factor 1.0.
        var simulator = f?.Simulator is { Length: > 0 } ? f.Simulator : "X-Plane";
        var info = new StateHub.SimulationInfo(
            sim2, dep, des, timeFactor,
            simulator, route2, f?.AltitudeSelFt);

        // The pilot is offered only the airspace their flight is in or approaching within the look-ahead horizon.
        var s0 = f?.Situation ?? new AirspaceSituation([], [], [], []);
        var horizon = PilotLookAhead;
        var ahead = s0.Ahead.Where(a => horizon.Covers(a.EtaSec, a.DistanceNm)).ToList();
        var sit = s0;
        var rid = FlightManager.RoomIdOf(session);
        // Own flight and flights with no position are left out. When this pilot has no model, the
        // distance filter is skipped and the whole room's traffic is sent.
        var traffic = _flights.FlightsIn(rid)
            .Where(o => o.Id != f?.Id && o.State is not null
                        && (sim is null || st is null
                            || GeoMath.DistanceNm(st.Latitude, st.Longitude, o.State.Latitude, o.State.Longitude) <= TrafficVisibilityNm))
            .Select(o =>
            {
                // Readable type: the filed type.
                string? ttype = o.AircraftType;
                var otherSituation = o.Situation;
                // Band is the class of the airspace the other aircraft is in; Heart tells a live source.
                return new TrafficView(o.Callsign, o.Kind, o.Id, ttype, otherSituation.Inside.FirstOrDefault()?.Class,
                    o.State!.Latitude, o.State.Longitude, o.State.HeadingTrueDeg, o.State.GroundSpeedKt,
                    Math.Round(o.State.AltitudeMslFt), o.Source.IsConnected, ClimbTrend(o), Frame(otherSituation), o.Simulator, o.Source.DisplayName, PublishedTrafficAt(o), o.TimeFactor);
            })
            .ToList();
        var src = f?.Source is { } src0 ? new StateHub.SourceInfo(src0.Id, src0.DisplayName, src0.IsConnected, src0.StatusText) : null;
        // Scenarios of the units the flight is in or approaching.
        var ctrlHits = sit.Inside.Concat(sit.Ahead).Select(static h => h.UnitKey).ToHashSet();
        // ctrlHits is built from the full Ahead list, not the horizon-filtered one sent to the
        // pilot. So scenarios can match units beyond the look-ahead horizon.
        var scen = _flights.ScenariosOf(rid).Values.Where(c => ctrlHits.Contains(c.Unit)).ToList();
        // A pilot with a flight joins the running exam as a participant.
        var exam = Exams?.Current;
        if (exam is not null && f is not null && session is not null)
        {
            // This runs on every pilot poll. An InvalidOperationException from it is swallowed, so
            // the snapshot is still built and returned.
            try { Exams?.AddParticipant(ExamManager.ParticipantKey(session.Id), f.Callsign, f.Id); }
            catch (InvalidOperationException) { }
        }
        return new StateHub.PilotMessage("state", SessionOf(session, "pilot"), flight, st, src, info,
                                                      near, points, sit with { Ahead = ahead }, traffic,
                                                      scen, ClientsIn(rid), Now(),
                                                      _flights.ExamMode,
                                                      _flights.TimeFactorOverrideOf(rid),
                                                      exam?.Id,
                                                      exam is not null && _flights.ExamMode && Exams!.IsPaused,
                                                      // the room's italic room line + colours ride the pilot console,
                                                      // so the school screen matches the ATC booth without a second fetch
                                                      RoomBlock(session, forController: false), Edition, VoiceBlockOf(session, false),
                                                      AiPilotBlock(rid, f),
                                                      f is null && session?.LastEnded is { } last
                                                          ? new StateHub.EndedView(last.FlightId, last.Callsign, last.Reason,
                                                                last.Utc.ToString("O"), _flights.Debriefs.Find(last.FlightId) is not null)
                                                          : null,
                                                      _flights.RoomPaused(rid), RoomPausedSince(rid));
    }

    /// <summary>Other traffic is sent within this range of the pilot, the reach of her nearby reporting points.</summary>
    private const double TrafficVisibilityNm = 25;

    /// <summary>Whether the aircraft is at an aerodrome published in the manuals, matched within 0.6 NM like
    /// a touch-and-go point.</summary>
    private bool PublishedTrafficAt(Flight o) => o.State is { } s
        && _aerodromes.Nearest(s.Latitude, s.Longitude, 0.6, 1).Any(t => t.Aerodrome.FromManuals);

    /// <summary>"heliport" or "aerodrome".</summary>
    private static string KindOf(Aerodrome a) => a.IsHeliport ? "heliport" : "aerodrome";

    /// <summary>
    /// A null session yields an empty id with the requested role. Otherwise the session's own role
    /// is used and the argument is ignored.
    /// </summary>
    private static SessionView SessionOf(Session? s, string role)
        => s is null ? new SessionView("", role, null, null) : new SessionView(s.Id, s.Role, s.FlightId, s.Name);

    /// <summary>The snapshot for a session as JSON: the controller's view only for a controller-role request
    /// from a session the room seats as its controller, the pilot's view otherwise.</summary>
    public string SnapshotJson(string sessionId, string role)
    {
        var s = _flights.GetSession(sessionId);
        // the viewer takes the controller tree ONLY for a controller-role session the
        // room actually seats as its controller; otherwise the pilot tree.
        var viewer = string.Equals(role, "atc", StringComparison.Ordinal) && _flights.MaySeeController(sessionId)
            ? AtcSnapshot(s)
            : (object)PilotSnapshot(s);
        return JsonSerializer.Serialize(viewer, Json);
    }

    public static string ToJson<T>(T value) => JsonSerializer.Serialize(value, Json);
}
