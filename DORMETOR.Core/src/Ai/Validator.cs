/*
 * Check runs every test on one decision and collects all the problems instead of stopping at the
 * first, so the caller sees them together. Most context tests are skipped when their field is null
 * or empty, so a bare context checks little beyond the decision's own shape. The kind is
 * upper-cased once, and the later tests compare that form.
 */
using System.Text.RegularExpressions;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Checks a decision, the model's or the rules' own, against what the unit may say in the flight's
/// state: the unit on COM1, the legal kinds, the volume's levels, the card's QNH, a free squawk, the
/// handover's frequency, and the points, runways and taxiways the aerodrome has. Each problem is one
/// line; none means the decision may be spoken.
/// </summary>
public static class Validator
{
    /// <summary>A character that is not radio text: letters, figures, space , . - ' / only.</summary>
    public static readonly Regex SpokenChars = new(@"[^\p{L}\p{N} ,.'/-]", RegexOptions.Compiled);

    /// <summary>
    /// Both kinds are refused to information units and in answers to establishing calls.
    /// </summary>
    private static readonly HashSet<string> Clearances = new(StringComparer.OrdinalIgnoreCase) { AiAction.Cleared, AiAction.Taxi };

    /// <summary>The problems of <paramref name="d"/> in <paramref name="c"/>; empty when it may be spoken.</summary>
    public static IReadOnlyList<string> Check(Decision d, ValidationContext c)
    {
        var problems = new List<string>();
        var a = d.Action;
        // A null kind becomes empty text, so the later comparisons never meet null.
        var kind = a.Kind?.ToUpperInvariant() ?? "";
        if (!AiAction.IsKind(kind)) problems.Add($"unknown action kind '{a.Kind}'");
        // Only the None kind may come with nothing spoken.
        if (kind != AiAction.None && string.IsNullOrWhiteSpace(d.Spoken)) problems.Add("nothing to say");
        // Only the first character outside the allowed set is reported.
        if (d.Spoken is { } s && SpokenChars.Match(s) is { Success: true } bad) problems.Add($"character '{bad.Value}' is not radio text");
        if (!string.IsNullOrEmpty(c.UnitOnCom1) && !d.Unit.Equals(c.UnitOnCom1, StringComparison.OrdinalIgnoreCase))
            problems.Add($"unit {d.Unit} is not the unit on COM1 ({c.UnitOnCom1})");
        if (c.LegalKinds.Count > 0 && !c.LegalKinds.Contains(kind))
            problems.Add($"{kind} is not legal in {c.State}");
        if (c.InformationUnit && Clearances.Contains(kind))
            problems.Add($"an information unit gives no {kind} clearance");
        // A null EstablishingCall skips this test, just as false does.
        if (c.EstablishingCall == true && Clearances.Contains(kind))
            problems.Add("an establishing call is answered, not cleared");
        if (d.MustReadBack && d.Readback.Count == 0)
            problems.Add("an instruction to read back names no readback items");

        if (a.AltFt is { } alt)
        {
            if (c.AltMinFt is { } min && alt < min) problems.Add($"{alt:0} ft is below the volume ({min:0} ft)");
            if (c.AltMaxFt is { } max && alt > max) problems.Add($"{alt:0} ft is above the volume ({max:0} ft)");
        }
        // An AllowedQnh set, when present, replaces the card test. With no set, card 1013 and a
        // spoken 1012 give a problem. With neither, any QNH passes.
        if (a.Qnh is { } qnh && (c.AllowedQnh is { } allowed ? !allowed.Contains(qnh) : c.CardQnh is { } card && card != qnh))
            problems.Add($"QNH {qnh} is not the one in force");
        if (a.Squawk is { } sq)
        {
            // Because of the else, a squawk that is not assignable is not also tested for being
            // free.
            if (c.Squawks is { } spec && !spec.IsAssignable(sq)) problems.Add($"squawk {sq:D4} is not assignable");
            else if (c.SquawkFree is { } free && !free(sq)) problems.Add($"squawk {sq:D4} is held by another flight");
        }

        // The contact's frequency wins over the bare Frequency field.
        var freq = a.Contact?.Freq ?? a.Frequency;
        if (kind == AiAction.ContactKind)
        {
            // Both sides go through Normalizer.FrequencyOf, so two notations of one frequency
            // compare equal. The known-units test runs only when the handover test did not fire.
            if (c.ExpectedContact is { Freq: { Length: > 0 } want } && freq is { Length: > 0 } && Normalizer.FrequencyOf(freq) != Normalizer.FrequencyOf(want))
                problems.Add($"contact on {freq}, the handover is {want}");
            else if (freq is { Length: > 0 } && c.KnownUnits is { Count: > 0 } known
                     && !known.Values.Any(v => Normalizer.FrequencyOf(v) == Normalizer.FrequencyOf(freq)))
                problems.Add($"{freq} is no unit's frequency");
        }

        var named = (a.Via is { Length: > 0 } via ? [via] : Array.Empty<string>()).Concat(a.Report ?? []).ToList();
        foreach (var p in named)
        {
            // A clearance must name a clearance point. Other kinds may name any aerodrome point,
            // town or clearance point.
            if (kind == AiAction.Cleared && c.ClearancePoints is { } own && !own.Contains(p))
                problems.Add($"{p}: a clearance names only the unit's own points");
            else if (c.Points is { } points && !points.Contains(p) && c.Towns?.Contains(p) != true
                     && c.ClearancePoints?.Contains(p) != true)
                problems.Add($"{p} is not a point of the aerodrome");
        }
        if (a.Runway is { } rwy && c.Runways is { Count: > 0 } runways && !runways.Contains(rwy))
            problems.Add($"runway {rwy} is not one of the aerodrome's");
        // OfType drops a null holding point, so only named elements are checked.
        if (a.TaxiClearance is { } tx && c.TaxiElements is { Count: > 0 } elements)
            foreach (var e in (tx.Via ?? []).Append(tx.HoldingPoint).OfType<string>())
                if (!elements.Contains(e)) problems.Add($"taxi element {e} is not on the chart");
        if (c.UnclearedOnPath is { Count: > 0 } uncleared)
            problems.Add("the clearance leads into " + string.Join(", ", uncleared.Select(u => u.Name ?? u.Unit)) + " without its clearance");
        // A correction is refused only when every item read back was right. An empty readback
        // skips this test.
        if (kind == AiAction.ReadbackCorrection && c.ReadbackRight is { } right && d.Readback.Count > 0 && d.Readback.All(right.Contains))
            problems.Add("a correction of items read back right");
        return problems;
    }
}
