using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;

namespace DORMETOR.Core.Flights;

public sealed partial class FlightManager : IAsyncDisposable
{
    private void Housekeeping(Flight f, AircraftState st, DateTime now)
    {
        // --- Situation: what is around / ahead, NOW (re-computed every tick) ---
        AirspaceSituation sit = f.Situation;
        var insideOrAhead = sit.Inside.Concat(sit.Ahead).Select(h => h.UnitKey).ToHashSet();

        // A unit still inside (or ahead) stays acknowledged — do NOT expire its calls on a timer.
        // The clock only starts once it is gone (the grace window below).
        lock (f.Acknowledged)
        {
            // This refresh must come before the expiry pass, so the grace window counts from the
            // tick the unit was last inside or ahead.
            foreach (var k in f.Acknowledged.Keys.ToList()) if (insideOrAhead.Contains(k)) f.Acknowledged[k] = now;
        }
        // Clear the displayed decision once gone (kills stale status bars).
        lock (f.Acknowledged)
            foreach (var k in f.Acknowledged.Where(kv => now - kv.Value > AckGrace).Select(kv => kv.Key).ToList()) f.Acknowledged.Remove(k);
        lock (f.Clearances)
            foreach (var k in f.Clearances.Keys.ToList())
                if (!insideOrAhead.Contains(k) && now - f.Clearances[k].Utc > AckGrace && !f.Acknowledged.ContainsKey(k)) f.Clearances.Remove(k);
        lock (f.Advisories) f.Advisories.RemoveAll(a => a.Until < now);

        // Entered / left (diff against last tick). FIS is tracked separately as the sector service.
        var insideUnits = sit.Inside.Where(h => h.Type != "FIS").Select(h => h.UnitKey).ToHashSet();
        var insideFis = sit.Inside.Where(h => h.Type == "FIS").Select(h => h.UnitKey).ToHashSet();
        // This split relies on FIS unit keys starting with "FIS|", matching the Type == "FIS"
        // split above.
        var prevFis = f.PrevInside.Where(k => k.StartsWith("FIS|")).ToHashSet();
        var prevUnits = f.PrevInside.Where(k => !k.StartsWith("FIS|")).ToHashSet();

        // Skip the very first evaluation — there is nothing to diff against yet.
        if (!(f.PrevInside.Count == 0 && f.Events.Count <= 1))
        {
            // One hit per unit: a unit can appear in several hits, and only the first gives the
            // entry event.
            foreach (var h in sit.Inside.Where(h => h.Type != "FIS" && !prevUnits.Contains(h.UnitKey)).GroupBy(h => h.UnitKey).Select(g => g.First()))
            {
                var label = UnitLabel(h);
                if (h.Severity == "alert")
                {
                    bool ok;
                    lock (f.Clearances) ok = f.Clearances.TryGetValue(h.UnitKey, out var c) && c.Kind is "CLEARED" or "ACK";
                    f.AddEvent(ok ? "XING" : "BUST", $"{(ok ? "entered" : "ENTERED WITHOUT CLEARANCE")} {label} ({h.Class ?? "?"}) at {st.AltitudeMslFt:0} ft", h.UnitKey);
                }
                else
                    f.AddEvent("XING", $"entered {label}{(h.Class != null ? " (" + h.Class + ")" : "")} at {st.AltitudeMslFt:0} ft", h.UnitKey);
            }
            foreach (var key in prevUnits.Where(k => !insideUnits.Contains(k)))
            {
                var label = UnitName(key);
                f.AddEvent("LEFT", $"left {label} at {st.AltitudeMslFt:0} ft", key);
                // Handover: leaving a CTR/TMA/FIZ calls for a squawk and frequency change.
                if (key.StartsWith("CTR|") || key.StartsWith("TMA|") || key.StartsWith("FIZ|"))
                {
                    var fis = sit.Inside.FirstOrDefault(h => h.Type == "FIS");
                    var below = sit.Inside.FirstOrDefault(h => h.Type != "FIS" && h.Severity == "alert");
                    var cmd = below is null
                        ? $"leaving {label}: squawk 7000, {(fis != null ? $"contact {fis.Name} {fis.Frequency}".Trim() : "monitor the FIS")}"
                        : $"leaving {label}, now with {UnitLabel(below)} {below.Frequency ?? ""}".Trim();
                    f.Advise("handover", cmd, 120);
                    f.AddEvent("HANDOVER", cmd, key);
                }
            }
            // This is announced only when both the old and new FIS sets are non-empty and differ,
            // and no other unit is around the flight.
            if (prevFis.Count > 0 && insideFis.Count > 0 && !prevFis.SetEquals(insideFis) && insideUnits.Count == 0)
            {
                var fis = sit.Inside.First(h => h.Type == "FIS");
                var msg = $"now {fis.Name} {fis.Frequency}".Trim();
                f.Advise("fis", msg, 120);
                f.AddEvent("HANDOVER", $"FIS sector change: {fis.Name} {fis.Frequency}".Trim(), fis.UnitKey);
            }
        }
        // This is updated only after the diff, so the next tick compares against this tick.
        f.PrevInside = insideUnits.Concat(insideFis).ToHashSet();

        // New alerting unit ahead (logged once)
        var ahead = sit.Ahead.Where(h => h.Severity == "alert").Select(h => h.UnitKey).ToHashSet();
        foreach (var h in sit.Ahead.Where(h => h.Severity == "alert" && !f.PrevAhead.Contains(h.UnitKey)).GroupBy(h => h.UnitKey).Select(g => g.First()))
            f.AddEvent("WARN", $"entering {UnitLabel(h)} ({h.Class ?? "?"}) in {Math.Round(h.EtaSec / 60.0)} min ({h.DistanceNm:0.0} NM) at {h.EntryAltFt ?? st.AltitudeMslFt:0} ft", h.UnitKey);
        f.PrevAhead = ahead;

        // Busted a cleared level by more than 200 ft inside the cleared unit.
        // One BUST per unit until the flight returns to the level.
        List<Clearance> busts;
        lock (f.Clearances) busts = f.Clearances.Values.Where(c => c.Kind == "CLEARED" && c.AltFt is double && insideUnits.Contains(c.Unit)).ToList();
        foreach (var c in busts)
        {
            var ex = st.AltitudeMslFt - c.AltFt!.Value;
            var k = "bust|" + c.Unit;
            // Example: cleared 3000 ft at 3250 ft gives ex = +250, logged once as above by 250.
            // Coming back within 200 ft removes the call so the next excursion is logged.
            var bleed = Math.Abs(ex) > 200;
            lock (f.Calls)
            {
                if (bleed && !f.Calls.ContainsKey(k)) { f.Calls[k] = now; f.AddEvent("BUST", $"{(ex > 0 ? "above" : "below")} the cleared {c.AltFt:0} ft by {Math.Abs(ex):0} ft in {UnitName(c.Unit)}", c.Unit); }
                else if (!bleed) f.Calls.Remove(k); // re-armed for the NEXT infringement
            }
        }

        // --- Emergency squawk: a change to 7500/7600/7700 is always an event ---
        var sq = f.Squawk;
        // A negative previous squawk skips the event, so the first reading is not logged as a
        // change.
        if (f.PrevSquawk >= 0 && sq != f.PrevSquawk)
            f.AddEvent(sq is 7700 or 7600 or 7500 ? "EMERG" : "SQK",
                $"squawk {f.PrevSquawk:D4} → {sq:D4}" + (sq == 7700 ? " EMERGENCY" : sq == 7600 ? " RADIO FAILURE" : sq == 7500 ? " UNLAWFUL INTERFERENCE" : ""));
        f.PrevSquawk = sq;

        // Landing — announced once, re-armed when the flight is no longer landed.
        var goLanded = false;
        lock (f.Calls)
            if (f.Landed && !f.Calls.ContainsKey("landed"))
            {
                f.Calls["landed"] = now; f.AddEvent("LAND", $"landed {f.Destination}".Trim());
                goLanded = true;
            }
            else if (!f.Landed) f.Calls.Remove("landed");
        // Ground mode is applied only on the tick the landing is first announced.
        if (goLanded && AiOf(f) is not null)
            ApplyGroundMode(f);

        // Ground phase events, only for the states at rest.
        var model = f.Model;
        if (model?.Ground is { } ground)
        {
            var phase = model.GroundState;
            if (phase != f.PrevGround)
            {
                if (phase is GroundState.Holding or GroundState.LinedUp or GroundState.Vacated or GroundState.Shutdown
                    or GroundState.Stopped
                    || (phase == GroundState.HoldPosition && ground.HoldingShortOf != null)
                    || (phase == GroundState.RollOut && ground.Graph && ground.SpeedKt == 0))
                    f.AddEvent("GND", ground.Text());
                f.PrevGround = phase;
            }
            lock (f.Calls)
                if (model.Ended) EndAtStand(f, ground.ParkingTarget, now);
        }

        // Trail (only while moving)
        if (st.GroundSpeedKt > 2 && now - f.LastTrailUtc >= TimeSpan.FromSeconds(1))
        {
            f.LastTrailUtc = now;
            // At most one point per second, capped at 1800, so roughly the last 30 min of
            // movement. The oldest point goes first. Points are [lon, lat, alt].
            lock (f.Trail) { f.Trail.Add(new[] { Math.Round(st.Longitude, 5), Math.Round(st.Latitude, 5), Math.Round(st.AltitudeMslFt) }); if (f.Trail.Count > 1800) f.Trail.RemoveAt(0); }
        }
    }

