using System.Globalization;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    /// <summary>the nearest suitable aerodrome for the flight's current position
    /// (position-based, heliports excluded), with its distance and bearing from the aircraft</summary>
    private (string Icao, int Distance, string Direction)? NearestSuitable(Flight f)
    {
        var pos = f.State;
        if (pos is null)
        {
            return null;
        }
        // The first entry from the lookup that is not a heliport is taken.
        foreach (var (field, dist, bearing) in _aerodromes.Nearest(pos.Latitude, pos.Longitude, 80, 25))
        {
            if (!field.IsHeliport)
            {
                // The distance is rounded to whole NM, never below 1. For example, 0.4 NM gives 1
                // and 12.6 NM gives 13.
                return (SpokenAerodrome(field.Icao), Math.Max(1, (int)Math.Round(dist)), Cardinal(bearing));
            }
        }
        // This is also null when the lookup yields only heliports or nothing.
        return null;
    }

    /// <summary>the emergency protocol (AI-DESIGN.md G6), deterministic: MAYDAY / PAN PAN at
    /// any point of the flight, cancellation and downgrade, the 7700 announcement, minimum
    /// fuel (recorded, never promoted to an emergency state by itself), the TCAS report and
    /// the follow-up (nearest suitable aerodrome, endurance and persons on board - the plain
    /// word is "persons", [CH-15]). Returns false when nothing in the phrase is handled here
    /// so the generic priority ladder takes over.</summary>
    private bool EmergencyDecision(Flight f, RadioLife life, UnitAgent agent, string t, DateTime now, out Decision? d)
    {
        var decision = EmergencyDecisionCore(f, life, agent, t, now);
        // SilenceDecision is a sentinel. It counts as handled (true), but the caller gets no
        // decision, so nothing is said. A plain null means the phrase is not handled here.
        d = ReferenceEquals(decision, SilenceDecision) ? null : decision;
        return decision is not null;
    }

    private Decision? EmergencyDecisionCore(Flight f, RadioLife life, UnitAgent agent, string t, DateTime now)
    {
        var mayday = Has(t, @"\bmayday\b");
        var panpan = Has(t, @"\bpan\s*pan\b");
        // This matches "cancel" and "cancelling".
        var cancel = Has(t, @"\bcancel(ling)?\b");
        // unlawful interference confirmed: single discreet call, then silence
        // (AI-DESIGN.md G4, [E-X6]); the squawk already announces the emergency
        if (life.Unlawful && Has(t, @"\bsquawking\s+7500\b"))
        {
            Log.Write(Room.Code, "emergency", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), text: t,
                note: "7500 confirmed: silence");
            return SilenceDecision;
        }

        // distress traffic ended: the distress is withdrawn (AI-DESIGN.md G6,
        // [E-X9]); checked before the MAYDAY rule so a cancelling MAYDAY call
        // is not taken as a new distress
        if ((mayday && cancel) || Has(t, @"\bcancel\s+distress\b") || Has(t, @"\bdistress traffic ended\b"))
        {
            life.Emergency = null;
            // Only the 7700 set by the protocol is withdrawn. Any other assigned code is kept.
            if (f.AssignedSquawk == 7700)
            {
                _fm.AssignSquawk(f.Id, null);
            }
            RecordDebrief(f, life, "emergency", "MAYDAY cancelled: distress traffic ended",
                template: "EMERG.mayday.cancel", unit: agent.Key);
            f.AddEvent("EMERG", "MAYDAY cancelled", life.ClearanceKey);
            return Build(f, life, agent, "EMERG.mayday.cancel",
                null, "emergency", null, null, null, null, null, null, null, null,
                null, null, null, null);
        }

        // A downgrade applies only to a running MAYDAY. Otherwise the phrase falls through to the
        // rules below.
        if (Has(t, @"\bdowngrade\b"))
        {
            var em = life.Emergency;
            if (em is not null && em.Kind == "MAYDAY")
            {
                em.Kind = "PAN";
                // [E-X10]
                RecordDebrief(f, life, "emergency", "distress downgraded to urgency (PAN PAN)",
                    template: "EMERG.pan.downgrade", unit: agent.Key);
                return Build(f, life, agent, "EMERG.pan.downgrade",
                    null, "emergency", null, null, null, null, null, null, null, null,
                    null, null, null, null);
            }
        }

        if (mayday)
        {
            // [E-X3]
            var wasPan = life.Emergency?.Kind == "PAN";
            life.Emergency = new EmergencyState("MAYDAY", agent.Key, now);
            f.AddEvent("EMERG", wasPan ? "PAN PAN escalated to MAYDAY" : "MAYDAY declared", life.ClearanceKey);
            RecordDebrief(f, life, "emergency", wasPan ? "PAN PAN escalated to MAYDAY" : "MAYDAY declared",
                template: "EMERG.mayday", unit: agent.Key);
            Log.Write(Room.Code, "emergency", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), text: t,
                note: "MAYDAY: frequency quiet");
            // The Tower rule is checked before the squawk rules, so a Tower never assigns 7700.
            if (agent.Role == "TWR" && life.State is RadioState.ArrivalCall or RadioState.Inbound
                or RadioState.Circuit)
            {
                // a Tower with the flight in its circuit answers without a squawk
                return Build(f, life, agent, "EMERG.mayday.tower", null, "emergency", kindOverride: "EMERGENCY");
            }
            // The && binds tighter than the ||. No 7700 is assigned when the flight already
            // squawks 7700, or when it has a different assigned code, which it keeps. Only a
            // flight with no assigned code, or one assigned 7700 but not squawking it, is told to
            // squawk 7700.
            if (f.Squawk == 7700 || f.AssignedSquawk is { } assigned && assigned != 7700)
            {
                return Build(f, life, agent, "EMERG.mayday.squawking", null, "emergency", kindOverride: "EMERGENCY");
            }
            return Build(f, life, agent, "EMERG.mayday", null, "emergency", squawk: 7700, kindOverride: "EMERGENCY");
        }
        if (panpan)
        {
            // "pan pan cancel" reaches the cancellation only here. The rule at the top needs
            // "mayday" together with "cancel".
            if (cancel)
            {
                life.Emergency = null;
                if (f.AssignedSquawk == 7700)
                {
                    _fm.AssignSquawk(f.Id, null);
                }
                RecordDebrief(f, life, "emergency", "PAN PAN cancelled", template: "EMERG.pan.cancel",
                    unit: agent.Key);
                f.AddEvent("EMERG", "PAN PAN cancelled", life.ClearanceKey);
                return Build(f, life, agent, "EMERG.pan.cancel",
                    null, "emergency", null, null, null, null, null, null, null, null,
                    null, null, null, null);
            }
            // With no "downgrade" word, a PAN PAN call replaces a running MAYDAY with a fresh PAN
            // state.
            life.Emergency = new EmergencyState("PAN", agent.Key, now);
            f.AddEvent("EMERG", "PAN PAN declared", life.ClearanceKey);
            RecordDebrief(f, life, "emergency", "PAN PAN declared", template: "EMERG.pan", unit: agent.Key);
            Log.Write(Room.Code, "emergency", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), text: t,
                note: "PAN PAN: frequency quiet");
            return Build(f, life, agent, "EMERG.pan", null, "emergency");
        }
        // squawk 7700 announced in the call: the second entry point of the protocol
        // (a flight that sets 7700 without a call is caught by SpecialCodes)
        if (Has(t, @"\bsquawking\s+7700\b") && life.Emergency is null)
        {
            // Step 3 with EnduranceAsked set means EmergencyFollowUp, which requires Step 2, never
            // asks for endurance for this entry point.
            life.Emergency = new EmergencyState("MAYDAY", agent.Key, now)
            {
                // [E-X2]
                Step = 3,
                EnduranceAsked = true
            };
            f.AddEvent("EMERG", "squawk 7700 announced", life.ClearanceKey);
            RecordDebrief(f, life, "emergency", "squawk 7700 announced",
                "declare MAYDAY three times with the nature of the emergency [E-X2]", ["E-X2"],
                template: "EMERG.7700.fis", unit: agent.Key);
            return Build(f, life, agent, agent.Information ? "EMERG.7700.fis" : "EMERG.7700", null, "emergency");
        }
        // minimum fuel received (AI-DESIGN.md G5, [E-X1]): a deterministic ack that
        // states the expected delay (the expect time when one was given, otherwise a
        // short delay while the destination runway is occupied and the flight is in
        // the circuit or on final); no emergency state is entered
        if (Has(t, @"\bminimum fuel\b"))
        {
            life.MinimumFuel = true;
            f.AddEvent("EMERG", "minimum fuel", life.ClearanceKey);
            int delay;
            if (life.ExpectAtUtc is { } x && x > now)
            {
                // The delay is the minutes to the expect time times Scale(f), rounded up and at
                // least 1. For example, 2.2 minutes at a scale of 1 gives 3, and 0.1 minutes gives
                // 1.
                delay = Math.Max(1, (int)Math.Ceiling((x - now).TotalMinutes * Scale(f)));
            }
            else
            {
                // This is a fixed 3-minute delay. Without an expect time and an occupied runway in
                // the circuit or on final, it is 0 and a plain acknowledgement is sent.
                delay = RunwayOccupied(f, IcaoOf(f.Destination))
                        && life.State is RadioState.Inbound or RadioState.Circuit
                    ? 3
                    : 0;
            }
            RecordDebrief(f, life, "emergency", "minimum fuel declared (no priority)",
                template: delay > 0 ? "EMERG.minfuel.expect" : "EMERG.minfuel", unit: agent.Key);
            if (delay <= 0)
            {
                return Build(f, life, agent, "EMERG.minfuel", null, "request");
            }
            return Build(f, life, agent, "EMERG.minfuel.expect",
                new Dictionary<string, string> { ["delay"] = delay.ToString(CultureInfo.InvariantCulture) },
                "request", null, null, null, null, null, null, null, null, delay);
        }
        // TCAS resolution reported: acknowledged, the frequency left alone
        // (AI-DESIGN.md G6, [E-X7])
        if (Has(t, @"\btcas\b")
            || Has(t, @"\bclear of conflict\b"))
        {
            f.AddEvent("EMERG", Has(t, @"\bclear of conflict\b") ? "clear of conflict" : "TCAS RA", life.ClearanceKey);
            RecordDebrief(f,
                life,
                "emergency",
                Has(t, @"\bclear of conflict\b")
                    ? "clear of conflict reported"
                    : "TCAS RA reported (the unit says roger only)",
                template: "EMERG.tcas",
                unit: agent.Key);
            return Build(f, life, agent, "EMERG.tcas", null, "emergency");
        }
        var em2 = life.Emergency;
        // Only the unit that took the emergency follows it up. Keys are compared ignoring case.
        if (em2 is not null && em2.Unit.Equals(agent.Key, StringComparison.OrdinalIgnoreCase))
        {
            // This is the first call to this unit after a declaration. The declaring call itself
            // returned earlier.
            if (em2.Step <= 1)
            {
                // the unit has heard the emergency: help alerted, the nearest suitable
                // aerodrome computed from the position, endurance and persons on board
                // asked later (EnduranceAfter)
                em2.Step = 2;
                em2.EnduranceDueUtc = now + Scaled(EnduranceAfter, f);
                var nearest = NearestSuitable(f);
                // When no aerodrome is found, all three values are null.
                var vars = new Dictionary<string, string>
                {
                    ["nearest"] = nearest?.Icao, ["distance"] = nearest?.Distance.ToString(CultureInfo.InvariantCulture),
                    ["direction"] = nearest?.Direction
                };
                RecordDebrief(f,
                    life,
                    "emergency",
                    "assistance: " + (nearest is { } n ? $"nearest suitable aerodrome {n.Icao}, {n.Distance} NM {n.Direction}" : "no aerodrome nearby") + ", emergency services alerted",
                    template: "EMERG.assist",
                    unit: agent.Key);
                return Build(f,
                    life,
                    agent,
                    em2.Kind == "PAN" ? "EMERG.pan.alerted" : "EMERG.assist",
                    vars,
                    "emergency");
            }
            if (Has(t, @"\bendurance\b|\bpersons on board\b|\bpeople on board\b|\bsouls\b"))
            {
                em2.EnduranceKnown = true;
                // Max keeps a later step from being set back to 3.
                em2.Step = Math.Max(em2.Step, 3);
                if (Has(t, @"\bsouls\b"))
                {
                    // Only the feedback notes the wording. The endurance is still taken as given.
                    life.GradeFeedback = "persons on board, never 'souls' [CH-15]";
                }
                return Build(f, life, agent, "EMERG.roger", null, "emergency");
            }
            // The regex has no closing \b on "intention" and "divert", so "intentions" and
            // "diverting" also match.
            if (Has(t, @"\bintention|\bforced landing\b|\bdivert|\blanding\b"))
            {
                return Build(f, life, agent, "EMERG.roger", null, "emergency");
            }
        }
        // Null means not handled, and the generic ladder answers.
        return null;
    }

    /// <summary>A pilot key-up: recorded as radio-loss evidence and checked against a
    /// distress running on the unit the flight listens to.</summary>
    public bool OnKeyed(
        Flight f,
        double? freqMhz)
    {
        // This lock serialises key-ups with the rest of the controller state.
        lock (_gate)
        {
            // the pilot's radio key-ups feed the radio-loss evidence (AI-DESIGN.md F4)
            var life = LifeOf(f.Id);
            if (life is not null)
            {
                life.PilotKeyedUtc = Clock();
            }
            // the misusage watchdog compares pilot key-ups with the unit the
            // flight listens on, not with every controller on the frequency
            var agent = freqMhz is { } freq
                ? AgentOnFrequency(f, freq) ?? AgentOnCom1(f)
                : AgentOnCom1(f);
            // With no unit, or a blind one, no misusage is judged.
            if (agent is null || agent.Blind)
            {
                return false;
            }

            // a key-up while another flight is in distress is radio misusage: one
            // corrective call, then the silence holds (AI-DESIGN.md G4, [E-X5])
            return StopTransmitting(f, agent, Clock());
        }
    }

    /// <summary>the stop-transmitting misusage hook (AI-DESIGN.md G7, [E-X5]): a
    /// transmission by this unit while another flight is in distress draws one corrective
    /// call and arms the silence; false when nothing applies</summary>
    private bool StopTransmitting(Flight f, UnitAgent agent, DateTime now)
    {
        // Only a MAYDAY silences the frequency. A PAN running on the unit draws no
        // stop-transmitting call.
        if (DistressOn(agent, f.Id) is not (var src, { Kind: "MAYDAY" }))
        {
            return false;
        }
        var life = LifeFor(f);
        SetFeedback(life,
            $"{src.Callsign} is in distress on this frequency: stop transmitting unless you can help [E-X5]",
            now);
        RecordDebrief(f, life, "watchdog", $"transmitted during {src.Callsign}'s distress",
            "every other station stops transmitting during a MAYDAY [E-X5]", ["E-X5"],
            template: "EMERG.stopTransmitting", unit: agent.Key);
        // the corrective call is not repeated within StopTransmittingRepeat
        if (agent.LastStopUtc is { } last && now - last < Scaled(StopTransmittingRepeat, f))
        {
            // This returns true even when the call is suppressed, so the key-up still counts as
            // handled.
            return true;
        }
        agent.LastStopUtc = now;
        var d = Build(f, life, agent, "EMERG.stopTransmitting",
            null, "unsolicited", null, null, null, null, null, null, null, null, null,
            "EMERGENCY", null, null, null) with
        {
            Unsolicited = true
        };
        Log.Write(Room.Code,
            "emergency",
            f.Id,
            f.Callsign,
            agent.Key,
            RadioLife.Name(life.State),
            note: $"all stations, stop transmitting: {src.Callsign} in distress");
        Queue(f, life, agent, d, now, 4);
        return true;
    }

    /// <summary>the follow-up protocol reminder (AI-DESIGN.md G6): once the endurance
    /// time is due and still unknown, the unit in charge asks for endurance and persons
    /// on board</summary>
    private void EmergencyFollowUp(Flight f, RadioLife life, DateTime now)
    {
        var em = life.Emergency;
        if (em is not null && em is { Step: 2, EnduranceAsked: false } && em.EnduranceKnown == false
            && em.EnduranceDueUtc is { } due && now >= due)
        {
            // The state advances before the human check. A unit run by a person is never reminded
            // again, and the question is left to that person.
            em.EnduranceAsked = true;
            em.Step = 3;
            var unit = Agent(em.Unit);
            if (IsHuman(unit.Key))
            {
                return;
            }
            // [E-X2]
            RecordDebrief(f, life, "emergency", "endurance and persons on board asked",
                template: "EMERG.endurance", unit: unit.Key);
            Unsolicited(f, life, unit, "EMERG.endurance", now);
        }
    }

    /// <summary>special transponder codes (AI-DESIGN.md G4): 7600 is the
    /// radio communication failure procedure (transmit blind twice, squawk 7600,
    /// watch the Tower's light signals); 7500 triggers one discreet check and
    /// then silence; 7700 set without a call enters the emergency state when a
    /// Tower or Approach unit is in charge, otherwise the pilot is told to
    /// announce it (AI-DESIGN.md G6)</summary>
    private void SpecialCodes(Flight f, RadioLife life, DateTime now)
    {
        var watch = life.Watch;
        var sq = f.Squawk;
        var prev = watch.LastSquawk;
        // The new code is stored before the comparison, so each change is handled exactly once. A
        // code that is held is not handled again on later ticks.
        watch.LastSquawk = sq;
        if (sq == prev)
        {
            return;
        }
        var dep = IcaoOf(f.Departure);
        var dest = IcaoOf(f.Destination);
        // the failure is over: the light signal is withdrawn
        if (prev == 7600 && sq != 7600 && life.RadioFailure)
        {
            life.RadioFailure = false;
            life.Light = null;
            f.AddEvent("AI", "radio failure over: squawk " + sq.ToString("D4"), life.ClearanceKey);
            Log.Write(Room.Code, "emergency", f.Id, f.Callsign, life.UnitKey, RadioLife.Name(life.State),
                note: "7600 removed");
        }
        // a squawk change clears a confirmed unlawful interference
        if (prev == 7500 && sq != 7500)
        {
            life.Unlawful = false;
            life.Silent = false;
        }
        switch (sq)
        {
            // While RadioFailure is set, 7600 is not processed again. It is reset only when the
            // code leaves 7600.
            case 7600 when !life.RadioFailure:
                life.RadioFailure = true;
                f.AddEvent("EMERG", "RADIO FAILURE: squawk 7600", life.ClearanceKey);
                // light signals come only from a Tower that actually sees the
                // aircraft: one within 15 NM of the aircraft, not of its field
                var visual = new[] { dest, dep }.FirstOrDefault(icao =>
                    icao is not null && RoleAt(icao) == "TWR" && Field(icao) is { HasPosition: true } af
                    && f.State is { } p0 && GeoMath.DistanceNm(p0.Latitude, p0.Longitude, af.Lat, af.Lon) < 15 && !IsHuman("TWR|" + icao));
                RecordDebrief(f,
                    life,
                    "emergency",
                    "radio failure (7600): transmit blind twice, continue VMC to the nearest suitable aerodrome"
                    + (visual is null ? "" : ", watch for the Tower's light signals"),
                    template: visual is null ? "EMERG.7600" : "EMERG.7600.tower");
                Log.Write(Room.Code, "emergency", f.Id, f.Callsign, life.UnitKey, RadioLife.Name(life.State),
                    note: "7600: the calls of the aircraft are logged, never answered"
                                + (visual is null ? "" : "; light signals from " + visual));
                SetFeedback(life,
                    "radio failure: transmit blind (twice, \"transmitting blind\"), squawk 7600, continue in VMC"
                    + (visual is null ? "" : " and watch for the light signals of " + SpokenAerodrome(visual) + " Tower"),
                    now);
                if (visual is null)
                {
                    // no Tower in sight of the aircraft: the unit the flight
                    // was calling publishes the failure
                    var caller = CallerFor(f, life);
                    if (caller is not null && !IsHuman(caller.Key))
                    {
                        Unsolicited(f, life, caller, "EMERG.7600", now);
                    }
                }
                else
                {
                    // the Tower publishes the failure with the runway in use
                    var card = CardOf(visual, visual == dest ? life.ArrivalRunway : life.DepartureRunway);
                    // The runway the flight was given is preferred. The card's runway is used only
                    // when none was given.
                    Unsolicited(f, life, Agent("TWR|" + visual), "EMERG.7600.tower", now,
                        extra: new Dictionary<string, string> { ["rwy"] = (visual == dest ? life.ArrivalRunway : life.DepartureRunway) ?? card.Runway });
                }
                // the Tower's eye sees the code at once
                LightSignals(f, life, now);
                break;
            case 7500:
                {
                    if (!life.Unlawful)
                    {
                        // The silence holds until the squawk leaves 7500, which clears Unlawful
                        // and Silent.
                        life.Unlawful = true;
                        f.AddEvent("EMERG", "squawk 7500 (unlawful interference)", life.ClearanceKey);
                        RecordDebrief(f, life, "emergency", "squawk 7500: one discreet check, then silence",
                            template: "EMERG.7500");
                        // one discreet check, then silence (AI-DESIGN.md G4, [E-X6])
                        WatchCall(f, life, "EMERG.7500", now, "squawk 7500: confirm squawk");
                        life.Silent = true;
                    }

                    break;
                }
            // Case order matters. Only a TWR, APP or ALPS caller enters the emergency. Any other
            // caller leads to the next case, which gives feedback only and leaves Emergency null.
            case 7700 when life.Emergency is null && CallerFor(f, life) is { Role: "TWR" or "APP" or "ALPS" } caller:
                // the observed change counts as the call that announces it
                life.Emergency = new EmergencyState("MAYDAY", caller.Key, now);
                f.AddEvent("EMERG", "squawk 7700 observed", life.ClearanceKey);
                RecordDebrief(f, life, "emergency", "squawk 7700 observed without a call",
                    "declare the emergency on the frequency as well (MAYDAY ×3, the nature, the intentions) [E-X2]", ["E-X2"],
                    template: "EMERG.7700", unit: caller.Key);
                Unsolicited(f, life, caller, "EMERG.7700", now, null, null, null, null, 4);
                break;
            case 7700 when life.Emergency is null:
                SetFeedback(life,
                    "squawk 7700 set: the Information has no radar, announce it (MAYDAY ×3 or \"squawking 7700\") [E-X2]",
                    now);
                break;
        }
    }

    /// <summary>The light signals of a radio failure ([A-F1]) from the Tower of the
    /// departure or destination field within 6 NM of the aircraft: airborne on final
    /// within 4 NM it is red ("give way to other aircraft and continue circling") while
    /// the runway is occupied, otherwise green ("cleared to land"); any other airborne
    /// flight gets flashing green ("return for landing"); a landed flight gets flashing
    /// green ("cleared to taxi"); a flight at the holding point or lining up gets red
    /// ("stop") while the runway is occupied, otherwise green ("cleared for take-off");
    /// any other flight on the ground gets flashing green ("cleared to taxi"). The
    /// signal is recorded only when it changes.</summary>
    private void LightSignals(Flight f, RadioLife life, DateTime now)
    {
        var pos = f.State!;
        var dep = IcaoOf(f.Departure);
        var dest = IcaoOf(f.Destination);
        String? field = null;
        var best = double.MaxValue;
        foreach (var aerodrome in new[] { dest, dep })
        {
            if (aerodrome is null || RoleAt(aerodrome) != "TWR")
            {
                continue;
            }
            if (Field(aerodrome) is not { HasPosition: true } af)
            {
                continue;
            }
            var dist = GeoMath.DistanceNm(pos.Latitude, pos.Longitude, af.Lat, af.Lon);
            // The strict < keeps the destination when both fields are at the same distance.
            if (dist < 6 && dist < best)
            {
                field = aerodrome;
                best = dist;
            }
        }
        LightSignal? light = null;
        if (field is not null)
        {
            var occupied = RunwayOccupied(f, field);
            if (!pos.OnGround && Airborne(f))
            {
                // "On final" needs the model to say so and the field to be under 4 NM. Any other
                // airborne case gets flashing green.
                light = f.Model?.OnFinal == true && best < 4
                    ? occupied
                        ? new LightSignal("red", false, "give way to other aircraft and continue circling", field, now)
                        : new LightSignal("green", false, "cleared to land", field, now)
                    : new LightSignal("green", true, "return for landing", field, now);
            }
            else if (f.Landed || life.State is RadioState.Landed or RadioState.Vacate)
            {
                light = new LightSignal("green", true, "cleared to taxi", field, now);
            }
            else if (f.GroundState is GroundState.Holding or GroundState.LiningUp or GroundState.LinedUp)
            {
                light = occupied
                    ? new LightSignal("red", false, "stop", field, now)
                    : new LightSignal("green", false, "cleared for take-off", field, now);
            }
            else
            {
                light = new LightSignal("green", true, "cleared to taxi", field, now);
            }
        }
        // Only color, flashing and aerodrome are compared. A change of text that keeps all three,
        // such as steady green "cleared to land" to steady green "cleared for take-off" at the
        // same field, is neither stored nor recorded.
        if (light?.Color == life.Light?.Color && light?.Flashing == life.Light?.Flashing && light?.Aerodrome == life.Light?.Aerodrome)
        {
            return;
        }
        // A null is stored as well. Leaving the 6 NM range or losing the TWR field clears the
        // signal without an event.
        life.Light = light;
        if (light is null)
        {
            return;
        }
        f.AddEvent("AI", SpokenAerodrome(light.Aerodrome) + " Tower light signal: " + light.Text, "TWR|" + light.Aerodrome);
        Log.Write(Room.Code, "light", f.Id, f.Callsign, "TWR|" + light.Aerodrome, RadioLife.Name(life.State),
            note: light.Text);
        // [E-X11]
        RecordDebrief(f, life, "event", "light signal " + light.Text,
            unit: "TWR|" + light.Aerodrome);
    }
}
