/*
 * Grades a student's radio call, or readback, against the expected phraseology and returns a grade
 * with its findings, rule ids, worst rule and feedback text. GradeCall normalizes the expected and
 * required texts with the shared Normalizer and checks runway, QNH, frequency, squawk, holding
 * point, level, ATIS and aircraft type one at a time. It then measures how many significant words
 * were heard, leaving out position answers and level words that were already graded. GradeReadback
 * walks the sent items in order and records where each was heard, so it can judge their order; the
 * first blocking problem sets the correction the unit speaks. Both collect GradeProblem entries,
 * ask RtfRules for the worst rule, and build text through Feedback or ReadbackFeedback, which
 * share FlagText.
 */
using System.Text.RegularExpressions;

namespace DORMETOR.Core.Ai;

/// <summary>
/// The deterministic judge between what the controller said and what the student heard ([CH-13]).
/// Compares word lists after normalization of both sides, then lets the per-rule catalogue decide
/// what counts ([RTF-RULES] ids on every wrong item).
/// </summary>
public sealed class Grader
{
    /// <summary>Significant-word coverage below this value fails the step with the missing words named ([CH-13.1]).</summary>
    public const double WordThreshold = 0.7;

    /// <summary>Confidence under this value marks the transcript unreadable ([RTF-RULES] AI-23).</summary>
    public const double ConfidenceThreshold = 0.5;

    /// <summary>
    /// Role and rule strings that the feedback switches match on; renaming a role here means
    /// changing the matching switch arm as well.
    /// </summary>
    public const string WilcoMinor = "RB-9";
    public const string PositionRole = "position";
    public const string PositionRule = "E-C19";
    public const string TypeMissing = "type";
    public const string TypeMismatch = "typeMismatch";
    public const string TypeMissingRule = "E-C17";
    public const string TypeMismatchRule = "E-C18";
    public const string CallsignClipped = "callsignClipped";
    public const string CallsignFragment = "callsignFragment";
    public const string FrequencyDigitsRule = "CH-13.6";
    /// <summary>
    /// Largest level difference in feet still treated as the same level: 3200 heard for 3000 is a
    /// 200 ft slip.
    /// </summary>
    public const int SameLevelFt = 200;
    /// <summary>
    /// A difference of at least this many feet is taken as a re-plan without a stating word; it is
    /// also the lowest heard level that may be taken.
    /// </summary>
    public const int ReplanFt = 500;

    /// <summary>
    /// Three digits, a dot and three digits, such as 118.305; only ItemLabel uses it.
    /// </summary>
    private static readonly Regex FreqRx = new(@"^\d{3}\.\d{3}$", RegexOptions.Compiled);
    /// <summary>
    /// Matches a request for a climb, descent or airspace C, in either order ("request climb",
    /// "climb ... request"); a level heard in such a call is a request, not a re-plan.
    /// </summary>
    private static readonly Regex LevelRequestRx = new(
        @"\brequest(s|ing|ed)?\b.*\b(climb|climbing|descent|descend|descending|airspace\s+(c|charlie))\b|\b(climb|descent)\b.*\brequest",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The rulebook word: the -ing forms students speak where a form sheet says an infinitive.</summary>
    private static readonly Dictionary<string, string> Participles = new(StringComparer.Ordinal)
    {
        ["join"] = "joining", ["cross"] = "crossing", ["maintain"] = "maintaining",
        ["climb"] = "climbing", ["descend"] = "descending", ["leave"] = "leaving",
        ["enter"] = "entering", ["overfly"] = "overflying", ["report"] = "reporting",
        ["vacate"] = "vacating", ["continue"] = "continuing", ["hold"] = "holding",
        ["proceed"] = "proceeding", ["orbit"] = "orbiting", ["extend"] = "extending",
        ["follow"] = "following", ["turn"] = "turning", ["taxi"] = "taxiing",
        ["line"] = "lining",
    };

    /// <summary>
    /// Inverse of Participles, from the -ing form back to the base word; ToDictionary throws on a
    /// duplicate key, so every participle in the table must be distinct.
    /// </summary>
    private static readonly Dictionary<string, string> Bases =
        Participles.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.Ordinal);

