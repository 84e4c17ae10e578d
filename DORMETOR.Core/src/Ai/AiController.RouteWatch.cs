using System.Globalization;
using System.Text.RegularExpressions;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    /// <summary>On each tick, a pilot-paused flight's wait stamps are shifted by the time the pause has been seen, so the pause does not count against the waits.</summary>
    private void FreezeIfPilotPaused(Flight f, DateTime now)
    {
        if (!f.Paused) { _pilotPausedSeen.Remove(f.Id); return; }
        // The shift covers only the time since the previous paused tick. For example, seen at
        // 10:00:00 and now 10:00:05 gives a 5 s shift. The first paused tick only stamps, and a
        // clock that went backwards shifts nothing.
        if (_pilotPausedSeen.TryGetValue(f.Id, out var seen) && now > seen) LifeOf(f.Id)?.Shift(now - seen);
        _pilotPausedSeen[f.Id] = now;
    }

    /// <summary>Moves the standing pause stamps on by the given time.</summary>
    private void ShiftPilotPauses(TimeSpan by)
    {
        // The stamps move with the given span, so the next paused tick measures only the time
        // after the move.
        foreach (var id in _pilotPausedSeen.Keys.ToList()) _pilotPausedSeen[id] += by;
    }

    // ── Watchdog ──

    /// <summary>The unit that calls the flight unprompted: the agent on COM1 when it is the flight's own unit or a unit of the same aerodrome. Null when either is blind or the flight's unit is an AD unit.</summary>
    private UnitAgent? CallerFor(Flight f, RadioLife life)
    {
        var key = life.UnitKey ?? life.LastDecision?.Unit;
        if (key == null) return null;
        var unit = Agent(AgentKeyOf(key, null));
        if (unit.Blind || Regions.Split(unit.Key).Item1 == "AD") return null;
        var com1 = AgentOnCom1(f);
        if (com1 == null || com1.Blind) return null;
        if (com1.Key.Equals(unit.Key, StringComparison.OrdinalIgnoreCase)) return com1;
        var com1Icao = Regions.Split(com1.Key).Item2;
        var unitIcao = Regions.Split(unit.Key).Item2;
        // A location part that is not four characters never matches. Units without an aerodrome
        // code therefore never stand in for one another.
        if (com1Icao.Length != 4 || !com1Icao.Equals(unitIcao, StringComparison.OrdinalIgnoreCase)) return null;
        return com1;
    }

    /// <summary>The unsolicited call the watchdog makes through the caller's unit. Null when no unit can call (the feedback and debrief are still recorded), after 7500, outside the arrival window, or while the frequency is busy.</summary>
    private Decision? WatchCall(Flight f, RadioLife life, string templateId, DateTime now,
        string what, IReadOnlyList<string>? rules = null, Dictionary<string, string>? extra = null,
        double? altFt = null, string? altLimit = null, int? squawk = null, int priority = 1,
        UnitAgent? unit = null, string? feedback = null)
    {
        // A unit passed in skips CallerFor along with its blind and AD checks.
        var caller = unit ?? CallerFor(f, life);
        if (caller == null)
        {
            if (feedback != null) SetFeedback(life, feedback, now);
            RecordDebrief(f, life, "watchdog", what, feedback, rules, templateId, life.UnitKey, null, null);
            Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, null, RadioLife.Name(life.State), templateId, null, null, null, null, null, null, null, what + " (no unit to call)");
            return null;
        }
        // The 7500 check comes first, so after 7500 only EMERG.7500 templates are said, even
        // inside the arrival window.
        if (life.Silent && !templateId.StartsWith("EMERG.7500", StringComparison.Ordinal))
        {
            Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, caller.Key, RadioLife.Name(life.State), templateId, null, null, null, null, null, null, null, what + " (silent after 7500)");
            return null;
        }
        // Outside the arrival window the arrival call is the pilot's; emergencies are still said.
        if (!templateId.StartsWith("EMERG.", StringComparison.Ordinal) && OutsideArrivalWindow(f, life, caller))
        {
            Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, caller.Key, RadioLife.Name(life.State), templateId, null, null, null, null, null, null, null, what + " (not said: outside the arrival window, the arrival call is the pilot's)");
            return null;
        }
        var busy = QuietFor(f, caller);
        // The silent, arrival-window and busy cases only log. Feedback and debrief are recorded
        // only when the call goes out or when no unit exists at all.
        if (busy != null) { Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, caller.Key, RadioLife.Name(life.State), templateId, null, null, null, null, null, null, null, what + " (suppressed: " + busy + " on the frequency)"); return null; }
        Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, caller.Key, RadioLife.Name(life.State), templateId, null, null, null, null, rules, null, null, what);
        if (feedback != null) SetFeedback(life, feedback, now);
        RecordDebrief(f, life, "watchdog", what, feedback, rules, templateId, caller.Key, null, null);
        return Unsolicited(f, life, caller, templateId, now, null, extra, squawk, null, priority, "~", altFt, altLimit);
    }

    private void WatchRows(Flight f, RadioLife life, DateTime now)
    {
        var airborne = Airborne(f);
        // Special codes and jump resets run even during radio failure. NoteJump runs before
        // OffRoute so a fresh jump's grace applies in the same tick.
        SpecialCodes(f, life, now); NoteJump(f, life, now);
        // Under radio failure only light signals are given. Every later row is skipped, including
        // the emergency follow-up.
        if (life.RadioFailure) { LightSignals(f, life, now); return; }
        if (airborne) PositionReports(f, life, now);
        if (airborne) OffRoute(f, life, now);
        if (airborne) AltitudeLimit(f, life, now);
        SquawkCheck(f, life, now);
        if (airborne) TrafficCalls(f, life, now);
        ExpectFollowUp(f, life, now);
        TouchGoBack(f, life, now);
        GoAroundWatch(f, life, now);
        // A declared emergency keeps being watched all flight.
        EmergencyFollowUp(f, life, now);
    }

    // ── reporting points: each published point on the pilot's route, once ──

    private static bool IsOwnPoint(SimWaypoint w) =>
        !w.Land && !w.TouchGo && !w.Name.StartsWith("TOD", StringComparison.Ordinal)
        && !w.Name.StartsWith("GA ", StringComparison.Ordinal) && !AutoRouteBuilder.IsCircuitName(w.Name);

    /// <summary>
    /// En route: each own route point passed within 1 NM is stamped once. A point
    /// passed without a report gets feedback; the watchdog calls only when the report
    /// was asked for or the point is compulsory. At most one missed report per tick.
    /// </summary>
    private void PositionReports(Flight f, RadioLife life, DateTime now)
    {
        if (life.State is not (RadioState.EnRoute or RadioState.Alps)) return;
        var state = f.State; var w = life.Watch;
        var departure = Field(IcaoOf(f.Departure));
        var destination = Field(IcaoOf(f.Destination));
        foreach (var wpt in f.Route.Where(IsOwnPoint))
        {
            if (w.Passed.ContainsKey(wpt.Name)) continue;
            // Points within 3 NM of either field are never stamped, so they never need a report.
            if (departure is { HasPosition: true } && Geo.GeoMath.DistanceNm(wpt.Lat, wpt.Lon, departure.Lat, departure.Lon) < 3) continue;
            if (destination is { HasPosition: true } && Geo.GeoMath.DistanceNm(wpt.Lat, wpt.Lon, destination.Lat, destination.Lon) < 3) continue;
            // The first crossing is stamped. A passed name is skipped above, so a later pass never
            // moves the stamp.
            if (Geo.GeoMath.DistanceNm(state.Latitude, state.Longitude, wpt.Lat, wpt.Lon) <= 1.0) w.Passed[wpt.Name] = now;
        }
        // Canonical order: Passed is a Dictionary (display time assists); re-stamps
        // can reorder keys, so the settling walk sorts by crossing time.
        foreach (var (waypoint, time) in w.Passed.Where(kv => !w.Settled.Contains(kv.Key)).OrderBy(kv => kv.Value).ToList())
        {
            // A contact heard around the crossing (other than the first call) counts as the report.
            var settleDue = Scaled(PositionReportWait, f);
            // Any contact from the grace before the crossing onward settles the point while it
            // waits. The first call, at EstablishedUtc, does not count.
            if (life.LastContactUtc >= time - Scaled(PositionReportGrace, f) && life.LastContactUtc != life.EstablishedUtc)
            {
                w.Settled.Add(waypoint);
                continue;
            }
            // A call naming the point shortly before the stamp still counts.
            if (w.Named.TryGetValue(waypoint, out var named) && named >= time - Scaled(PositionNamedWindow, f)) { w.Settled.Add(waypoint); continue; }
            // An unsettled point waits here, and later crossings are still checked.
            if (now - time < settleDue) continue;
            w.Settled.Add(waypoint);
            var point = PointOfWaypoint(waypoint);
            var lines = $"report your position at each route point ({point} was passed without a report) [E-E5]";
            if (!ReportAsked(f, life, waypoint))
            {
                // An own route point, neither asked for nor compulsory: feedback and debrief only.
                SetFeedback(life, lines, now);
                RecordDebrief(f, life, "watchdog", $"missed position report at {point}", lines, new[] { "E-E5" }, "WATCH.reportPosition", life.UnitKey, null, null);
                Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, life.UnitKey, RadioLife.Name(life.State), "WATCH.reportPosition", null, null, null, null, new[] { "E-E5" }, null, null, $"missed position report at {point} (not said: an own route point, neither asked for nor compulsory)");
                // Only one missed report is handled per tick. The remaining ones follow on later
                // ticks in crossing order.
                return;
            }
            WatchCall(f, life, "WATCH.reportPosition", now, $"missed position report at {point}", new[] { "E-E5" }, feedback: lines);
            return;
        }
    }

    /// <summary>The point a route name reports: the bare published name, its leading ICAO prefix stripped when one is there.</summary>
    private static string PointOfWaypoint(string waypoint) =>
        IcaoPrefixRx.IsMatch(waypoint) ? waypoint[5..] : waypoint;

    /// <summary>Whether the report at this point was asked for (the report point, a decision's report list, an exchange naming it) or the point is a compulsory reporting point on the route.</summary>
    private bool ReportAsked(Flight f, RadioLife life, string waypoint)
    {
        var point = PointOfWaypoint(waypoint);
        // The comparison is exact and case-sensitive.
        bool AnsweredToThe(string line) => LoosePointOfReportLine(line) == point;
        if (AnsweredToThe(life.ReportPoint)) return true;
        if ((life.LastSubstantive?.Action.Report ?? Array.Empty<string>()).Any(AnsweredToThe)
            || (life.LastDecision?.Action.Report ?? Array.Empty<string>()).Any(AnsweredToThe)) return true;
        // An exchange asking to report the point counts.
        var rx = new Regex(@"\breport\s+(?:the\s+)?" + Regex.Escape(point) + @"\b", RegexOptions.IgnoreCase);
        lock (life.Exchanges)
            if (life.Exchanges.Any(e => e.Who == "ATC" && rx.IsMatch(e.Text))) return true;
        // A compulsory reporting point counts when the route point lies within 1.5 NM of it.
        var cross = f.Route.FirstOrDefault(w => string.Equals(w.Name, waypoint, StringComparison.Ordinal));
        var compulsory = _aerodromes.FindReportingPoint(waypoint,
            IcaoOf(f.Destination), IcaoOf(f.Departure));
        // When the name is not on the route, a compulsory point counts without the distance check.
        return compulsory is { Compulsory: true } && (cross == null
            || Geo.GeoMath.DistanceNm(cross.Lat, cross.Lon, compulsory.Lat, compulsory.Lon) <= 1.5);
    }

    /// <summary>Whether the aircraft is inside a controlled volume (alert severity) for whose unit it holds a CLEARED clearance; the key is that unit.</summary>
    private bool ClearedInside(Flight f, out string? key)
    {
        key = null;
        // The first controlled alert volume whose unit holds CLEARED wins. Other volumes are not
        // looked at.
        foreach (var hit in f.Situation.Inside.Where(h => ControlledVolumes.Contains(h.Type) && h.Severity == "alert"))
            lock (f.Clearances)
            {
                if (!f.Clearances.TryGetValue(hit.UnitKey, out var c) || c.Kind != "CLEARED") continue;
                key = hit.UnitKey;
                return true;
            }
        return false;
    }

    /// <summary>The line a pilot is meant to fly inside a cleared area: the granting clearance's transit path, on departure or arrival the runway line, else the filed route — departure field, then the route points.</summary>
    private (List<(double Lat, double Lon)> Points, string Label) ClearedLine(Flight f, RadioLife life, string? clearedKey = null)
    {
        // The granting clearance has the route.
        if (clearedKey != null)
        {
            Clearance? cleared;
            lock (f.Clearances) f.Clearances.TryGetValue(clearedKey, out cleared);
            var transit = cleared?.Path;
            if (transit is { Count: >= 2 })
                return (transit.Where(p => p.Length >= 2).Select(p => (p[1], p[0])).ToList(), "the transit route");
        }
        var from = IcaoOf(f.Departure);
        var to = IcaoOf(f.Destination);
        // On departure and arrival the cleared line is the runway's.
        if (life.State == RadioState.Departure)
        {
            var rwy = RoutePoints(from, life.DepartureRunway, life.DepartureRoute, true);
            // A centreline with fewer than two points falls through to the filed route.
            if (rwy is { Count: >= 2 }) return (rwy, life.DepartureRoute);
        }
        if (life.State is RadioState.ArrivalCall or RadioState.Inbound)
        {
            var rwy = RoutePoints(to, life.ArrivalRunway, life.ArrivalRoute, false);
            if (rwy is { Count: >= 2 }) return (rwy, life.ArrivalRoute);
        }
        var line = new List<(double Lat, double Lon)>();
        var depa = Field(from);
        if (depa is { HasPosition: true }) line.Add((depa.Lat, depa.Lon));
        // TOD points are left out, and the departure field is put first when it has a position.
        line.AddRange(f.Route.Where(w => !w.Name.StartsWith("TOD", StringComparison.Ordinal))
            .Select(w => (w.Lat, w.Lon)));
        return (line, "your cleared route");
    }

    /// <summary>
    /// Cross-track of a position against a polyline: the distance, which side, and the
    /// bearing AHEAD (along the line, 2 NM beyond the nearest point) — the turn-back
    /// instruction's heading.
    /// </summary>
    public static (double Nm, string Side, double TrackDeg)? CrossTrack(
        double lat, double lon, IReadOnlyList<(double Lat, double Lon)> line)
    {
        if (line.Count < 2) return null;
        // Positions are projected onto a flat plane in NM centred on the aircraft, with x east and
        // y north. A degree of latitude is 60 NM and a degree of longitude is 60·cos(lat); at 60°
        // N one degree of longitude is 30 NM. This is only good over short distances.
        var kx = Math.Cos(lat * Math.PI / 180);  // east degree weight
        double best = double.MaxValue, side = 0;
        (double X, double Y) ahead = (0, 0);
        (double X, double Y) Proj((double Lat, double Lon) p) => ((p.Lon - lon) * kx * 60, (p.Lat - lat) * 60);
        for (var k = 0; k + 1 < line.Count; k++)
        {
            var A = Proj(line[k]); var B = Proj(line[k + 1]);
            var dx = B.X - A.X; var dy = B.Y - A.Y;
            var len2 = dx * dx + dy * dy;
            // Zero-length segments, such as a repeated point, are skipped. When every segment is
            // skipped, best stays at MaxValue and the result is null.
            if (len2 < 1e-9) continue;
            // t is the aircraft's projection onto the segment, clamped to the segment itself, so
            // the nearest point never lies beyond either end.
            var t = Math.Clamp(((0 - A.X) * dx + (0 - A.Y) * dy) / len2, 0, 1);
            var px = A.X + t * dx; var py = A.Y + t * dy;
            var d = Math.Sqrt(px * px + py * py);
            if (d >= best) continue;
            best = d;
            // The cross product of the segment direction with the vector to the aircraft is
            // positive when the aircraft lies left of the direction of flight. That case maps to
            // -1, which means "left".
            side = dx * (0 - A.Y) - dy * (0 - A.X) > 0 ? -1 : 1;
            var step = Math.Sqrt(len2);
            // The ahead point is 2 NM past the nearest point but stops at the segment end. On a
            // 1.5 NM segment with t = 0.5 it becomes the end point itself.
            var t2 = Math.Min(1, t + 2.0 / step);  // 2 NM further along the line
            ahead = (A.X + t2 * dx, A.Y + t2 * dy);
        }
        if (best == double.MaxValue) return null;
        // atan2(x, y) gives a bearing clockwise from north. It is the bearing from the aircraft to
        // the ahead point, so it steers back onto the line, not along it.
        var track = Geo.GeoMath.NormalizeDeg(Math.Atan2(ahead.X, ahead.Y) * 180 / Math.PI);
        return (best, side < 0 ? "left" : "right", track);
    }

    // ── jumps: the sim repositions the aircraft; one event per jump ──

    private void NoteJump(Flight f, RadioLife life, DateTime now)
    {
        FlightEvent? latest = null;
        lock (f.Events)
            for (var k = f.Events.Count - 1; k >= 0; k--)
                if (f.Events[k].Kind == "JUMP") { latest = f.Events[k]; break; }
        var w = life.Watch;
        // The event reference is compared so that one jump is noted once. Only the newest JUMP is
        // looked at, so several jumps between ticks give a single reset.
        if (latest == null || latest == w.LastJump) return;
        w.LastJump = latest;
        w.OffRouteSince = null; w.OffRouteSaid = false;
        // No off-route call until the jump grace has run out.
        var jumpGrace = Scaled(OffRouteJumpGrace, f);
        // The scaled grace never drops below the minimum unless the unscaled grace is itself
        // smaller. For example, with a 60 s grace, a 30 s minimum and a scaled value of 15 s, the
        // wait is 30 s. A zero unscaled grace keeps the scaled value.
        w.JumpGraceUntil = now + (jumpGrace < OffRouteJumpMinGrace && OffRouteJumpGrace > TimeSpan.Zero ? TimeSpan.FromTicks(Math.Min(OffRouteJumpMinGrace.Ticks, OffRouteJumpGrace.Ticks)) : jumpGrace);
        Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, life.UnitKey, RadioLife.Name(life.State), null, null, null, null, null, null, null, null, $"jump ({latest.Text}): off-route row reset, no call before {w.JumpGraceUntil:HH:mm:ss}");
    }

    /// <summary>
    /// Off the cleared or filed route, inside controlled airspace, past the notice
    /// window — one unsolicited call ("you left the cleared route …").
    /// </summary>
    private void OffRoute(Flight f, RadioLife life, DateTime now)
    {
        var w = life.Watch;
        var state = f.State;
        var arrivalGrace = ArrivalGrace(f, life, now);
        // After a jump, no off-route check until the grace is over.
        if (w.JumpGraceUntil is DateTime jumpWait)
        {
            if (now < jumpWait) { w.OffRouteSince = null; return; }
            w.JumpGraceUntil = null;
        }
        if (arrivalGrace) { w.OffRouteSince = null; return; }
        // At the departure or destination field the departure routing (SID) and the
        // arrival routing (STAR legs in the expanded route) are not violations.
        var dep0 = Field(IcaoOf(f.Departure));
        var dst0 = Field(IcaoOf(f.Destination));
        // The field radius is 2 NM at departure and 3 NM at destination.
        var atField = (dep0 is { HasPosition: true } && Geo.GeoMath.DistanceNm(state.Latitude, state.Longitude, dep0.Lat, dep0.Lon) < 2)
            || (dst0 is { HasPosition: true } && Geo.GeoMath.DistanceNm(state.Latitude, state.Longitude, dst0.Lat, dst0.Lon) < 3)
            || life.State is RadioState.Circuit or RadioState.Landed;
        if (atField || !ClearedInside(f, out var clearedKey)) { w.OffRouteSince = null; return; }
        // A clearance covered by the departure is not checked outside the departure phase.
        if (DepartureCoverKey(life, clearedKey) && life.State != RadioState.Departure) { w.OffRouteSince = null; return; }
        var (line, label) = ClearedLine(f, life, clearedKey);
        // With no usable line the wait is left standing rather than cleared.
        if (CrossTrack(state.Latitude, state.Longitude, line) is not { } cross) return;
        // The way toward the clearance's entry counts as cleared too.
        var maneuver = WayToEntry(f, life);
        if (maneuver != null)
            foreach (var poly in maneuver)
                if (CrossTrack(state.Latitude, state.Longitude, poly) is { } entry && entry.Nm < cross.Nm) cross = entry;
        // Back within 1 NM resets the wait; between that and the limit the wait stands.
        if (cross.Nm <= 1) { w.OffRouteSince = null; w.OffRouteSaid = false; return; }
        if (cross.Nm <= OffRouteNm) return;
        w.OffRouteSince ??= now;
        // One call per excursion, after the wait.
        if (w.OffRouteSaid || now - w.OffRouteSince.Value < Scaled(OffRouteWait, f)) return;
        w.OffRouteSaid = true;
        // The heading is rounded to the nearest 10° and 360 wraps to 0. For example, 356 rounds to
        // 360 and then to 0, which is said as "000".
        var heading = (int)Math.Round(cross.TrackDeg / 10) * 10 % 360;
        var turn = Geo.GeoMath.DeltaDeg(state.TrackDeg, heading) >= 0 ? "right" : "left";
        // The spoken distance is never under 2 NM, even when the limit lets a smaller excursion
        // through.
        var miles = Math.Max(2, (int)Math.Round(cross.Nm));
        var side = cross.Side;
        var feedback = $"you left the cleared route ({miles} NM {side} of {label}) inside controlled airspace [W-ROUTE]: fly the route you read back";
        // A Tower does not vector: it asks for a position report instead of giving a heading.
        var caller = CallerFor(f, life);
        // With no point to report, a Tower still gives the heading call below.
        if (caller != null && (caller.Role == "TWR" || (life.UnitKey?.StartsWith("TWR|", StringComparison.Ordinal) ?? false)))
        {
            var point = OffRoutePoint(f, life);
            if (point != null)
            {
                WatchCall(f, life, "WATCH.offRoute.report", now, $"off route: {cross.Nm:0.0} NM {side} of {label} (report {point}, no heading: a Tower does not vector VFR)", new[] { "W-ROUTE" }, new Dictionary<string, string> { ["miles"] = miles.ToString(CultureInfo.InvariantCulture), ["side"] = side, ["route"] = label, ["point"] = point }, feedback: feedback);
                return;
            }
        }
        WatchCall(f, life, "WATCH.offRoute", now, $"off route: {cross.Nm:0.0} NM {side} of {label}", new[] { "W-ROUTE" }, new Dictionary<string, string> { ["miles"] = miles.ToString(CultureInfo.InvariantCulture), ["side"] = side, ["route"] = label, ["turn"] = turn, ["heading"] = heading.ToString("000", CultureInfo.InvariantCulture) }, feedback: feedback);
    }

    /// <summary>A decided altitude clearance or instruction becomes the watched altitude clearance.</summary>
    private void KeepAltitude(RadioLife life, Decision d, DateTime now)
    {
        // The watchdog's own calls are not clearances.
        if (d.Template.StartsWith("WATCH.", StringComparison.Ordinal)) return;
        // Only a positive altitude is kept. A zero or negative value leaves the previous clearance
        // in force.
        bool altClearance = d.Action.AltFt is double && d.Action.Kind is "CLEARED" or "INSTRUCTION";
        if (altClearance && d.Action.AltFt is double cleared && cleared > 0)
        {
            life.Watch.Alt = new AltitudeClearance(cleared, d.Action.AltLimit ?? "maintain", d.ClearanceUnit, d.Unit, now);
            // A new clearance restarts the out-of-band wait and its escalation step.
            life.Watch.AltOutSince = null; life.Watch.AltStep = 0;
        }
    }

    /// <summary>Whether the altitude is outside the cleared band by more than the tolerance.</summary>
    public static bool OutsideLimit(double altFt, AltitudeClearance c, double tolFt = 200) =>
        c.Limit switch
        {
            "not_above" => altFt > c.AltFt + tolFt,
            "not_below" => altFt < c.AltFt - tolFt,
            _ => Math.Abs(altFt - c.AltFt) > tolFt,
        };
}
