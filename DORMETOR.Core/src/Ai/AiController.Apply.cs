/*
 * Turns one classified pilot transmission into a graded result. Apply first refreshes the flight's
 * RadioLife bookkeeping (last contact, aircraft-type tracking, named points). It then branches on
 * the utterance path chosen earlier: it hands the call to OnCall, accepts or corrects a readback,
 * or queues a say-again style reply. Finally it stores the pilot text and packs the verdict,
 * feedback, decision, template, rules and severity into Graded. The static and private helpers
 * below decide whether a call is a recognisable final report, build the note for a missing final
 * intention, test whether a call counts as a position report, and check whether a readback-shaped
 * call carries an intent of its own.
 */
namespace DORMETOR.Core.Ai;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Flights;

public sealed partial class AiController
{
    /// <summary>
    /// Each branch of the switch fills the same six outputs, and they are handed to Graded at the
    /// end. Several branches both Queue a reply and return that same Decision, so the reply is
    /// spoken and also reported in the result.
    /// </summary>
    private UtteranceResult Apply(Flight f, Transcript t, UtteranceClass c)
    {
        var now = c.Now;
        var life = c.Life;
        var com1 = c.Com1;
        var call = c.Call;
        // Clearing the TypeAsked fields on every call means a pending "say your type" request
        // lasts only until the next transmission is applied. The OnlyTypeMissing branch sets them
        // again when it asks once more.
        life.LastContactUtc = now;
        life.TypeAskedText = null;
        life.TypeAskedUnit = null;
        life.TypeAskedUtc = null;

        // heard is false when no COM1 unit is tuned or when the path is Silence, Nobody or
        // NoContact. Only heard calls update TypeGivenTo and the named reporting points.
        var heard = com1 != null
            && c.Path is not (UtterancePath.Silence or UtterancePath.Nobody or UtterancePath.NoContact);
        if (heard)
        {
            // TypeGivenTo takes the COM1 unit key in two cases: the call contains an aircraft-type
            // token, or the call passes to a new unit and its best grade raised no "type" problem.
            if (call.Tokens.Any(_grader.Normalizer.Types.IsType))
                life.TypeGivenTo = com1.Key;
            else if (!string.Equals(life.TypeGivenTo, com1.Key, StringComparison.OrdinalIgnoreCase)
                     && c.Path == UtterancePath.Pass
                     && c.Best is { } best
                     && !best.Problems.Any(p => p.Role == "type"))
                life.TypeGivenTo = com1.Key;
        }

        string verdict;
        string feedback = null;
        Decision decision = null;
        string template = null;
        IReadOnlyList<string> rules = null;
        // "-" marks no severity; "m" is used below for minor findings.
        var severity = "-";

        if (heard)
            NotePointsNamed(f, life, call, now);

        switch (c.Path)
        {
            case UtterancePath.Silence:
                verdict = "silence";
                break;

            // This branch reads com1.Name, so it relies on a tuned unit being present whenever
            // this path is chosen.
            case UtterancePath.NoContact:
                verdict = "no_contact";
                feedback = "no reply: you are probably out of range, climb or wait";
                SetFeedback(life, feedback, now);
                f.AddEvent("AI", "no reply from " + com1.Name + ": out of range", life.ClearanceKey);
                break;

            case UtterancePath.Nobody:
                // The target key falls back from the clearance unit to COM1, then to the flight's
                // unit, then to an empty string. The verdict tells apart no tuned radio, a Blind
                // unit and any other unit.
                decision = OnCall(f, life.ClearanceKey ?? com1?.Key ?? life.UnitKey ?? "", TextForRules(call, f));
                verdict = com1 == null ? "nobody" : com1.Blind ? "blind" : "human";
                feedback = life.Feedback;
                break;

            case UtterancePath.Emergency:
                decision = OnCall(f, life.ClearanceKey ?? com1.Key, TextForRules(call, f));
                verdict = "emergency";
                rules = call.Flags;
                break;

            case UtterancePath.SayAgain:
                OnSayAgain(f);
                verdict = "say_again";
                rules = call.Flags;
                break;

            // The clearance is said again, and the feedback quotes the expected readback without
            // the readability item. For example, items "QNH 1013" and "squawk 7000" with callsign
            // DEABC give "QNH 1013, squawk 7000, DEABC".
            case UtterancePath.Restate:
                OnSayAgainLocked(f, true);
                verdict = "restated";
                template = c.Readback?.Template;
                rules = call.Flags;
                var repeated = string.Join(", ", c.Readback.Readback
                    .Where(i => !i.Equals("readability", StringComparison.OrdinalIgnoreCase)));
                feedback = $"the clearance was still awaiting its readback: it was repeated; read it back: \"{repeated}, {f.Callsign}\"";
                SetFeedback(life, feedback, now);
                break;

            // Feedback is kept only when the readback grade is Correct. The event text is the
            // call's tokens with the callsign token left out.
            case UtterancePath.Ack:
                verdict = "ack";
                template = c.Readback?.Template;
                feedback = c.ReadbackGrade is { Correct: true } ackGrade ? ackGrade.Feedback : null;
                rules = call.Flags;
                f.AddEvent("AI",
                    "acknowledged: " + string.Join(" ", call.Tokens.Where((_, i) => i != call.CallsignIndex)),
                    c.Readback?.ClearanceUnit ?? life.ClearanceKey);
                SetFeedback(life, feedback, now);
                break;

            case UtterancePath.Readback:
            {
                var rb = c.Readback;
                var rbGrade = c.ReadbackGrade;
                // pending is set only when the graded readback is the very object the flight is
                // still waiting on. Any other readback, such as a late one or one already handled,
                // takes the non-pending route.
                var pending = ReferenceEquals(rb, life.Pending) ? life.Pending : null;
                template = rb.Template;
                rules = rbGrade.RuleIds;
                severity = rbGrade.Severity;
                feedback = rbGrade.Feedback;

                if (rbGrade.Correct)
                {
                    verdict = "readback";
                    if (pending is not null)
                    {
                        AcceptReadback(f, life, pending, now, "voice");
                    }
                    else
                    {
                        // A correct readback of the clearance held as LateReadback is logged, and
                        // then both late fields are cleared so it is accepted only once.
                        var late = ReferenceEquals(rb, life.LateReadback);
                        f.AddEvent("AI",
                            "readback" + (late ? " (late, accepted)" : "") + ": " + string.Join(", ", rb.Readback),
                            rb.ClearanceUnit ?? life.ClearanceKey);
                        if (late)
                        {
                            life.LateReadback = null;
                            life.LateReadbackUntilUtc = null;
                            Log.Write(Room.Code, "readback", f.Id, f.Callsign, rb.Unit, RadioLife.Name(life.State), rb.Template,
                                null, null, null, null, null, null, null, "late readback accepted", null);
                        }
                        // A departure-ready readback that arrives while still at the holding point
                        // advances the state even though it is no longer pending.
                        if (life.State == RadioState.HoldingPoint && rb.Template == "TWR.departure.ready")
                            Advance(f, life, rb, now, "late readback");
                    }
                    SetFeedback(life, rbGrade.Feedback, now);
                    break;
                }

                // A wrong readback with nothing pending only reports its grade; no correction is
                // transmitted.
                if (pending is null)
                {
                    verdict = "readback_wrong";
                    SetFeedback(life, rbGrade.Feedback, now);
                    break;
                }

                life.ReadbackAttempts++;
                var agent = Agent(pending.Unit);
                var correction = rbGrade.Correction;
                // The corrected items are the distinct blocking problem items, leaving out
                // callsign and order problems. An empty list is stored as null.
                var corrected = rbGrade.Problems
                    .Where(p => p.Blocking && p.Role is not ("callsign" or "order"))
                    .Select(p => p.Item)
                    .Distinct()
                    .ToList();
                life.CorrectedItems = corrected.Count > 0 ? corrected : null;
                // The final attempt needs a level other than strict, at least two attempts, and a
                // clearance that is not a runway clearance. For example, a QNH clearance read back
                // wrong twice at the basic level gives attempts 2 and lastTry true.
                var lastTry = Room.Ai.Level != "strict" && life.ReadbackAttempts >= 2 && !IsRunwayClearance(pending);

                // Hold-short, callsign and missing-item corrections have their own phrases. Every
                // other kind says "negative" with the correct text, or uses the final form on the
                // last try.
                var (say, vars) = correction.Kind switch
                {
                    "holdingShort" => ("MISC.holdingShort", new Dictionary<string, string>()),
                    "callsign" => ("MISC.readback.callsign", new Dictionary<string, string>()),
                    "missing" => ("MISC.readback.item", new Dictionary<string, string> { ["item"] = correction.Item }),
                    _ when lastTry => ("MISC.negative.final", new Dictionary<string, string> { ["correct"] = correction.Correct }),
                    _ => ("MISC.negative", new Dictionary<string, string> { ["correct"] = correction.Correct }),
                };

                // On the last try, every kind except negative and order is overridden to the final
                // phrase. It restates the corrected items, or the whole readback list when nothing
                // specific was corrected.
                if (lastTry && correction.Kind is not ("negative" or "order"))
                {
                    IReadOnlyList<string> stated = corrected.Count > 0 ? corrected : pending.Readback;
                    vars = new Dictionary<string, string> { ["correct"] = string.Join(", ", stated) };
                    say = "MISC.negative.final";
                }

                // Each clearance value goes to Build only if its text appears in the spoken
                // correction, so the correction re-issues just what it actually says. For example,
                // Qnh 1013 with Correct "QNH 1013" passes 1013; squawk 421 is matched as "0421"
                // because of D4. For other kinds spokenFix is empty, so no value matches.
                var spokenFix = correction.Kind is "negative" or "order" ? correction.Correct : "";
                var action = pending.Action;
                int? qnh = action.Qnh is int qnhValue
                    && spokenFix.Contains(qnhValue.ToString(CultureInfo.InvariantCulture)) ? qnhValue : null;
                int? squawk = action.Squawk is int squawkValue
                    && spokenFix.Contains(squawkValue.ToString("D4")) ? squawkValue : null;
                var runway = action.Runway != null
                    && spokenFix.Contains("runway " + action.Runway, StringComparison.OrdinalIgnoreCase) ? action.Runway : null;
                var freq = action.Contact?.Freq ?? action.Frequency;
                var freqFix = freq != null && spokenFix.Contains(freq) ? freq : null;
                double? altFt = action.AltFt is double altValue
                    && spokenFix.Contains(((long)Math.Round(altValue)).ToString(CultureInfo.InvariantCulture)) ? altValue : null;

                var correctionDecision = Build(f, life, agent, say, vars, "readback_correction", qnh, squawk, runway,
                    null, null, null, altFt, null, null, "READBACK_CORRECTION", rbGrade.Feedback, pending.ClearanceUnit, freqFix);
                Queue(f, life, agent, correctionDecision, now, 0);
                decision = correctionDecision;
                // The wait for a readback restarts at now plus the estimated speaking time of the
                // correction, and the nag count resets, so the watchdog counts from the end of the
                // correction.
                life.PendingSinceUtc = now + AudioOf(UnitAgent.EstimateDuration(correctionDecision.Spoken, SpokenSpeed.Normal));
                life.ReadbackNags = 0;

                // When the readback is still wrong on the last try, the clearance stands without a
                // readback. Its effect is applied and the radio state advances as if it had been
                // read back.
                if (lastTry)
                {
                    verdict = "readback_wrong_final";
                    f.AddEvent("AI", "READBACK WRONG twice: the clearance stands", pending.ClearanceUnit ?? life.ClearanceKey);
                    Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, pending.Unit, RadioLife.Name(life.State), pending.Template,
                        null, null, null, null, null, null, null, "readback wrong twice, the clearance stands", null);
                    StandWithoutReadback(life, pending, now);
                    RunEffect(f, pending);
                    Advance(f, life, pending, now, "readback not corrected");
                    break;
                }

                verdict = "readback_wrong";
                break;
            }

            case UtterancePath.PositionReport:
            {
                // This path reads life.Pending directly and accepts it, so a pending clearance is
                // expected here. Blocking problems other than callsign, callsign position and
                // order become one minor note instead of a correction.
                var held = life.Pending;
                var missing = c.ReadbackGrade.Problems
                    .Where(p => p.Blocking && p.Role is not ("callsign" or "callsignPosition" or "order"))
                    .Select(p => p.Item)
                    .Distinct()
                    .ToList();
                var notes = new List<string>();
                if (missing.Count > 0)
                    notes.Add("minor: the readback of the clearance was incomplete (missing " + string.Join(", ", missing) + "); taken as read with your position report");
                AcceptReadback(f, life, held, now, "position report");
                if (life.State == RadioState.Circuit && RecognisableFinal(call, f))
                    life.FinalCallUtc = now;
                var intentNote = FinalIntentionNote(life, call);
                if (intentNote != null)
                    notes.Add(intentNote);
                // Severity is "m" whenever any note was produced; without notes there is no
                // feedback and no severity.
                feedback = notes.Count > 0 ? string.Join("; ", notes) : null;
                life.GradeFeedback = feedback;
                decision = OnCall(f, com1.Key, TextForRules(call, f));
                if (decision is null)
                    SetFeedback(life, feedback ?? life.Feedback, now);
                verdict = "pass";
                template = c.Best?.Template ?? held.Template;
                rules = call.Flags;
                severity = feedback != null ? "m" : "-";
                break;
            }

            case UtterancePath.Establish:
                // The text given to OnCall is built as "unit, callsign", using the unit the pilot
                // named or the COM1 name.
                decision = OnCall(f, life.ClearanceKey ?? com1.Key, (call.Unit ?? com1.Name) + ", " + f.Callsign);
                verdict = "establish";
                rules = call.Flags;
                if (decision is null)
                    feedback = life.Feedback;
                break;

            case UtterancePath.Nothing:
                decision = OnCall(f, life.ClearanceKey ?? com1.Key, TextForRules(call, f));
                verdict = "pass";
                rules = call.Flags;
                break;

            // This applies only when the readback grade exists and is not Correct. AI-23 is
            // appended once through Distinct.
            case UtterancePath.Unintelligible when c.ReadbackGrade is { Correct: false } unreadable:
            {
                verdict = "unintelligible";
                template = c.Readback?.Template;
                rules = unreadable.RuleIds.Append("AI-23").Distinct().ToList();
                severity = unreadable.Severity;
                feedback = $"unreadable (confidence {t.Confidence:0.00}) [AI-23]: read back again";
                var readAgain = Build(f, life, com1, "MISC.sayagain", null, "unintelligible",
                    null, null, null, null, null, null, null, null, null, "SAY_AGAIN", feedback, null, null);
                Queue(f, life, com1, readAgain, now, 0);
                decision = readAgain;
                // The readback timer restarts only if it was already running, so a waiting
                // clearance gets fresh time and no new wait begins.
                if (life.PendingSinceUtc.HasValue)
                    life.PendingSinceUtc = now;
                break;
            }

            default:
            {
                // All remaining paths, including Pass and Fail, are graded here. Redirect is tried
                // only for a failed call that has a callsign, and the hold-short report only when
                // there is no redirect.
                var grade = AlpsNoReplan(life, c.Best);
                template = grade.Template;
                rules = grade.RuleIds;
                severity = grade.Severity;
                feedback = grade.Feedback;

                var redirect = com1 != null && !grade.Pass && call.Callsign != null
                    ? WrongService(life, com1, t.Text)
                    : null;
                var holdShort = redirect is null && com1 != null && HoldShortCallApplies(f, life, com1, call, t.Confidence)
                    ? HoldShortReport(f, life, com1, call)
                    : null;

                if (redirect is not null)
                {
                    life.LastCall = TextForRules(call, f);
                    life.Remember(now, com1.Key, "PILOT", t.Text);
                    decision = Redirect(f, life, com1, redirect, now);
                    verdict = "wrong_unit";
                    feedback = life.Feedback;
                    rules = ["E-C8"];
                    severity = "m";
                }
                else if (holdShort is not null
                         && (holdShort.Verdict != "pass"
                             || grade.Pass
                             || !grade.Unintelligible && grade.Problems.Where(p => p.Blocking).All(p => p.Role == "words")))
                {
                    var firstCall = !InContact(life, com1.Key);
                    life.LastCall = TextForRules(call, f);
                    life.Remember(now, com1.Key, "PILOT", t.Text);
                    Queue(f, life, com1, holdShort.Decision, now, 0);
                    holdShort.Then?.Invoke();
                    decision = holdShort.Decision;
                    verdict = holdShort.Verdict;
                    template = "GND.taxi.crossing";
                    // An accepted hold-short report clears the grade's failures when the call
                    // itself failed. It then adds minor notes for a missing station name on a
                    // first call and for missing hold-short wording. Severity is raised to "m"
                    // only if it was still "-".
                    var passed = holdShort.Verdict == "pass";
                    feedback = passed ? (grade.Pass ? grade.Feedback : null) : holdShort.Feedback;
                    if (passed && firstCall && call.Unit == null)
                        feedback = (feedback == null ? "" : feedback + "; ") + "first call to " + com1.Name + ": name the station [§1.1] (minor)";
                    if (passed && !grade.Pass)
                    {
                        rules = Array.Empty<string>();
                        severity = "-";
                    }
                    if (passed && !SaysHoldShort(call))
                    {
                        feedback = (feedback == null ? "" : feedback + "; ")
                            + "minor: say \"holding short of runway " + call.Runway + "\" (taken as the hold-short report) "
                            + RtfRules.Cite(HoldShortWordingRule);
                        rules = (rules ?? Array.Empty<string>()).Append(HoldShortWordingRule).Distinct().ToList();
                        if (severity == "-")
                            severity = "m";
                    }
                    SetFeedback(life, feedback, now);
                    Log.Write(Room.Code, "ground", f.Id, f.Callsign, com1.Key, RadioLife.Name(life.State), null, t.Text,
                        null, null, null, null, null, null, "holding short report: " + holdShort.Verdict, null);
                }
                else if (c.Path == UtterancePath.Unintelligible)
                {
                    verdict = "unintelligible";
                    var sayAgain = Build(f, life, com1, grade.NoCallsign ? "MISC.stationCalling" : "MISC.sayagain", null, "unintelligible",
                        null, null, null, null, null, null, null, null, null, "SAY_AGAIN", grade.Feedback, null, null);
                    Queue(f, life, com1, sayAgain, now, 0);
                    decision = sayAgain;
                }
                else if (grade.Pass || Room.Ai.Level == "basic" || c.AnswerAnyway)
                {
                    verdict = grade.Pass ? "pass" : "fail_answered";
                    if (grade.NewLevelFt is double level && f.IsSimulated && !PresentLevelInTransition(f, grade.Template, level))
                        _fm.SetAltitude(f.Id, level, false);
                    life.GradeFeedback = grade.Feedback;
                    if (life.State == RadioState.Circuit && RecognisableFinal(call, f))
                        life.FinalCallUtc = now;
                    var finalNote = FinalIntentionNote(life, call);
                    if (finalNote != null)
                        life.GradeFeedback = (life.GradeFeedback == null ? "" : life.GradeFeedback + "; ") + finalNote;
                    feedback = life.GradeFeedback;
                    if (grade.Pass)
                    {
                        // The unanswered-request note is added to life.GradeFeedback after
                        // feedback has been copied, so it does not reach the returned feedback.
                        var extra = ExtraRequestOf(c);
                        if (extra != null && !RulesTakeRequest(c, extra) && LlmOffReason() != null)
                            life.GradeFeedback = (life.GradeFeedback == null ? "" : life.GradeFeedback + "; ")
                                + "the request \"" + extra + "\" was not answered: make it a call of its own";
                    }
                    // The call goes to COM1 when it names the tuned unit, otherwise to the unit
                    // the classifier judged best.
                    decision = OnCall(f, com1 != null && NamesUnit(call.Unit, com1) ? com1.Key : c.BestUnit, TextForRules(call, f));
                    if (decision is null)
                        SetFeedback(life, grade.Feedback ?? life.Feedback, now);
                }
                else if (grade.OnlyTypeMissing)
                {
                    verdict = "fail";
                    var askType = Build(f, life, com1, "MISC.sayagain.type", null, "unintelligible",
                        null, null, null, null, null, null, null, null, null, "SAY_AGAIN", grade.Feedback, null, null);
                    Queue(f, life, com1, askType, now, 0);
                    decision = askType;
                    life.TypeAskedText = t.Text;
                    life.TypeAskedUnit = com1.Key;
                    life.TypeAskedUtc = now;
                }
                else
                {
                    verdict = "fail";
                    if (life.State == RadioState.Circuit && RecognisableFinal(call, f))
                        life.FinalCallUtc = now;
                    // When SayItems finds specific items, they are asked for by name; otherwise a
                    // plain say-again is queued.
                    var items = SayItems(grade);
                    var askAgain = items != null
                        ? Build(f, life, com1, "MISC.sayagain.items", new Dictionary<string, string> { ["items"] = items }, "unintelligible",
                            null, null, null, null, null, null, null, null, null, "SAY_AGAIN", grade.Feedback, null, null)
                        : Build(f, life, com1, "MISC.sayagain", null, "unintelligible",
                            null, null, null, null, null, null, null, null, null, "SAY_AGAIN", grade.Feedback, null, null);
                    Queue(f, life, com1, askAgain, now, 0);
                    decision = askAgain;
                }
                break;
            }
        }

