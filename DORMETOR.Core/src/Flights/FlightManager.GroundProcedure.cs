using System;
using System.Collections.Generic;
using System.Linq;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Flights;

public sealed partial class FlightManager : IAsyncDisposable
{
    /// <summary>
    /// The chart's touchdown point on the runway the traffic will use: the threshold plus
    /// 300 m. The runway is the one nearest the landing heading, within 10°.
    /// </summary>
    public (double Lat, double Lon)? ChartTouchdown(string icao, double? landingHdg)
    {
        if (landingHdg is not { } hdg
            || GroundCharts?.For(icao) is not { } chart) return null;
        // Only runways within 10° of the landing heading qualify, and the smallest absolute
        // difference wins. For example, with heading 265, runway 262 (3° off) beats 270 (5° off).
        // An aerodrome without extra data gives an empty list and so null.
        var rwy = (_aerodromes.ExtraFor(icao)?.Runways ?? new())
            .Where(r => Math.Abs(GeoMath.DeltaDeg(r.TrueDeg, hdg)) < 10)
            .OrderBy(r => Math.Abs(GeoMath.DeltaDeg(r.TrueDeg, hdg))).FirstOrDefault();
        // The runway must be found on the chart by its reference, then its threshold by
        // designator, ignoring case. Any miss along the chain returns null rather than a guessed
        // point.
        if (rwy == null || chart.RunwayRefOf(rwy.Id) is not { } rref
            || chart.Runways.FirstOrDefault(r => r.Ref == rref)
                ?.Thresholds.FirstOrDefault(t =>
                    t.Designator.Equals(rwy.Id, StringComparison.OrdinalIgnoreCase))
                is not { } th) return null;
        // 300 m expressed in nautical miles along the threshold's heading: 300 / 1852 ≈ 0.162 NM
        // past the threshold.
        return GeoMath.Destination(th.Lat, th.Lon, th.HeadingDeg, 300 / 1852.0);
    }

    // ---- ground procedure: who may handle a flight ------------------------------------------

    /// <summary>
    /// When the room serves no TWR/GND at the flight's aerodrome, taxiing and take-off need
    /// no clearance: the flight is cleared by itself. False in exam mode.
    /// </summary>
    public bool SelfCleared(Flight f)
        => !ExamMode && AiOf(f) == null && ControllersOnlineIn(f.RoomId) == 0;

    /// <summary>
    /// Whether the ground procedure gates this flight: exam mode, or an AI controller
    /// handling it.
    /// </summary>
    public bool GroundGated(Flight f)
        => ExamMode || AiOf(f) != null;

    /// <summary>
    /// True for a flight on a ground chart that the ground procedure does not gate and
    /// that holds no controller's taxi clearance: it taxis freely.
    /// </summary>
    public bool GroundFree(Flight f)
    {
        if (GroundGated(f)) return false;
        var g = f.Model?.Ground;
        // A controller's clearance keeps the flight off free taxi only while it is still held. A
        // flight that was controller-cleared but has lost its clearance taxis freely again.
        return g is { Graph: true } && (!g.ControllerCleared || !g.HasClearance);
    }

    public string GroundModeOf(Flight f)
        => AiSettings.NormalizeGroundMode(FindRoom(RoomIdOf(f))?.Ai.GroundMode);

    /// <summary>
    /// The room's ground mode: the aircraft taxis without a request (auto) unless the room
    /// asks for it (tap).
    /// </summary>
    public void ApplyGroundMode(Flight f)
    {
        if (f.Model?.Ground is { } g) g.AutoTaxi = GroundModeOf(f) == "auto";
    }

