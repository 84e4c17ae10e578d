/*
 * Watches each flight against what its radio life expects and, after a scaled wait, has the AI
 * unit speak. It covers an altitude outside the clearance, a transponder code that differs from
 * the assigned one, traffic alerts, a crossing whose expected time has come, a missing call after
 * a touch and go, and an occupied runway on final. Each watchdog keeps its progress in life.Watch
 * (start times, step counters, once-only flags), so a call is made once per episode and resets
 * when the condition clears or the radio state changes. Calls leave through WatchCall, Queue or an
 * agent's Enqueue. The two public handlers take _gate and move the radio life after outside
 * events.
 */
using System.Globalization;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    // ============================================================
    // The watchdogs
    // ============================================================

    /// <summary>The altitude: outside the clearance limit, the unit first asks to confirm the
    /// altitude (W-ALT), then, if it persists, instructs the climb or the descent.</summary>
    private void AltitudeLimit(Flight f, RadioLife life, DateTime now)
    {
        var w = life.Watch;
        var a = f.State;
        var lim = w.Alt;
        // No altitude limit is stored in the watch, so there is nothing to check.
        if (lim == null)
        {
            return;
        }
        // The limit is only enforced in these departure and en-route states; in any other state it
        // is cleared, so it must be set again before this watchdog acts.
        var serving = life.State is RadioState.Departure or RadioState.FisInitial or RadioState.EnRoute
            or RadioState.AfisDeparture or RadioState.BlindDeparture;
        if (!serving)
        {
            w.Alt = null;
            return;
        }
        // Back inside the limit (OutsideLimit is given 200 as its third argument): the timer and
        // the step reset, so a later excursion starts again from the confirm-altitude request.
        if (!OutsideLimit(a.AltitudeMslFt, lim, 200))
        {
            w.AltOutSince = null;
            w.AltStep = 0;
            return;
        }
        // The ??= keeps the moment the excursion was first seen, so the wait counts from its start
        // rather than restarting on every pass.
        w.AltOutSince ??= now;
        var wait = Scaled(AltitudeWait, f);
        // Step 0 to 1 happens once the scaled wait has elapsed since the excursion began. With a
        // 30 s wait and the excursion first seen at t=0, the confirm request goes out on the first
        // pass at or after t=30 s.
        if (w.AltStep == 0 && now - w.AltOutSince.Value >= wait)
        {
            w.AltStep = 1;
            w.AltStepUtc = now;
            // The spoken altitude is rounded to the nearest 100 ft, so 3460 ft is read as 3500 ft,
            // and underscores in the limit name are spoken as spaces.
            WatchCall(f, life, "WATCH.confirmAltitude", now,
                $"altitude {a.AltitudeMslFt:0} ft outside the clearance ({lim.Limit.Replace('_', ' ')} {lim.AltFt:0} ft)",
                new[] { "W-ALT" }, null, null, null, null, 1,
                AgentOf(lim.Unit),
                $"you are at {Math.Round(a.AltitudeMslFt / 100.0) * 100:0} ft: the clearance is {lim.Limit.Replace('_', ' ')} {lim.AltFt:0} ft [W-ALT]");
            return;
        }
        // Step 1 to 2 takes a further wait counted from the step-1 call, not from the start of the
        // excursion. After step 2 nothing more is said until the altitude comes back inside and
        // the step returns to 0.
        if (w.AltStep == 1 && w.AltStepUtc is { } s && now - s >= wait)
        {
            w.AltStep = 2;
            w.AltStepUtc = now;
            // Below the cleared altitude means climb; at or above it means descend.
            var climb = a.AltitudeMslFt < lim.AltFt;
            WatchCall(f, life, climb ? "WATCH.altitude.climb" : "WATCH.altitude.descend", now,
                $"still outside the clearance: {(climb ? "climb" : "descend")} to {lim.AltFt:0} ft",
                new[] { "W-ALT" },
                new Dictionary<string, string> { ["altitude"] = lim.AltFt.ToString("0", CultureInfo.InvariantCulture) },
                lim.AltFt, lim.Limit, null, 1,
                AgentOf(lim.Unit), null);
        }
    }

    /// <summary>The squawk: wrong (and neither assigned nor set to an emergency code 7500/7600/7700),
    /// the unit asks once per assigned code to confirm it (W-SQK).</summary>
    private void SquawkCheck(Flight f, RadioLife life, DateTime now)
    {
        var w = life.Watch;
        // There is nothing to compare when no code is assigned or the assigned code is itself
        // 7500, 7600 or 7700; the check also stands down while the transponder shows one of these
        // codes or an emergency is open.
        var ok = f.AssignedSquawk == null || f.AssignedSquawk is 7500 or 7600 or 7700;
        if (ok || f.Squawk is 7500 or 7600 or 7700 || life.Emergency != null)
        {
            w.SquawkWrongSince = null;
            // The memory of the code already asked about is dropped only when no code is assigned.
            // During an emergency it is kept, so the same assigned code is not queried again
            // afterwards.
            if (f.AssignedSquawk == null)
            {
                w.SquawkNaggedFor = null;
            }
            return;
        }
        // A newly assigned code clears the memory, so the new code can be queried once.
        if (w.SquawkNaggedFor is { } nagged && nagged != f.AssignedSquawk)
        {
            w.SquawkNaggedFor = null;
        }
        // On the correct code only the timer resets. SquawkNaggedFor stays set, so a later
        // mismatch against the same assigned code brings no second call.
        if (f.Squawk == f.AssignedSquawk)
        {
            w.SquawkWrongSince = null;
            return;
        }
        w.SquawkWrongSince ??= now;
        // The query is skipped when this assigned code was already queried or the mismatch is
        // younger than the scaled wait.
        if (w.SquawkNaggedFor == f.AssignedSquawk || now - w.SquawkWrongSince.Value < Scaled(SquawkWait, f))
        {
            return;
        }
        w.SquawkNaggedFor = f.AssignedSquawk;
        // The D4 format pads to four digits, so a code of 700 is shown as 0700.
        WatchCall(f, life, "WATCH.confirmSquawk", now,
            $"transponder {f.Squawk:D4}, assigned {f.AssignedSquawk.Value:D4}",
            new[] { "W-SQK" }, null, null, null,
            f.AssignedSquawk.Value, 1, null,
            $"set the assigned squawk {f.AssignedSquawk.Value:D4} (the transponder shows {f.Squawk:D4}) [W-SQK]");
    }

    /// <summary>The traffic alert: once per intruder (until the repeat delay), the unit on COM1
    /// gives the traffic information (the Flight Information wording for information units);
    /// inside a controlled volume with a controlling unit and a CPA under 0.5 NM, the avoiding action.</summary>
    private void TrafficCalls(Flight f, RadioLife life, DateTime now)
    {
        var a = f.State;
        var w = life.Watch;
        // Only conflicts of severity "alert" are announced.
        foreach (var c in f.Conflicts.Where(c => c.Severity == "alert"))
        {
            // TrafficSaid maps the intruder id to its last announcement; a repeat needs the scaled
            // repeat delay to have passed.
            if (w.TrafficSaid.TryGetValue(c.OtherId, out var done) && now - done < Scaled(TrafficRepeat, f))
            {
                continue;
            }
            var u = AgentOnCom1(f);
            // With no COM1 unit, a blind unit or a human-staffed unit, nothing is said and the
            // intruder is not marked, so it is tried again on the next pass.
            if (u == null || u.Blind || IsHuman(u.Key))
            {
                continue;
            }
            w.TrafficSaid[c.OtherId] = now;
            var other = _fm.Find(c.OtherId);
            // Avoiding action needs both a controlling unit and the flight inside a volume whose
            // type is in ControlledVolumes and whose severity is "alert".
            var controlled = u.Controlled && f.Situation.Inside.Any(h => ControlledVolumes.Contains(h.Type) && h.Severity == "alert");
            // The distance is rounded with a floor of 1, so 0.3 NM is read as 1 and 2.6 NM as 3;
            // trafficType stays null when the other flight is not found.
            var values = new Dictionary<string, string>
            {
                ["clock"] = c.Clock.ToString(CultureInfo.InvariantCulture),
                ["distance"] = Math.Max(1, (int)Math.Round(c.DistanceNm)).ToString(CultureInfo.InvariantCulture),
                ["direction"] = c.Direction,
                ["relative"] = c.Level,
                ["trafficType"] = other?.AircraftType,
            };
            if (controlled && c.CpaNm is { } cpa && cpa < 0.5)
            {
                // An intruder at 7 to 11 o'clock (the left side) gives a right turn of 60°; any
                // other clock, including 12, gives a left turn of 60°.
                var c6 = c.Clock >= 7 && c.Clock <= 11;
                // The heading is rounded to tens and wrapped. Track 350 with a right turn gives
                // 410, normalized to 50, spoken "050". Track 297 with a right turn gives 357,
                // which rounds to 360, and % 360 makes it "000".
                var head = ((int)Math.Round(GeoMath.NormalizeDeg(a.TrackDeg + (c6 ? 60 : -60)) / 10.0) * 10) % 360;
                values["turn"] = c6 ? "right" : "left";
                values["heading"] = head.ToString("000", CultureInfo.InvariantCulture);
                WatchCall(f, life, "WATCH.avoidingAction", now, $"traffic alert {c.OtherCallsign}: avoiding action", null,
                    values, null, null, null, 3, u, null);
            }
            else
            {
                // Information units get the Flight Information wording of the traffic call.
                WatchCall(f, life, u.Information ? "WATCH.traffic.fis" : "WATCH.traffic", now,
                    $"traffic information: {c.OtherCallsign} {c.Clock} o'clock {c.DistanceNm:0.0} NM",
                    null, values, null, null, null, 2, u, null);
            }
        }
        // Entries older than three repeat delays are pruned. ToList copies the keys first, because
        // the dictionary cannot be changed while it is being enumerated.
        foreach (var k in w.TrafficSaid.Where(kv => now - kv.Value > Scaled(TrafficRepeat, f) * 3).Select(kv => kv.Key).ToList())
        {
            w.TrafficSaid.Remove(k);
        }
    }

    /// <summary>The expect follow-up: when the expected time of a crossing call has come, the
    /// crossing is decided again: either the crossing clearance or a new hold.</summary>
    private void ExpectFollowUp(Flight f, RadioLife life, DateTime now)
    {
        // This runs only in CrossingCall, with an expected time that has arrived and a known
        // crossing unit.
        if (life.State != RadioState.CrossingCall || life.ExpectAtUtc is not { } at || now < at || life.CrossingAgent is not { } key)
        {
            return;
        }
        // The expected time is cleared first, so the follow-up fires once; a new hold has to set
        // it again.
        life.ExpectAtUtc = null;
        // The fresh decision is reduced to two outcomes: a hold becomes XING.hold.again and
        // anything else becomes XING.cleared, both sent unsolicited.
        var d = CrossingDecision(f, life, Agent(key), now);
        d = d with
        {
            Template = d.Template == "XING.hold" ? "XING.hold.again" : "XING.cleared",
            Unsolicited = true,
        };
        if (d.Template == "XING.hold.again")
        {
            // The hold is re-spoken from the XING.hold.again template with minutes "two" and the
            // volume taken from the unit part of CrossingKey ("TMA|" when it is null); if the
            // template is missing, the decision's own text is filled instead.
            d = d with
            {
                Spoken = RtfTemplates.Fill(_s.Templates.Get("XING.hold.again")?.Atc ?? d.Spoken,
                    ValuesWith(f, life, Agent(key), "XING.hold.again", new Dictionary<string, string> { ["volume"] = VolumeWord(Regions.Split(life.CrossingKey ?? "TMA|").Unit), ["minutes"] = "two" })),
            };
        }
        Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, key, RadioLife.Name(life.State),
            template: d.Template, note: "expect follow-up");
        RecordDebrief(f, life, "watchdog", "expect follow-up: " + (d.Template == "XING.cleared" ? "the crossing clearance" : "a new expect"), template: d.Template, unit: key);
        Queue(f, life, Agent(key), d, now, 0);
    }

    private Dictionary<string, string> ValuesWith(Flight f, RadioLife life, UnitAgent agent, string templateId, Dictionary<string, string> extra)
    {
        // The base values come from ValuesFor, and the extra entries overwrite any value under the
        // same key.
        var v = ValuesFor(f, life, agent, templateId);
        foreach (var (k, val) in extra)
        {
            v[k] = val;
        }
        return v;
    }

    /// <summary>The touch-and-go follow-up: once away from the runway, without a call back within
    /// the wait, a reminder to report back on the Information.</summary>
    private void TouchGoBack(Flight f, RadioLife life, DateTime now)
    {
        var w = life.Watch;
        if (life.State != RadioState.TouchGoAway)
        {
            // Leaving TouchGoAway clears the away time and the reminder flag for the next touch
            // and go.
            w.TouchGoDoneUtc = null;
            w.TouchGoNagged = false;
            return;
        }
        var a = f.State;
        var tg = -1;
        // The first waypoint flagged TouchGo is the reference. Without one, or before it has been
        // passed (NextIndex <= tg), there is nothing to watch yet.
        for (var i = 0; i < f.Route.Count; i++)
        {
            if (f.Route[i].TouchGo)
            {
                tg = i;
                break;
            }
        }
        if (tg < 0 || f.NextIndex <= tg)
        {
            return;
        }
        var wp = f.Route[tg];
        // Still within 3 NM of the touch-and-go fix: not away yet.
        if (GeoMath.DistanceNm(a.Latitude, a.Longitude, wp.Lat, wp.Lon) < 3)
        {
            return;
        }
        // The away time is fixed once, when the flight first gets 3 NM from the fix.
        w.TouchGoDoneUtc ??= now;
        // No reminder is given if one was already sent, if the pilot has called since leaving, or
        // if the wait has not yet elapsed.
        if (w.TouchGoNagged || life.LastContactUtc > w.TouchGoDoneUtc || now - w.TouchGoDoneUtc.Value < HumanWait(TouchGoBackWait, f, PilotCall))
        {
            return;
        }
        // The flag is set before either branch, so only one reminder or side message is given per
        // touch and go.
        w.TouchGoNagged = true;
        var fis = FisAt(f);
        var c1 = AgentOnCom1(f);
        // The reminder is spoken only when the COM1 unit is the Information itself, compared
        // without regard to case.
        if (c1 != null && c1.Key.Equals(fis.Key, StringComparison.OrdinalIgnoreCase))
        {
            WatchCall(f, life, "WATCH.radioCheck", now, "no back-on-frequency call after the touch and go",
                new[] { "E-E5" }, null, null, null, null, 1, c1,
                $"report back on {fis.Frequency} after the touch and go [E-E5]");
        }
        else
        {
            // The pilot is not on the Information frequency: a side message, no pilot prompt.
            SetFeedback(life, $"report back on {fis.Frequency} {fis.Name} after the touch and go [E-E5]", now);
            RecordDebrief(f, life, "watchdog", "no back-on-frequency call after the touch and go", rules: ["E-E5"], template: "WATCH.radioCheck", unit: fis.Key);
            Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, fis.Key, RadioLife.Name(life.State),
                note: "touch and go done, not back on the Information (side message only: not on its frequency)");
        }
    }

    /// <summary>Another aircraft on the runway (on the ground, within 1 NM, moving or rolling out)?</summary>
    private bool RunwayOccupied(Flight f, string icao)
    {
        // The aerodrome reference point stands for the runway, so an unknown aerodrome never
        // reports the runway as occupied.
        var fld = Field(icao);
        if (fld == null)
        {
            return false;
        }
        return _fm.FlightsIn(Room.Id).Any(o =>
        {
            if (o.Id == f.Id)
            {
                return false;
            }
            var o2 = o.State;
            if (o2 == null || !o2.OnGround || GeoMath.DistanceNm(o2.Latitude, o2.Longitude, fld.Lat, fld.Lon) >= 1)
            {
                return false;
            }
            // A flight on the ground within 1 NM counts if it moves faster than 5 kt, or if it is
            // lined up, rolling for take-off or rolling out, even when slow.
            return o2.GroundSpeedKt > 5 || o.GroundState is GroundState.LinedUp or GroundState.TakeOffRoll or GroundState.RollOut;
        });
    }

    /// <summary>The circuit number: 1 + the other aircraft airborne within 4 NM, or 2.</summary>
    private int CircuitNumber(Flight f, string icao)
    {
        var fld = Field(icao);
        if (fld == null)
        {
            // For an unknown aerodrome the number defaults to 2.
            return 2;
        }
        // Other airborne flights within 4 NM each add one, so two of them make this flight number
        // 3; flights with no state are not counted.
        return 1 + _fm.FlightsIn(Room.Id).Count(o =>
        {
            if (o.Id == f.Id)
            {
                return false;
            }
            var o2 = o.State;
            return o2 != null && !o2.OnGround && GeoMath.DistanceNm(o2.Latitude, o2.Longitude, fld.Lat, fld.Lon) < 4;
        });
    }

    /// <summary>The runway occupied: in the circuit, on final within 1.5 NM of the landing fix and
    /// another aircraft on the runway, the Tower orders the go-around, the go-around is flown,
    /// then the Tower's go-around-after call is queued.</summary>
    private void GoAroundWatch(Flight f, RadioLife life, DateTime now)
    {
        var w = life.Watch;
        if (life.State != RadioState.Circuit)
        {
            // Leaving the circuit clears the flag, so each new circuit can trigger one go-around.
            w.GoAroundSaid = false;
            return;
        }
        var icao = IcaoOf(f.Destination);
        // The go-around is ordered only once per circuit, and only at Tower aerodromes whose Tower
        // is not staffed by a human.
        if (w.GoAroundSaid || RoleAt(icao) != "TWR" || IsHuman("TWR|" + icao))
        {
            return;
        }
        var a = f.State;
        if (Field(icao) == null || a.OnGround)
        {
            return;
        }
        // Past the end of the route there is no next waypoint, and the pattern test below fails.
        var wp = f.NextIndex < f.Route.Count ? f.Route[f.NextIndex] : null;
        if (f.Model?.OnFinal != true || wp is not (SimWaypoint { Land: true } or SimWaypoint { TouchGo: true }) || GeoMath.DistanceNm(a.Latitude, a.Longitude, wp.Lat, wp.Lon) >= 1.5 || !RunwayOccupied(f, icao))
        {
            return;
        }
        // The flag and time are set before the instruction and the forced go-around, so later
        // passes in this circuit do nothing.
        w.GoAroundSaid = true;
        w.GoAroundUtc = now;
        var unit = Agent("TWR|" + icao);
        WatchCall(f, life, "TWR.arrival.goaround", now, "runway occupied: go around", null, default, default, null, null, 3, unit);
        _fm.GoAround(f.Id, out _, true);
        // The circuit number is computed now, and the follow-up call is validated and queued for
        // the scaled 10 s after the instruction.
        var d = Build(f, life, unit, "TWR.arrival.goaround.after", new Dictionary<string, string>
        {
            ["number"] = CircuitNumber(f, icao).ToString(CultureInfo.InvariantCulture),
            ["rwy"] = life.ArrivalRunway,
        }, "unsolicited") with { Unsolicited = true };
        Validate(f, life, unit, d);
        unit.Enqueue(new UnitAgent.Transmission(d, SpokenSpeed.Normal, now + Scaled(TimeSpan.FromSeconds(10), f), f, 2, now));
    }

    /// <summary>Departed without the ground procedure: the pending call is dropped, the event
    /// recorded and the radio life moved to the departure state of the aerodrome's role.</summary>
    public void OnDepartedWithoutGround(Flight f)
    {
        lock (_gate)
        {
            var now = Clock();
            var life = LifeFor(f);
            var icao = IcaoOf(f.Departure);
            // The pending call is dropped, since the clearance it led to has been skipped.
            life.Pending = null;
            life.PendingSinceUtc = null;
            RecordDebrief(f, life, "event", "departed without the ground procedure", feedback: "the taxi and the take-off clearance were skipped (CLEAR FOR TAKEOFF)", unit: life.UnitKey ?? "TWR|" + icao);
            Log.Write(Room.Code, "state", f.Id, f.Callsign, life.UnitKey, RadioLife.Name(life.State), note: "departed without the ground procedure");
            f.AddEvent("AI", "departed without the ground procedure", "CTR|" + icao);
            // Only ground or departure states are moved. AFIS aerodromes go to AfisDeparture, AD
            // aerodromes to BlindDeparture, and any other role to Departure.
            if (life.State is RadioState.Parked or RadioState.Delivery or RadioState.Taxiing or RadioState.Departure or RadioState.AfisDeparture)
            {
                Move(f, life, RoleAt(icao) switch { "AFIS" => RadioState.AfisDeparture, "AD" => RadioState.BlindDeparture, _ => RadioState.Departure },
                    now, "departed without the ground procedure");
            }
        }
    }

    /// <summary>The go-around, pilot's or Tower-induced: logged; when flown by the pilot, back to
    /// the circuit and the Tower acknowledges with the circuit number.</summary>
    public void OnGoAround(Flight f, bool byPilot)
    {
        lock (_gate)
        {
            var now = Clock();
            var life = LifeFor(f);
            var icao = IcaoOf(f.Destination);
            f.AddEvent("AI", byPilot ? "going around (pilot)" : "going around (Tower)", life.ClearanceKey);
            Log.Write(Room.Code, "goaround", f.Id, f.Callsign, life.UnitKey, RadioLife.Name(life.State), note: byPilot ? "pilot's go-around" : "the Tower's go-around");
            // A go-around ordered by the Tower is only logged here.
            if (!byPilot)
            {
                return;
            }
            RecordDebrief(f, life, "event", "go-around flown", template: "TWR.arrival.goaround.ack", unit: life.UnitKey);
            // From Inbound, Vacate or Landed the life returns to Circuit; a life already in
            // Circuit stays there.
            if (life.State is RadioState.Inbound or RadioState.Vacate or RadioState.Landed)
            {
                Move(f, life, RadioState.Circuit, now, "go-around");
            }
            // The acknowledgement with the circuit number is sent only at Tower aerodromes not
            // staffed by a human, and only once the life is in Circuit.
            if (RoleAt(icao) == "TWR" && life.State == RadioState.Circuit && !IsHuman("TWR|" + icao))
            {
                var unit = Agent("TWR|" + icao);
                Unsolicited(f, life, unit, "TWR.arrival.goaround.ack", now,
                    extra: new Dictionary<string, string> { ["number"] = CircuitNumber(f, icao).ToString(CultureInfo.InvariantCulture), ["rwy"] = life.ArrivalRunway });
            }
        }
    }
}
