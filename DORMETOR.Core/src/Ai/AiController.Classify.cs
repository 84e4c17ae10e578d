/*
 * Classifies a pilot's radio call for the AI controller into one path: silence, nobody to answer,
 * no contact, emergency, acknowledgement, say again, readback, position report, restatement,
 * establishing contact, pass, fail or nothing. OnUtterance takes the lock, cancels a readback
 * reminder the pilot has answered in time, then classifies and applies the result. Classify only
 * classifies. ClassifyLocked normalizes the text and folds a short aircraft-type reply into the
 * earlier question. It then runs a fixed order of checks, where the first match decides: who holds
 * COM1, whether the pilot is heard, the pending readback and recent decisions, the graded expected
 * calls, and a set of special requests. All of this reads and updates the flight's RadioLife under
 * _gate.
 */
using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    /// <summary>
    /// Keeps only tokens longer than one character that do not start with a digit, skipping the
    /// callsign token. If those are no more than the words of the addressed unit, the call is just
    /// unit plus callsign and is rebuilt as "Unit, Callsign". Otherwise every token is kept, and
    /// the callsign token is replaced by the flight's own callsign.
    /// </summary>
    static string TextForRules(NormalizedCall call, Flight f)
    {
        var words = call.Tokens.Where((t, i) => i != call.CallsignIndex && t.Length > 1 && !char.IsDigit(t[0])).ToList();
        var unitWords = call.Unit is null ? 0 : call.Unit.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        if (call.Unit is not null && call.Callsign is not null && words.Count <= unitWords)
            return call.Unit + ", " + f.Callsign;
        return string.Join(" ", call.Tokens.Select((t, i) => i == call.CallsignIndex ? f.Callsign : t));
    }

    /// <summary>
    /// Builds one entry per expected template, in the order OrderedExpected gives. Each entry holds
    /// the key, the filled pilot pattern, the unit the call is credited to (the clearance unit if
    /// set, else the agent), the required parts and the position slot. Templates without a pilot
    /// phrase are skipped.
    /// </summary>
    List<(string template, string pattern, string unit, string requirement, (bool required, string mark) position)> ExpectedCalls(
        Flight f, RadioLife life, UnitAgent? com1)
    {
        var calls = new List<(string template, string pattern, string unit, string requirement, (bool required, string mark) position)>();
        // The agent is the unit the radio life is tied to, falling back to COM1; with neither, the
        // list is empty and nothing can be graded.
        var agent = life.UnitKey is { } unitKey ? Agent(unitKey) : com1;
        if (agent is null) return calls;
        var inContact = InContact(life, agent.Key);
        foreach (var key in OrderedExpected(life, life.Rule.Expected))
        {
            var rtf = _s.Templates.Get(key);
            if (rtf?.Pilot is null) continue;
            var values = ValuesFor(f, life, agent, key);
            // Passed to FillRequired together with inContact, so the required parts depend on
            // whether this unit already spoke to him and already got his type.
            var typeGiven = string.Equals(life.TypeGivenTo, agent.Key, StringComparison.OrdinalIgnoreCase);
            calls.Add((key, RtfTemplates.Fill(rtf.Pilot, values), life.ClearanceKey ?? agent.Key,
                RtfTemplates.FillRequired(rtf.Pilot, values, inContact, typeGiven), PositionSlotOf(key, rtf.Pilot, values)));
        }
        return calls;
    }

    /// <summary>
    /// True as soon as any of the exchanges ExchangesOn returns for this unit came from ATC.
    /// </summary>
    static bool InContact(RadioLife life, string unitKey) =>
        life.ExchangesOn(unitKey, 12).Any(e => e.Who == "ATC");

    public UtteranceResult OnUtterance(Flight f, Transcript t)
    {
        lock (_gate)
        {
            // Runs first and inside the same lock, so the reminder bookkeeping is settled before
            // the utterance is classified and applied.
            CancelNagInTime(f, t);
            return Apply(f, t, Classify(f, t));
        }
    }

    internal void CancelNagInTime(Flight f, Transcript t)
    {
        if (t.Empty || LifeOf(f.Id) is not { } life) return;
        var now = Clock();
        // Any speech, whatever it says, restarts the wait for a pending readback from now.
        if (life.Pending is not null && life.PendingSinceUtc is { } pp && pp < now) life.PendingSinceUtc = now;
        life.PilotKeyedUtc = null;
        // The reminder timestamp is cleared in every case below, so one reminder can be cancelled
        // only once.
        if (life.ReadbackNagUtc is not { } nagged) return;
        life.ReadbackNagUtc = null;
        // Counts only when a readback is still pending and the speech came within ReadbackNagGrace
        // after the reminder. Speech stamped before the reminder does not count.
        if (life.Pending is not { } d || now - nagged > ReadbackNagGrace || now < nagged) return;
        // Removes the queued readback reminder for this flight. A count of zero means it was no
        // longer queued, so it had already been spoken.
        var kept = Agent(d.Unit).Drop(x => x.Flight.Id == f.Id && x.Decision.Template == "MISC.readback").Count;
        // The count never goes below zero.
        if (life.ReadbackNags > 0) life.ReadbackNags--;
        life.PendingSinceUtc = now; // resume the patience clock
        // Only the readback prompt is cleared; other feedback stays.
        if (life.Feedback?.StartsWith("read back: ", StringComparison.Ordinal) == true)
            life.Feedback = null;
        Log!.Write(Room.Code, "watchdog", f.Id, f.Callsign, d.Unit, RadioLife.Name(life.State),
            "MISC.readback", null, null, null, null, null, null, null,
            $"readback {(now - nagged).TotalSeconds:0.0} s after the reminder: in time, reminder {(kept > 0 ? "cancelled" : "already spoken")}", null);
    }

    /// <summary>
    /// Classify an utterance without acting on it; <see cref="OnUtterance"/> also acts on the result.
    /// </summary>
    public UtteranceClass Classify(Flight f, Transcript t)
    {
        lock (_gate) { return ClassifyLocked(f, t); }
    }

    UtteranceClass ClassifyLocked(Flight f, Transcript t)
    {
        var now = Clock();
        var life = LifeFor(f);
        var com1 = AgentOnCom1(f);
        var ctx = ContextFor(f, com1);
        // Normalized even for silence, so every result carries the normalized call.
        var normalized = _grader.Normalizer.Normalize(t.Text, ctx);
        if (t.Empty)
            return new(UtterancePath.Silence, now, life, com1, ctx, normalized, null, null, null, null);

        // A short reply to the type question is folded into the question before it is graded.
        var folded = TypeReplyCompletes(life, com1, normalized, ctx, now);
        if (folded is not null)
        {
            // From here on, the folded text is what gets graded; confidence and emptiness stay
            // those of the original transcript.
            t = t with { Text = folded };
            normalized = _grader.Normalizer.Normalize(folded, ctx);
        }

        // Nobody answers when there is no COM1 agent, the agent is blind, or a human works that
        // unit.
        if (com1 is null || com1.Blind || IsHuman(com1.Key))
            return new(UtterancePath.Nobody, now, life, com1, ctx, normalized, null, null, null, null);
        if (!Heard(f, com1))
            return new(UtterancePath.NoContact, now, life, com1, ctx, normalized, null, null, null, null);

        if (normalized.Emergency)
            return new(UtterancePath.Emergency, now, life, com1, ctx, normalized, null, null, null, null);

        // Called only after the emergency check, so emergency calls do not update the FIS region.
        FollowFisRegion(f, life, com1);   // every utterance the controller fields is recency evidence

        var readbackPending = life.Pending;
        var played = SpeechEndOf(f, now);
        // A speech end older than 30 s is ignored. For example, one that ended 45 s ago becomes
        // null and cannot mark a decision as superseded.
        if (played is not { } end || now - end >= TimeSpan.FromSeconds(30))
            played = null;                // only a recent speech end counts
        if (DecidedAfter(life, life.Pending, played))
            readbackPending = null;       // already superseded; nothing is being waited for
        // Nothing is awaited, but an unsolicited CONTACT is pending: a call with confidence of 0.5
        // or more on that unit, or on the same aerodrome, acknowledges it.
        if (readbackPending is null && life.Pending is { Unsolicited: true, Action.Kind: "CONTACT" } answer
            && (answer.Unit.Equals(com1.Key, StringComparison.OrdinalIgnoreCase) || SameAerodromeUnit(answer.Unit, com1.Key))
            && !normalized.Emergency && t.Confidence >= 0.5)
            return new(UtterancePath.Ack, now, life, com1, ctx, normalized, null, null, answer, null);

        var direct = normalized.Callsign is not null && readbackPending is null
            && DirectCrossing(f, life, com1, normalized.Text, now);
        // The context is rebuilt after a direct crossing is recognised, so the grading below uses
        // the context as it is afterwards.
        if (direct) ctx = ContextFor(f, com1);

        if (IsSayAgain(normalized) && (life.Pending ?? life.LastDecision) is not null)
            return new(UtterancePath.SayAgain, now, life, com1, ctx, normalized, null, null, null, null);

        var expected = ExpectedCalls(f, life, com1);

        CallGrade? call = null;
        string? bestTemplate = null;
        // The position check is fetched only when at least one expected call needs it.
        var slot = expected.Any(e => e.position.required) ? PositionCheckFor(f, com1) : null;
        foreach (var (templateKey, pattern, decisionCallsign, requirement, positionSlot) in expected)
        {
            var check = slot is not null && positionSlot.required ? new PositionSlot(positionSlot.mark, slot) : null;
            var grade = _grader.GradeCall(pattern, templateKey, normalized, t.Confidence,
                f.Callsign, ctx, requirement, Room.Ai.Level != "basic", check);
            // The first grade is always taken. A pass replaces a fail. Within the same pass state,
            // only a strictly higher WordScore replaces it, so ties keep the earlier template. For
            // example, fail 0.9 followed by pass 0.4 selects the pass. bestTemplate holds the unit
            // of the chosen entry.
            if (call is null || (grade.Pass && !call.Pass) || (grade.Pass == call.Pass && grade.WordScore > call.WordScore))
            {
                call = grade;
                bestTemplate = decisionCallsign;
            }
        }

        // In the circuit, a call that matched nothing but reads as a final report is graded against the
        // arrival final template and passed as a minor issue.
        if (call is not { Pass: true } && life.State == RadioState.Circuit && t.Confidence >= 0.5
            && RecognisableFinal(normalized, f)
            && expected.FirstOrDefault(e => e.template.StartsWith("TWR.arrival.final", StringComparison.Ordinal)) is { template: { } final } arrival)
        {
            // Graded with the level flag forced on and no position check. The grade is then turned
            // into a pass with every problem made non-blocking and severity "m".
            var ok = _grader.GradeCall(
                arrival.pattern, final, normalized, t.Confidence,
                f.Callsign, ctx, arrival.requirement, true);
            call = ok with { Pass = true, Unintelligible = false, Problems = ok.Problems.Select(p => p with { Blocking = false }).ToList(), Severity = "m" };
            bestTemplate = arrival.unit;
        }

        bool OnCom1(Decision d) =>
            d.Unit.Equals(com1.Key, StringComparison.OrdinalIgnoreCase) || SameAerodromeUnit(d.Unit, com1.Key);

        // The last decision counts only if it is under 90 s old, is not a say again, and was not
        // followed by a more recent speech end.
        var lastD = life.LastDecision is { } last && life.LastDecisionUtc is { } ld && now - ld < TimeSpan.FromSeconds(90)
                 && last.Intent != "say_again" && !DecidedAfter(life, last, played)
            ? last : null;

        // Only at the "basic" level can the last decision's readback items be claimed without a
        // pending readback.
        var readbackCandidate = readbackPending is null && Room.Ai.Level == "basic"
                                && lastD is { MustReadBack: true, Readback.Count: > 0 }
            ? lastD : null;
        // A late readback is offered only when nothing is pending and its window has not yet
        // closed.
        var lateReadback = readbackPending is not null || life.LateReadback is null
            || life.LateReadbackUntilUtc is not { } lru || now > lru
            ? null : life.LateReadback;

        // Holding or ready: a departure clearance may still be owed its readback.
        Decision? departure = null;
        // Looks through the late readback, the last substantive decision and the last decision, in
        // that order, for a ready-for-departure clearance that needs a readback.
        if (readbackPending is null && lateReadback is null
            && life.State is RadioState.HoldingPoint or RadioState.Departure
            && (life.LateReadback ?? life.LastSubstantive ?? life.LastDecision) is { Template: "TWR.departure.ready", MustReadBack: true } ready)
            departure = ready;

        // A contact instruction carries its frequency as a readback item.
        Decision? contactReadback = null;
        if (readbackPending is null && lastD?.Action is { Kind: "CONTACT" } && lastD.Readback.Count > 0
            && normalized.Frequency is not null)
            contactReadback = lastD;

        // Priority is: pending readback, basic-level candidate, late readback, contact readback,
        // departure.
        var subject = readbackPending ?? readbackCandidate ?? lateReadback ?? contactReadback ?? departure;
        if (subject is not null && !OnCom1(subject))
            subject = null;   // spoken on a frequency the pilot no longer holds: addressed elsewhere, say nothing
        // The special cases below apply only when nothing is to be read back and no readback is
        // pending on COM1.
        if (subject is null && (readbackPending is null || !OnCom1(readbackPending)))
        {
            // A call that is only a frequency, equal to the one recently handed over, answers that
            // handover.
            if (IsFrequencyOnly(normalized, f) && HandedFrequency(life, now) is { } handed && handed.Mhz == normalized.Frequency)
            {
                // He already holds the frequency handed to him by another unit: there is nothing to apply.
                if (SameFrequency(com1.Freq, handed.Mhz) && (!handed.Unit.Equals(com1.Key,
                        StringComparison.OrdinalIgnoreCase) && !SameAerodromeUnit(handed.Unit, com1.Key)))
                    return new(UtterancePath.Establish, now, life, com1, ctx, normalized, call, bestTemplate, null, null);
                return new(UtterancePath.Ack, now, life, com1, ctx, normalized, call, bestTemplate, handed.Prior, null);
            }
            // A readability reply within 2 minutes of a radio check or call-up on this unit
            // acknowledges it. If the pilot's own call is still awaited, it is treated as
            // establishing contact instead.
            if (life.LastDecision is { Template: "WATCH.radioCheck" or "WATCH.callUp" } lastm
                && life.LastDecisionUtc is { } lmu && now - lmu < TimeSpan.FromMinutes(2)
                && OnCom1(lastm) && IsReadabilityReply(normalized))
            {
                if (!AwaitsPilotsCall(life))
                    return new(UtterancePath.Ack, now, life, com1, ctx, normalized, call, bestTemplate, lastm, null);
                return new(UtterancePath.Establish, now, life, com1, ctx, normalized, call, bestTemplate, null, null);
            }

            // A radio check request passes with a made-up grade of score 1.0 and no problems,
            // credited to the COM1 unit.
            if (IsRadioCheckRequest(normalized))
                return new(UtterancePath.Pass, now, life, com1, ctx, normalized,
                    new CallGrade(true, false, "MISC.radioCheck.answer", 1.0, Array.Empty<GradeProblem>(),
                        normalized.Flags, null, null, "-"), com1.Key, null, null);
        }

        if ((readbackPending is null || !OnCom1(readbackPending)) && IsEstablishing(normalized, ctx))
            return new(UtterancePath.Establish, now, life, com1, ctx, normalized, call, bestTemplate, null, null);

        var strict = Room.Ai.Level == "strict";
        ReadbackGrade? rb = null;
        if (subject is not null)
        {
            // Corrected items belong to either the pending or the late readback. Other subjects
            // have none.
            var corrected = ReferenceEquals(subject, readbackPending) ? life.CorrectedItems
                          : ReferenceEquals(subject, lateReadback) ? life.LateCorrectedItems : null;
            var full = _grader.GradeReadback(subject.Readback, normalized, f.Callsign, ctx, strict);
            if (corrected is not null && corrected.Count > 0)
            {
                var after = _grader.GradeReadback(corrected, normalized, f.Callsign, ctx, strict);
                // Prefers a correct readback of the corrected items, then a correct readback of
                // the original items, otherwise the corrected result.
                rb = after.Correct ? after : full.Correct ? full : after;   // best of read-back and read-back-with-correction
            }
            else rb = full;
            // A departure clearance found only through the hold state counts only when read back correctly.
            if (ReferenceEquals(subject, departure) && !ReferenceEquals(subject, contactReadback)
                && !ReferenceEquals(subject, readbackCandidate) && !rb.Correct)
            {
                // Dropped here, so a wrong answer falls through to the normal call grading.
                subject = null;
                rb = null;
            }
        }

        // A position report instead of a readback, against the decision he owes one for.
        if (readbackPending is not null && OnCom1(readbackPending) && ReferenceEquals(subject, readbackPending)
            && rb is { Correct: false, CarriesItems: false } && t.Confidence >= 0.5
            && IsPositionReport(f, life, readbackPending, normalized))
            return new(UtterancePath.PositionReport, now, life, com1, ctx, normalized, call, bestTemplate, readbackPending, rb);

        // His own request repeated instead of a readback.
        if (readbackPending is not null && OnCom1(readbackPending) && ReferenceEquals(subject, readbackPending)
            && rb is { Correct: false } && call is not { Pass: true } && t.Confidence >= 0.5
            && IsOwnRequest(normalized, readbackPending))
            return new(UtterancePath.Restate, now, life, com1, ctx, normalized, call, bestTemplate, readbackPending, rb);

        // Treated as a readback when it is correct, when the call itself did not pass, when it
        // carries readback items, or when it answers the pending decision without stating that
        // decision's intent.
        if (rb is not null && subject is not null
            && (rb.Correct || call?.Pass != true || rb.CarriesItems
                || (ReferenceEquals(subject, readbackPending) && !CarriesIntent(normalized, subject))))
        {
            // A wrong readback with confidence under 0.5 is treated as unheard rather than wrong.
            if (!rb.Correct && t.Confidence < 0.5)
                return new(UtterancePath.Unintelligible, now, life, com1, ctx, normalized, call, bestTemplate, subject, rb);
            // A wrong late readback without items is not charged; classification continues without
            // a subject.
            if (!rb.Correct && ReferenceEquals(subject, lateReadback) && !rb.CarriesItems)
                subject = null;
            else
                return new(UtterancePath.Readback, now, life, com1, ctx, normalized, call, bestTemplate, subject, rb);
        }

        // Also grades the readback items, never strictly, to go with the acknowledgement.
        if (readbackPending is null && lastD is not null && OnCom1(lastD) && IsAcknowledgement(normalized))
            return new(UtterancePath.Ack, now, life, com1, ctx, normalized, call, bestTemplate, lastD,
                lastD.Readback.Count > 0 ? _grader.GradeReadback(lastD.Readback, normalized, f.Callsign, ctx, false) : null);

        // A leave request passes only in LeaveStates and while no readback is pending on COM1.
        if (normalized.Callsign is not null && IsLeaveRequest(normalized.Text) && LeaveStates.Contains(life.State)
            && (life.Pending is null || !OnCom1(life.Pending)))
            return new(UtterancePath.Pass, now, life, com1, ctx, normalized,
                new CallGrade(true, false, "MISC.leave.request", 1.0, Array.Empty<GradeProblem>(),
                    normalized.Flags, null, null, "-"), com1.Key, null, null);

        // An ALPS request is answered as a pass, not as a pilot error.
        if (normalized.Callsign != null && call is not { Pass: true }
            && AlpsRequestTemplate(life, com1, normalized.Text) is { } alpsTemplate)
            return new(UtterancePath.Pass, now, life, com1, ctx, normalized,
                new CallGrade(true, false, alpsTemplate, 1.0, Array.Empty<GradeProblem>(),
                    normalized.Flags, null, null, "-"), com1.Key, null, null);

        // En route on an FIS unit, a crossing request that failed grading passes as a request for
        // a warning.
        if (normalized.Callsign is not null && com1.Role == "FIS" && life.State == RadioState.EnRoute
            && IsCrossingRequest(normalized.Text) && call is not { Pass: true })
            return new(UtterancePath.Pass, now, life, com1, ctx, normalized,
                new CallGrade(true, false, "FIS.warning.request", 1.0, Array.Empty<GradeProblem>(),
                    normalized.Flags, null, null, "-"), com1.Key, null, null);

        // An exit report from a field not yet left is regraded.
        if (call is { Pass: false } && !call.Unintelligible && ExitReportWithoutLeaving(f, life, com1, normalized, call) is { } gradedLeaving)
            call = gradedLeaving;

        // A direct crossing request passes as a minor issue.
        if (direct && call is { Pass: false } && !call.Unintelligible && call.Template == "XING.request")
            call = call with { Pass = true, Severity = "m" };

        // While taxiing, a crossing call that is not yet due is not charged.
        if (call is { Pass: false } && call.Template == "GND.taxi.crossing"
            && life.State == RadioState.Taxiing && !SaysHoldShort(normalized)
            && !CrossingReportDue(f, life) && t.Confidence >= 0.5)
            return new(UtterancePath.Nothing, now, life, com1, ctx, normalized, null, null, null, null);

        // Reached only when nothing was expected, so nothing was graded.
        if (call is null)
            return new(UtterancePath.Nothing, now, life, com1, ctx, normalized, null, null, null, null);

        if (call.Unintelligible)
            return new(UtterancePath.Unintelligible, now, life, com1, ctx, normalized, call, bestTemplate, null, null);

        // Whatever is left is the best expected call's own verdict.
        return new(call.Pass ? UtterancePath.Pass : UtterancePath.Fail, now, life, com1, ctx, normalized,
            call, bestTemplate, null, null);
    }

    /// <summary>
    /// Returns the earlier type question joined to the raw reply, or null. It needs a question
    /// asked by this COM1 unit within the last 90 s, and a reply that names a type. For example, a
    /// reply with callsign, type and two other words counts 2 and is folded into the question; with
    /// four other words it is not.
    /// </summary>
    string? TypeReplyCompletes(RadioLife life, UnitAgent? com1, NormalizedCall call, NormalizerContext ctx,
        DateTime now)
    {
        if (life.TypeAskedText is not { } asked || com1 is null
            || !string.Equals(life.TypeAskedUnit, com1.Key, StringComparison.OrdinalIgnoreCase)
            || life.TypeAskedUtc is not { } askedAt
            || now - askedAt > TimeSpan.FromSeconds(90) || now < askedAt)
            return null;
        var normalizer = _grader.Normalizer;
        // Only a reply that names a type answers the type question, and only a short one: more than
        // three other words make it something else.
        if (!call.Tokens.Any(normalizer.Types.IsType))
            return null;
        // The unit is tokenized the same way as the call, so its words are not counted as reply
        // words.
        var unit = call.Unit is null ? [] : normalizer.Tokenize(call.Unit).ToHashSet();
        var reply = call.Tokens.Where((x, i) =>
                i != call.CallsignIndex && !normalizer.Types.IsType(x) && !unit.Contains(x) && !normalizer.IsFiller(x))
            .Count();
        return reply > 3 ? null : asked + ", " + call.Raw;
    }
}