    /// <summary>Traffic information for every pair of airborne flights within 12 NM / 3000 ft:
    /// an "alert" when the closest point of approach falls inside the alert limits, otherwise
    /// "info" for close traffic that is closing or within 2 NM. A new alert is logged once.</summary>
    private void TrafficInformation(List<Flight> flights)
    {
        var newInfo = flights.ToDictionary(f => f.Id, _ => new List<TrafficConflict>());

        for (int i = 0; i < flights.Count; i++)
        {
            // Flights under 30 kt count as on the ground and get no traffic information.
            var a = flights[i].State; if (a == null || a.GroundSpeedKt < 30) continue;
            for (int j = i + 1; j < flights.Count; j++)
            {
                var b = flights[j].State; if (b == null || b.GroundSpeedKt < 30) continue;
                var dnm = GeoMath.DistanceNm(a.Latitude, a.Longitude, b.Latitude, b.Longitude);
                var dz = b.AltitudeMslFt - a.AltitudeMslFt;
                // Pairs beyond 12 NM or 3000 ft are skipped before the CPA maths.
                if (dnm > 12 || Math.Abs(dz) > 3000) continue;
                var rel = GeoMath.BearingDeg(a.Latitude, a.Longitude, b.Latitude, b.Longitude);
                var rx = dnm * Math.Sin(rel * Math.PI / 180); var ry = dnm * Math.Cos(rel * Math.PI / 180);
                var vax = a.GroundSpeedKt * Math.Sin(a.TrackDeg * Math.PI / 180); var vay = a.GroundSpeedKt * Math.Cos(a.TrackDeg * Math.PI / 180);
                var vbx = b.GroundSpeedKt * Math.Sin(b.TrackDeg * Math.PI / 180); var vby = b.GroundSpeedKt * Math.Cos(b.TrackDeg * Math.PI / 180);
                var dvx = vbx - vax; var dvy = vby - vay; var vv = dvx * dvx + dvy * dvy;
                // Positions are in NM and speeds in knots, so this time is in hours. It is clamped
                // at 0 so a diverging pair is judged on its present distance, and a near-zero
                // relative speed (same velocity) puts the closest point at now.
                var tCpaHrs = vv < 1e-6 ? 0 : Math.Max(0, -(rx * dvx + ry * dvy) / vv);
                var dCpa = Math.Sqrt(Math.Pow(rx + dvx * tCpaHrs, 2) + Math.Pow(ry + dvy * tCpaHrs, 2));
                // Vertical speeds are ft/min, so multiplying by seconds and dividing by 60 gives
                // feet. Example: 1000 ft apart, closing at 1000 fpm, CPA in 60 s gives dzCpa 0.
                var tCpaSec = tCpaHrs * 3600; var dzCpa = dz + (b.VerticalSpeedFpm - a.VerticalSpeedFpm) * tCpaSec / 60;
                var closing = rx * dvx + ry * dvy < 0;
                string severity;
                if (tCpaSec <= AlertCpaSec && dCpa < AlertCpaNm && Math.Abs(dzCpa) < AlertCpaFt) severity = "alert";
                else if (dnm < InfoNm && Math.Abs(dz) < InfoFt && (closing || dnm < 2)) severity = "info";
                else continue;
                newInfo[flights[i].Id].Add(Describe(flights[j], a, b, dnm, dz, rel, dCpa, tCpaSec, severity));
                // Each pair is visited once (j > i), so the mirror entry swaps the states, negates
                // dz and turns the bearing 180°.
                newInfo[flights[j].Id].Add(Describe(flights[i], b, a, dnm, -dz, GeoMath.NormalizeDeg(rel + 180), dCpa, tCpaSec, severity));
            }
        }

        foreach (var f in flights)
        {
            // This must run before Conflicts is replaced below. An alert is logged only if last
            // tick had no alert against the same other flight.
            foreach (var nu in newInfo[f.Id].Where(c => c.Severity == "alert" && !f.Conflicts.Any(o => o.OtherId == c.OtherId && o.Severity == "alert")))
                f.AddEvent("TRAF", $"traffic alert {nu.OtherCallsign} {nu.Clock} o'clock {nu.DistanceNm:0.0} NM {nu.Level}, CPA {nu.CpaNm:0.0} NM in {nu.CpaSec:0} s");
            f.Conflicts = newInfo[f.Id];
        }
    }