    /// <summary>
    /// Set the ground mode of one room; false when the room or the mode is unknown.
    /// </summary>
    public bool SetRoomGroundMode(string roomId, string mode)
    {
        // A null mode is refused. Membership is checked on the trimmed lower-case form, and the
        // stored value is normalized separately.
        if (FindRoom(roomId) is not { } room || mode == null
            || !AiSettings.GroundModes.Contains(mode.Trim().ToLowerInvariant()))
            return false;
        var value = AiSettings.NormalizeGroundMode(mode);
        // Setting the mode the room already has returns true without logging or notifying.
        if (room.Ai.GroundMode != value)
        {
            room.Ai.GroundMode = value;
            _log.LogInformation("room {Code}: ground mode {Mode}",
                room.IsDefault ? "LOCAL" : room.CodeText, value);
            // Switching to tap stops auto-taxi at once for every flight in the room. Switching to
            // auto turns nothing on here; it takes effect at the next ApplyGroundMode.
            if (value == "tap")
                foreach (var f in FlightsIn(room.Id))
                    if (f.Model?.Ground is { } g) g.AutoTaxi = false;
            // A failing handler is only logged, so the mode change stands and the call still
            // returns true.
            try { RoomSettingsChanged?.Invoke(room); }
            catch (Exception ex) { _log.LogWarning(ex, "room settings handler failed"); }
        }
        return true;
    }

    /// <summary>
    /// Why the pilot may not yet drive his own aircraft on the ground, or null when he may.
    /// Controllers operate freely; this applies to pilots only.
    /// </summary>
    public string? PilotGroundRefusal(string sessionId, Flight f, string kind,
        string? holdingPoint = null)
    {
        // Controllers and flights the procedure does not gate are never refused.
        if (MayControl(sessionId, f) || !GroundGated(f)) return null;
        var g = f.Model?.Ground;
        switch (kind)
        {
            case "taxi":
                if (g == null || g.AfterLanding || g.Route == null)
                    return "wait for the taxi clearance: the controller's clearance moves the aircraft";
                // The check applies only when the pilot names a holding point and one is cleared;
                // the comparison ignores case.
                if (holdingPoint != null && g.HoldingPointId is { } cleared
                    && !cleared.Equals(holdingPoint, StringComparison.OrdinalIgnoreCase))
                    return "you are cleared to holding point " + cleared + ", not " + holdingPoint;
                return null;
            case "lineup":
            case "takeoff":
                if (g == null || !g.TakeOffGiven)
                    return "wait for the take-off clearance";
                return null;
            case "park":
                return g == null || !g.AfterLanding || g.ParkingTarget == null
                    ? "wait for the taxi clearance to the stand" : null;
            case "landing":
                // a destination with a tower needs the landing clearance first
                var dest = f.Destination?.Split(' ')[0];
                // A destination without a TWR frequency and without a TWR unit needs no landing
                // clearance.
                if (dest == null || (!_aerodromes.FrequencyTable(dest).ContainsKey("TWR")
                                     && Procedures?.For(dest)?.Unit("TWR") == null))
                    return null;
                bool landingCleared;
                // The flight's clearances are read under their lock. Either a landing or a route
                // clearance counts.
                lock (f.Clearances)
                    landingCleared = f.Clearances.Values.Any(c => c.Kind is ClearanceKinds.Landing or ClearanceKinds.Route);
                return landingCleared ? null : "wait for the landing clearance before selecting the runway";
            default:
                return null;
        }
    }

    /// <summary>
    /// Whether the take-off may start: the aircraft is on a ground chart, ready for
    /// departure, the runway does not refuse it, and TAKE OFF is cleared or needs no clearance.
    /// </summary>
    public bool TakeOffAllowed(Flight f)
    {
        var g = f.Model?.Ground;
        // Rolling still counts, so a take-off already under way stays allowed.
        return g is { Graph: true }
               && g.State is GroundState.Holding or GroundState.LiningUp or GroundState.LinedUp or GroundState.TakeOffRoll
               && g.RunwayRefusal() == null
               && (g.TakeOffCleared || SelfCleared(f));
    }

    // ---- ground procedure: electronic chart driving (pilot and controller operate alike) ----

