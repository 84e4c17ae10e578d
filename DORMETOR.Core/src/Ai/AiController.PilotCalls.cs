using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Sources;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Ai;

/// <summary>Expectation registry, calls, readbacks, repeats and queue tracking.</summary>
public sealed partial class AiController
{
    /// <summary>What the authored rule says this unit expects next, for the flight's state — null when the
    /// unit holds no clearance for it (or the flight has none). Read under the same gate as the answer, so a
    /// progress tick can never slip between the expectation and the call.</summary>
    public AiExpected? ExpectedOf(Flight f)
    {
        lock (_gate) return ExpectedOfLocked(f);
    }

    AiExpected? ExpectedOfLocked(Flight f)
    {
        var life = LifeOf(f.Id);
        if (life?.UnitKey is null) return null;
        var rule = life.Rule;
        if (rule.Expected.Length == 0) return null;
        UnitAgent? agent = Agent(life.UnitKey);
        // On the ground the place keys the one expectation that fits it, whatever the state says; a place
        // with no expectation has none at all.
        var model = f.Model?.Ground;
        if (model is not null && model.OnGroundPhase)
        {
            var gate = GroundRules.PlaceOf(model) switch {
                GroundPlace.Stand when !model.HasClearance && !model.AfterLanding => "GND.taxi",
                GroundPlace.HoldShort => "GND.taxi.crossing",
                GroundPlace.Taxiing or GroundPlace.Intermediate when !model.AfterLanding
                    && model.AtHoldShort(60d) is not null => "GND.taxi.crossing",
                GroundPlace.HoldingPoint when !model.TakeOffCleared && life.State == RadioState.HoldingPoint
                    => "TWR.departure.ready",
                GroundPlace.Vacated when model.ClearanceKind != "taxiIn" => "GND.taxi.parking",
                _ => null,
            };
            if (gate is null) return null;
            // The single ground expectation replaces the rule's list, so the ordering below only
            // sees it.
            rule = rule with { Expected = [gate] };
        }
        // Ordering keeps the list non-empty: it either moves one listed id to the front, prepends
        // one, or returns a single id, so index 0 below is always present.
        rule = rule with { Expected = OrderedExpected(life, rule.Expected) };
        var values = ValuesFor(f, life, agent, rule.Expected[0]);
        // A touch-and-go away that is done, or whose unit is back on COM1, is offered the blind
        // return call instead; the values are still those of the first ordered expectation.
        var expected = (life.State == RadioState.TouchGoAway && (life.Watch.TouchGoDoneUtc is not null
                || AgentOnCom1(f)?.Key.Equals(life.UnitKey, StringComparison.OrdinalIgnoreCase) == true))
                ? "BLIND.touchgo.back" : rule.Expected[0];
        var answer = Expectation(life, agent, values, expected);
        if (answer is null) return null;
        // A warned flight that has not asked to cross is offered the "remain clear" answer too.
        if (life.State == RadioState.Warning && !life.CrossingRequested)
        {
            var warned = Expectation(life, agent, values, "FIS.warning.clear", "REMAIN CLEAR");
            if (warned is not null) answer = answer with { Alt = warned };
        }
        // In the circuit the downwind call is offered beside the expected one.
        if (life.State == RadioState.Circuit)
        {
            var downwind = Expectation(life, agent, values, "TWR.arrival.downwind", "DOWNWIND");
            if (downwind is not null) answer = answer with { Alt = downwind };
        }
        return answer;
    }

    /// <summary>The rule's expectations in the order the flight's situation asks for them.</summary>
    private static string[] OrderedExpected(RadioLife life, string[] ids)
    {
        // && binds tighter than ||, so a planned touch-and-go that is not yet done counts only
        // while the pilot states no intention or "touch and go"; a stated "touch and go" always
        // counts.
        var touchGoAway = life.Intention == "touch and go"
            || life.TouchGoIcao != null && !life.TouchGoDone && life.Intention is null or "touch and go";
        var want = life.State switch
        {
            RadioState.ArrivalCall when touchGoAway => "TWR.arrival.initial.touchgo",
            RadioState.Circuit when touchGoAway => "TWR.arrival.final.touchgo",
            RadioState.Circuit when life.Intention == "low approach" => "TWR.arrival.final.lowapproach",
            _ => null,
        };
        // A warned flight that asked to cross gets only the handover, whatever the rule lists.
        if (life.State == RadioState.Warning && life.CrossingRequested) return ["FIS.handover"];
        // The touch-and-go away state is left out because it has its own return call.
        if (life.AwayFromFrequency && life.WithFis && life.State != RadioState.TouchGoAway)
            return [.. new[] { "MISC.leave.back" }.Concat(ids)];
        // The situational call moves to the front only when the rule lists it; the length is
        // unchanged, e.g. [A, B, W] becomes [W, A, B].
        if (want is null || !ids.Contains(want)) return ids;
        return [.. new[] { want }.Concat(ids.Where(i => i != want))];
    }