    /// <summary>Describes the other flight as seen from this one: clock position, direction and level.</summary>
    private static TrafficConflict Describe(Flight other, AircraftState me, AircraftState o, double d, double dz, double brgToOther, double dCpa, double tCpaSec, string severity)
    {
        // The relative bearing is split into 30° sectors. 95° gives 3.17, so 3 o'clock; 350°
        // rounds to 12, and % 12 makes it 0, which is shown as 12.
        int clock = (int)Math.Round(GeoMath.NormalizeDeg(brgToOther - me.TrackDeg) / 30) % 12; if (clock == 0) clock = 12;
        var delta = GeoMath.DeltaDeg(me.TrackDeg, o.TrackDeg);
        string rel = Math.Abs(delta) < 45 ? "same direction" : Math.Abs(delta) > 135 ? "opposite direction"
            : (Math.Sin((o.TrackDeg - brgToOther) * Math.PI / 180) > 0 ? "crossing left to right" : "crossing right to left");
        // Under 300 ft counts as the same level. Otherwise the figure is rounded to 100 ft: 1260
        // ft gives "1300 ft above".
        var level = Math.Abs(dz) < 300 ? "same level" : $"{Math.Round(Math.Abs(dz) / 100) * 100:0} ft {(dz > 0 ? "above" : "below")}";
        return new TrafficConflict(other.Id, other.Callsign, Math.Round(d, 1), Math.Round(Math.Abs(dz)), level, clock, rel, Math.Round(dCpa, 1), Math.Round(tCpaSec), severity);
    }

    /// <summary>Evaluates the airspace stack this flight WOULD be in over the next
    /// <paramref name="lookAheadSec"/> seconds — the "look‑ahead warning" a real pilot/controller gets.</summary>
    public AirspaceSituation LookAhead(Flight f, double lookAheadSec, double maxNm)
    {
        var st = f.State; if (st == null) return new AirspaceSituation(Array.Empty<AirspaceHit>(), Array.Empty<AirspaceHit>(), Array.Empty<AirspaceHit>(), Array.Empty<AirspaceHit>());
        // Serialise the evaluation and install this flight's room's inactive units for it.
        AirspaceSituation loc;
        // _evalInactive is a shared field, so it is set and used under the same lock.
        lock (_evalGate) { _evalInactive = RoomOf(f).InactiveUnits; loc = _monitor.Evaluate(st, lookAheadSec, maxNm, f.PathAhead()); }
        return WithFrequencies(loc);
    }
}