    /// <summary>
    /// The runway the flight is currently approaching, for the chart's RWY tap: an airborne
    /// aircraft whose next waypoint is the landing, within 6 nm; aligned when within 3.2 nm
    /// and 15° of the runway heading. Null when there is nothing to confirm.
    /// </summary>
    public FinalInfo? FinalOf(Flight f)
    {
        var m = f.Model; if (m == null || !m.Airborne || m.Ground?.Arrival is not { Chart: not null } arr
                            || f.State is not { } p) return null;
        // The waypoint index is bounds-checked before use. Only a landing waypoint makes this a
        // final.
        if (m.Route.Count == 0 || m.WaypointIndex >= m.Route.Count || !m.Route[m.WaypointIndex].Land) return null;
        var wp = m.Route[m.WaypointIndex];
        var d = GeoMath.DistanceNm(p.Latitude, p.Longitude, wp.Lat, wp.Lon);
        if (d > 6) return null;
        // Aligned needs both conditions. For example, at 3.0 NM with track 250 and runway 258 (8°
        // off) it is aligned; at 4 NM it is not, whatever the track.
        var aligned = d <= 3.2 && Math.Abs(GeoMath.DeltaDeg(p.TrackDeg, arr.RunwayHeadingDeg)) <= 15;
        return new FinalInfo(arr.Icao, arr.Runway, Math.Round(d, 2), aligned, m.Ground!.LandingClicked,
            wp.Lat, wp.Lon);
    }

    /// <summary>The pilot clicked a ground chart node: the cleared taxi goes to it.</summary>
    public GroundResult GroundGoto(string sessionId, string flightId, string node)
    {
        var f = Find(flightId);
        if (f == null) return GroundResult.Fail(404, "unknown flight");
        if (!MayCommand(sessionId, flightId)) return GroundResult.Fail(403, "only the pilot of the flight clicks the chart");
        var m = f.Model; var g = m?.Ground;
        if (g?.Chart is not { } ch) return GroundResult.Fail(400, "no airport chart for this flight");
        if (string.IsNullOrWhiteSpace(node)) return GroundResult.Fail(400, "node required");
        var n = ch.Node(node.Trim()) ?? ch.ByName(node.Trim());
        string? reason = null;
        var free = GroundFree(f);
        Func<bool> go = () => m!.GotoNode(n?.Id ?? node.Trim(), out reason, free);
        // When an AI controller handles the flight, the move runs under its lock, the same way the
        // other model changes here do.
        var done = AiOf(f) is { } ai ? ai.Locked(go) : go();
        var label = n?.Name ?? node.Trim();
        // Both successful and refused clicks are recorded on the flight, with the reason when
        // refused.
        f.AddEvent("GNDCLICK", done ? "pilot selected " + label : "pilot selected " + label + ": " + reason);
        _log.LogInformation("{Id} ({Callsign}): ground click {Node} {Result}",
            f.Id, f.Callsign, label, done ? "ok" : reason);
        return done ? GroundResult.Done : GroundResult.Fail(400, reason ?? "not possible now");
    }

    /// <summary>The pilot clicked the RWY node: the approached runway is selected (only on final).</summary>
    public GroundResult GroundLanding(string sessionId, string flightId)
    {
        var f = Find(flightId);
        if (f == null) return GroundResult.Fail(404, "unknown flight");
        if (!MayCommand(sessionId, flightId)) return GroundResult.Fail(403, "only the pilot of the flight clicks the runway");
        var fin = FinalOf(f);
        if (fin == null || f.Model?.Ground is not { } g)
            return GroundResult.Fail(400, "not on final to a runway with an airport chart");
        var blocked = PilotGroundRefusal(sessionId, f, "landing");
        // A refused runway click is still registered on the ground model, with the reason shown to
        // the pilot.
        if (blocked != null) { g.ClickRunway(fin.Runway, false, blocked); return GroundResult.Fail(400, blocked); }
        if (!fin.Aligned)
        {
            g.ClickRunway(fin.Runway, false, "not aligned yet");
            return GroundResult.Fail(400, "not aligned with runway " + fin.Runway + " yet: on final inside 3 NM, within 15°");
        }

        // The runway is selected only once the landing is not blocked and the aircraft is aligned.
        g.ClickRunway(fin.Runway, true);
        f.AddEvent("GNDCLICK", "pilot selected runway " + fin.Runway + " for landing");
        return GroundResult.Done;
    }