        // The pilot text is stored for these paths here. The redirect and hold-short branches
        // store it themselves.
        if (c.Path is UtterancePath.SayAgain or UtterancePath.Readback or UtterancePath.Unintelligible
                or UtterancePath.Fail or UtterancePath.Ack or UtterancePath.Restate
            && com1 != null)
            life.Remember(now, com1.Key, "PILOT", t.Text);

        return Graded(f, t, life, com1, call, verdict, feedback, decision, template, rules, severity, now, null);
    }

    /// <summary>
    /// The callsigns are compared after Normalizer.Plain, so spelling or spacing differences do not
    /// matter. A runway must be named and the text must read as a final report. A call without a
    /// callsign, or a flight with an empty callsign, is never a final.
    /// </summary>
    private static bool RecognisableFinal(NormalizedCall call, Flight f)
    {
        var callsign = call.Callsign;
        return callsign != null
            && !string.IsNullOrEmpty(f.Callsign)
            && Normalizer.Plain(callsign) == Normalizer.Plain(f.Callsign)
            && call.Runway != null
            && IsFinalReport(call.Text);
    }

    /// <summary>
    /// A note is returned only in the circuit, for a final report that states no intention. It
    /// suggests "for touch and go" or "for low approach" when that is the planned intention,
    /// otherwise "for landing". The runway comes from the call or, failing that, the arrival
    /// runway.
    /// </summary>
    private static string FinalIntentionNote(RadioLife life, NormalizedCall call)
    {
        if (life.State != RadioState.Circuit || !IsFinalReport(call.Text) || IntentionOf(call.Text) != null)
            return null;
        var intention = life.Intention is "touch and go" or "low approach" ? "for " + life.Intention : "for landing";
        return $"minor: state the intention on final (\"final runway {call.Runway ?? life.ArrivalRunway}, {intention}\") [§8.1]";
    }

    /// <summary>
    /// The callsign must match first. In the circuit the test reduces to RecognisableFinal. Outside
    /// it, only the Inbound state, or ArrivalCall with a pending initial arrival clearance, can
    /// qualify, and the call must give an altitude, a flight level or "overhead". The pending
    /// decision is dereferenced here, so it must not be null.
    /// </summary>
    private bool IsPositionReport(Flight f, RadioLife life, Decision pending, NormalizedCall call)
    {
        var callsign = call.Callsign;
        if (callsign == null || Normalizer.Plain(callsign) != Normalizer.Plain(f.Callsign ?? ""))
            return false;
        if (life.State == RadioState.Circuit)
            return RecognisableFinal(call, f);
        if (!(life.State == RadioState.Inbound
              || life.State == RadioState.ArrivalCall && pending.Template.StartsWith("TWR.arrival.initial", StringComparison.Ordinal)))
            return false;
        if (!call.AltitudeFt.HasValue && !call.FlightLevel.HasValue && !call.Tokens.Contains("overhead"))
            return false;

        var text = string.Join(" ", call.Tokens.Where((_, i) => i != call.CallsignIndex));
        var icao = ArrIcao(f, life);
        // Candidate points merge the flight's inbound points, the points the clearance asked to
        // report and the aerodrome's reporting points, with duplicates removed case-insensitively.
        // A match is either a point named in the call text without its callsign, or a normalised
        // point in that list.
        IEnumerable<string> known = icao != null
            ? _aerodromes.ReportingPointsOf(icao).Select(p => p.Name)
            : Array.Empty<string>();
        var points = life.InboundPoints
            .Concat(pending.Action.Report ?? Array.Empty<string>())
            .Concat(known)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return points.Any(p => NamesPoint(text, p))
            || call.Points.Any(p => points.Contains(p, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any intent word counts as intent. Otherwise, reporting holding short counts as intent only
    /// when the clearance's readback has no hold-short item, so repeating a hold-short instruction
    /// is not treated as a new intent.
    /// </summary>
    private static bool CarriesIntent(NormalizedCall call, Decision rb)
    {
        if (call.Tokens.Any(IntentWords.Contains))
            return true;
        var readsHoldShort = rb.Readback.Any(i =>
            i.Contains("hold short", StringComparison.OrdinalIgnoreCase)
            || i.Contains("holding short", StringComparison.OrdinalIgnoreCase));
        return call.HoldingShort && !readsHoldShort;
    }
}
