/*
 * Turns a pilot call into a NormalizedCall. Normalize first gets plain tokens from Tokenize:
 * StripNoise cleans the text, it is split into chunks at punctuation, glued levels and feet,
 * letters and digit words are mapped, and Figures joins spoken numbers within each chunk.
 * FindCallsign then collapses the callsign into one token and JoinTypes merges type phrases, each
 * tracking where the callsign token is. Later merges of chart ids shift that index too. The
 * runway, QNH, frequency, squawk, altitude, level, heading, ATIS, holding point, taxiways, points
 * and style flags are then read off the final token list.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DORMETOR.Core.Ai;

/// <summary>
/// The call parser: a transcript or a typed call becomes a <see cref="NormalizedCall"/>. Words are
/// lower-cased, the field's heard-as readings applied (<see cref="HeardAs"/>), telephony and noise
/// stripped, NATO letters become single letters and spoken figures one figure token ("one two one
/// decimal six" → "121.6", "three thousand five hundred" → "3500"). The callsign becomes one token
/// at <see cref="NormalizedCall.CallsignIndex"/>, a spoken type its designator
/// (<see cref="AircraftTypes"/>); then the items a readback is graded on are read off the tokens.
/// </summary>
public sealed class Normalizer
{
    /// <summary>
    /// Spoken digit words, including the ICAO forms "tree", "fower", "fife" and "niner", mapped to
    /// one-character digit tokens that Figures later joins.
    /// </summary>
    private static readonly Dictionary<string, string> Digits = new(StringComparer.Ordinal)
    {
        ["zero"] = "0", ["one"] = "1", ["two"] = "2", ["three"] = "3", ["tree"] = "3", ["four"] = "4", ["fower"] = "4",
        ["five"] = "5", ["fife"] = "5", ["six"] = "6", ["seven"] = "7", ["eight"] = "8", ["nine"] = "9", ["niner"] = "9",
    };

    /// <summary>Spoken NATO letters → the letter ("alpha" and "juliet" as ASR writes them too).</summary>
    private static readonly Dictionary<string, string> Letters = Spoken.Nato
        .Select(n => (Word: n.ToLowerInvariant().Replace("-", ""), Letter: n[..1].ToLowerInvariant()))
        .Concat([(Word: "alpha", Letter: "a"), (Word: "juliet", Letter: "j"), (Word: "whisky", Letter: "w")])
        .ToDictionary(x => x.Word, x => x.Letter, StringComparer.Ordinal);

    /// <summary>
    /// Only the three tokens before the first level or altitude are searched for one of these, so
    /// "climbing flight level 95" gives levelVerb "climbing".
    /// </summary>
    private static readonly HashSet<string> LevelVerbs = new(StringComparer.Ordinal)
    {
        "climb", "climbing", "descend", "descending", "maintain", "maintaining", "leaving", "passing", "cruising", "reaching",
    };

    /// <summary>
    /// Used only when no context unit matches: the role word and the word before it form the unit,
    /// as in "zurich tower".
    /// </summary>
    private static readonly HashSet<string> UnitRoles = new(StringComparer.Ordinal)
    {
        "tower", "ground", "apron", "delivery", "information", "info", "radar", "approach", "control",
    };

    /// <summary>
    /// Takes 110 to 139, then either a dot or comma with one to three fraction digits ("121.6",
    /// "121,6") or exactly three glued digits ("121605").
    /// </summary>
    private static readonly Regex Freq = new(@"^(1[1-3]\d)(?:[.,](\d{1,3})|(\d{3}))$", RegexOptions.Compiled);
    /// <summary>
    /// A dot splits only when no digit follows, so "121.6" stays whole while a sentence-ending dot
    /// splits. Figures never joins numbers across two chunks.
    /// </summary>
    private static readonly Regex Chunks = new(@"[,;:!?]+|\.(?!\d)", RegexOptions.Compiled);
    /// <summary>
    /// The optional fraction keeps a written decimal like "121.6" as a single word.
    /// </summary>
    private static readonly Regex Word = new(@"[\p{L}\p{N}]+(?:\.\d+)?", RegexOptions.Compiled);
    /// <summary>
    /// "fl95" is expanded to "flight", "level", "95" so the level parser sees the spoken form.
    /// </summary>
    private static readonly Regex GluedLevel = new(@"^fl(\d{2,3})$", RegexOptions.Compiled);
    /// <summary>
    /// "3500ft" becomes "3500", "feet".
    /// </summary>
    private static readonly Regex GluedFeet = new(@"^(\d{3,5})(ft|feet)$", RegexOptions.Compiled);
    /// <summary>
    /// Checked on the raw text, not the tokens, because "point" between digits has already been
    /// folded into a figure token by then.
    /// </summary>
    private static readonly Regex SpokenPoint = new(@"(\d|zero|one|two|three|four|five|six|seven|eight|nine|niner)\s+point\s+(\d|zero|one|two|three|four|five|six|seven|eight|nine|niner)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// One or two letters and up to two digits: "b", "b1", "ab12". Short plain words match the
    /// shape too, so the chart set narrows taxiways when one is given.
    /// </summary>
    private static readonly Regex ChartId = new(@"^[a-z]{1,2}\d{0,2}$", RegexOptions.Compiled);

    /// <param name="heardAs">The field's vocabulary; the embedded default when null.</param>
    /// <param name="types">The aircraft types; the embedded default when null.</param>
    public Normalizer(HeardAs? heardAs = null, AircraftTypes? types = null)
    {
        // Both fall back to the embedded defaults when not passed.
        _heardAs = heardAs ?? HeardAs.Default;
        Types = types ?? AircraftTypes.Default;
    }

    private readonly HeardAs _heardAs;

    /// <summary>The spoken type phrases as tokens, made once.</summary>
    private List<(string Designator, IReadOnlyList<string> Words)>? _aliases;

    /// <summary>
    /// Read by JoinTypes for its aliases and for the letter-plus-figure type check.
    /// </summary>
    public AircraftTypes Types { get; }

    /// <summary>Whether a token is an ASR filler that carries no meaning.</summary>
    public bool IsFiller(string token) => _heardAs.Fillers.Contains(token);

    /// <summary>Lower-case letters and figures only: "HB-ABC" → "hbabc", "C-17A" → "c17a".</summary>
    public static string Plain(string? s)
    {
        // A null input yields an empty string. Accents are folded before letters are kept, so
        // "Zürich" gives "zurich".
        var b = new StringBuilder(s?.Length ?? 0);
        foreach (var c in Folded(s ?? "")) if (char.IsLetterOrDigit(c)) b.Append(char.ToLowerInvariant(c));
        return b.ToString();
    }

    /// <summary>Accents folded away ("Zürich" → "Zurich"); case is kept.</summary>
    public static string Folded(string s)
    {
        var b = new StringBuilder(s.Length);
        // FormD splits "ü" into "u" plus a combining mark. The marks are dropped and the rest
        // recomposed. "ß" has no decomposition, so it is replaced afterwards.
        foreach (var c in s.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) b.Append(c);
        return b.ToString().Normalize(NormalizationForm.FormC).Replace("ß", "ss");
    }

    /// <summary>Where <paramref name="needle"/> starts in <paramref name="hay"/> as consecutive tokens; -1 when absent or empty.</summary>
    public static int IndexOfSequence(IReadOnlyList<string> hay, params IReadOnlyList<string> needle)
    {
        // An empty needle returns -1, not 0, so an empty sequence never counts as found.
        if (needle.Count == 0) return -1;
        // Starts only where the whole needle still fits, so a shorter hay returns -1 at once.
        for (int i = 0; i + needle.Count <= hay.Count; i++)
        {
            int k = 0;
            while (k < needle.Count && hay[i + k] == needle[k]) k++;
            if (k == needle.Count) return i;
        }
        return -1;
    }

    /// <summary>A VHF frequency as "ddd.ddd" ("121.6" → "121.600", "121605" → "121.605"); null when the token is none.</summary>
    public static string? FrequencyOf(string? token)
    {
        // Null becomes an empty string, which never matches.
        var m = Freq.Match(token?.Trim() ?? "");
        if (!m.Success) return null;
        var frac = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        // The fraction is padded to three places: "6" → "600". The glued form always has three
        // digits already.
        return m.Groups[1].Value + "." + frac.PadRight(3, '0');
    }

    /// <summary>The words of a text as the parser sees them, without the callsign and type steps.</summary>
    public IReadOnlyList<string> Tokenize(string? text)
    {
        var tokens = new List<string>();
        foreach (var chunk in Chunks.Split(StripNoise(text ?? "")))
        {
            var words = new List<string>();
            foreach (Match m in Word.Matches(chunk))
            {
                // The glued level is tried first, then glued feet, then letter words before digit
                // words. Any other word passes through unchanged.
                var w = m.Value;
                if (GluedLevel.Match(w) is { Success: true } fl) words.AddRange(["flight", "level", fl.Groups[1].Value]);
                else if (GluedFeet.Match(w) is { Success: true } ft) words.AddRange([ft.Groups[1].Value, "feet"]);
                else words.Add(Letters.TryGetValue(w, out var l) ? l : Digits.TryGetValue(w, out var d) ? d : w);
            }
            // Figures runs per chunk, so "two, five" stays two tokens.
            tokens.AddRange(Figures(words));
        }
        return tokens;
    }

    /// <summary>Lower-cases, applies the heard-as readings and drops telephony phrases and noise words.</summary>
    private string StripNoise(string text)
    {
        // Padding with spaces lets the \W lookarounds below match at the ends. Apostrophes vanish
        // ("thats") and hyphens split words.
        var s = " " + Folded(text).ToLowerInvariant().Replace("'", "").Replace("-", " ") + " ";
        // Heard-as replacements come first, so the telephony and noise lists match the corrected
        // words.
        foreach (var (word, replacement) in _heardAs.Replacements)
            s = Regex.Replace(s, $@"(?<=\W){Regex.Escape(word)}(?=\W)", replacement);
        foreach (var (_, phrase) in _heardAs.Telephony)
            s = Regex.Replace(s, $@"(?<=\W){Regex.Escape(phrase)}(?=\W)", " ");
        foreach (var noise in _heardAs.Noise)
            s = Regex.Replace(s, $@"(?<=\W){Regex.Escape(noise)}(?=\W)", " ");
        return s;
    }

    /// <summary>Joins runs of figures: spoken digits, "decimal", "thousand" and "hundred" make one figure token;
    /// a written number stands alone ("runway 25 1500 feet").</summary>
    private static IEnumerable<string> Figures(List<string> words)
    {
        for (int i = 0; i < words.Count; i++)
        {
            // Non-figure words pass through. A figure starts a run that may absorb the words after
            // it.
            if (!IsFigure(words[i])) { yield return words[i]; continue; }
            var digits = new StringBuilder();
            long value = 0;
            bool scaled = false, spoken = true;
            while (i < words.Count)
            {
                var w = words[i];
                // The first figure is always taken. Later ones are appended only while every
                // figure so far is a single digit, so "1 2 1" joins to "121" but "25" then "1500"
                // stays apart.
                if (IsFigure(w) && !w.Contains('.') && (digits.Length == 0 || spoken && w.Length == 1))
                {
                    digits.Append(w);
                    spoken &= w.Length == 1;
                }
                else if (w is "thousand" or "hundred" && digits.Length > 0)
                {
                    // the scale takes the last figure or two ("runway two five one thousand" is 25 and 1000)
                    int take = w == "thousand" && digits.Length == 2 ? 2 : 1;
                    // Before the first scale word, the leading figures not taken by it are yielded
                    // as their own number. "2 5 1 thousand" yields "25" and keeps "1".
                    if (digits.Length > take && !scaled) { yield return digits.ToString(0, digits.Length - take); digits.Remove(0, digits.Length - take); }
                    value += long.Parse(digits.ToString()) * (w == "thousand" ? 1000 : 100);
                    digits.Clear();
                    scaled = true;
                }
                else if (w is "decimal" or "point" && !scaled && digits.Length > 0 && i + 1 < words.Count && IsFigure(words[i + 1]))
                {
                    i++;
                    var frac = new StringBuilder();
                    while (i < words.Count && IsFigure(words[i])) frac.Append(words[i++].Replace(".", ""));
                    yield return digits + "." + frac;
                    digits.Clear();
                    // Steps back to the last fraction word, so the outer loop's increment lands on
                    // the word after it.
                    i--;
                    break;
                }
                else if (w.Contains('.') && digits.Length == 0 && !scaled) { yield return w; break; }
                else { i--; break; }
                i++;
            }
            // Digits left after a scale are added: "three thousand five" gives 3005.
            if (scaled) yield return (value + (digits.Length > 0 ? long.Parse(digits.ToString()) : 0)).ToString(CultureInfo.InvariantCulture);
            else if (digits.Length > 0) yield return digits.ToString();
            if (i >= words.Count) yield break;
        }
    }

    /// <summary>
    /// A figure starts with a digit and holds only digits and dots, so "25l" is not one.
    /// </summary>
    private static bool IsFigure(string w) => w.Length > 0 && char.IsAsciiDigit(w[0]) && w.All(c => char.IsAsciiDigit(c) || c == '.');

    /// <summary>Parses one call against the facility's vocabulary.</summary>
    public NormalizedCall Normalize(string text, NormalizerContext? ctx)
    {
        // Glued chart ids ("b1b5") are split against the chart's ids, after "via" or "taxiway" also by shape.
        var known = (ctx?.ChartIds ?? []).Select(c => c.ToLowerInvariant()).ToHashSet();
        var tokens = new List<string>();
        foreach (var t in Tokenize(text))
            tokens.AddRange(ChartTokens.Pieces(t, known, tokens.Count > 0 && tokens[^1] is "via" or "taxiway" or "taxiways"));
        // Collapses the callsign run in place. The returned index must then be adjusted by every
        // later merge that happens before it.
        var (callsign, csIndex, fragment) = FindCallsign(tokens, ctx?.Callsigns ?? []);
        JoinTypes(tokens, ref csIndex);
        // a chart id spelled after the word that introduces it ("holding point bravo one") becomes one token
        for (int i = 1; i + 1 < tokens.Count; i++)
            if (tokens[i - 1] is "point" or "position" or "via" or "taxiway" or "and" or "at" && i != csIndex && i + 1 != csIndex
                && tokens[i].Length == 1 && char.IsAsciiLetter(tokens[i][0]) && tokens[i + 1].Length <= 2 && tokens[i + 1].All(char.IsAsciiDigit))
            {
                // Letters are already single characters here ("bravo" → "b"), so "point b 1"
                // becomes "point b1". The callsign token and its neighbour are excluded.
                tokens[i] += tokens[i + 1];
                tokens.RemoveAt(i + 1);
                if (csIndex > i) csIndex--;
            }

        string? unit = null;
        // Context units are tried in their given order, and the first whose tokens appear wins.
        foreach (var u in ctx?.Units ?? [])
            if (Tokenize(u) is { Count: > 0 } ut && IndexOfSequence(tokens, ut) >= 0) { unit = u; break; }
        // The fallback pairs a role word with the word before it. That word must not be the
        // callsign, start with a digit or be a single character. "information b" is skipped
        // because the letter reads as an ATIS letter.
        if (unit == null)
            for (int i = 1; i < tokens.Count && unit == null; i++)
                if (UnitRoles.Contains(tokens[i]) && i - 1 != csIndex && !char.IsDigit(tokens[i - 1][0]) && tokens[i - 1].Length > 1
                    && !(tokens[i] == "information" && i + 1 < tokens.Count && tokens[i + 1].Length == 1))
                    unit = tokens[i - 1] + " " + tokens[i];

        string? After(params string[] words)
        {
            // Returns the token right after the first occurrence of the words, or null when they
            // are absent or end the call.
            int at = IndexOfSequence(tokens, words);
            return at >= 0 && at + words.Length < tokens.Count ? tokens[at + words.Length] : null;
        }
        static bool AllDigits(string? t) => t is { Length: > 0 } && t.All(char.IsAsciiDigit);

        // runway: "runway 25", "runway 07 left"; a role from the verb before it
        string? runway = null;
        var roles = new List<(string Role, string Designator)>();
        for (int i = 0; i + 1 < tokens.Count; i++)
        {
            // Only one- or two-digit designators count. "7" is padded to "07", and a following
            // side word adds L, R or C.
            if (tokens[i] is not ("runway" or "rwy") || !AllDigits(tokens[i + 1]) || tokens[i + 1].Length > 2) continue;
            var rwy = tokens[i + 1].PadLeft(2, '0');
            if (i + 2 < tokens.Count && tokens[i + 2] switch { "left" or "l" => "L", "right" or "r" => "R", "centre" or "center" or "c" => "C", _ => null } is { } side)
                rwy += side;
            var before = i > 0 ? tokens[i - 1] : "";
            // The role comes from the word before: "cross runway 16" gives cross, "short of runway
            // 28" gives holdShort. Only the plain role sets runway.
            var role = before is "cross" or "crossing" ? "cross" : before == "short" || before is "of" && i > 1 && tokens[i - 2] == "short" ? "holdShort"
                : before is "vacate" or "vacated" or "vacating" ? "vacate" : "runway";
            roles.Add((role, rwy));
            runway ??= role == "runway" ? rwy : null;
        }
        // When every mention carries a role, the first one's designator stands as the runway.
        runway ??= roles.Count > 0 ? roles[0].Designator : null;

        // A QNH outside 900–1100 is ignored. The second form catches "q n h" spelled as letters.
        int? qnh = After("qnh") is { } q && AllDigits(q) && int.Parse(q) is >= 900 and <= 1100 and var qv ? qv : null;
        if (qnh == null && IndexOfSequence(tokens, "q", "n", "h") is >= 0 and var qi && qi + 3 < tokens.Count
            && AllDigits(tokens[qi + 3]) && int.Parse(tokens[qi + 3]) is >= 900 and <= 1100 and var qv2) qnh = qv2;

        // Takes the first token that parses as a frequency, wherever it stands.
        string? frequency = tokens.Select(FrequencyOf).FirstOrDefault(x => x != null);
        // Exactly four digits of 0–7 after the keyword, so "squawk 7000" gives 7000 but a code
        // with 8 or 9 gives null.
        int? squawk = (After("squawk") ?? After("squawking") ?? After("transponder")) is { Length: 4 } sq && sq.All(c => c is >= '0' and <= '7')
            ? int.Parse(sq) : null;

        int? altitude = null, level = null;
        string? levelVerb = null;
        for (int i = 0; i < tokens.Count; i++)
        {
            int at = -1;
            if (tokens[i] == "flight" && i + 2 < tokens.Count && tokens[i + 1] == "level" && AllDigits(tokens[i + 2]))
            { level ??= int.Parse(tokens[i + 2]); at = i; }
            else if (AllDigits(tokens[i]) && i + 1 < tokens.Count && tokens[i + 1] is "feet" or "ft" && tokens[i].Length <= 5)
            { altitude ??= int.Parse(tokens[i]); at = i; }
            else if (tokens[i] == "altitude" && i + 1 < tokens.Count && AllDigits(tokens[i + 1]) && tokens[i + 1].Length is 4 or 5)
            { altitude ??= int.Parse(tokens[i + 1]); at = i; }
            // The verb is searched for at most once. It is skipped when this token starts nothing,
            // and checked again at the next figure if none was found yet.
            if (at < 0 || levelVerb != null) continue;
            for (int k = at - 1; k >= Math.Max(0, at - 3); k--)
                if (LevelVerbs.Contains(tokens[k])) { levelVerb = tokens[k]; break; }
        }

        // Up to three digits, padded: "90" → "090".
        string? heading = After("heading") is { } h && AllDigits(h) && h.Length <= 3 ? h.PadLeft(3, '0') : null;
        string? turn = After("turn") is { } tv && tv is "left" or "right" ? tv : null;

        string? atis = null;
        // The first single letter after "information" or "atis" is upper-cased: "information b" →
        // "B".
        for (int i = 0; i + 1 < tokens.Count && atis == null; i++)
            if (tokens[i] is "information" or "atis" && tokens[i + 1].Length == 1 && char.IsAsciiLetter(tokens[i + 1][0]))
                atis = tokens[i + 1].ToUpperInvariant();

        string? holdingPoint = null;
        // Each lead phrase is tried in turn. The first one that yields an id wins, and later ones
        // are skipped.
        foreach (var lead in new[] { new[] { "holding", "point" }, ["holding", "position"], ["hold", "point"] })
        {
            int at = IndexOfSequence(tokens, lead);
            if (at < 0 || holdingPoint != null) continue;
            var id = new StringBuilder();
            for (int k = at + lead.Length; k < tokens.Count && id.Length < 4; k++)
            {
                // Single letters are collected until a figure appears, and digit tokens of up to
                // two characters are collected too, up to four characters. A token already shaped
                // like an id counts only as the first piece.
                if (tokens[k].Length == 1 && char.IsAsciiLetter(tokens[k][0]) && !id.ToString().Any(char.IsDigit) || AllDigits(tokens[k]) && tokens[k].Length <= 2)
                    id.Append(tokens[k]);
                else if (ChartId.IsMatch(tokens[k]) && id.Length == 0) { id.Append(tokens[k]); break; }
                else break;
            }
            // The joined id must still fit the chart-id shape: "b" "1" → "B1".
            if (id.Length > 0 && ChartId.IsMatch(id.ToString())) holdingPoint = id.ToString().ToUpperInvariant();
        }

        var chartIds = ctx?.ChartIds?.Select(c => c.ToUpperInvariant()).ToHashSet();
        var taxiways = new List<string>();
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i] is not ("via" or "taxiway" or "taxiways")) continue;
            for (int k = i + 1; k < tokens.Count; k++)
            {
                var t = tokens[k];
                // Connectives are skipped. Any other token either extends the taxiway list or ends
                // it.
                if (t is "and" or "then" or "taxiway") continue;
                var id = t.Length == 1 && char.IsAsciiLetter(t[0]) && k + 1 < tokens.Count && AllDigits(tokens[k + 1]) && tokens[k + 1].Length <= 2
                    ? t + tokens[++k] : t;
                // The callsign token, any token not shaped like an id, or one absent from a given
                // chart set ends the list. Duplicates are kept once, upper-cased.
                if (k != csIndex && ChartId.IsMatch(id) && (chartIds == null || chartIds.Contains(id.ToUpperInvariant())))
                {
                    if (!taxiways.Contains(id.ToUpperInvariant())) taxiways.Add(id.ToUpperInvariant());
                }
                else break;
            }
        }

        var points = new List<string>();
        // Context points are matched as token sequences and kept once each, in context order.
        foreach (var p in ctx?.Points ?? [])
            if (Tokenize(p) is { Count: > 0 } pt && IndexOfSequence(tokens, pt) >= 0 && !points.Contains(p, StringComparer.OrdinalIgnoreCase))
                points.Add(p);

        bool Has(string t) => tokens.Contains(t);
        bool holdingShort = IndexOfSequence(tokens, "holding", "short") >= 0;
        // "holding short" excludes plain holding, and a found holding point excludes it as well.
        bool holding = !holdingShort && (Has("holding") || Has("hold")) && holdingPoint == null;
        bool wilco = Has("wilco"), roger = Has("roger");
        // style findings the grader names beside the facts
        var flags = new List<string>();
        // Style flag codes are recorded for the grader. This one needs both a read frequency and a
        // digit "point" digit in the raw text.
        if (frequency != null && SpokenPoint.IsMatch(text ?? "")) flags.Add("E-L10");
        if (Has("repeat")) flags.Add("E-L2");
        // Raised when a take-off word appears without "cleared" anywhere in the call.
        if ((Has("takeoff") || IndexOfSequence(tokens, "take", "off") >= 0) && !Has("cleared")) flags.Add("E-A1");
        if (wilco && roger) flags.Add("E-L5");
        if (Has("affirmative")) flags.Add("E-L3");

        return new NormalizedCall(text ?? "", string.Join(" ", tokens), tokens,
            callsign, csIndex, unit, runway, qnh, frequency, squawk, altitude, level, levelVerb, heading, turn,
            points, taxiways, holdingPoint, atis, holdingShort, holding, wilco, roger,
            IndexOfSequence(tokens, "say", "again") >= 0 || Has("repeat"), Has("affirm") || Has("affirmative"), Has("negative"),
            IndexOfSequence(tokens, "pan", "pan") >= 0, Has("mayday"), flags, roles, fragment);
    }

    /// <summary>Finds the callsign: a run of tokens that spells one of the known callsigns in full, or its
    /// abbreviation (first character and the last two or three), or an unknown registration of four or
    /// more spelled letters. The run becomes one token.</summary>
    private static (string? Callsign, int Index, bool Fragment) FindCallsign(List<string> tokens, IReadOnlyList<string> known)
    {
        // Known callsigns are compared in plain form. Blanks and one-character names are dropped.
        var plains = known.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => (Name: k, Plain: Plain(k))).Where(k => k.Plain.Length > 1).ToList();
        (int Start, int Len, string? Name, bool Fragment) best = (-1, 0, null, false);
        for (int i = 0; i < tokens.Count; i++)
        {
            var joined = "";
            // Runs of up to eight tokens are joined, growing from each start.
            for (int len = 1; len <= 8 && i + len <= tokens.Count; len++)
            {
                joined += tokens[i + len - 1];
                foreach (var (name, plain) in plains)
                {
                    bool full = joined == plain;
                    // An abbreviation needs a run of two or more tokens, at least three
                    // characters, and a callsign of five or more. For "hbabc", "h b c" and "a b c"
                    // both match.
                    bool abbreviated = !full && joined.Length >= 3 && plain.Length >= 5 && len > 1
                        && (joined == plain[..1] + plain[^2..] || joined == plain[..2] + plain[^2..] || joined == plain[^3..]);
                    // The first hit is kept, a full match replaces a fragment, and otherwise only
                    // a longer run of the same kind replaces it.
                    if ((full || abbreviated) && (best.Name == null || best.Fragment && full || len > best.Len && full == !best.Fragment))
                        best = (i, len, name, !full);
                }
            }
            // A full match stops the scan. A fragment keeps looking at later starts for a full
            // one.
            if (best.Name != null && !best.Fragment) break;
        }
        if (best.Name == null)
        {
            // An unknown registration: four or more spelled letters or figures in a row, starting with a letter.
            for (int i = 0; i < tokens.Count && best.Start < 0; i++)
            {
                int len = 0;
                while (i + len < tokens.Count && tokens[i + len].Length == 1 && char.IsAsciiLetterOrDigit(tokens[i + len][0])) len++;
                if (len >= 4 && char.IsAsciiLetter(tokens[i][0]))
                    best = (i, len, string.Concat(tokens.Skip(i).Take(len)).ToUpperInvariant(), false);
                // Skips past a run already looked at. "h b x y z" becomes the registration
                // "HBXYZ".
                i += Math.Max(0, len - 1);
            }
            if (best.Start < 0) return (null, -1, false);
        }
        // The run is collapsed into its lower-case concatenation, while the returned name is the
        // known callsign as written.
        var token = string.Concat(tokens.Skip(best.Start).Take(best.Len));
        tokens.RemoveRange(best.Start, best.Len);
        tokens.Insert(best.Start, token);
        return (best.Name, best.Start, best.Fragment);
    }

    /// <summary>A spoken type ("cessna 172", "c 172") becomes its designator token.</summary>
    private void JoinTypes(List<string> tokens, ref int csIndex)
    {
        // Built once per instance. Phrases go through Tokenize, so "one seven two" compares as
        // "172".
        _aliases ??= Types.Aliases.Select(a => (a.Designator, Tokenize(a.Phrase))).ToList();
        foreach (var (designator, words) in _aliases)
        {
            int at = IndexOfSequence(tokens, words);
            // Only the first occurrence of each phrase is replaced, and never one that overlaps
            // the callsign token.
            if (at < 0 || csIndex >= at && csIndex < at + words.Count) continue;
            tokens.RemoveRange(at, words.Count);
            tokens.Insert(at, designator);
            // The callsign moves left by the number of words removed beyond the one designator
            // token.
            if (csIndex > at) csIndex -= words.Count - 1;
        }
        for (int i = 0; i + 1 < tokens.Count; i++)
            if (i != csIndex && i + 1 != csIndex && tokens[i].Length <= 2 && tokens[i].All(char.IsAsciiLetter)
                && Types.IsType(tokens[i] + tokens[i + 1]))
            {
                // One or two letters followed by the next token are joined when Types.IsType
                // accepts the result: "c" "172" → "c172".
                tokens[i] += tokens[i + 1];
                tokens.RemoveAt(i + 1);
                if (csIndex > i) csIndex--;
            }
    }
}
