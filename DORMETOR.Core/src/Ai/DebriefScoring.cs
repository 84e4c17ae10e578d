using System.Text.RegularExpressions;
using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Per-phase counts of counted results, where Results equals Clean + Critical + Major + Minor, and
/// the phase's 0–100 score.
/// </summary>
public sealed record DebriefPhase(string Name, int Results, int Clean, int Critical,
                                  int Major, int Minor, int Score);

/// <summary>Debrief scoring. One result per transmission (its worst severity), and per
/// clearance the final readback outcome; an echo/omission/substitution step before the
/// outcome counts once with it; a ground error attributed in the rest is shown struck
/// and not counted; a visible correction supersedes the earlier result and its phrasing
/// defect; a slip within 30 s of a jump is shown with its reason and not counted; a call
/// not understood is AI-23 only; a repeated minor counts once per phase, and a watchdog
/// deviation follow-up once; nothing above ×1 is counted. done=100 × clean/results minus
/// 25 per C, between 0 and 100; the score is the mean of the flown phases.</summary>
public static class DebriefScoring
{
    // every result carries its worst severity; a minor credits 0.5 and a critical 25 off
    // its phase's 100, a major nothing, so its phase can never reach it

    public const double CreditMinor = 0.5, CreditMajor = 0;
    public const int CriticalPenalty = 25;

    /// <summary>
    /// ScoreRule repeats CreditMinor, CriticalPenalty and JumpGrace in words, so it must be edited
    /// whenever they change.
    /// </summary>
    public const string Ground = "ground", DepartureP = "departure", EnRoute = "en route", Arrival = "arrival",
        // the one score rule, worded once
        ScoreRule = "How the score works: each phase flown (ground, departure, en route, arrival) scores " +
                    "100 × its share of clean results (a call, a readback chain or a watchdog report: " +
                    "clean 1, m 0.5, M and C 0), minus 25 per C, between 0 and 100; the score is the mean " +
                    "of the phases. One result per transmission (its worst severity) and per clearance " +
                    "(the final readback outcome), a deviation counts once, a call not understood is AI-23 " +
                    "only, nothing counts at a time factor above ×1, within 30 s of a jump, or when the " +
                    "instructor struck it; a repeated minor counts once per phase.";

    /// <summary>Where a call's rules belong: the pilot's side of the order diagram, by the
    /// stored flight state at its instant. State names stored in older logs fold into
    /// their phase before this was written; the plane's contact calls are the pilot's, so
    /// they carry the state of their instant like everything else.</summary>
    public static string PhaseOf(string? state) => state switch
    {
        "DEPARTURE" or "AFIS_DEPARTURE" or "BLIND_DEPARTURE" => DepartureP,
        "FIS_INITIAL" or "EN_ROUTE" or "WARNING" or "CROSSING_CALL" or "TOUCH_GO_AWAY"
            or "INSIDE" or "ALPS" or "FIS_CHANGE" => EnRoute,
        "INBOUND" or "CIRCUIT" or "BLIND_ARRIVAL" or "ARRIVAL_CALL" or "AFIS_ARRIVAL" => Arrival,
        // GROUND, transfer, taxi hold/cancel, destination diverted and anything unknown
        _ => Ground
    };

    /// <inheritdoc cref="FlightDebrief.SeverityRank"/>
    public static int Rank(string? s) => FlightDebrief.SeverityRank(s);

    /// <summary>AI-23 rides along on "silence" or "wrong_unit", and on callsign and
    /// unadded misunderstood shares; it is what gets graded then, and a ground controller
    /// not understanding a call — the pilot unheard — is a minor, not a critical miss.
    /// A model that marks it unintelligible but writes no rule gets the same.</summary>
    public static bool NotUnderstood(string? verdict, IReadOnlyList<string> ids)
        => verdict == "unintelligible"
           || ids.Contains("AI-23", StringComparer.OrdinalIgnoreCase);