    /// <summary>The pilot clicked TAKE OFF: the take-off roll starts once it is cleared.</summary>
    public GroundResult GroundTakeOff(string sessionId, string flightId)
    {
        var f = Find(flightId);
        if (f == null) return GroundResult.Fail(404, "unknown flight");
        if (!MayCommand(sessionId, flightId)) return GroundResult.Fail(403, "only the pilot of the flight takes off");
        var m = f.Model;
        if (m?.Ground is not { } g) return GroundResult.Fail(400, "no ground phase");
        var blocked = PilotGroundRefusal(sessionId, f, "takeoff");
        if (blocked != null) return GroundResult.Fail(400, blocked);
        if (g.RunwayRefusal() is { } hint) return GroundResult.Fail(400, hint);
        if (!g.Graph)
        {
            // no ground chart: the plain take-off
            return TakeOff(flightId, out var reason) ? GroundResult.Done : GroundResult.Fail(400, reason ?? "not possible now");
        }

        if (!g.TakeOffCleared)
        {
            if (!SelfCleared(f)) return GroundResult.Fail(400, "wait for the take-off clearance");
            // Nobody holds the seat, so the flight clears itself here. Roll then sees the cleared
            // state.
            m.ClearTakeOff();   // nobody at the seat: the cleared state is reached at once
        }

        // Roll refuses outside a take-off state; the message names the current ground state.
        if (!m.Roll()) return GroundResult.Fail(400, "TAKE OFF does not apply while " + g.Text().ToLowerInvariant());
        f.AddEvent("TAKEOFF", "take-off RWY " + g.Departure?.Runway);
        return GroundResult.Done;
    }

    // ---- CLEAR FOR TAKEOFF ----

    /// <summary>The simulated aircraft is on the ground at its departure aerodrome, before take-off.</summary>
    public bool CanDepart(Flight f)
        => !ExamMode && f.IsSimulated
           && f.Model is { Airborne: false } m
           && m.Ground is { } g && g.OnGroundPhase && !g.AfterLanding && g.Departure != null;

    /// <summary>
    /// CLEAR FOR TAKEOFF (comms): at the runway take off, without the clearance when it is
    /// refused and the model lets it; elsewhere skip the ground procedure and depart.
    /// </summary>
    public GroundResult GroundDepart(string sessionId, string flightId)
    {
        var f = Find(flightId);
        if (f == null) return GroundResult.Fail(404, "unknown flight");
        if (!MayCommand(sessionId, flightId)) return GroundResult.Fail(403, "only the pilot of the flight departs");
        if (ExamMode)
            return GroundResult.Fail(409, "not in exam mode: the ground procedure is part of the exam");
        var m = f.Model;
        if (m is null || m.Ground is not { } g || !g.OnGroundPhase || g.AfterLanding || g.Departure is null)
            return GroundResult.Fail(400, "not on the ground before departure");
        // At the runway with nothing refusing it, the normal TAKE OFF path is tried first.
        // Anywhere else the ground procedure is skipped entirely.
        if (g.State is GroundState.Holding or GroundState.LiningUp or GroundState.LinedUp or GroundState.TakeOffRoll
            && g.RunwayRefusal() == null)
        {
            var cleared = GroundTakeOff(sessionId, flightId);
            if (cleared.Ok) return cleared;
            // refused: go without the clearance when the model lets it, else the refusal stands
            if (!(AiOf(f) is { } holder ? holder.Locked(() => g.DeclineClearance()) : g.DeclineClearance()))
                return cleared;
            f.AddEvent("TAKEOFF", "take-off RWY " + g.Departure.Runway + " without the clearance (CLEAR FOR TAKEOFF)");
            _log.LogInformation("{Id} ({Callsign}): CLEAR FOR TAKEOFF at the holding point, uncleared",
                f.Id, f.Callsign);
            return GroundResult.Done;
        }
        var ai = AiOf(f);
        if (!((ai is { } z) ? z.Locked(m.DepartWithoutGround) : m.DepartWithoutGround()))
            return GroundResult.Fail(400, "CLEAR FOR TAKEOFF does not apply while " + g.Text().ToLowerInvariant());
        f.AddEvent("DEPART", "departed without the ground procedure: take-off RWY " + g.Departure.Runway);
        _log.LogInformation("{Id} ({Callsign}): CLEAR FOR TAKEOFF: ground procedure skipped, take-off RWY {Runway}",
            f.Id, f.Callsign, g.Departure.Runway);
        // the AI controller follows up a departure it did not clear
        if (ai != null)
            try { ai.OnDepartedWithoutGround(f); }
            catch (Exception ex) { _log.LogWarning(ex, "AI depart hook failed for {Callsign}", f.Callsign); }
        return GroundResult.Done;
    }

