using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    /// <summary>Does a call count as a hold-short report? It must be heard well enough, say
    /// hold short (plainly or loosely), come from a taxiing or vacating aircraft, be addressed
    /// to the Apron, Ground or Tower unit he is working, and he must be short of a runway.</summary>
    private bool HoldShortCallApplies(Flight f, RadioLife life, UnitAgent agent, NormalizedCall call, double confidence)
    {
        var applies = confidence >= 0.5 && (SaysHoldShort(call) || LooseHoldShort(f, life, call));
        // && binds tighter than ||, so there are two cases: a departure taxiing or at the holding
        // point without an after-landing ground model, or an arrival vacating with one.
        if (applies)
            applies = life.State is RadioState.Taxiing or RadioState.HoldingPoint && f.Model?.Ground is not { AfterLanding: true }
                || life.State == RadioState.Vacate && f.Model?.Ground is { AfterLanding: true };
        if (applies) applies = agent.Role is "APRON" or "GND" or "TWR";
        return applies && life.UnitKey is { } unit && agent.Key.Equals(unit, StringComparison.OrdinalIgnoreCase)
            && HoldShortOf(f, life) is not null;
    }

    /// <summary>Is the runway said one of the runway's directions? Leading zeros and
    /// separators do not count.</summary>
    private static bool SameRunwayAs(string said, string runway)
    {
        // Separators and leading zeros are dropped, so "09L", "9L" and "0 9 L" all compare as
        // "9L".
        static string Bare(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).TrimStart('0');
        // Each direction of a pair such as "09/27" is tried, so saying either end of the runway
        // matches.
        return runway.Split('/').Any(r => string.Equals(Bare(said), Bare(r), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The answer to a hold-short report: not there yet, the wrong runway or point,
    /// a handover to the next ground unit, or the clearance to cross the runway.</summary>
    private HoldShortAnswer? HoldShortReport(Flight f, RadioLife life, UnitAgent agent, NormalizedCall call)
    {
        // Passing a confidence of 1.0 makes the confidence check always pass here; only the other
        // conditions can refuse.
        if (!HoldShortCallApplies(f, life, agent, call, 1.0) || HoldShortOf(f, life) is not { } hs) return null;
        var where = string.IsNullOrEmpty(hs.At) ? "runway " + hs.Runway : $"runway {hs.Runway} ({hs.At})";
        var fields = new Dictionary<string, string> { ["crossRwy"] = hs.Runway, ["holdAt"] = hs.At };
        if (!hs.Reached)
        {
            var early = "you are not yet at the hold-short of " + where + " [N.5]";
            return new HoldShortAnswer(Build(f, life, agent, "GND.sayagain.position", null, "wrong_place", feedback: early),
                "wrong_place", early, null);
        }

        var said = (call.RunwayRoles ?? Array.Empty<(string, string)>()).Select(r => r.Item2).ToList();
        if (call.Runway is { } rw && !said.Contains(rw)) said.Add(rw);
        var g = f.Model?.Ground;
        var hp = g?.HoldingPointId ?? (g?.Departure is { } dep ? _s.Ground?.Plan(f, dep.Runway)?.HoldingPoint : null);
        var named = call.Points.Concat(call.Taxiways).Append(call.HoldingPoint ?? "")
            .Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Saying no runway is not a wrong runway; it only counts as wrong when a runway was said
        // and none matches.
        var otherRunway = said.Count > 0 && !said.Any(r => SameRunwayAs(r, hs.Runway));
        // The holding point he was given, when he is in fact short of the runway somewhere else.
        var otherPoint = named.Where(p => hp != null && p.Equals(hp, StringComparison.OrdinalIgnoreCase)
            && !p.Equals(hs.At ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
        if (otherRunway || otherPoint.Count > 0)
        {
            var saidText = string.Join(" ", otherPoint.Concat(said.Select(r => "runway " + r)));
            var expected = ExpectedOfLocked(f)?.Text;
            var wrong = $"wrong place: you said {saidText}, you are holding short of runway {hs.Runway}{(hs.At == null ? "" : " at " + hs.At)} [E-R2]"
                + (expected == null ? "" : " Say: \"" + expected + "\"");
            return new HoldShortAnswer(Build(f, life, agent, "GND.holdshort.negative", fields, "wrong_place", feedback: wrong),
                "fail", wrong, null);
        }
        // No runway said and no wrong point named: not a hold-short report, so nothing is
        // answered.
        if (said.Count == 0) return null;

        // A handover to a unit other than the tower: the next unit clears him across.
        var next = GroundHandoverFor(f, life, agent.Key);
        // A handover to a tower unit does not stop here; it falls through to the crossing
        // clearance.
        if (next is { } && !next.Unit.StartsWith("TWR|", StringComparison.Ordinal))
            return new HoldShortAnswer(Build(f, life, agent, "GND.holdshort.handover", fields, "position_report", contact: next),
                "pass", null, () =>
                {
                    // Marking the Apron done stops the ground watch from also handing over an
                    // aircraft that sat silent at the line.
                    if (agent.Role == "APRON") life.ApronDone = true;
                    SetUnitForState(f, life);
                    Log.Write(Room.Code, "ground", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State),
                        note: $"hold-short of runway {hs.Runway}: {agent.Name} hands over to {next.Name} (procedure file)");
                });

        var plan = g?.Departure is { } depart ? _s.Ground?.Plan(f, depart.Runway) : null;
        var rwy = g?.Departure?.Runway ?? life.DepartureRunway;
        var holdAt = g?.HoldingPointId ?? plan?.HoldingPoint;
        // An arrival is cleared across towards its stand, so the departure fields stay empty; g is
        // never null when landed is true.
        var landed = g is { AfterLanding: true };
        var cross = Build(f, life, agent, "GND.cross", new()
        {
            ["crossRwy"] = hs.Runway,
            ["holdAt"] = hs.At,
            ["hp"] = landed ? null : holdAt,
            ["rwy"] = landed ? null : rwy,
            ["taxiway2"] = plan?.ViaAfterCross is { Count: > 0 } viaAfter ? string.Join(", ", viaAfter) : null,
            ["onward"] = landed ? null : Onward(plan?.ViaAfterCross, holdAt, rwy),
            ["parking"] = landed ? g!.ParkingTarget : null,
        }, "request", runway: hs.Runway);
        // The crossing and the clearing of the pending cross fields run only through Effect,
        // attached to the spoken answer.
        return new HoldShortAnswer(Effect(cross, () =>
        {
            _s.Ground?.Cross(f, hs.Runway);
            life.CrossRunway = null;
            life.CrossAt = null;
        }), "pass", null, null);
    }

    /// <summary>The ground watch on each tick: an arrival reaching the stand, a taxi request
    /// turning into taxiing, the Apron's handover of an aircraft silent at the hold-short line,
    /// and the handover to the tower at the holding point.</summary>
    private void WatchGround(Flight f, RadioLife life, DateTime now)
    {
        // Arrival vacate: over once he is parking or parked at the stand.
        var after = f.Model?.Ground;
        if (after is { AfterLanding: true })
        {
            if (life.State == RadioState.Vacate && after.State is GroundState.Shutdown or GroundState.Parked)
                Move(f, life, RadioState.Parked, now, "at the stand " + after.ParkingTarget);
            // Arrivals return here, so nothing below ever acts on an aircraft after landing.
            return;
        }

        var g = f.Model?.Ground;
        if (g == null || !g.OnGroundPhase || g.AfterLanding) return;
        // A stand start: the departure is set up before the rest of the watch.
        if (life.State is RadioState.Parked or RadioState.Delivery or RadioState.TaxiRequest)
            EnsureDeparture(f, life);
        var here = IcaoOf(f.Departure);
        // He asked to taxi: once he has left the stand, he is taxiing.
        if (life.State == RadioState.TaxiRequest && g.State != GroundState.Parked)
            Move(f, life, RadioState.Taxiing, now, "taxiing");
        // Refreshed while taxiing: the unit he is to be handed to may change on the way.
        if (life.State == RadioState.Taxiing) life.Handover = HandoverFor(f, life);
        // Holding short of a runway on the Apron's own frequency with a handover to Ground
        // in the procedure file: nothing obliges him to report, so he may be sitting there
        // saying nothing.
        if (life.State == RadioState.Taxiing && life.UnitKey is { } unit
            && unit.StartsWith("APRON|", StringComparison.Ordinal) && !life.ApronDone
            && GroundHandoverFor(f, life, unit) is { } hoff && hoff.Unit.StartsWith("GND|", StringComparison.Ordinal) && g.HasClearance
            && HoldShortOf(f, life) is { Reached: true } hs)
        {
            // Only once he has stayed there for the grace period, and with nothing pending.
            life.ApronHoldShortSinceUtc ??= now;
            // The timer starts on the first tick he is seen there and resets whenever any
            // condition drops.
            if (now - life.ApronHoldShortSinceUtc >= ApronHoldShortGrace && life.Pending == null)
            {
                // Spoken once, and once only: without the flag the next tick sees the
                // pending line the moment it is queued and asks again.
                life.ApronDone = true;
                // The agent is taken before SetUnitForState, which may move him to another unit.
                var by = Agent(unit);
                SetUnitForState(f, life);
                Unsolicited(f, life, by, "GND.holdshort.handover", now, hoff,
                    new() { ["crossRwy"] = hs.Runway, ["holdAt"] = hs.At });
                Log.Write(Room.Code, "ground", f.Id, f.Callsign, unit, RadioLife.Name(life.State),
                    note: $"hold-short of runway {hs.Runway}: no report within {ApronHoldShortGrace.TotalSeconds:0} s, " +
                          $"{by.Name} hands over to {hoff.Name} (procedure file)");
            }
        }
        else life.ApronHoldShortSinceUtc = null;
        // Holding with no runway clearance pending: he is handed over to the tower, once.
        if (life.State == RadioState.Taxiing && g.State == GroundState.Holding && !life.TowerHandoverSaid
            && (life.Pending is not { } pending || !IsRunwayClearance(pending)))
        {
            // Both flags are set before speaking, so this handover happens once and the silent
            // Apron handover cannot follow it.
            life.TowerHandoverSaid = true;
            life.ApronDone = true;
            // The procedure-file handover is used only when it already points to a tower unit;
            // otherwise the tower of the departure field is named.
            var by = life.UnitKey is { } agentKey ? GroundHandoverFor(f, life, agentKey) : null;
            // Already on the tower, or no tower role at this field: he is moved to the holding
            // point without a call.
            if (life.UnitKey is { } towerUnit && !towerUnit.StartsWith("TWR|", StringComparison.Ordinal)
                && RoleAt(here) == "TWR")
            {
                Unsolicited(f, life, Agent(towerUnit), "GND.taxi.tower", now,
                    by is { Unit: var u } && u.StartsWith("TWR|", StringComparison.Ordinal) ? by : ContactOf("TWR|" + here),
                    null, null, RadioState.HoldingPoint);
                return;
            }
            // No tower to hand him to: he simply is at the holding point.
            Move(f, life, RadioState.HoldingPoint, now, "at the holding point");
        }
    }

    /// <summary>
    /// The first free transponder code in the range for the key, from the FIS squawk
    /// table or else 3400-3477: assignable, not held by another flight in the room, and
    /// written in octal digits only.
    /// </summary>
    private int? FreeSquawk(string rangeKey, Flight f)
    {
        var sq = _s.Procedures.Fis?.Squawks;
        // The table range is used only when it gives at least a low and a high code.
        var (lo, hi) = sq?.Ranges is { } rs && rs.TryGetValue(rangeKey, out var r) && r.Count >= 2
            ? (r[0], r[1]) : (3400, 3477);
        // His own code is not counted as used, so he can be handed back the code he holds.
        var used = _fm.FlightsIn(Room.Id).Where(o => o.Id != f.Id).Select(o => o.AssignedSquawk).OfType<int>().ToHashSet();
        for (var code = lo; code <= hi; code++)
        {
            // Without a table, codes ending in 00 are skipped: with 3400-3477 the first candidate
            // is 3401. A code such as 3408 always fails the octal-digit check.
            if ((sq?.IsAssignable(code) ?? code % 100 != 0) && !used.Contains(code)
                && code.ToString("D4").All(c => c <= '7')) return code;
        }
        return null;
    }

    /// <summary>
    /// The answer to a request to cross controlled airspace: the volume crossed (entered,
    /// already inside, or ahead), the way through it (the authored transit route, a
    /// published transit, or the procedure file's wording), the level, the exit point and
    /// the crossing squawk. While another aircraft inside the volume holds a clearance for
    /// it, the aircraft is first told to hold for two minutes.
    /// </summary>
    private Decision CrossingDecision(
        Flight f, RadioLife life, UnitAgent agent, DateTime now)
    {
        // The type comes from the volume he is in or approaching, else from the key, or from
        // "TMA|" when no key is set.
        var crossed = f.Situation.Inside.Concat(f.Situation.Ahead).FirstOrDefault(
            h => h.UnitKey.Equals(life.CrossingKey, StringComparison.OrdinalIgnoreCase))?.Type
            ?? Regions.Split(life.CrossingKey ?? "TMA|").Item1;
        var pack = agent.Icao is { } icaoA ? _s.Procedures.For(icaoA) : null;
        var st = f.State;

        // No aircraft state gives a level from 0 ft.
        var level = LevelText(st?.AltitudeMslFt ?? 0);
        // Worked out once and kept, so later answers name the same exit point.
        if (life.ExitPoint == null) life.ExitPoint = ExitPointOf(f, life.CrossingKey, agent.Icao);
        var exit = life.ExitPoint ?? f.NextWaypoint ?? "the boundary";
        // The crossing squawk of the procedure file is held by the aircraft, so no other
        // flight is handed the same code.
        if (pack?.Crossing?.Squawk is { } crossSquawk)
            life.AssignedSquawk = crossSquawk;
        String? via = null;
        string? viaNames = null;
        if (life.Transit is { } tr && tr.Icao.Equals(agent.Icao, StringComparison.OrdinalIgnoreCase))
        {
            // The authored transit route: the free-text wording is used only where there is none.
            via = TransitVia(tr);
            viaNames = string.Join(" - ", tr.Ordered.Select(TransitName));
            // A route that reports its exit replaces the computed exit point, and keeps the new
            // one.
            if (tr.Route.ReportExit) exit = life.ExitPoint = TransitName(tr.Exit);
        }
        else if (pack?.Crossing?.Transits is { Count: > 0 } ways)
            via = "via TRANSIT " + ways.Keys.First();
        else if (pack?.Crossing?.Wording is { } template && template.Contains("{entryTown}"))
            via = template
                .Replace("{entryTown}", life.ReportPoint ?? PositionOf(f, null))
                .Replace("{exitTown}", exit);
        else if (pack?.Crossing?.Wording is { } halfway && halfway.Contains("{side}"))
            via = halfway.Replace("{side}", SideOfField(f, agent.Icao!));

        // Another aircraft inside the volume with a clearance for it: this one is told
        // to hold first; the next request is answered.
        if (_fm.FlightsIn(Room.Id).Any(
            o => o.Id != f.Id && o.Situation.Inside.Any(h => h.UnitKey.Equals(life.CrossingKey, StringComparison.OrdinalIgnoreCase))
                 && o.Clearances.ContainsKey(life.CrossingKey ?? "")))
        {
            // The hold is given only while no expected time is set, so the next request is
            // answered even if the volume is still busy.
            if (life.ExpectAtUtc == null)
            {
                // Two minutes, scaled for this flight.
                life.ExpectAtUtc = now + Scaled(TimeSpan.FromMinutes(2), f);
                return Build(f, life, agent, "XING.hold",
                    new() { ["volume"] = VolumeWord(crossed), ["minutes"] = "two" },
                    "request", expectMin: 2, kindOverride: "HOLD");
            }
        }
        // Cleared on every answer, so a later busy volume gives a fresh hold.
        life.ExpectAtUtc = null;

        var volume = CrossedVolumeWord(f, life.CrossingKey, crossed, st?.AltitudeMslFt);
        var squawk = pack?.Crossing?.Squawk;
        var fields = new Dictionary<string, string>
        {
            ["volume"] = volume, ["via"] = via, ["level"] = level, ["exitPoint"] = exit,
            ["squawk"] = squawk is { } sq ? sq.ToString("D4") : null
        };
        // The level is rounded to the nearest 100 ft, e.g. 3460 ft gives 3500.
        return Build(f, life, agent, "XING.request", fields, "request",
            squawk: squawk, via: viaNames ?? via?.Replace("via ", ""), report: [exit],
            altFt: st?.AltitudeMslFt is { } al ? Math.Round(al / 100) * 100 : null, altLimit: "maintain");
    }

    /// <summary>The spoken side of the field he is on.</summary>
    private string SideOfField(Flight f, string icao)
    {
        var ap = Field(icao);
        var st = f.State;
        // With no field position or aircraft state the side cannot be worked out.
        if (ap is null || st is null) return "overhead";
        // The bearing runs from the field to the aircraft, so the cardinal names the side he is
        // on.
        return Cardinal(GeoMath.BearingDeg(ap.Lat, ap.Lon, st.Latitude, st.Longitude)) + " of the field";
    }

    /// <summary>Where the aircraft leaves this airspace: a reporting or entry point of the
    /// airport on its way out, else the nearest reporting point, else the nearest airport
    /// within ten miles, else its next route waypoint.</summary>
    private string? ExitPointOf(Flight f, string? airspaceKey, string? icao)
    {
        if (airspaceKey is null) return null;
        // Where the aircraft is going from this crossing: the point where its path
        // leaves the airspace.
        var exit = PathExitOf(f, airspaceKey);
        // No path exit gives no exit point; the caller then falls back to the next waypoint or
        // "the boundary".
        if (exit is null) return null;

        // A reporting point or entry point of the airport within eight miles of the exit,
        // on the aircraft's way through the airspace.
        var inField = icao is { } ? _aerodromes.ReportingPointsOf(icao)
            .Where(p => p.Kind is null or "reporting" or "entry" && GeoMath.DistanceNm(p.Lat, p.Lon, exit.Value.Lat, exit.Value.Lon) < 8)
            .ToList() : new();
        // Only points within 8 nm of the exit are offered.
        var onWay = ExitPointOnTheWay(f, inField, exit.Value);
        if (onWay is { }) return PointName(onWay);

        // The exit is neither: nearest point/navaid, else the airport within
        // ten miles, else wherever the aircraft is.
        var nearest = _aerodromes.NearestReportingPoints(exit.Value.Lat, exit.Value.Lon, 8, 3)
            .FirstOrDefault(t => t.Point.Icao != IcaoOf(f.Destination) || !t.Point.Compulsory).Point;
        // A compulsory point of the destination is not used as the exit point.
        if (nearest is { }) return PointName(nearest);
        var near = _aerodromes.Nearest(exit.Value.Lat, exit.Value.Lon, 10, 2)
            .FirstOrDefault(t => !t.Aerodrome.IsHeliport).Aerodrome;
        // Waypoints whose names start with "TOD" are never used; with none left the result is
        // null.
        return near is null
            ? f.Route.Skip(f.NextIndex).FirstOrDefault(w => !w.Name.StartsWith("TOD", StringComparison.Ordinal))?.Name
            : SpokenAerodrome(near.Icao);
    }
}