    /// <summary>What is counted against one call: its rule ids and whether a graded miss
    /// is critical; nothing when the sim warned the call was coming ("silence" or
    /// "wrong_unit"); AI-23 alone when the call was not understood.</summary>
    public static (List<string> Rules, string? GradedSeverity) Graded(
        RtfRules rules, string? verdict, string? template,
        IReadOnlyList<string> ids, string? feedback, string? gradedSeverity)
    {
        if (verdict is "silence" or "wrong_unit") return ([], null);
        // Ids unknown to the rule set are dropped only for the "LLM" template. Ids are
        // deduplicated case-insensitively.
        var kept = ids.Where(id => !string.IsNullOrWhiteSpace(id)
            && (rules.Get(id) is not null || template != "LLM"))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A call that was not understood grades as AI-23 minor alone, even if it also cites other
        // rules.
        if (NotUnderstood(verdict, kept)) return (["AI-23"], "m");
        if (kept.Count == 0) return (kept, null);
        // a severity the grader gave caps the one each rule carries
        static bool Keep(string? s) => s is "C" or "M" or "m";
        // Only C, M or m from the grader act as a cap. Any other value leaves each rule's own
        // severity.
        return (kept, SeverityOf(rules, kept, feedback, Keep(gradedSeverity) ? gradedSeverity : null));
    }

    /// <summary>The worst of one call's shares, each by its own rule's severity; a share a
    /// human feedback line named a minor is a minor, and nothing above a graded severity is
    /// counted, since the prompt's severity is self-assigned and the rest is the human's
    /// word.</summary>
    public static string? SeverityOf(RtfRules rules, IReadOnlyList<string> ids,
                                     string? feedback, string? cap = null)
    {
        string? worst = null;
        foreach (var id in ids)
        {
            var s = rules.SeverityOf(id);
            // The feedback softening is applied before the cap, so a cap can only lower the
            // severity further.
            if (MinorIn(feedback, id)) s = "m";
            if (cap is not null && Rank(s) > Rank(cap)) s = cap;
            if (Rank(s) > Rank(worst)) worst = s;
        }
        return worst;
    }