    // ---- ground procedure: controller instructions (pilot and controller operate alike) -----

    /// <summary>
    /// State-driven ground instruction: <paramref name="kind"/>
    /// taxi | cross | hold | continue | lineup | takeoff | vacate | park.
    /// </summary>
    public GroundResult GroundClear(
        string sessionId, string flightId, string kind,
        string? holdingPoint = null, IReadOnlyList<string>? via = null,
        string? runway = null, string? taxiway = null, string? parking = null)
    {
        var f = Find(flightId);
        if (f == null) return GroundResult.Fail(404, "unknown flight");
        if (!MayControl(sessionId, f)) return GroundResult.Fail(403, "controller seat required");
        if (f.Model is not { } m || m.Ground is not { } g) return GroundResult.Fail(400, "no ground phase");

        string? reason = null;
        var ok = false;
        // The room's ground mode is re-applied before every movement instruction, so AutoTaxi
        // follows the room's current setting.
        if ((kind ?? "").ToLowerInvariant() is "taxi" or "cross" or "park") ApplyGroundMode(f);
        switch ((kind ?? "").ToLowerInvariant())
        {
            case "taxi":
                ok = Taxi(flightId, holdingPoint, via, null, out reason);
                break;
            case "cross":
                ok = GroundCommand(flightId, "CROSS", x => x.Cross(runway),
                    x => ("cross runway " + (runway ?? x.HoldingShortOf ?? "")).Trim(), out reason);
                break;
            case "hold":
                ok = GroundCommand(flightId, "HOLD", x => x.HoldPosition(), _ => "hold position", out reason);
                break;
            case "continue":
                ok = GroundCommand(flightId, "CONT",
                    x =>
                    {
                        // CONTINUE while holding short of a runway means crossing it; otherwise
                        // the ground movement resumes.
                        if (x.GroundState == GroundState.HoldPosition
                            && x.Ground?.HoldingShortOf is { } hp)
                            return x.Cross(hp);
                        return x.ContinueGround();
                    },
                    x => x.Text().ToLowerInvariant(), out reason);
                break;
            case "lineup":
                ok = LineUp(flightId, out reason);
                break;
            case "takeoff":
                ok = ClearTakeOff(flightId, out reason);
                break;
            case "vacate":
                ok = !string.IsNullOrWhiteSpace(taxiway)
                    ? Vacate(flightId, taxiway!.Trim(), out reason) : Fail("taxiway required");
                break;
            case "park":
                ok = !string.IsNullOrWhiteSpace(parking)
                    ? TaxiToParking(flightId, parking!.Trim(), out reason) : Fail("parking required");
                break;
            default:
                ok = Fail("unknown ground instruction");
                break;
        }

        // Only taxi, vacate and park count as a controller's taxi clearance. This flag is what
        // takes the flight out of GroundFree.
        if (ok && (kind ?? "").ToLowerInvariant() is "taxi" or "vacate" or "park")
            g.ControllerCleared = true;
        return ok ? GroundResult.Done : GroundResult.Fail(400, reason ?? "not possible now");

        // Sets the reason captured by the switch and reports failure. A null kind falls through to
        // the unknown instruction.
        bool Fail(string r) { reason = r; return false; }
    }

    /// <summary>
    /// The controller's take-off clearance; on a ground chart it enables TAKE OFF.
    /// </summary>
    public bool ClearTakeOff(string flightId, out string? reason)
        => GroundCommand(flightId, "TAKEOFF",
            m => m.ClearTakeOff(),
            g => g.Graph
                ? "cleared for take-off RWY " + g.Departure?.Runway + ": TAKE OFF enabled"
                : "cleared for take-off RWY " + g.Departure?.Runway,
            out reason);

