using System.Text.RegularExpressions;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Builds the bounded, per-session vocabulary an ASR engine is seeded with. These are the domain
/// words plain Whisper gets wrong — a callsign, a point name, an approach ident — on
/// radio-distorted audio.
///
/// Word choice is conservative: high-value, phonetically distinct, non-pilot-confusing tokens
/// only. NATO spelling comes first for every callsign and fix.
///
/// Pure function: same inputs → same list. Merged with a user/activity dictionary at the
/// caller; the combined list must stay ≤ 100 entries.
/// </summary>
public static class Keyterms
{
    /// <summary>Output cap (≤ 100 total).</summary>
    public const int Cap = 100;

    /// <summary>At most this many old-chart ids (panels carry dozens).</summary>
    public const int ChartCap = 24;

    private static readonly HashSet<string> NumberWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "niner",
        "tree", "fower", "fife", "decimal", "point", "hundred", "thousand"
    };

    // Values are never keyterms — numeric nonsense would crowd out the real words.
    // Arbitrary term strings like "runway 27L" are still values.
    private static readonly Regex ValueRx = new(
        @"^(?:runway|rwy|qnh|squawk|squawking|frequency|contact|flight level|altitude)\b.*(?:\d|\b(?:zero|one|two|three|four|five|six|seven|eight|nine|niner)\b)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Tail: cheap, high-recall words appended after the per-session list.</summary>
    public static readonly string[] Essential =
        { "decimal", "niner", "wilco", "squawk", "QNH" };

    /// <summary>Cross-activity standard tail, appended after the per-session list.</summary>
    public static readonly string[] Standard =
        { "decimal", "niner", "wilco", "squawk", "QNH", "roger", "affirm", "negative",
          "holding short", "ready for departure", "say again", "cleared", "runway",
          "information", "request", "leaving", "inbound", "overhead", "downwind", "final",
          "mayday", "pan pan" };

    /// <summary>
    /// Natural radio spelling of an ident: letters to NATO, digits spoken.
    /// </summary>
    public static string Spelled(string callsign)
        => string.Join(" ", callsign.Where(char.IsLetterOrDigit).Select(c =>
            char.IsLetter(c) ? Spoken.Nato[char.ToUpperInvariant(c) - 'A'] : Capitalize(Spoken.Digit(c, icaoDigits: false))));

    private static string Capitalize(string w)
        => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..];

    public static string SpelledType(string type) => Spelled(type);

    public static bool IsValue(string term)
    {
        var t = term.Trim();
        if (t.Length == 0) return false;
        // Digit runs with an optional runway side, e.g. "27L" or "1 2 0".
        if (Regex.IsMatch(t, @"^[\d.,\s]+[LRClrc]?$")) return true;
        var words = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every word must be in NumberWords, so "twenty nine" is not a value.
        if (words.Length > 1)
        {
            // Multi-word number dicts are sequences: "five five five" yes, "twenty nine" no.
            if (words.All(w => NumberWords.Contains(w))) return true;
        }
        else if (NumberWords.Contains(words[0]) &&
                 !words[0].Equals("decimal", StringComparison.OrdinalIgnoreCase) &&
                 !words[0].Equals("niner", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Catches phraseology carrying a value, e.g. "squawk seven" or "runway 27L".
        return ValueRx.IsMatch(t);
    }

    /// <summary>
    /// RT forms of an aircraft type: the designator itself, its NATO-spelled form, the
    /// manufacturer+digits form from the model dictionary, and up to two words-only alias
    /// phrases.
    /// </summary>
    public static IReadOnlyList<string> TypeForms(string type, AircraftTypes? types = null)
    {
        types ??= AircraftTypes.Default;
        var norm = type.Trim().ToUpperInvariant();
        var forms = new List<string> { norm, SpelledType(norm) };

        var code = Normalizer.Plain(norm);
        if (types.Models.TryGetValue(code, out var named))
        {
            var mw = named.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Needs a known manufacturer followed by a 2–4 digit model number, which is then
            // spelled out.
            if (mw.Length >= 2
                && types.Manufacturers.ContainsKey(mw[0].ToLowerInvariant())
                && Regex.IsMatch(mw[1], @"^\d{2,4}$"))
            {
                forms.Add(Capitalize(mw[0].ToLowerInvariant()) + " " + Spelled(mw[1]));
            }
        }

        // Phrases with digits, or of three characters or fewer, are skipped. Reverse then Take(2)
        // keeps the last two matches in list order.
        foreach (var (_, phrase) in types.Aliases
            .Where(a => a.Designator == code && !a.Phrase.Any(char.IsDigit) && a.Phrase.Length > 3)
            .Reverse()
            .Take(2))
        {
            forms.Add(string.Join(" ", phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Capitalize)));
        }

        return forms;
    }

    /// <summary>
    /// Radio spelling of a chart ident: "A" → "Alpha", otherwise letters to NATO and
    /// digits spoken ("320" → "Three Two Zero").
    /// </summary>
    public static string SpelledChartId(string id)
        => id.Trim().ToUpperInvariant() == "A"
            ? "Alpha"
            : Spelled(id.Trim().ToUpperInvariant());

    /// <summary>
    /// Insertion order is priority order. Once the budget is reached, later groups are dropped:
    /// unit, callsigns, VFR, types, chart ids, unit names, then points.
    /// </summary>
    public static IReadOnlyList<string> Build(
        IEnumerable<string> callsigns,
        IEnumerable<string> types,
        IEnumerable<string> unitNames,
        IEnumerable<(string Name, double Priority)> points,
        int cap = Cap,
        IEnumerable<string>? chartIds = null,
        string? unit = null)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var essential = Spoken.Nato.Concat(Essential).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var essentialSet = new HashSet<string>(essential, StringComparer.OrdinalIgnoreCase);
        var to = new List<string>();
        // Reserves room so the NATO alphabet and Essential words always fit at the end. With a cap
        // of 100 and 30 essential entries, per-session terms stop at 70. If the cap is below the
        // essential count, the budget is 0.
        var budget = Math.Max(0, cap - essential.Count);

        void Add(string? s, bool tail = false)
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            s = Regex.Replace(s.Trim(), @"\s+", " ");
            // Session terms stop at the budget, and tail terms may fill up to the full cap.
            // Duplicates are matched case-insensitively after whitespace is collapsed.
            if (s.Length == 0 || IsValue(s) || seen.Contains(s) || to.Count >= (tail ? cap : budget)) return;
            // Essential words in session input are skipped so they don't use up the budget. They
            // are still added later in the tail.
            if (!tail && essentialSet.Contains(s)) return;
            seen.Add(s);
            to.Add(s);
        }

        // Callsigns are deduplicated after uppercasing, so "bjo" and "BJO" give one entry.
        var ids = callsigns.Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim().ToUpperInvariant()).Distinct().ToList();

        if (!string.IsNullOrWhiteSpace(unit))
        {
            Add(unit, tail: false);
            foreach (var cs in ids)
                Add(unit.Trim() + " " + Spelled(cs), tail: false);
        }

        foreach (var cs in ids)
        {
            Add(Spelled(cs));  // NATO form (e.g. "bravo juliett oscar") — before the bare ident
            Add(cs);           // e.g. "BJO" or "N172AB"
        }

        Add("VFR");

        foreach (var t in types.Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim().ToUpperInvariant()).Distinct())
        {
            foreach (var form in TypeForms(t))
                Add(form);
        }

        // The first ChartCap ids are taken before duplicates and values are filtered, so fewer may
        // be added.
        foreach (var c in (chartIds ?? Array.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c)).Take(ChartCap))
        {
            Add(SpelledChartId(c));
        }

        foreach (var u in unitNames)
            Add(u);

        // Lower Priority values go first.
        foreach (var p in points.OrderBy(p => p.Priority))
        {
            if (to.Count >= budget) break;
            var n = p.Name;
            // Short fix idents spelled radio-style ("EK" → "echo kilo"); longer names pass
            // through as given.
            Add(Regex.IsMatch(n, @"^[A-Z]{1,2}\d{0,2}$") ? Spelled(n) : n);
        }

        foreach (var s in essential) Add(s, tail: true);
        foreach (var s in Standard) Add(s, tail: true);
        return to;
    }
}