    /// <summary>The flight's state as the pilot sees it. Read under the same gate as the remembered answers,
    /// so a progress tick can never interleave between the state and the decision it produced.</summary>
    public AiFlightView ViewOf(Flight f)
    {
        lock (_gate) return ViewOfLocked(f);
    }

    AiFlightView ViewOfLocked(Flight f)
    {
        var life = LifeFor(f);
        var d = life.LastDecision;
        var current = AgentOnCom1(f);
        var state = RadioLife.Name(life.State);
        // ExpectedOf takes _gate again on the thread that already holds it, which a lock permits.
        var expected = ExpectedOf(f);
        var feedback = life.Feedback;
        var answer = d is null ? null : new AiDecisionView(d.Action.Kind, d.Spoken, d.Template, d.Unit, Agent(d.Unit).Name,
            (life.LastDecisionUtc ?? Clock()).ToString("HH:mm:ss"), Voice, life.LastUnreadable);
        // Pending while a readback is awaited, or for 90 seconds after an answer that needed one.
        var pending = life.Pending is not null
            || d is { MustReadBack: true } && life.LastDecisionUtc is { } t && Clock() - t < TimeSpan.FromSeconds(90);
        return new AiFlightView(
            state, expected, feedback, answer, pending,
            (d is not null && !d.Unsolicited) || life.Pending is not null, current?.Key, current?.Name,
            current is not null && IsHuman(current.Key),
            life.LastHeard, SignalOf(f), life.Light, life.Special, f.Model?.OnFinal ?? false, HasDebrief(f.Id),
            life.Pending?.Readback);
    }