    /// <summary>
    /// ClearTakeOff naming the runway: selects it first when the aerodrome has it;
    /// a refused clearance reports the model's runway hint.
    /// </summary>
    public bool ClearTakeOff(string flightId, string? runway, out string? reason)
    {
        // The runway is selected first so that the clearance below refers to it.
        UseRunway(flightId, runway);
        if (GroundCommand(flightId, "TAKEOFF",
                m => m.ClearTakeOff(runway),
                g => g.Graph
                    ? "cleared for take-off RWY " + runway + ": TAKE OFF enabled"
                    : "cleared for take-off RWY " + runway,
                out reason))
            return true;
        // A refusal with a runway hint reports that hint instead and records it as a refused
        // take-off.
        if (Find(flightId)?.Model?.Ground?.RunwayHint is { } hint)
        {
            reason = hint;
            Find(flightId)!.AddEvent("TAKEOFF", "refused: " + hint);
        }
        return false;
    }

    /// <summary>
    /// Select <paramref name="runway"/> as the flight's departure runway. True when it
    /// already is; false when it is unknown at the aerodrome or the model refuses it.
    /// </summary>
    public bool UseRunway(string flightId, string? runway)
    {
        var f = Find(flightId);
        // The departure runway can change only before landing and only when a departure exists.
        if (f?.Model is not { } m || m.Ground is not { AfterLanding: false } g
            || g.Departure is not { } dep)
            return false;
        // A null or unknown runway matches nothing here or in the lookup below, giving false.
        if (dep.Runway.Equals(runway, StringComparison.OrdinalIgnoreCase)) return true;
        var rwy = _aerodromes.ExtraFor(dep.Icao)?.Runways
            .FirstOrDefault(r => r.Id.Equals(runway, StringComparison.OrdinalIgnoreCase));
        if (rwy == null) return false;
        var done = m.UseRunway(rwy.Id, rwy.TrueDeg, rwy.LengthM);
        if (done) _log.LogInformation("{Id}: departure runway now {Runway}", flightId, rwy.Id);
        return done;
    }

    /// <summary>Cross the runway the aircraft is holding short of ("cross runway 26L").</summary>
    public bool CrossRunway(string flightId, string runway, out string? reason)
        => GroundCommand(flightId, "CROSS", m => m.Cross(runway), g => ("cross runway " + runway).Trim(), out reason);

    /// <summary>
    /// A human at the TWR unit of the departure aerodrome who gives the CLEARED clearance
    /// to a flight waiting on a ground chart for take-off arms TAKE OFF ("cleared for
    /// take-off RWY ...: TAKE OFF enabled").
    /// </summary>
    private void HumanTakeOffClearance(Flight f, string unitKey, string kind)
    {
        // This applies only to a CLEARED clearance, for a flight on a chart, before landing, in a
        // take-off state.
        if (kind != "CLEARED" || f.Model is not { } m || m.Ground is not { Graph: true } g
            || g.AfterLanding
            || g.State is not (GroundState.Holding or GroundState.LiningUp or GroundState.LinedUp or GroundState.TakeOffRoll))
            return;
        var airport = f.Departure?.Split(' ')[0];
        // The unit key must end with "|" and the departure aerodrome code, ignoring case. Other
        // aerodromes' units do not arm TAKE OFF.
        if (airport == null || !unitKey.EndsWith("|" + airport, StringComparison.OrdinalIgnoreCase)) return;
        // When an AI controller handles the flight, only a human in its TWR seat arms TAKE OFF.
        if (AiOf(f) is { } ai && !ai.IsHuman("TWR|" + airport.ToUpperInvariant())) return;
        // The event is added only when the model accepts the clearance.
        if (m.ClearTakeOff())
            f.AddEvent("TAKEOFF", "cleared for take-off RWY " + g.Departure?.Runway + ": TAKE OFF enabled", unitKey);
    }
}