    /// <summary>
    /// One or two letters, then up to two digits, such as "A" or "B12"; GradeCall compares holding
    /// points only when both sides have this shape.
    /// </summary>
    private static readonly Regex HoldingId = new(@"^[A-Z]{1,2}[0-9]{0,2}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Either dependency may be left out; a new Normalizer or RtfRules.Default then takes its
    /// place.
    /// </summary>
    public Grader(Normalizer? normalizer = null, RtfRules? rules = null)
    {
        Normalizer = normalizer ?? new Normalizer();
        Rules = rules ?? RtfRules.Default;
    }

    /// <summary>
    /// Used to normalize both sides of every comparison; its Types table drives the aircraft-type
    /// checks.
    /// </summary>
    public Normalizer Normalizer { get; }

    public RtfRules Rules { get; }

    /// <summary>Words that must be heard: every token but the callsign, fillers, digit-led tokens, single letters (unless kept) and dashes ([CH-13.10]).</summary>
    public List<string> SignificantWords(NormalizedCall c, bool keepLetters = false) =>
        c.Tokens.Where((t, i) => i != c.CallsignIndex && !Normalizer.IsFiller(t)
            && !char.IsDigit(t[0]) && (keepLetters || t.Length > 1) && t != "-").Distinct().ToList();

    /// <param name="typeRequired">whether a missing aircraft type fails the call ([RTF 12])</param>
    /// <summary>
    /// Judge one texted exchange: compare the expected call to what the student said.
    /// Pure function: normalized data and a callsign in, one flat list of findings out ([RTF-RULES]).
    /// </summary>
    public CallGrade GradeCall(string expectedText, string template, NormalizedCall call,
        double confidence, string callsign, NormalizerContext ctx, string? requiredText = null,
        bool typeRequired = true, PositionSlot? position = null)
    {
        // Problems stay in the order they are found; a missing callsign is inserted at the front
        // later, so it leads the feedback.
        var problems = new List<GradeProblem>();
        // Rule ids start from the flags the normalizer raised on the heard call, so style findings
        // count even when every item is right.
        var ids = new List<string>(call.Flags);
        // desired is what the unit sent; required is what must be heard, and falls back to desired
        // when no required text is given.
        var desired = Normalizer.Normalize(expectedText, ctx);
        var required = requiredText == null ? desired : Normalizer.Normalize(requiredText, ctx);
        // an item is graded where the required text or the student names it, against the value the unit sent
        bool levelNamed = (required.AltitudeFt ?? required.FlightLevel ?? call.AltitudeFt ?? call.FlightLevel) is not null;
        // Each item is graded only where the required text or the student names it, and always
        // against the sent value. If the required text has no QNH and the student says none, QNH
        // is skipped; a student who volunteers QNH 1012 is still checked against the sent QNH.
        var expected = desired with
        {
            Runway = required.Runway != null || call.Runway != null ? desired.Runway : null,
            Qnh = required.Qnh != null || call.Qnh != null ? desired.Qnh : null,
            Frequency = required.Frequency != null || call.Frequency != null ? desired.Frequency : null,
            Squawk = required.Squawk != null || call.Squawk != null ? desired.Squawk : null,
            AltitudeFt = levelNamed ? desired.AltitudeFt : null,
            FlightLevel = levelNamed ? desired.FlightLevel : null,
            Atis = required.Atis != null || call.Atis != null ? desired.Atis : null,
        };

        // callsign ([CH-12])
        var cs = Normalizer.Plain(callsign);
        // Both callsigns are compared after Plain; a wrong one blocks, while a missing one is
        // judged only after the word count.
        var hadCallsign = call.Callsign != null && Normalizer.Plain(call.Callsign) == cs;
        if (call.Callsign != null && !hadCallsign)
            problems.Add(new GradeProblem("callsign", callsign, call.Callsign, "E-C1", Blocking: true));
        // The callsign matched, but its token was only a fragment; this is a minor that names the
        // heard token.
        if (hadCallsign && call.CallsignFragment)
            problems.Add(new GradeProblem(CallsignFragment, callsign, call.Tokens[call.CallsignIndex], "RB-3", Blocking: false));

        // Low confidence adds AI-23 and later makes the call unintelligible, so it fails whatever
        // the items say.
        if (confidence < ConfidenceThreshold) ids.Add("AI-23");

        // Missing gives E-R1 and different gives E-R2; SameRunway ignores leading zeros, so "09"
        // and "9" match.
        if (expected.Runway is { } er)
        {
            if (call.Runway is null) problems.Add(new GradeProblem("runway", $"runway {er}", null, "E-R1"));
            else if (!SameRunway(call.Runway, er)) problems.Add(new GradeProblem("runway", $"runway {er}", $"runway {call.Runway}", "E-R2"));
        }

        // QNH is compared as a whole number.
        if (expected.Qnh is int q)
        {
            if (call.Qnh is null) problems.Add(new GradeProblem("qnh", $"QNH {q}", null, "E-R1"));
            else if (call.Qnh != q) problems.Add(new GradeProblem("qnh", $"QNH {q}", $"QNH {call.Qnh}", "E-R2"));
        }

        // Frequencies are compared as normalized strings.
        if (expected.Frequency is { } f)
        {
            if (call.Frequency is null) problems.Add(new GradeProblem("frequency", f, null, "E-R1"));
            else if (call.Frequency != f) problems.Add(new GradeProblem("frequency", f, call.Frequency, "E-R2"));
        }

        // The squawk is formatted with four digits, so 400 shows as 0400 in the finding.
        if (expected.Squawk is int sq)
        {
            if (call.Squawk is null) problems.Add(new GradeProblem("squawk", $"squawk {sq:D4}", null, "E-R1"));
            else if (call.Squawk != sq) problems.Add(new GradeProblem("squawk", $"squawk {sq:D4}", $"squawk {call.Squawk:D4}", "E-R2"));
        }

        // A holding point is flagged only when both sides are heard and shaped like identifiers
        // yet differ; a missing holding point raises nothing here.
        if (expected.HoldingPoint is string hpExpected)
        {
            var hpHeard = call.HoldingPoint;
            if (hpHeard is not null && HoldingId.IsMatch(hpExpected) && HoldingId.IsMatch(hpHeard)
                && !Normalizer.Plain(hpHeard).Equals(Normalizer.Plain(hpExpected), StringComparison.OrdinalIgnoreCase))
                problems.Add(new GradeProblem("holdingPoint", $"holding point {hpExpected}", $"holding point {hpHeard}", "E-R2"));
        }

        // level re-plan ([CH-13.3], [SR 7.2]): a different level that is not requested is taken, not failed
        double? newLevel = null;
        // No level heard gives E-R1. A different level never raises a problem; at most it is taken
        // as a re-plan.
        if (expected.AltitudeFt is not null || expected.FlightLevel is not null)
        {
            if (call.AltitudeFt is null && call.FlightLevel is null)
                problems.Add(new GradeProblem("level", expected.AltitudeFt is int alt ? $"{alt} feet" : $"flight level {expected.FlightLevel}", null, "E-R1"));
            else
            {
                // Flight levels become feet by multiplying by 100, so FL45 is 4500.
                int heardFt = call.AltitudeFt ?? call.FlightLevel!.Value * 100;
                int wantFt = expected.AltitudeFt ?? expected.FlightLevel!.Value * 100;
                int diff = Math.Abs(heardFt - wantFt);
                // With 3000 wanted, 3500 heard differs by 500 and is taken if it is not a request.
                // 3300 (diff 300) is taken only with "maintaining" or "cruising". 3100 (diff 100)
                // is ignored, as is anything above 20000 ft.
                if (diff > SameLevelFt && (diff >= ReplanFt || StatesLevel(call)) && heardFt >= ReplanFt && heardFt <= 20000 && !RequestsLevel(call))
                    newLevel = heardFt;
            }
        }

        // The ATIS letter is turned into its spoken word by its offset from 'A'; ATIS findings
        // never block.
        if (expected.Atis is { } expectedAtis)
        {
            if (call.Atis is null) problems.Add(new GradeProblem("atis", $"information {Spoken.Nato[expectedAtis[0] - 'A']}", null, "E-C9", Blocking: false));
            else if (expectedAtis != call.Atis)
                problems.Add(new GradeProblem("atis", $"information {Spoken.Nato[expectedAtis[0] - 'A']}", $"information {Spoken.Nato[call.Atis[0] - 'A']}", "E-C9", Blocking: false));
        }

        // type designator: omitted, or a different type ([CH-12.4]); a different type is minor,
        // an omitted one fails the call only where the type is required
        var types = Normalizer.Types;
        // The first type designator in the sent text is the one the student must name.
        if (desired.Tokens.FirstOrDefault(types.IsType) is { } want)
        {
            // The callsign token is left out, so a callsign that looks like a type does not count
            // as a heard type.
            var heardTypes = call.Tokens.Where((x, i) => i != call.CallsignIndex && types.IsType(x)).ToList();
            // A designator glued onto a neighbouring word still counts as heard.
            if (!heardTypes.Contains(want) && !GluedType(call.Tokens, want))
            {
                // Naming another type is a non-blocking mismatch. Saying no type is reported only
                // when the required text holds it, and blocks only when typeRequired is set.
                if (heardTypes.Count > 0)
                    problems.Add(new GradeProblem(TypeMismatch, types.Named(want), types.Named(heardTypes[0]), TypeMismatchRule, Blocking: false));
                else if (required.Tokens.Contains(want))
                    problems.Add(new GradeProblem(TypeMissing, types.Named(want), null, TypeMissingRule, Blocking: typeRequired));
            }
        }

        // the words the student heard (and the forms the rulebook treats as the same word)
        var heard = WithForms(call.Tokens);

        // words omitted the rulebook makes droppable ([CH-13.1], [CH-13.7], [CH-12.4])
        var skip = new HashSet<string>(StringComparer.Ordinal);

        // a position-question answer is correct in any form the receiving unit recognizes ([TSA-DICT], [FO 13.1])
        if (position is { } slot)
            if (JudgePosition(slot, call, ctx, heard) is { } judged)
            {
                // The expected position words are left out of the count once the answer is judged,
                // so a valid alternative position does not show up as missing words.
                skip.UnionWith(judged.Dropped);
                // The position problem is added only when the named position does not fit.
                if (judged.Problem is not null) problems.Add(judged.Problem);
            }

        // a level already graded by its value ([CH-13.7])
        if ((expected.AltitudeFt is not null || expected.FlightLevel is not null)
            && (call.AltitudeFt is not null || call.FlightLevel is not null))
            skip.UnionWith(LevelOnlyWords(required.Tokens));

        // every other significant word the text had, callsign and digits lead excluded ([CH-13.10])
        var sig = SignificantWords(required).Where(w => !types.IsType(w) && !skip.Contains(w)).ToList();
        // Example: 5 significant words with 3 heard gives coverage 0.6, below 0.7, so the 2
        // missing words are listed. With no words, coverage is 1.
        int hits = sig.Count(heard.Contains);
        double coverage = sig.Count == 0 ? 1 : (double)hits / sig.Count;
        if (coverage < WordThreshold && sig.Count > 0)
            problems.Add(new GradeProblem("words", string.Join(" ", sig.Where(w => !heard.Contains(w))), null, "CH-13.1"));

        // Coverage of the sent text, measured the same way; it only decides whether a missing
        // callsign can be forgiven.
        double sentCov = SignificantWords(desired).Where(w => !types.IsType(w) && !skip.Contains(w)).ToList() is { Count: > 0 } sent
            ? (double)sent.Count(heard.Contains) / sent.Count : 1;

        // a clipped received callsign counts the pilot's side; never stacked with other word misses ([CH-12], [CH-C18])
        var forgivenClip = call.Callsign == null && confidence >= ConfidenceThreshold && sig.Count > 0
            && coverage >= WordThreshold && sentCov >= WordThreshold && problems.All(p => !p.Blocking);
        // A missing callsign becomes a non-blocking clip only when confidence is adequate, there
        // are words to judge, both coverages reach the threshold and nothing else blocks;
        // otherwise it is a blocking callsign problem.
        if (call.Callsign == null)
            problems.Insert(0, forgivenClip
                ? new GradeProblem(CallsignClipped, callsign, null, "RB-3", Blocking: false)
                : new GradeProblem("callsign", callsign, null, "RB-3", Blocking: true));

        // An unforgiven missing callsign marks the call unintelligible, the same as low
        // confidence.
        bool unintelligible = confidence < ConfidenceThreshold || (call.Callsign == null && !forgivenClip);
        ids.AddRange(problems.Select(p => p.RuleId));
        // Non-blocking problems do not fail the call, but their rule ids still reach ids, the
        // worst rule and the feedback.
        bool passed = !unintelligible && problems.All(p => !p.Blocking);
        // The worst rule is taken over every id, the normalizer's flags included.
        string worst = Rules.Worst(ids);
        // Text is left null only for a passed call with no ids and no re-plan.
        string? text = passed && ids.Count == 0 && newLevel is null
            ? null : Feedback(expectedText, problems, ids, unintelligible, confidence, newLevel, callsign, call);
        // Coverage is rounded to three decimals.
        return new CallGrade(passed, unintelligible, template, Math.Round(coverage, 3),
            problems, ids.Distinct().ToList(), newLevel, text, worst);
    }

    /// <summary>Judges an answer to a position question: null where the expected position words were all heard or no position was named;
    /// otherwise the expected words to leave out of the word count, with a problem where the named position does not fit ([FO 13.1], E-C19).</summary>
    private (HashSet<string> Dropped, GradeProblem? Problem)? JudgePosition(PositionSlot slot, NormalizedCall call,
        NormalizerContext ctx, HashSet<string> heard)
    {
        // The expected position is reduced to its significant words; with no expected text the set
        // is empty and only the named position is judged.
        var target = slot.Expected is { Length: > 0 }
            ? SignificantWords(Normalizer.Normalize(slot.Expected, ctx)).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        // the expected position heard in full: nothing more to judge
        if (target.Count > 0 && target.All(heard.Contains)) return null;
        // Looks for a named position among the heard tokens, given the callsign index; if none is
        // named, nothing is judged and the expected words stay in the count.
        var said = slot.Check.Find(call.Tokens, call.CallsignIndex);
        if (said is null) return null;
        // Whether or not the named position fits, the expected words are dropped; a position that
        // does not fit adds a blocking E-C19 problem, with "your position" as the item when none
        // was expected.
        return slot.Check.Fits(said)
            ? (target, null)
            : (target, new GradeProblem(PositionRole, slot.Expected ?? "your position", said.Text, PositionRule, Blocking: true));
    }

    /// <summary>
    /// Judge a readback: every item the unit sent must come back with its value ([CH-14]); the
    /// call sign ends it; a hold short is read back as "holding short" ([CH-5.2]); a report
    /// instruction takes wilco; the items' order is a minor ([RB-2]) unless strict. The first
    /// blocking problem names the correction the unit speaks.
    /// </summary>
    public ReadbackGrade GradeReadback(IReadOnlyList<string> items, NormalizedCall call, string callsign,
        NormalizerContext ctx, bool strict)
    {
        // Problems follow item order, with order and callsign findings appended after the items.
        var problems = new List<GradeProblem>();
        var ids = new List<string>(call.Flags);
        var heard = WithForms(call.Tokens);
        // Token index of each item that was located, in item order; the order check uses it.
        var at = new List<int>();
        // graded counts items other than wilco and readability; found counts those among them left
        // with no problem or only a non-blocking one.
        int graded = 0, found = 0;
        // Looks up a token's index in the heard call, giving -1 for null.
        int Where(string? token) => token is null ? -1 : call.IndexOf(token);
        foreach (var item in items)
        {
            var want = Normalizer.Normalize(item, ctx);
            var lower = item.Trim().ToLowerInvariant();
            GradeProblem? p = null;
            int pos = -1;
            // A missing wilco is a minor; it blocks only in strict mode when "roger" was said
            // instead.
            if (lower == "wilco")
            {
                if (!call.Wilco) p = new GradeProblem("wilco", item, call.Roger ? "roger" : null, WilcoMinor, Blocking: strict && call.Roger);
                else pos = Where("wilco");
            }
            else if (lower == "readability")
            {
                // Readability is located at the first readability digit or word; a missing one
                // never blocks.
                pos = call.Tokens.ToList().FindIndex(t => t is "1" or "2" or "3" or "4" or "5" or "loud" or "readability" or "reading");
                if (pos < 0) p = new GradeProblem("readability", item, null, "E-R1", Blocking: false);
            }
            else
            {
                graded++;
                // A hold-short item needs "holding short". "hold short" gets the wording rule,
                // which blocks only when strict, and leaves the position unset; neither phrase
                // gives E-R1.
                if (lower.Contains("short"))
                {
                    pos = Normalizer.IndexOfSequence(call.Tokens, "holding", "short");
                    if (pos < 0 && Normalizer.IndexOfSequence(call.Tokens, "hold", "short") is >= 0 and var hs)
                        p = new GradeProblem("holdShort", item, "hold short", AiController.HoldShortWordingRule, Blocking: strict);
                    else if (pos < 0) p = new GradeProblem("holdShort", item, null, "E-R1");
                }
                // The value branches are exclusive: the first value the item holds decides, in the
                // order frequency, squawk, QNH, level, holding point. The runway is checked on top
                // of them.
                if (p is null && want.Frequency is { } f)
                {
                    // Looks for the frequency written short first: 118.500 trims to "118.5" and
                    // 121.000 to "121". Otherwise it takes the first token whose FrequencyOf gives
                    // the same frequency.
                    pos = Where(f.TrimEnd('0').TrimEnd('.')) is >= 0 and var fi ? fi : call.Tokens.ToList().FindIndex(t => Normalizer.FrequencyOf(t) == f);
                    // A correct frequency said with "point" (flag E-L10) is a non-blocking
                    // frequencyDigits problem.
                    if (call.Frequency is null) p = new GradeProblem("frequency", item, null, "E-R1");
                    else if (call.Frequency != f) p = new GradeProblem("frequency", item, call.Frequency, "E-R2");
                    else if (call.Flags.Contains("E-L10")) p = new GradeProblem("frequencyDigits", item, call.Frequency, FrequencyDigitsRule, Blocking: false);
                }
                else if (p is null && want.Squawk is int sq)
                {
                    // The squawk is located as its four-digit token.
                    pos = Where(sq.ToString("D4"));
                    if (call.Squawk is null) p = new GradeProblem("squawk", item, null, "E-R1");
                    else if (call.Squawk != sq) p = new GradeProblem("squawk", item, $"squawk {call.Squawk:D4}", "E-R2");
                }
                else if (p is null && want.Qnh is int q)
                {
                    // QNH is located by its number as written.
                    pos = Where(q.ToString());
                    if (call.Qnh is null) p = new GradeProblem("qnh", item, null, "E-R1");
                    else if (call.Qnh != q) p = new GradeProblem("qnh", item, $"QNH {call.Qnh}", "E-R2");
                }
                else if (p is null && (want.AltitudeFt ?? want.FlightLevel * 100) is int wantFt)
                {
                    // Any difference is a problem. Within 200 ft and not strict it is a
                    // non-blocking levelSlip: 3200 heard for 3000 is a slip, 3500 heard for 3000
                    // is a blocking level error.
                    var heardFt = call.AltitudeFt ?? call.FlightLevel * 100;
                    // The level is located by its raw number, the feet value or the flight-level
                    // digits.
                    pos = heardFt is null ? -1 : Where((call.AltitudeFt ?? call.FlightLevel)!.Value.ToString());
                    if (heardFt is null) p = new GradeProblem("level", item, null, "E-R1");
                    else if (Math.Abs(heardFt.Value - wantFt) is > 0 and var diff)
                        p = diff <= SameLevelFt && !strict
                            ? new GradeProblem("levelSlip", item, call.AltitudeFt is { } a ? $"{a} feet" : $"flight level {call.FlightLevel}", "E-R2", Blocking: false)
                            : new GradeProblem("level", item, call.AltitudeFt is { } a2 ? $"{a2} feet" : $"flight level {call.FlightLevel}", "E-R2");
                }
                else if (p is null && want.HoldingPoint is { } hp)
                {
                    // The holding point is located lowercased and compared after Plain.
                    pos = Where(hp.ToLowerInvariant());
                    if (call.HoldingPoint is null) p = new GradeProblem("holdingPoint", item, null, "E-R1");
                    else if (!Normalizer.Plain(hp).Equals(Normalizer.Plain(call.HoldingPoint), StringComparison.Ordinal))
                        p = new GradeProblem("holdingPoint", item, $"holding point {call.HoldingPoint}", "E-R2");
                }
                // Keeps a position found by an earlier branch, else uses the "runway" token. Every
                // heard designator (roles plus the main runway) is collected, and any one match is
                // enough.
                if (p is null && want.Runway is { } rwy)
                {
                    pos = pos >= 0 ? pos : Where("runway");
                    var said = call.RunwayRoles?.Select(r => r.Designator).Append(call.Runway).OfType<string>().ToList() ?? [];
                    if (said.Count == 0) p = new GradeProblem("runway", item, null, "E-R1");
                    else if (!said.Any(s => SameRunway(s, rwy))) p = new GradeProblem("runway", item, $"runway {said[0]}", "E-R2");
                }
                // Only items that carry no value and are not hold-short fall through to the word
                // check.
                if (p is null && want.Frequency is null && want.Squawk is null && want.Qnh is null && want.Runway is null
                    && want.AltitudeFt is null && want.FlightLevel is null && want.HoldingPoint is null && !lower.Contains("short"))
                {
                    // an instruction without a value: its significant words ([CH-13.1])
                    var words = SignificantWords(want, keepLetters: true);
                    var got = words.Where(heard.Contains).ToList();
                    pos = got.Count > 0 ? Where(got[0]) : -1;
                    // Example: "join downwind" has 2 words; "joining" counts as "join", but 1 of 2
                    // heard is 0.5 < 0.7, so the item is incomplete and names the word that was
                    // heard.
                    if (words.Count > 0 && (double)got.Count / words.Count < WordThreshold)
                        p = new GradeProblem("words", item, got.Count > 0 ? string.Join(" ", got) : null, "CH-13.1");
                }
                // An item with only a non-blocking problem still counts as found.
                if (p is null || !p.Blocking) found++;
            }
            if (p is not null) problems.Add(p);
            // Items that were not located add no position and so take no part in the order check.
            if (pos >= 0) at.Add(pos);
        }

        // The order is wrong when any located position is smaller than the one before it.
        bool orderWrong = at.Zip(at.Skip(1)).Any(x => x.Second < x.First);
        // The heard order is shown by sorting the items by their positions; it blocks only when
        // strict.
        if (orderWrong)
            problems.Add(new GradeProblem("order", string.Join(", ", items), string.Join(", ", items.Zip(at).OrderBy(x => x.Second).Select(x => x.First)),
                "RB-2", Blocking: strict));

        var cs = Normalizer.Plain(callsign);
        // A missing callsign gives RB-3 and a wrong one E-C1; a fragment is a minor. A callsign
        // said first, with any item located, is a minor callsignPosition.
        if (call.Callsign is null) problems.Add(new GradeProblem("callsign", callsign, null, "RB-3"));
        else if (Normalizer.Plain(call.Callsign) != cs) problems.Add(new GradeProblem("callsign", callsign, call.Callsign, "E-C1"));
        else if (call.CallsignFragment) problems.Add(new GradeProblem(CallsignFragment, callsign, call.Tokens[call.CallsignIndex], "RB-3", Blocking: false));
        else if (call.CallsignIndex == 0 && at.Count > 0) problems.Add(new GradeProblem("callsignPosition", callsign, callsign, "RB-3", Blocking: false));

        ids.AddRange(problems.Select(x => x.RuleId));
        // The first blocking problem picks the correction: hold short, callsign and order have
        // their own kinds; otherwise it is Missing when nothing was heard and Negative when
        // something wrong was.
        var first = problems.FirstOrDefault(x => x.Blocking);
        var correct = string.Join(", ", items);
        var correction = first is null ? null : first.Role switch
        {
            "holdShort" => new ReadbackCorrection(ReadbackCorrection.HoldingShort, first.Item, correct),
            "callsign" => new ReadbackCorrection(ReadbackCorrection.Callsign, first.Item, correct),
            "order" => new ReadbackCorrection(ReadbackCorrection.Order, first.Item, correct),
            _ when first.Heard is null => new ReadbackCorrection(ReadbackCorrection.Missing, first.Item, correct),
            _ => new ReadbackCorrection(ReadbackCorrection.Negative, first.Item, correct),
        };
        // Feedback is null only when there are neither problems nor flags.
        var feedback = problems.Count == 0 && ids.Count == 0 ? null : ReadbackFeedback(items, problems, ids, callsign);
        // a problem taken as read counts as a minor whatever its rule
        var worst = Rules.Worst(call.Flags.Concat(problems.Where(x => x.Blocking).Select(x => x.RuleId)));
        // When those give "-" but some non-blocking problem remains, the worst is "m".
        if (worst == "-" && problems.Count > 0) worst = "m";
        return new ReadbackGrade(first is null, correction, problems, orderWrong, ids.Distinct().ToList(), feedback!,
            worst, graded, found);
    }

    /// <summary>The words "feet", "flight" and "level" where they only stand beside a digit in the expected text; where the level is graded by value they are not counted again as words ([CH-13.7]).</summary>
    private static IEnumerable<string> LevelOnlyWords(IReadOnlyList<string> t)
    {
        // Words are sorted by every occurrence; a word in both sets is kept for counting.
        var drop = new HashSet<string>(StringComparer.Ordinal);
        var keep = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < t.Count; i++)
        {
            string w = t[i];
            if (w is not ("feet" or "flight" or "level")) continue;
            // "feet" after a digit, "flight" before "level" and a digit, and "level" between
            // "flight" and a digit are beside the level; "flight level 80" drops "flight" and
            // "level".
            bool digitLed = w switch
            {
                "feet" => i > 0 && char.IsDigit(t[i - 1][0]),
                "flight" => i + 2 < t.Count && t[i + 1] == "level" && char.IsDigit(t[i + 2][0]),
                _ => i > 0 && t[i - 1] == "flight" && i + 1 < t.Count && char.IsDigit(t[i + 1][0]),
            };
            (digitLed ? drop : keep).Add(w);
        }
        // In "report level flight level 60", "level" also stands alone, so only "flight" is
        // dropped.
        drop.ExceptWith(keep);
        return drop;
    }