    /// <summary>A human feedback line names one rule minor when every line that cites it
    /// says so: "minor", or it carries the word order the prompt's guidance tells a grader
    /// to accept for RB-2.</summary>
    public static bool MinorIn(string? feedback, string id)
    {
        if (string.IsNullOrWhiteSpace(feedback)) return false;
        // This phrase alone makes RB-2 minor, whatever the citing segments say.
        if (id.Equals("RB-2", StringComparison.OrdinalIgnoreCase)
            && feedback.Contains("the order of the items", StringComparison.OrdinalIgnoreCase)) return true;
        // Segments are split on the exact "; ". A bracket may list several ids separated by
        // commas.
        var cites = feedback.Split("; ").Where(seg =>
            Cites.Matches(seg).Any(m => m.Groups[1].Value.Split(',')
                .Any(x => x.Trim().Equals(id, StringComparison.OrdinalIgnoreCase)))).ToList();
        // With no segment citing the id, nothing is softened.
        return cites.Count > 0 && cites.All(seg =>
            seg.TrimStart().StartsWith("minor", StringComparison.OrdinalIgnoreCase)
            || seg.Contains("(minor)", StringComparison.OrdinalIgnoreCase)
            || seg.Contains("(accepted", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>When a debrief credits nothing: above ×1 the whole exchange is waived, and
    /// a slip within a moment of a jump means the sim changed under it, not the pilot. The
    /// reason shows against the card and in the post, uncounted either way.</summary>
    public static readonly TimeSpan JumpGrace = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ChainWindow = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan DeviationWindow = TimeSpan.FromMinutes(10);
    public static string? WaiverFor(Flight f, DateTime nowUtc, TimeSpan grace)
    {
        // The 1.001 tolerance keeps a factor stored as about 1 from waiving. At 2 the reason reads
        // "time factor ×2: no penalty".
        if (f.TimeFactor > 1.001) return $"time factor ×{f.TimeFactor:0.#}: no penalty";
        FlightEvent? jump;
        // Only the latest jump counts, and it is read under the event list's lock.
        lock (f.Events) jump = f.Events.LastOrDefault(e => e.Kind == "JUMP");
        // A jump stamped after nowUtc does not waive. The 30 s bound is inclusive.
        if (jump is not null && (nowUtc - jump.Utc) >= TimeSpan.Zero && (nowUtc - jump.Utc) <= grace)
            return $"within {grace.TotalSeconds:0} s of a jump: no penalty";
        return null;
    }

    /// <summary>
    /// A grade item with no rules is a clean result. Any other kind counts only when it names a
    /// rule.
    /// </summary>
    public static bool IsResult(DebriefItem it) => it.Kind switch
    {
        "grade" => it.Verdict is not ("silence" or "wrong_unit"),
        _ => it.Rules.Count > 0          // calls, readbacks and watchdog reports
    };
    public static bool IsChainStep(DebriefItem it) => it.Kind == "readback"
        || (it.Kind == "grade" && it.Verdict?.StartsWith("readback", StringComparison.Ordinal) == true);
    public static bool IsDeviation(string rule) => rule.StartsWith("W-", StringComparison.OrdinalIgnoreCase);

    /// <summary>Mid-debrief corrections answer the slip just made, not one from before the
    /// flow broke; all comparisons stay in the sim clock the records carry.</summary>
    private static bool Apart(DateTime? last, DateTime? at, TimeSpan window)
        => last is { } a && at is { } b && (b - a) > window;

    /// <summary>One flight's debrief. Items count their rules once: each item a rule ids
    /// names carries its worst severity, minus what a human feedback line softens to a
    /// minor. A call struck by the instructor (a recognition fault), within JumpGrace of
    /// a jump, or at a time factor above x1 shows with its reason and counts nothing; a
    /// call after a readback already showed why the clearance stood was not spoken again
    /// and counts nothing; a readback chain — echo, correction, the final — is one
    /// result, the final outcome's, and its correction supersedes the earlier result's
    /// phrasing defect.</summary>
    public static Result Score(IReadOnlyList<DebriefItem> items,
                               IReadOnlySet<int>? struck = null)
    {
        // Counted, Why and Phase are reset, so scoring the same items twice gives the same result.
        var list = items.Select(i => i with { Phase = PhaseOf(i.State), Counted = false,
            Why = null, Struck = struck?.Contains(i.Seq) ?? false }).ToArray();
        var open = new Dictionary<string, Chain>(StringComparer.OrdinalIgnoreCase);
        var dup  = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < list.Length; i++)
        {
            var it = list[i];
            if (it.Kind == "clearance")
            {
                // A new clearance for the same template drops the open chain, so its readback
                // starts a fresh one.
                if (it.Template is string ct) open.Remove(ct);
                continue;                    // nothing scored against the clearance itself
            }
            // Struck and waived items never enter a chain, so they supersede nothing.
            if (!IsResult(it)) continue;
            if (it.Struck) { list[i] = it with { Why = "struck by the instructor (recognition fault)" }; continue; }
            if (it.Waived is { } waived) { list[i] = it with { Why = waived }; continue; }

            if (IsChainStep(it))
            {
                // Every step without a template shares the one "" chain.
                var key = it.Template ?? "";
                // a readback long after the last step is a fresh clearance, not a correction
                if (open.TryGetValue(key, out var ch) && Apart(ch.Last, it.At, ChainWindow))
                { open.Remove(key); ch = null; }
                if (ch is not null)
                {
                    ch.Last = it.At;
                    // Once the clearance stood, only a plain "readback" still replaces the
                    // outcome.
                    if (ch.Stood && it.Verdict != "readback")
                    { list[i] = it with { Why = "after the clearance stood: not counted again" }; continue; }
                    list[ch.Outcome] = list[ch.Outcome] with { Counted = false,
                        Why = "superseded: one result per clearance, its final outcome counts" };
                    ch.Outcome = i;
                }
                else open[key] = ch = new Chain { Outcome = i, Last = it.At };
                if (it.Verdict == "readback_wrong_final" || it.Kind == "readback") ch.Stood = true;
                // After the closing readback, the next step of this template starts a new chain.
                if (it.Verdict == "readback") open.Remove(key);   // the readback closes its clearance
                list[i] = it with { Counted = true };
                continue;
            }
            if (it.Kind == "watchdog" && it.Rules.Any(IsDeviation))
            {
                var again = false;
                foreach (var r in it.Rules.Where(IsDeviation))
                {
                    // The last sighting is refreshed every time. So reports 9, 18 and 27 minutes
                    // apart all count as one deviation.
                    if (dup.TryGetValue(r, out var seen) && !Apart(seen, it.At, DeviationWindow))
                        again = true;
                    dup[r] = it.At;
                }
                // One repeated deviation rule marks the whole report, including any other rules it
                // carries.
                if (again) { list[i] = it with { Why = "follow-up of the same deviation: counted once" }; continue; }
            }
            list[i] = it with { Counted = true };
        }
        // per-phase tally: counted results, clean/m/M/C shares, repeated minors counted once
        var seenMinor = new HashSet<(string Phase, string Rules)>();
        var tally = new Dictionary<string, (int N, int Clean, int C, int M, int m)>();
        for (var i = 0; i < list.Length; i++)
        {
            var it = list[i];
            if (!it.Counted) continue;
            // An item with no rules counts clean, whatever Severity it holds.
            var sev = it.Rules.Count == 0 ? null : it.Severity;
            // The key is the phase plus the sorted ids, so the same rule set in any order matches.
            // The repeat stays in N as a clean result.
            if (sev == "m" && !seenMinor.Add((it.Phase, string.Join("+",
                    it.Rules.Order(StringComparer.OrdinalIgnoreCase)))))
            { list[i] = it with { Why = "repeated minor: counted once per phase" }; sev = null; }
            // The tally is a value tuple, so it must be written back after the update.
            var t = tally.GetValueOrDefault(it.Phase);
            t.N++;
            switch (sev) { case "C": t.C++; break; case "M": t.M++; break; case "m": t.m++; break; default: t.Clean++; break; }
            tally[it.Phase] = t;
        }
        // Only phases with counted results are scored, so an unflown phase does not pull the mean
        // down.
        var phases = PhaseOrder.Where(tally.ContainsKey).Select(p =>
        {
            var (n, clean, crit, maj, minor) = tally[p];
            var value = clean + (CreditMinor * minor) + (CreditMajor * maj);
            // Example: 4 results, 2 clean, 1 m and 1 C give 2.5 credit. That is 100 × 2.5 / 4 =
            // 62.5, minus 25 = 37.5, which rounds to 38. The clamp keeps heavy criticals at 0.
            var score = (int)Math.Round(Math.Clamp((100.0 * value / n) - (CriticalPenalty * crit), 0, 100),
                MidpointRounding.AwayFromZero);
            return new DebriefPhase(p, n, clean, crit, maj, minor, score);
        }).ToList();
        // With no counted result at all, the score is 100.
        var total = phases.Count == 0 ? 100
            : (int)Math.Round(phases.Average(p => p.Score), MidpointRounding.AwayFromZero);
        return new Result(list, phases, total,
            phases.Sum(p => p.Critical), phases.Sum(p => p.Major), phases.Sum(p => p.Minor));
    }
    // the bracketed rule ids a feedback segment cites
    private static readonly Regex Cites = new(@"\[([^\]]+)\]", RegexOptions.Compiled);

    /// <summary>
    /// Every value PhaseOf returns is listed here, and this fixes the order of the phases shown.
    /// </summary>
    public static readonly IReadOnlyList<string> PhaseOrder = [Ground, DepartureP, EnRoute, Arrival];

    /// <summary>An open readback chain of one clearance: the index of its current outcome,
    /// the time of its last step, and whether the clearance stood.</summary>
    private sealed class Chain
    {
        public int Outcome;
        public DateTime? Last;
        public bool Stood;
    }

    /// <summary>The scored items, each flown phase and the whole debrief's score.</summary>
    public sealed record Result(IReadOnlyList<DebriefItem> Items, IReadOnlyList<DebriefPhase> Phases,
        int Score, int Critical, int Major, int Minor);
}
