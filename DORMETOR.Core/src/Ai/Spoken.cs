namespace DORMETOR.Core.Ai;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Pronounceable English for synthesised speech. Letters are spelled with the NATO alphabet, numbers are spoken
/// digit by digit, and every value is speakable in its own right — altitudes come out "three thousand five hundred",
/// flight levels come out "flight level three five zero", runways "two five left", frequencies
/// "one two one decimal six zero zero", QNH "one zero one three".
///
/// Aviation shorthand the voice would otherwise mispronounce is expanded in full, while display-only
/// shorthand (times, thousand separators) is normalised to speakable text.
/// </summary>
public static class Spoken
{
    /// <summary>The NATO phonetic alphabet, Alfa … Zulu.</summary>
    public static readonly string[] Nato =
    [
        "Alfa", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel", "India", "Juliett",
        "Kilo", "Lima", "Mike", "November", "Oscar", "Papa", "Quebec", "Romeo", "Sierra", "Tango",
        "Uniform", "Victor", "Whiskey", "X-ray", "Yankee", "Zulu",
    ];

    /// <summary>
    /// Nine is "niner" in both conventions. Only 3, 4 and 5 differ.
    /// </summary>
    private static readonly string[] DigitWords =
        ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "niner"];

    // ICAO digit pronunciation: three=tree, four=fower, five=fife.
    private static readonly string[] IcaoDigitWords =
        ["zero", "one", "two", "tree", "fower", "fife", "six", "seven", "eight", "niner"];

    /// <summary>
    /// Aviation shorthand with its spoken form: each acronym spelled as separate letters, units and codes
    /// given their full pronunciation, so the voice never tries to read shorthand as an English word.
    /// </summary>
    private static readonly Dictionary<string, string> Acronyms = new(StringComparer.Ordinal)
    {
        ["QNH"] = "Q N H", ["QFE"] = "Q F E", ["QDM"] = "Q D M", ["QDR"] = "Q D R",
        ["QTE"] = "Q T E", ["QFU"] = "Q F U",
        ["VFR"] = "V F R", ["IFR"] = "I F R", ["SVFR"] = "S V F R", ["VMC"] = "V M C", ["IMC"] = "I M C",
        ["TMA"] = "T M A", ["CTA"] = "C T A", ["CTR"] = "control zone", ["ATZ"] = "A T Z",
        ["FIZ"] = "F I Z", ["RMZ"] = "R M Z", ["TMZ"] = "T M Z",

        ["CAVOK"] = "cav okay", ["ATIS"] = "A T I S", ["ATC"] = "A T C", ["ATS"] = "A T S",
        ["FIS"] = "F I S", ["FIR"] = "F I R", ["FIC"] = "F I C",
        ["ILS"] = "I L S", ["VOR"] = "V O R", ["NDB"] = "N D B", ["DME"] = "D M E",
        ["RVR"] = "R V R", ["AGL"] = "A G L", ["AMSL"] = "A M S L", ["UTC"] = "U T C",
        ["PPR"] = "P P R", ["HX"] = "H X", ["H24"] = "H two four", ["FL"] = "flight level",
        ["NM"] = "miles", ["KT"] = "knots", ["KTS"] = "knots", ["FT"] = "feet",
        ["HPA"] = "hectopascals", ["VRB"] = "variable",

        ["LT"] = "local time", ["TL"] = "transition level", ["TA"] = "transition altitude",
        ["AFIS"] = "AFIS", ["NOTAM"] = "NOTAM", ["METAR"] = "METAR", ["TAF"] = "TAF",
        ["PAPI"] = "PAPI", ["SID"] = "SID", ["STAR"] = "STAR", ["AIRAC"] = "AIRAC",
        ["TWR"] = "Tower", ["GND"] = "Ground", ["APP"] = "Approach", ["DEL"] = "Delivery",
        ["RWY"] = "runway", ["HLDG"] = "holding", ["TKOF"] = "take-off", ["LDG"] = "landing",
    };

    #region Item-level pronunciation (used directly by the reading list)

    private static readonly System.Text.RegularExpressions.Regex Registration =
        new("^[A-Z]{1,2}-[A-Z0-9]{1,5}$", RegexOptions.Compiled);

    private static readonly Regex FrequencyRx = new(@"^1[1-3]\d\.\d{1,3}$", RegexOptions.Compiled);
    private static readonly Regex DecimalRx = new(@"^\d+\.\d+$", RegexOptions.Compiled);
    private static readonly Regex FlightLevelRx = new(@"^FL\d{2,3}$", RegexOptions.Compiled);
    private static readonly Regex AreaRx = new(@"^LS[RDT]\d{1,3}[A-Z]?$", RegexOptions.Compiled);
    private static readonly Regex IcaoCodeRx = new(@"^LS[A-Z]{2}$", RegexOptions.Compiled);
    private static readonly Regex PointRx = new(@"^[A-Z]\d{1,2}$", RegexOptions.Compiled);
    private static readonly Regex RunwayRx = new(@"^\d{2}[LRC]$", RegexOptions.Compiled);
    private static readonly Regex TypeRx = new(@"^(?:[A-Z]\d{3}|[A-Z]{2,3}\d{1,3})[A-Z]?$", RegexOptions.Compiled);
    private static readonly Regex WindRx = new(@"^(\d{3}|VRB)/(\d{1,2})(?:G(\d{1,2}))?(?:KT)?$", RegexOptions.Compiled);
    private static readonly Regex IntegerRx = new(@"^-?\d+$", RegexOptions.Compiled);
    private static readonly Regex UpperWordRx = new(@"^[A-Z]{2,}$", RegexOptions.Compiled);
    private static readonly HashSet<string> TwoLetterWords = new(StringComparer.Ordinal) { "OK", "AM", "PM" };
    private static readonly HashSet<string> NatoSet = new(Nato.Select(n => n.ToUpperInvariant()), StringComparer.Ordinal);

    /// <summary>Words after which a round number is read as an altitude.</summary>
    private static readonly string[] AltitudeVerbs =
        ["altitude", "climb", "descend", "maintain", "maintaining", "at", "to", "reaching", "passing", "leaving"];

    /// <summary>
    /// Includes "oh" and the ICAO forms, so spoken numbers count as digit context.
    /// </summary>
    private static readonly HashSet<string> DigitWordSet = new(StringComparer.OrdinalIgnoreCase)
        { "zero", "oh", "one", "two", "three", "tree", "four", "fower", "five", "fife", "six", "seven", "eight", "nine", "niner" };

    /// <summary>
    /// Words after which a lone "oh" is read as zero.
    /// </summary>
    private static readonly HashSet<string> NumericKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "qnh", "qfe", "squawk", "squawking", "runway", "rwy", "heading", "decimal", "frequency",
        "level", "fl", "altitude", "degrees",
    };

    private static readonly System.Text.RegularExpressions.Regex NumeralRx =
        new(@"^-?\d+(?:[.,]\d+)*$", RegexOptions.Compiled);
    private static readonly Regex NineRx = new(@"\bnine\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The $ anchor makes "kt" and "kts", or "m" and "mb", resolve correctly despite overlapping
    /// alternatives.
    /// </summary>
    private static readonly Regex NumberUnitRx =
        new(@"^(-?\d+(?:\.\d+)?)(ft|feet|kt|kts|nm|hpa|mb|km|m|deg|z|utc)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TimeRx = new(@"^(\d{1,2})[:h](\d{2})(z|utc)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex GroupedRx = new(@"^\d{1,3}(?:[,']\d{3})+$", RegexOptions.Compiled);

    /// <summary>A callsign: a registration or short upper-case id is spelled out; otherwise digit groups are spoken digit by digit.</summary>
    public static string Callsign(string callsign, bool icaoDigits = false)
    {
        string c = callsign.Trim();
        if (c.Length == 0) return c;
        // Registrations, and short already-upper ids such as "N123AB", are spelled. Otherwise only
        // all-digit words are converted: "Swiss 123" gives "Swiss one two three".
        if (Registration.IsMatch(c.ToUpperInvariant()) || (c.All(char.IsLetterOrDigit) && c.Length <= 6 && c.ToUpperInvariant() == c))
            return Spell(c, icaoDigits); // N123AB, G-ABCD → spelled aircraft id
        string[] parts = c.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', parts.Select(p => p.All(char.IsDigit) ? Digits(p, icaoDigits) : p));
    }

    /// <summary>A map designator — letter + 1–2 digits — as digits and NATO letters: "FE05" → "Foxtrot Echo Zero Five".</summary>
    public static string Point(string designator, bool icaoDigits = false)
    {
        var sb = new StringBuilder();
        string d = designator.Trim();
        for (int i = 0; i < d.Length; i++)
        {
            char c = d[i];
            if (!char.IsLetterOrDigit(c)) continue;
            if (sb.Length > 0) sb.Append(' ');
            string word = Letter(c, icaoDigits); // NATO letter, or the pronounceable digit
            // Each word is capitalised, including digit words: "Zero".
            sb.Append(char.ToUpperInvariant(word[0])).Append(word.AsSpan(1));
        }
        return sb.ToString();
    }

    /// <summary>A frequency as digits, then "decimal", then the fraction digits — e.g. "one two one decimal six zero zero".
    /// A one- or two-digit fraction of a three-digit 1xx MHz frequency is padded to three digits. At slower speed the
    /// digits are separated by commas.</summary>
    public static string Frequency(string mhzText, SpokenOptions? o = null)
    {
        o ??= SpokenOptions.Default;
        string t = mhzText.Trim();
        int dot = t.IndexOf('.');
        string head = dot < 0 ? t : t[..dot];
        string tail = dot < 0 ? "" : t[(dot + 1)..];
        // Only a three-digit head starting with 1 is padded: "121.5" becomes "121.500". "8.5" is
        // left as it is.
        if (tail.Length is 1 or 2 && head.Length == 3 && head[0] == '1' && tail.All(char.IsDigit))
            tail = tail.PadRight(3, '0');
        // Slower puts commas between the digits. Slow keeps spaces but puts commas around
        // "decimal".
        string sep = o.Speed == SpokenSpeed.Slower ? ", " : " ";
        string digits = Digits(head, o.IcaoDigits, sep);
        if (tail.Length == 0) return digits;
        string decimals = Digits(tail, o.IcaoDigits, sep);
        return o.Speed == SpokenSpeed.Normal
            ? $"{digits} decimal {decimals}"
            : $"{digits}, decimal, {decimals}";
    }
    /// <summary>
    /// Formatted with the invariant culture so the separator is always '.', which the string
    /// overload splits on.
    /// </summary>
    public static string Frequency(double mhz, SpokenOptions? o = null) => Frequency(mhz.ToString("0.000", CultureInfo.InvariantCulture), o);

    /// <summary>A runway designator with its ICAO spoken name — a side appended: "07L" → "zero seven left".</summary>
    public static string Runway(string designator, bool icaoDigits = false)
    {
        string d = designator.Trim().ToUpperInvariant();
        // Every digit anywhere in the designator is taken, and the side comes from the last
        // character only. "7L" is padded to "zero seven left".
        string numberPart = new(d.Where(char.IsDigit).ToArray());
        string side = d.EndsWith('L') ? " left" : d.EndsWith('R') ? " right" : d.EndsWith('C') ? " centre" : "";
        if (numberPart.Length == 1) numberPart = "0" + numberPart;
        return Digits(numberPart, icaoDigits) + side;
    }

    /// <summary>An altitude: below a hundred feet digit by digit; otherwise thousands then hundreds — "three thousand five hundred",
    /// "five hundred", "five thousand"; a remainder that is not a round hundred is spoken as three digits.</summary>
    public static string Altitude(double feet, bool icaoDigits = false)
    {
        long ft = (long)Math.Round(feet);
        if (ft < 0) return "minus " + Altitude(-ft, icaoDigits);
        if (ft < 100) return Digits(ft.ToString(CultureInfo.InvariantCulture), icaoDigits);
        // 3500 splits into 3 and 500, giving "three thousand five hundred". 12500 gives "one two
        // thousand five hundred". 3250 gives "three thousand two five zero".
        long thousands = ft / 1000, rest = ft % 1000;
        var sb = new StringBuilder();
        if (thousands > 0) sb.Append(Digits(thousands.ToString(CultureInfo.InvariantCulture), icaoDigits)).Append(" thousand");
        if (rest > 0)
        {
            if (sb.Length > 0) sb.Append(' ');
            // round hundreds say "five hundred"; any other remainder is spoken digit by digit ("two three five").
            if (rest % 100 == 0) sb.Append(Digit((char)('0' + rest / 100), icaoDigits)).Append(" hundred");
            else sb.Append(Digits(rest.ToString("000", CultureInfo.InvariantCulture), icaoDigits));
        }
        return sb.ToString();
    }

    /// <summary>A flight level in full — "flight level three five zero"; a round hundred comes out as "flight level three hundred".</summary>
    public static string FlightLevel(int fl, bool icaoDigits = false) =>
        "flight level " + FlightLevelDigits(fl, icaoDigits);

    /// <summary>The digits of a flight level — "three five zero"; a round hundred such as FL300 is "three hundred".</summary>
    public static string FlightLevelDigits(int fl, bool icaoDigits = false) =>
        fl >= 100 && fl % 100 == 0
            ? Digit((char)('0' + fl / 100), icaoDigits) + " hundred"
            : Digits(fl.ToString(CultureInfo.InvariantCulture), icaoDigits);

    /// <summary>QNH digit by digit — "one zero one three"; 1000 is "one thousand".</summary>
    public static string Qnh(int hpa, bool icaoDigits = false) =>
        hpa == 1000 ? "one thousand" : Digits(hpa.ToString(CultureInfo.InvariantCulture), icaoDigits);

    /// <summary>A squawk code as digits — "two zero six zero"; a round thousand such as 7000 is "seven thousand".</summary>
    public static string Squawk(string code, bool icaoDigits = false)
    {
        string digits = new(code.Where(char.IsDigit).ToArray());
        // Non-digits are stripped first. A four-digit code ending in "000" is spoken as "<digit>
        // thousand".
        if (digits.Length == 4 && digits.EndsWith("000", StringComparison.Ordinal)) return Digit(digits[0], icaoDigits) + " thousand";
        return Digits(digits, icaoDigits);
    }

    /// <summary>Surface wind — direction in degrees (or "variable"), speed in knots and any gust; "calm" without wind.</summary>
    public static string Wind(int? dirDeg, int kt, int? gustKt = null, bool icaoDigits = false)
    {
        // "calm" only with no speed and no gust. A gust with zero speed is still read.
        if (kt <= 0 && gustKt == null) return "calm";
        // Double modulo keeps the direction within 0–359 for negative input: -90 gives "two seven
        // zero", and 360 gives "zero zero zero".
        string dir = dirDeg == null ? "variable" : Digits(((dirDeg.Value % 360 + 360) % 360).ToString("000", CultureInfo.InvariantCulture), icaoDigits) + " degrees";
        string s = $"{dir} {Digits(kt.ToString(CultureInfo.InvariantCulture), icaoDigits)} knots";
        if (gustKt is > 0) s += $" gusting {Digits(gustKt.Value.ToString(CultureInfo.InvariantCulture), icaoDigits)}";
        return s;
    }

    /// <summary>A compass heading as three digits — "zero seven zero" (ordinary pronunciation form).</summary>
    public static string Heading(int deg, bool icaoDigits = false) =>
        Digits(((deg % 360 + 360) % 360).ToString("000", CultureInfo.InvariantCulture), icaoDigits);

    /// <summary>An ICAO aircraft type designator — letters as plain letters, digits as digit words.</summary>
    public static string AircraftType(string type, bool icaoDigits = false)
    {
        var sb = new StringBuilder();
        string t = type.Trim();
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            if (!char.IsLetterOrDigit(c)) continue;
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(char.IsDigit(c) ? Digit(c, icaoDigits) : char.ToUpperInvariant(c).ToString());
        }
        return sb.ToString();
    }

    #endregion

    /// <summary>Read-aloud rate for a speed — 1.0 standard, 0.85 slow, 0.75 slower.</summary>
    public static double SpeedFactor(SpokenSpeed speed) => speed switch
    {
        SpokenSpeed.Slow => 0.85,
        SpokenSpeed.Slower => 0.75,
        _ => 1.0,
    };

    /// <summary>The speed's persisted name — "normal" / "slow" / "slower".</summary>
    public static string SpeedName(SpokenSpeed speed) => speed.ToString().ToLowerInvariant();

    /// <summary>Parses the persisted speed name, defaulting to standard.</summary>
    public static SpokenSpeed ParseSpeed(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "slow" => SpokenSpeed.Slow,
        "slower" => SpokenSpeed.Slower,
        _ => SpokenSpeed.Normal,
    };

    /// <summary>A single spoken-form character: a digit under <see cref="Digit"/>'s pronunciation convention, or a NATO letter.</summary>
    public static string Letter(char c, bool icaoDigits = false)
    {
        if (c is >= 'a' and <= 'z') c = char.ToUpperInvariant(c);
        if (c is >= 'A' and <= 'Z') return Nato[c - 'A'];
        if (c is >= '0' and <= '9') return Digit(c, icaoDigits);
        return c.ToString();
    }

    /// <summary>A single digit in the chosen pronunciation convention — <c>niner</c>, or ICAO's <c>tree</c>/<c>fower</c>/<c>fife</c> when <paramref name="icaoDigits"/>.</summary>
    public static string Digit(char d, bool icaoDigits = false) =>
        d is >= '0' and <= '9' ? (icaoDigits ? IcaoDigitWords : DigitWords)[d - '0'] : d.ToString();

    /// <summary>A digit string spoken a digit at a time — "129" → "one two niner", "1.5" → "one decimal five".</summary>
    public static string Digits(string number, bool icaoDigits = false, string separator = " ")
    {
        var sb = new StringBuilder();
        foreach (char c in number)
        {
            // '-' means "minus" only as the first character. Other non-digits besides '.' are
            // dropped, so "1,013" reads as four digits.
            if (c == '-' && sb.Length == 0) { sb.Append("minus"); continue; }
            if (c == '.') { sb.Append(separator).Append("decimal"); continue; }
            if (c is < '0' or > '9') continue;
            if (sb.Length > 0) sb.Append(separator);
            sb.Append(Digit(c, icaoDigits));
        }
        return sb.ToString();
    }

    /// <summary>Spells a plain word or acronym out in NATO letters and digit words, skipping punctuation and spacing.</summary>
    public static string Spell(string s, bool icaoDigits = false) =>
        string.Join(' ', s.Where(char.IsLetterOrDigit).Select(c => Letter(c, icaoDigits)));

    #region Reading-list text transform

    /// <summary>A token of the reading list: whitespace runs are kept so the output is rebuilt verbatim in structure.</summary>
    private sealed class Token
    {
        /// <summary>
        /// Space tokens carry " " as core and are never transformed.
        /// </summary>
        public bool Space;
        /// <summary>Opening brackets and quotes — part of the display, but never spoken.</summary>
        public string Lead = "";
        /// <summary>The word itself, which may already have been spoken-form expanded.</summary>
        public string Core = "";
        /// <summary>Closing brackets and sentence punctuation — part of the display, but never spoken.</summary>
        public string Trail = "";
    }

    /// <summary>Expands reading-list text into words a voice will say.</summary>
    public static string Text(string text, SpokenOptions? options = null)
    {
        var o = options ?? SpokenOptions.Default;
        if (string.IsNullOrWhiteSpace(text)) return "";
        // "°" becomes a separate "degrees" word. Long dashes are normalised so hyphen handling
        // applies to them.
        string raw = text.Replace('\u00A0', ' ').Replace("°", " degrees ").Replace("–", "-").Replace("—", "-");
        var tokens = Tokenize(raw);
        var items = tokens.Where(t => !t.Space).ToList();
        IcaoNumberWords(items);
        // Snapshot of the cores taken before the loop below overwrites them. Every Transform call
        // reads raw neighbours, so for "QNH 1013" the number still sees "QNH" and not the expanded
        // "Q N H".
        var w = items.Select(t => t.Core).ToList(); // transform decisions read the (context-corrected) neighbours
        var parts = new StringBuilder();
        bool needsBeats = o.Speed != SpokenSpeed.Normal;
        for (int i = 0; i < items.Count; i++) items[i].Core = Transform(w, i, o);
        foreach (var t in tokens)
        {
            if (t.Space) { parts.Append(' '); continue; }
            parts.Append(t.Lead).Append(t.Core);
            // At slow speeds a comma after a number or unit gives the voice a pause. It is skipped
            // when the token already has trailing punctuation, is empty or is the last token.
            if (needsBeats && t.Trail.Length == 0 && t.Core.Length > 0 && !ReferenceEquals(t, tokens[^1]) && EndsItem(t))
                parts.Append(',');
            parts.Append(t.Trail);
        }
        // Collapses the doubled spaces left by emptied cores before the final digit guard.
        return Guard(Regex.Replace(parts.ToString(), @"\s{2,}", " ").Trim(), o.IcaoDigits);
    }

    private static List<Token> Tokenize(string raw)
    {
        var tokens = new List<Token>();
        // The capturing group keeps the whitespace runs in the result. Leading or trailing
        // whitespace yields empty parts, skipped below.
        foreach (string part in Regex.Split(raw, @"(\s+)"))
        {
            if (part.Length == 0) continue;
            if (string.IsNullOrWhiteSpace(part)) { tokens.Add(new Token { Space = true, Core = " " }); continue; }
            var t = new Token();
            string rest = part;
            while (rest.Length > 0 && rest[0] is '(' or '"' or '[' or '\'')
                { t.Lead += rest[0]; rest = rest[1..]; }
            // `not` binds tighter than `or`, so any trailing punctuation except '-' moves into
            // Trail, closing brackets included. "07L." keeps the core "07L", and "FL-" keeps its
            // dash.
            while (rest.Length > 0 && (char.IsPunctuation(rest[^1]) && rest[^1] is not '-' or ')' or ']'))
                { t.Trail = rest[^1] + t.Trail; rest = rest[..^1]; }
            t.Core = rest;
            tokens.Add(t);
        }
        return tokens;
    }

    private static bool IsDigitItem(string w) => DigitWordSet.Contains(w) || NumeralRx.IsMatch(w);
    private static void IcaoNumberWords(List<Token> w)
    {
        // A neighbour counts only when no punctuation separates it, so in "two, oh" the "oh" is
        // not tied to "two".
        bool Joined(int a) => a >= 0 && a + 1 < w.Count && w[a].Trail.Length == 0 && w[a + 1].Lead.Length == 0;
        // Decisions read the words as written, never this pass's own replacements, so the result
        // does not depend on processing order.
        var cores = w.Select(t => t.Core).ToList(); // decisions read the original neighbours ("oh"-"oh" is still a number)
        for (int i = 0; i < w.Count; i++)
        {
            string c = cores[i], key = c.ToLowerInvariant();
            string? prev = i > 0 && Joined(i - 1) ? cores[i - 1] : null;
            string? next = Joined(i) ? cores[i + 1] : null;
            // "nine" always becomes "niner", whatever the digit convention.
            if (key == "nine") w[i].Core = Cased(c, "niner");
            else if (key == "oh" && ((prev != null && (IsDigitItem(prev) || NumericKeys.Contains(prev))) || (next != null && IsDigitItem(next)))) w[i].Core = Cased(c, "zero");
            else if (key == "point" && prev != null && next != null && IsDigitItem(prev) && IsDigitItem(next)) w[i].Core = Cased(c, "decimal");
        }
    }

    private static string Cased(string like, string word)
    {
        if (like.All(char.IsUpper) && like.Length > 1) return word.ToUpperInvariant();
        return like.Length > 0 && char.IsUpper(like[0]) ? char.ToUpperInvariant(word[0]) + word[1..] : word;
    }
    /// <summary>
    /// Returns a copy of w with slot i replaced by one or more words. A recursive Transform at i
    /// then judges the replacement with the same neighbours. Extra words land at i+1, so With(w, i,
    /// "3500", "feet") makes next == "feet" and the altitude rule fires.
    /// </summary>
    private static List<string> With(List<string> w, int i, params string[] replacement)
    {
        var parts = new List<string>(w.Count + replacement.Length);
        parts.AddRange(w.Take(i)); parts.AddRange(replacement); parts.AddRange(w.Skip(i + 1));
        return parts;
    }

    private static string Mixed(List<string> w, int i, SpokenOptions o)
    {
        string tok = w[i]; bool icao = o.IcaoDigits;
        // "3,500" or "3'500" loses its separators and is re-read in the same context.
        if (GroupedRx.IsMatch(tok)) return Transform(With(w, i, tok.Replace(",", "").Replace("'", "")), i, o);
        var time = TimeRx.Match(tok);
        // "9:05z" gives "zero niner zero five". Only "utc" adds a spoken suffix; "z" is dropped.
        if (time is { Success: true }) return Digits(time.Groups[1].Value.PadLeft(2, '0') + time.Groups[2].Value, icao) +
            (time.Groups[3].Value.Equals("utc", StringComparison.OrdinalIgnoreCase) ? " U T C" : "");
        var unit = NumberUnitRx.Match(tok);
        if (unit is { Success: true })
        {
            string n = unit.Groups[1].Value;
            return unit.Groups[2].Value.ToLowerInvariant() switch
            {
                "ft" or "feet" => Transform(With(w, i, n, "feet"), i, o) + " feet",
                "mb" or "hpa" => Transform(With(w, i, n, "hectopascals"), i, o) + " hectopascals",
                "kt" or "kts" => Digits(n, icao) + " knots",
                "nm" => Digits(n, icao) + " miles",
                "km" => Digits(n, icao) + " kilometres",
                "m" => Digits(n, icao) + " metres",
                "deg" => Digits(n, icao) + " degrees",
                "utc" => Digits(n, icao) + " U T C",
                _ => Digits(n, icao),
            };
        }
        // Each slash-separated piece is transformed in the same context: "07L/25R" gives both
        // runways.
        if (tok.Contains('/')) return string.Join(' ', tok.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => Transform(With(w, i, p), i, o)));
        var sb = new StringBuilder();
        foreach (Match m in Regex.Matches(tok, @"\d+|[A-Za-z]+|[^\dA-Za-z]"))
        {
            string fragment = m.Value;
            // Upper-case letter runs use the acronym map, and single letters or other capitals are
            // spelled. Lower-case words are kept. "+" becomes "plus" and a leading "-" becomes
            // "minus"; other symbols are dropped.
            string translated = char.IsAsciiDigit(fragment[0]) ? Digits(fragment, icao) :
                char.IsAsciiLetter(fragment[0])
                    ? (fragment == fragment.ToUpperInvariant() && Acronyms.TryGetValue(fragment, out string? acro) ? acro :
                        (fragment.Length == 1 || fragment == fragment.ToUpperInvariant() ? Spell(fragment, icao) : fragment))
                    : (fragment == "+" ? "plus" : fragment == "-" && sb.Length == 0 ? "minus" : "");
            if (translated.Length == 0) continue;
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(translated);
        }
        return sb.ToString();
    }

    /// <summary>
    /// An ordinal, case-sensitive suffix match, so any core ending in these letters counts and
    /// "NINER" does not.
    /// </summary>
    private static bool EndsItem(Token t) =>
        t.Core.EndsWith("knots", StringComparison.Ordinal) || t.Core.EndsWith("feet", StringComparison.Ordinal)
        || t.Core.EndsWith("niner", StringComparison.Ordinal) || t.Core.EndsWith("zero", StringComparison.Ordinal)
        || t.Core.EndsWith("one", StringComparison.Ordinal) || t.Core.EndsWith("two", StringComparison.Ordinal)
        || t.Core.EndsWith("three", StringComparison.Ordinal) || t.Core.EndsWith("tree", StringComparison.Ordinal)
        || t.Core.EndsWith("four", StringComparison.Ordinal) || t.Core.EndsWith("fower", StringComparison.Ordinal)
        || t.Core.EndsWith("five", StringComparison.Ordinal) || t.Core.EndsWith("fife", StringComparison.Ordinal)
        || t.Core.EndsWith("six", StringComparison.Ordinal) || t.Core.EndsWith("seven", StringComparison.Ordinal)
        || t.Core.EndsWith("eight", StringComparison.Ordinal) || t.Core.EndsWith("thousand", StringComparison.Ordinal)
        || t.Core.EndsWith("hundred", StringComparison.Ordinal) || t.Core.EndsWith("left", StringComparison.Ordinal)
        || t.Core.EndsWith("right", StringComparison.Ordinal) || t.Core.EndsWith("centre", StringComparison.Ordinal);

    /// <summary>
    /// Out-of-range neighbours are "", so the context checks never index outside w.
    /// </summary>
    private static string Prev(List<string> w, int i, int back = 1) => i - back < 0 ? "" : w[i - back].ToLowerInvariant();
    private static string Next(List<string> w, int i) => i + 1 >= w.Count ? "" : w[i + 1].ToLowerInvariant();

    /// <summary>The per-word rules, keyed off the original tokens and their neighbours.</summary>
    private static string Transform(List<string> w, int i, SpokenOptions o)
    {
        string tok = w[i];
        // A core emptied by punctuation stripping is passed through unchanged.
        if (tok.Length == 0) return tok;
        string up = tok.ToUpperInvariant();
        string prev = Prev(w, i), PREV = prev.ToUpperInvariant(), next = Next(w, i);
        bool icao = o.IcaoDigits;

        // Order matters: registrations, frequencies and flight levels are tested before acronyms,
        // wind and the generic number rules, so each token takes the first rule that matches.
        if (Registration.IsMatch(up) && tok == up) return Spell(tok, icao);
        // Checked before DecimalRx so 110–139.999 MHz values get "decimal" and padding: "121.5"
        // gives "one two one decimal five zero zero".
        if (FrequencyRx.IsMatch(tok)) return Frequency(tok, o);
        if (FlightLevelRx.IsMatch(up)) return FlightLevel(int.Parse(up[2..], CultureInfo.InvariantCulture), icao);
        // Acronyms are expanded only when written in capitals, so lower-case "app" or "del" stay
        // as words.
        if (Acronyms.TryGetValue(up, out string? acronym) && tok == up) return acronym;

        // Wind must be tested before the slash split in Mixed, or "270/15G25KT" would be read as
        // separate pieces.
        var wind = WindRx.Match(up);
        if (wind is { Success: true })
        {
            int? dir = wind.Groups[1].Value == "VRB" ? null : int.Parse(wind.Groups[1].Value, CultureInfo.InvariantCulture);
            int kt = int.Parse(wind.Groups[2].Value, CultureInfo.InvariantCulture);
            int? gust = wind.Groups[3].Success ? int.Parse(wind.Groups[3].Value, CultureInfo.InvariantCulture) : null;
            return Wind(dir, kt, gust, icao);
        }

        // An LSx area code keeps its letters and speaks its digits ("LSR12A" → "L S R one two A").
        if (AreaRx.IsMatch(up) && tok == up)
            return string.Join(' ', tok.Select(c => char.IsDigit(c) ? Digit(c, icao) : c.ToString()));
        // An ICAO location indicator (LSxx) reads letter-by-letter ("LSAZ" → "L S A Z").
        if (IcaoCodeRx.IsMatch(tok)) return string.Join(' ', tok.ToCharArray());

        if (RunwayRx.IsMatch(up)) return Runway(tok, icao);
        if (PointRx.IsMatch(tok)) return Point(tok, icao);
        if (TypeRx.IsMatch(tok) && tok == up) return AircraftType(tok, icao);

        if (DecimalRx.IsMatch(tok)) return Digits(tok, icao, " ");
        if (IntegerRx.IsMatch(tok))
        {
            long n = long.Parse(tok, CultureInfo.InvariantCulture);
            if (prev is "runway" or "rwy" or "runways") return Runway(tok, icao);
            // QNH is matched either as "QNH" or spelled "Q N H". Only 0–9999 goes to Qnh, so the
            // int cast stays in range.
            if (PREV == "QNH" || (prev == "h" && Prev(w, i, 2) == "n")) return n is >= 0 and <= 9999 ? Qnh((int)n, icao) : Digits(tok, icao);
            if (prev is "squawk" or "squawking") return Squawk(tok, icao);
            if (prev == "fl" || (prev == "level" && Prev(w, i, 2) == "flight")) return FlightLevelDigits((int)n, icao);
            if (next is "feet" or "ft") return Altitude(n, icao);
            // A round hundred from 1000 to 20000 after an altitude verb is read as an altitude.
            // "at" and "to" count only after another altitude verb: "climb to 5000" gives "five
            // thousand". A following unit word such as "knots" keeps it digit by digit.
            if (n >= 1000 && n % 100 == 0 && n <= 20000 && AltitudeVerbs.Contains(prev) && (prev is not ("at" or "to") || AltitudeVerbs.Contains(Prev(w, i, 2))))
                return next switch
                {
                    "knots" or "miles" or "kilometres" or "kilometers" or "metres" or "meters" or "degrees" or "hectopascals" or "hpa" => Digits(tok, icao),
                    _ => Altitude(n, icao),
                };
            return Digits(tok, icao);
        }

        if (UpperWordRx.IsMatch(tok))
        {
            // Two capitals not in TwoLetterWords are spelled: "FE" gives "Foxtrot Echo". Longer
            // capitalised words that reach here are put in title case.
            if (tok.Length == 2 && !TwoLetterWords.Contains(tok)) return Point(tok, icao);
            if (tok.Length <= 1) return tok;
            return char.ToUpperInvariant(tok[0]) + tok[1..].ToLowerInvariant();
        }
        // "I" stays a pronoun only before a verb in PronounVerbs and not after a chart word.
        // Otherwise "taxiway I" becomes "India".
        if (tok == "I" && IsPronoun(w, i)) return tok;
        if (tok.Length == 1 && tok[0] is >= 'A' and <= 'Z') return Nato[tok[0] - 'A'];
        // Anything else holding a digit is split into pieces by Mixed.
        if (tok.Any(char.IsAsciiDigit)) return Mixed(w, i, o);
        return tok;
    }

    private static bool IsPronoun(List<string> w, int i) => PronounVerbs.Contains(Next(w, i)) && !ChartWords.Contains(Prev(w, i));
    private static readonly HashSet<string> PronounVerbs = new(StringComparer.Ordinal) { "say", "will", "would", "am", "have", "had", "can", "could", "need", "request", "repeat", "read", "understand", "confirm", "copy", "see", "think", "do", "did", "must", "should", "shall", "may", "cannot", "don't", "want" };
    private static readonly HashSet<string> ChartWords = new(StringComparer.Ordinal) { "taxiway", "taxiways", "twy", "via", "point", "holding", "stand", "gate", "apron", "sector", "information", "and", "intersection", "junction", "at", "of", "on" };
    private static string Guard(string spoken, bool icaoDigits)
    {
        // Any ASCII digit that survived the rules is spoken one at a time, so the output never
        // holds a numeral. The padding spaces are then collapsed and the spaces before "," and "."
        // are removed.
        if (spoken.Any(char.IsAsciiDigit))
            spoken = Regex.Replace(Regex.Replace(spoken, @"\d", m => " " + Digit(m.Value[0], icaoDigits) + " "), @"\s{2,}", " ").Replace(" ,", ",").Replace(" .", ".").Trim();
        // Last pass: any standalone "nine" becomes "niner" with its casing kept.
        return NineRx.Replace(spoken, m => Cased(m.Value, "niner"));
    }

    /// <summary>Normalises transcript text for display: whitespace is collapsed and the tokens are put through the
    /// same number-word context pass as the spoken text ("nine" → "niner", "oh" → "zero", "point" → "decimal"
    /// between numbers), with brackets and punctuation kept.</summary>
    public static string Display(string transcript)
    {
        // Null gives "", and an empty string is returned unchanged.
        if (string.IsNullOrEmpty(transcript)) return transcript ?? "";
        var tokens = Tokenize(transcript);
        // The filtered list holds the same Token instances, so the edits show up in tokens.
        // Display runs only the number-word pass, never Transform.
        IcaoNumberWords(tokens.Where(t => !t.Space).ToList());
        var sb = new StringBuilder();
        foreach (var t in tokens) sb.Append(t.Space ? " " : t.Lead + t.Core + t.Trail);
        return Regex.Replace(sb.ToString(), @"\s{2,}", " ").Trim();
    }

    #endregion
}