    /// <summary>Whether the designator was heard glued to a preceding word, in one token or split over two ([E-C18]).</summary>
    private static bool GluedType(IReadOnlyList<string> tokens, string designator)
    {
        // Only the tail of a token, or of two adjacent tokens, is compared, never the start.
        for (int i = 0; i < tokens.Count; i++)
        {
            // One token longer than the designator and ending with it, such as "xab12" for "ab12".
            if (tokens[i].Length > designator.Length && tokens[i].EndsWith(designator, StringComparison.Ordinal)) return true;
            if (i + 1 < tokens.Count)
            {
                var glued = tokens[i] + tokens[i + 1];
                // Two tokens joined, such as "xa" + "b12", where the second is itself the end of
                // the designator.
                if (glued.Length > designator.Length && glued.EndsWith(designator, StringComparison.Ordinal)
                    && designator.EndsWith(tokens[i + 1], StringComparison.Ordinal)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks the full heard text, not the tokens, so words on both sides of the match may appear
    /// anywhere.
    /// </summary>
    public static bool RequestsLevel(NormalizedCall call) => LevelRequestRx.IsMatch(call.Text);
    /// <summary>
    /// Words that let a difference between 200 and 500 ft count as a re-plan.
    /// </summary>
    private static bool StatesLevel(NormalizedCall call) => call.Tokens.Any(t => t is "cruising" or "cruise" or "maintaining" or "maintain");

    /// <summary>The heard wordset with the forms the rulebook uses interchangeably: "join" and "joining" ([CH]).</summary>
    public static HashSet<string> WithForms(IEnumerable<string> tokens)
    {
        // Both forms are added whichever was heard: "joining" adds "join", and "join" adds
        // "joining".
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in tokens)
        {
            set.Add(t);
            if (Participles.TryGetValue(t, out var ing)) set.Add(ing);
            if (Bases.TryGetValue(t, out var b)) set.Add(b);
        }
        return set;
    }

    /// <summary>
    /// True when every expected word appears in heard in the same order, ignoring case, with other
    /// words allowed between: "a c" is in order within "a b c".
    /// </summary>
    private static bool InOrder(IReadOnlyList<string> expected, IReadOnlyList<string> heard)
    {
        int i = 0;
        foreach (var w in heard)
            if (i < expected.Count && w.Equals(expected[i], StringComparison.OrdinalIgnoreCase)) i++;
        return i == expected.Count;
    }

    /// <summary>
    /// Runways are equal after keeping digits without leading zeros plus the last L, R or C: "09L"
    /// and "9L" both give "9L", and "27" gives "27".
    /// </summary>
    private static bool SameRunway(string a, string b)
    {
        static string Norm(string s)
        {
            string num = new(s.Where(char.IsDigit).ToArray());
            num = num.TrimStart('0');
            char side = s.ToUpperInvariant().LastOrDefault(c => c is 'L' or 'R' or 'C');
            return num + (side == 0 ? "" : side.ToString());
        }
        return Norm(a) == Norm(b);
    }

    private string Feedback(string expectedText, List<GradeProblem> problems, IReadOnlyList<string> ids,
        bool unintelligible, double confidence, double? newLevel, string callsign, NormalizedCall call)
    {
        // Notices are joined with "; " in the order: confidence, problems, style flags, re-plan.
        var parts = new List<string>();
        // The unreadable notice comes first and gives the confidence to two decimals.
        if (confidence < ConfidenceThreshold)
            parts.Add($"unreadable (confidence {confidence:0.00}) {RtfRules.Cite("AI-23")}");
        // One notice per problem; roles without their own wording read as missing or wrong.
        foreach (var p in problems)
            parts.Add(p.Role switch
            {
                CallsignClipped => $"callsign clipped at the start: the ears missed the first words, taken as {callsign} {RtfRules.Cite(p.RuleId)}",
                CallsignFragment => $"minor: only \"{p.Heard}\" of the call sign heard at the end (released the button too early?), taken as {callsign} {RtfRules.Cite(p.RuleId)}",
                "callsign" => p.Heard is null
                    ? $"no call sign heard: end with {callsign} {RtfRules.Cite(p.RuleId)}"
                    : $"you said {p.Heard}: your call sign is {callsign} {RtfRules.Cite(p.RuleId)}",
                "words" => $"missing words: {p.Item} {RtfRules.Cite(p.RuleId)}",
                TypeMissing => p.Blocking
                    ? $"aircraft type missing: the first call to a unit names it after the call sign: \"{callsign}, {p.Item}\" {RtfRules.Cite(p.RuleId)}"
                    : $"minor: the first call to a unit names the aircraft type after the call sign: \"{callsign}, {p.Item}\" {RtfRules.Cite(p.RuleId)}",
                TypeMismatch => $"minor: you said {p.Heard}, the flight is a {p.Item} {RtfRules.Cite(p.RuleId)}",
                PositionRole => $"position: you said \"{p.Heard}\", that is not where you are (now: {p.Item}); name a reporting point, a point of your route or a chart town within 6 NM {RtfRules.Cite(p.RuleId)}",
                "atis" => p.Heard is null ? $"missing: {p.Item} {RtfRules.Cite(p.RuleId)}" : $"{p.Heard} is not current: {p.Item} {RtfRules.Cite(p.RuleId)}",
                _ => p.Heard is null ? $"missing: {p.Item} {RtfRules.Cite(p.RuleId)}" : $"wrong: heard {p.Heard}, expected {p.Item} {RtfRules.Cite(p.RuleId)}",
            });
        // style findings become short notices beside the facts
        foreach (var flag in ids.Where(i => i is "E-L10" or "E-L2" or "E-A1" or "E-L5" or "E-L3").Distinct())
            parts.Add(FlagText(flag));
        // A re-plan is reported even when the call passed with nothing else to say.
        if (newLevel is double lv) parts.Add($"level {lv:0} ft taken: the flight is re-planned (rulebook 13.3)");
        // The expected text to say again is added only when the call is unintelligible or has a
        // blocking problem.
        string? repeat = unintelligible || problems.Any(p => p.Blocking) ? $" Say: \"{expectedText}\"" : null;
        return string.Join("; ", parts) + repeat;
    }

    /// <summary>
    /// Five style ids have fixed wording; any other id uses its catalogue text, or the id itself
    /// when the catalogue has none.
    /// </summary>
    private string FlagText(string id) => id switch
    {
        "E-L10" => $"'point' in a frequency: say decimal {RtfRules.Cite(id)}",
        "E-L2" => $"'repeat' is not standard: say again {RtfRules.Cite(id)}",
        "E-A1" => $"'take-off' is reserved for the clearance: ready for departure {RtfRules.Cite(id)}",
        "E-L5" => $"'roger wilco': wilco alone {RtfRules.Cite(id)}",
        "E-L3" => $"'affirmative' is not standard: affirm {RtfRules.Cite(id)}",
        _ => $"{Rules.Get(id)?.Text ?? id} {RtfRules.Cite(id)}",
    };

    /// <summary>Short label for a missed readback item ([CH-14]).</summary>
    public static string ItemLabel(string item)
    {
        // The checks run in order on the lowercased item, and the first match wins; an item that
        // matches none is returned unchanged.
        string i = item.ToLowerInvariant();
        if (i.StartsWith("runway")) return "the runway";
        if (i.StartsWith("qnh")) return "QNH";
        if (i.StartsWith("squawk")) return "the squawk";
        // Only a frequency in exact three-dot-three form is labelled.
        if (FreqRx.IsMatch(i)) return "the frequency";
        if (i.Contains(" feet") || i.Contains("flight level")) return "the level";
        if (i.StartsWith("holding short")) return "holding short";
        return item;
    }

    /// <summary>The CH-14 feedback for a graded readback: one notice per problem and style finding, and the full readback to repeat when it failed.</summary>
    private string ReadbackFeedback(IReadOnlyList<string> items, List<GradeProblem> problems,
        IReadOnlyList<string> ids, string callsign)
    {
        // One notice per problem, then the style flags, joined with "; ".
        var parts = new List<string>();
        foreach (var p in problems)
            parts.Add(p.Role switch
            {
                "holdShort" when p.Heard != null => $"'{p.Heard}' to a hold-short instruction: say holding short {RtfRules.Cite(p.RuleId)}",
                "wilco" when p.Heard == null && !p.Blocking => $"minor: add wilco for the report instruction (accepted without it) {RtfRules.Cite(p.RuleId)}",
                "wilco" when p.Heard != null => $"'roger' where wilco is due: wilco means you will comply {RtfRules.Cite(p.RuleId)}",
                "order" => $"minor: the order of the items: the unit said {p.Item}; you read back {p.Heard} (accepted) {RtfRules.Cite(p.RuleId)}",
                CallsignClipped => $"callsign clipped at the start: the ears missed the first words, taken as {callsign} {RtfRules.Cite(p.RuleId)}",
                CallsignFragment => $"minor: only \"{p.Heard}\" of the call sign heard at the end (released the button too early?), taken as {callsign} {RtfRules.Cite(p.RuleId)}",
                "frequencyDigits" => $"minor: say the frequency with \"decimal\" ({p.Item}); taken as read {RtfRules.Cite(p.RuleId)}",
                "levelSlip" => $"minor: the level read back as {p.Heard}, the clearance is {p.Item}: read back the exact value (taken as read) {RtfRules.Cite(p.RuleId)}",
                "callsign" => p.Heard is null ? $"no call sign at the end of the readback: end with {callsign} {RtfRules.Cite(p.RuleId)}" : $"you ended with {p.Heard}: your call sign is {callsign} {RtfRules.Cite(p.RuleId)}",
                "callsignPosition" => $"minor: the call sign goes at the end of a readback (said first here, accepted) {RtfRules.Cite(p.RuleId)}",
                "verb" => $"the verb: the unit said {p.Item}, you said {p.Heard} {RtfRules.Cite(p.RuleId)}",
                "words" => p.Heard == null
                    ? $"missing: {p.Item} {RtfRules.Cite(p.RuleId)}"
                    : $"incomplete: {p.Item} (heard only {p.Heard}) {RtfRules.Cite(p.RuleId)}",
                _ => p.Heard == null ? $"missing: {p.Item} {RtfRules.Cite(p.RuleId)}" : $"wrong: heard {p.Heard}, expected {p.Item} {RtfRules.Cite(p.RuleId)}",
            });
        // The same five style flags as in call feedback, each reported once.
        foreach (var flag in ids.Where(i => i is "E-L10" or "E-L2" or "E-A1" or "E-L5" or "E-L3").Distinct())
            parts.Add(FlagText(flag));
        // The full readback to repeat is added only when some problem blocks.
        bool fail = problems.Any(p => p.Blocking);
        // The readability item is left out of the line to repeat, and the callsign is added at its
        // end.
        string repeat = fail ? $" Read back: \"{string.Join(", ", items.Where(i => !i.Equals("readability", StringComparison.OrdinalIgnoreCase)))}, {callsign}\"" : "";
        return string.Join("; ", parts) + repeat;
    }
}