    /// <summary>Whether a transmission reads as setting contact with a unit: an establishing phrase with the
    /// callsign after the unit, and no position report (leaving, final, downwind).</summary>
    static bool IsEstablishingText(string t, string callsign)
        => Establishing.IsMatch(t) && t.Contains(callsign, StringComparison.OrdinalIgnoreCase)
           && !t.TrimStart().StartsWith(callsign, StringComparison.OrdinalIgnoreCase)
           && !t.Contains("leaving", StringComparison.OrdinalIgnoreCase)
           && !t.Contains("final", StringComparison.OrdinalIgnoreCase)
           && !t.Contains("downwind", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a pending clearance is addressed to this unit, exactly or by its aerodrome
    /// (SameAerodromeUnit).</summary>
    static bool AwaitsReadbackFrom(RadioLife life, UnitAgent agent) => life.Pending is { } p
        && (p.Unit.Equals(agent.Key, StringComparison.OrdinalIgnoreCase) || SameAerodromeUnit(p.Unit, agent.Key));

    /// <summary>Whether the call is a tight establishing one: the unit's role words before the callsign, at
    /// most two short callsign fragments after it, and nothing else but fillers and greetings.</summary>
    public bool IsEstablishing(NormalizedCall call, NormalizerContext ctx)
    {
        // An index of zero or below means the callsign opens the call or is absent, so no role
        // words can precede it.
        if (call.Callsign is null || call.CallsignIndex <= 0 || call.Emergency) return false;
        var n = _grader.Normalizer;
        var own = Normalizer.Plain(call.Callsign);
        var roleWords = new HashSet<string>(UnitRoleWords, StringComparer.Ordinal);
        foreach (var u in ctx.Units ?? [])
            foreach (var w in n.Tokenize(u))
                roleWords.Add(w);
        bool roleHeard = call.Unit is not null;
        for (int i = 0; i < call.Tokens.Count; i++)
        {
            var t = call.Tokens[i];
            if (i == call.CallsignIndex || n.IsFiller(t) || GreetingWords.Contains(t)) continue;
            if (i > call.CallsignIndex)
            {
                // Fillers and greetings are skipped before this test, so they may sit anywhere;
                // any other word must be among the two tokens after the callsign (callsign at
                // index 3 allows indices 4 and 5), be four characters at most, and occur in the
                // plain callsign once hyphens are dropped.
                if (i > call.CallsignIndex + 2 || t.Length > 4
                    || !own.Contains(t.Replace("-", ""), StringComparison.Ordinal)) return false;
                continue;
            }
            if (!roleWords.Contains(t)) return false;
            // Words from unit names are tolerated before the callsign, but only a fixed role word,
            // or a recognised unit, makes the call establishing.
            roleHeard |= UnitRoleWords.Contains(t);
        }
        return roleHeard;
    }

    /// <summary>A pilot's call on COM1: decides and queues the answer, or returns null when nobody answers.</summary>
    public Decision? OnCall(Flight f, string unitKey, string text)
    {
        lock (_gate) return OnCallLocked(f, unitKey, text);
    }

    Decision? OnCallLocked(Flight f, string unitKey, string text)
    {
        var now = Clock();
        var life = LifeFor(f);
        // The per-flight call quota: the refusal itself is a row in the log.
        if (!Quotas.Allow(f.Id, "call", FlightQuota.CallsPerHour, now))
        {
            SetFeedback(life, $"too many calls this hour ({FlightQuota.CallsPerHour}): the unit no longer answers this flight for a while", now);
            Log.Write(Room.Code, "budget", f.Id, f.Callsign, null, null, null, null, null, null, null, null, null, null,
                $"flight quota: {FlightQuota.CallsPerHour} calls per hour");
            return null;
        }
        life.LastCall = text;
        life.LastContactUtc = now;
        Budget.Roll(now);
        Budget.CallsThisHour++;
        Budget.CallsTotal++;
        var com1 = AgentOnCom1(f);
        if (com1 is not null && !string.IsNullOrWhiteSpace(text))
            NotePointsNamed(f, life, _grader.Normalizer.Normalize(text, ContextFor(f, com1)), now);
        var key = AlpsCalledKey(life, com1, unitKey, text) ?? AgentKeyOf(unitKey, null);
        life.Remember(now, com1?.Key ?? key, "PILOT", text);
        Log.Write(Room.Code, "call", f.Id, f.Callsign, key, RadioLife.Name(life.State), null, text,
            note: com1 is null ? "nobody on COM1" : "COM1 " + com1.Key);
        // Radio failure is checked before the empty-frequency case, so blind transmissions are
        // logged even with nobody on COM1.
        if (life.RadioFailure) // silence: logged, not answered
        {
            f.AddEvent("AI", "blind transmission logged (radio failure): " + text, life.ClearanceKey);
            Log.Write(Room.Code, "blind", f.Id, f.Callsign, com1?.Key, RadioLife.Name(life.State), null, text,
                note: "radio failure: logged, not answered");
            var claims = text is not null && Has(text, "transmitting blind");
            RecordDebrief(f, life, "event", "blind transmission: " + text,
                claims ? null : "a blind transmission says \"transmitting blind\" and is made twice [E-X12]",
                claims ? null : ["E-X12"], unit: com1?.Key);
            SetFeedback(life, "radio failure: nobody answers; transmit blind twice and watch for the light signals", now);
            return null;
        }
        // A call to an empty frequency: the feedback names the station the flight should tune.
        if (com1 is null)
        {
            var next = life.UnitKey is null ? null : Agent(life.UnitKey);
            SetFeedback(life, next is null
                ? $"nobody listens on {f.Com1Mhz:F3}"
                : $"nobody listens on {f.Com1Mhz:F3}: tune {next.Name} {next.Freq} before the call", now);
            f.AddEvent("AI", $"no answer: nothing on {f.Com1Mhz:F3}", unitKey);
            return null;
        }
        if (!com1.Blind)
        {
            var link = LinkOf(f, com1.Key, Rng);
            // Out of coverage nothing is decided or queued; blind stations skip this check.
            if (!Coverage.Heard(link.Quality, CoverageNow))
            {
                SetFeedback(life, "no reply: you are probably out of range, climb or wait", now);
                f.AddEvent("AI", "no reply from " + com1.Name + ": out of range", life.ClearanceKey);
                Log.Write(Room.Code, "coverage", f.Id, f.Callsign, com1.Key, RadioLife.Name(life.State), null, text,
                    note: $"no contact: q {link.Quality:0.00} (base {link.BaseQuality:0.00}, {link.DistanceNm:0.0} NM, horizon {link.HorizonNm:0} NM, terrain {(double.IsNegativeInfinity(link.ObstructionFt) ? "clear" : link.ObstructionFt.ToString("0") + " ft")}, site {link.Site})");
                return null;
            }
        }
        if (com1.Blind)
        {
            f.AddEvent("AI", "blind call on " + com1.Name + ": nobody answers", life.ClearanceKey);
            Log.Write(Room.Code, "blind", f.Id, f.Callsign, com1.Key, RadioLife.Name(life.State), null, text,
                note: life.State == RadioState.TouchGoAway ? "blind circuit call (touch and go away from the Information)" : null);
            AdvanceBlind(f, life, text, now);
            return null;
        }
        // A mayday on the frequency silences the other traffic; an urgency gets them a standby.
        if (!IsEmergencyText(text) && DistressOn(com1, f.Id) is { } distressed)
        {
            if (distressed.Emergency.Kind == "MAYDAY") { StopTransmitting(f, com1, now); return null; }
            var standby = Build(f, life, com1, "MISC.standby", null, "other",
                feedback: distressed.Flight.Callsign + " has an urgency on this frequency: keep your calls to what is needed");
            Queue(f, life, com1, standby, now);
            return standby;
        }
        FollowFisRegion(f, life, com1);
        // DirectCrossing runs first and may claim the call; only otherwise does a call opening
        // with the station's name count as addressed to it.
        if (DirectCrossing(f, life, com1, text, now))
            key = com1.Key;
        // The call addressed the station by name: it is the station's call.
        else if (text?.StartsWith(com1.Name, StringComparison.OrdinalIgnoreCase) == true) key = com1.Key;
        // Computed after the key may have been reassigned to COM1's unit.
        var own = life.UnitKey is not null && (key.Equals(life.UnitKey, StringComparison.OrdinalIgnoreCase)
            || com1.Key.Equals(life.UnitKey, StringComparison.OrdinalIgnoreCase));
        // Tower and approach of one aerodrome, and emergency calls, are never sent to another
        // frequency.
        if (!key.Equals(com1.Key, StringComparison.OrdinalIgnoreCase)
            && !SameAerodromeUnit(key, com1.Key) && !IsEmergencyText(text))
        {
            // Tuned to the wrong frequency.
            var next = life.UnitKey is not null && !com1.Key.Equals(life.UnitKey, StringComparison.OrdinalIgnoreCase)
                ? Agent(life.UnitKey)! // the reply names the flight's own next station
                : Agent(key)!; // other chatter: the station it should have called
            // When the station to tune is COM1's unit or shares its frequency, no wrong-unit reply
            // is made and the call goes on.
            if (!next.Key.Equals(com1.Key, StringComparison.OrdinalIgnoreCase) && !SameFrequency(next.Freq, com1.Freq))
            {
                var wrong = Build(f, life, com1, "MISC.wrongUnit", new() {
                    ["nextUnit"] = next.Name, ["nextFreq"] = next.Freq},
                    "wrong_unit", contact: ContactOf(next.Key),
                    feedback: $"you called {Agent(key).Name} on {com1.Name}'s frequency: tune {next.Name} {next.Freq}");
                Queue(f, life, com1, wrong, now);
                return wrong;
            }
        }
        if (!own)
        {
            var contact = WrongService(life, com1, text);
            if (contact is not null) return Redirect(f, life, com1, contact, now);
        }
        // Wrong-frequency and wrong-service replies above still go out before a human unit is left
        // to answer.
        if (IsHuman(com1.Key)) // human bank unit: the controller handles it
        {
            Log.Write(Room.Code, "human", f.Id, f.Callsign, com1.Key, RadioLife.Name(life.State), note: "a human controller answers this unit");
            SetFeedback(life, null, now);
            return null;
        }
        // Decide may return null, and then nothing is queued.
        var decision = Decide(f, life, com1, text, now);
        if (decision is null) return null;
        Queue(f, life, com1, decision, now);
        return decision;
    }

    // Tower and approach of the same four-letter aerodrome count as one unit.
    static bool SameAerodromeUnit(string a, string b)
    {
        var (aUnit, aIcao) = Regions.Split(a);
        var (bUnit, bIcao) = Regions.Split(b);
        // The length test stops two keys without a four-letter aerodrome from matching each other;
        // only the pairs TWR/TWR, TWR/APP and APP/APP count.
        return aIcao == bIcao && aIcao.Length == 4 && (aUnit == "TWR" || aUnit == "APP") && (bUnit == "TWR" || bUnit == "APP");
    }

    /// <summary>
    /// MAYDAY and PAN PAN match anywhere in the text; the other phrases only as whole words, all
    /// ignoring case.
    /// </summary>
    static bool IsEmergencyText(string? text)
        => text is not null && (text.Contains("MAYDAY", StringComparison.OrdinalIgnoreCase)
            || text.Contains("PAN PAN", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(text, @"\b(squawking 7700|minimum fuel|tcas|distress)\b", RegexOptions.IgnoreCase));

    /// <summary>The pilot's readback of the pending clearance.</summary>
    public bool OnReadback(Flight f)
    {
        lock (_gate) return OnReadbackLocked(f);
    }

    bool OnReadbackLocked(Flight f)
    {
        var now = Clock();
        var life = LifeFor(f);
        var pending = life.Pending;
        var com1 = AgentOnCom1(f);
        // The range check applies only to a non-blind station; with nothing on COM1 the readback
        // still goes through.
        if (com1 is not null && !com1.Blind && !Heard(f, com1))
        {
            SetFeedback(life, "no reply: you are probably out of range, climb or wait", now);
            return false;
        }
        life.LastContactUtc = now;
        if (pending is null)
        {
            var last = life.LastDecision;
            // A readback of an answer no longer pending is only logged; it changes no state but
            // still reports success.
            if (last is { MustReadBack: true })
            {
                f.AddEvent("AI", "readback: " + string.Join(", ", last.Readback), life.ClearanceKey);
                Log.Write(Room.Code, "readback", f.Id, f.Callsign, last.Unit, RadioLife.Name(life.State), last.Template,
                    note: "readback (not pending)");
                return true;
            }
            return false;
        }
        AcceptReadback(f, life, pending, now, "button");
        return true;
    }

    void AcceptReadback(Flight f, RadioLife life, Decision pending, DateTime now, string how)
    {
        Log.Write(Room.Code, "readback", f.Id, f.Callsign, pending.Unit, RadioLife.Name(life.State), pending.Template,
            string.Join(", ", pending.Readback), note: how);
        f.AddEvent("AI", "readback correct: " + string.Join(", ", pending.Readback), pending.ClearanceUnit ?? life.ClearanceKey);
        // All readback tracking is cleared before the effect and the advance, so the next state
        // starts with no pending clearance.
        life.Pending = null;
        life.PendingSinceUtc = null;
        life.ReadbackNags = 0;
        life.ReadbackAttempts = 0;
        life.CorrectedItems = null;
        life.LateReadback = null;
        life.LateReadbackUntilUtc = null;
        life.RunwayRestates = 0;
        // The clearance is written only at the strict level.
        if (Room.Ai.Level == "strict")
            WriteClearance(f, pending, now);
        RunEffect(f, pending);
        Advance(f, life, pending, now, "readback");
    }

    // Whether a decision carries an actual instruction, rather than a say again, a readback confirmation or a standby.
    internal static bool Substantive(Decision d) => d.Intent != "say_again" && d.Action.Kind != "SAY_AGAIN"
        && d.Template is not ("MISC.readback" or "MISC.sayagain" or "MISC.readback.callsign" or "MISC.sayagain.request"
            or "MISC.stationCalling" or "MISC.voiceBack" or "MISC.unavailable" or "MISC.advancedOff" or "MISC.standby")
        && !Regex.IsMatch(d.Spoken, @"^[^,]+,\s*(read ?back )?correct\.?\s*$", RegexOptions.IgnoreCase);

    // Which decision a "say again" repeats when there is no readback awaiting: after a readback correction
    // the late readback's clearance, otherwise the last substantive answer.
    static Decision? RepeatOf(RadioLife life) => life.Pending ?? (life.LastSubstantive?.Action?.Kind is "READBACK_CORRECTION"
        ? life.LateReadback ?? life.LastSubstantive : life.LastSubstantive) ?? life.LastDecision;

    /// <summary>"Say again" through the pilot's COM1: repeat the last transmission, slower from the second
    /// repeat on. The repeat keeps the unit's pending clearance open.</summary>
    public bool OnSayAgain(Flight f)
    {
        lock (_gate) return OnSayAgainLocked(f, false);
    }

    /// <summary>Repeats the decision; with <paramref name="restate"/> the pending clearance is repeated
    /// because a new request came in while it awaits its readback.</summary>
    bool OnSayAgainLocked(Flight f, bool restate = false)
    {
        var now = Clock();
        var life = LifeFor(f);
        // A restatement repeats only the pending clearance, never an older answer.
        var d = restate ? life.Pending : RepeatOf(life);
        if (d is null) return false;
        var com1 = AgentOnCom1(f);
        if (com1 is not null && !com1.Blind && !Heard(f, com1))
        {
            SetFeedback(life, "no reply: you are probably out of range, climb or wait", now);
            return false;
        }
        life.SayAgainCount++;
        // The count is only ever increased here, so the first repeat is at normal speed and every
        // later one is slow.
        var speed = life.SayAgainCount >= 2 ? SpokenSpeed.Slow : SpokenSpeed.Normal;
        if (life.PendingSinceUtc.HasValue)
        {
            // The readback wait restarts after the repeat's estimated spoken length, and the nag
            // count is cleared.
            life.PendingSinceUtc = now + AudioOf(UnitAgent.EstimateDuration(d.Spoken, speed));
            life.ReadbackNags = 0;
        }
        var unit = Agent(d.Unit);
        Log.Write(Room.Code, "sayagain", f.Id, f.Callsign, d.Unit, RadioLife.Name(life.State), d.Template,
            note: (restate ? "restated (a new request while the clearance awaits its readback): " : "") + Spoken.SpeedName(speed));
        f.AddEvent("CALL", restate ? "clearance repeated (" + Spoken.SpeedName(speed) + ")" : "say again (" + Spoken.SpeedName(speed) + ")",
            d.ClearanceUnit ?? life.ClearanceKey);
        // The unread decision is resent as it stands; any other repeat is unsolicited and carries
        // no next state, handover or feedback, so replaying it cannot move the flight on a second
        // time.
        var repeat = !ReferenceEquals(d, life.Unread)
            ? d with { Unsolicited = true, NextState = null, HandsToFis = false, Feedback = null, Intent = "say_again" }
            : d;
        // Repeats are queued with priority 1, where Queue uses 0 unless told otherwise.
        unit.Enqueue(new UnitAgent.Transmission(repeat, speed, now + Delay(f), f, 1, now, null, null, null, null));
        life.LastContactUtc = now;
        return true;
    }

    // The controller's reaction time, drawn between the configured bounds and scaled with the flight's time scale.
    TimeSpan Delay(Flight f)
    {
        double min = AnswerDelayMin.TotalSeconds;
        // Max is clamped to min; with 2 s and 6 s a draw of 0.5 gives 4 s, and a scale of 2 halves
        // it to 2 s.
        double max = Math.Max(min, AnswerDelayMax.TotalSeconds);
        return TimeSpan.FromSeconds((min + Rng.NextDouble() * (max - min)) / Scale(f));
    }

    void Queue(Flight f, RadioLife life, UnitAgent agent, Decision d, DateTime now, int priority = 0)
    {
        // Guarding and validation happen before the handover purge and the enqueue, so the
        // validator sees the decision that is sent.
        d = GuardSayAgain(f, life, agent, d);
        Validate(f, life, agent, d);
        // A solicited handover supersedes the unsolicited handovers still queued for the same flight.
        if (!d.Unsolicited && d.Action.Kind == "CONTACT")
        {
            // Queued repeats (intent say_again) are kept even when they are unsolicited handovers.
            foreach (var dropped in agent.Drop(q => q.Flight.Id == f.Id && q.Decision.Unsolicited
                && q.Decision.Action.Kind == "CONTACT" && q.Decision.Intent != "say_again"))
                Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), dropped.Decision.Template,
                    note: "dropped: the answer " + d.Template + " hands the flight over");
        }
        agent.Enqueue(new UnitAgent.Transmission(d, SpokenSpeed.Normal, now + Delay(f), f, priority, now, null, null, null, null));
    }

    void Validate(Flight f, RadioLife life, UnitAgent agent, Decision d)
    {
        var problems = Validator.Check(d, ContextOf(f, life, agent, d));
        Log.Write(Room.Code, "validator", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), d.Template, null, null, null,
            d.Action.Kind, problems, null, null, problems.Count == 0 ? "ok" : "rules self-check");
        // Problems are only logged; the decision is queued either way.
        if (problems.Count > 0)
            _log.LogDebug("AI {Unit} {Template}: validator {Problems}", agent.Key, d.Template, string.Join("; ", problems));
    }
}
