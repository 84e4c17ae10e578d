/*
 * Holds the shared regular expressions, word sets, time spans and small helpers that the
 * AiController partial class uses to read free-text radio calls and build its decisions. The Alps
 * patterns pick out unit naming, requests, flight levels, feet, climbs and descents, while the
 * word sets separate acknowledgements, readability replies and intent words from callsigns.
 * Helpers add trimmed or spoken-order items to collections, register each unit key once, and
 * project latitude and longitude into local nautical-mile offsets. RoutePoints turns a named
 * published procedure into coordinates that begin or end at the aerodrome.
 */
using System.Text.RegularExpressions;
using DORMETOR.Core.Aerodromes;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    /// <summary>
    /// Whole-word and case-insensitive, so "Airspace Charlie", "airspace c" and "ALPS radar" all
    /// match.
    /// </summary>
    private static readonly Regex AlpsNamedRx = new Regex(
        @"\b(airspace\s+(c|charlie)|alps\s+radar)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The optional suffix lets one pattern cover request, requests, requesting and requested.
    /// </summary>
    private static readonly Regex AlpsRequestRx = new Regex(
        @"\brequest(s|ing|ed)?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 holds the two or three digits, as in "flight level 95" giving "95"; "flight level
    /// 1234" fails because \b cannot fall between digits.
    /// </summary>
    private static readonly Regex AlpsFlRx = new Regex(
        @"\bflight\s+level\s+(\d{2,3})\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Needs four or five digits, so "3000ft" and "12500 feet" match but "300 feet" does not; group
    /// 1 is the number.
    /// </summary>
    private static readonly Regex AlpsFeetRx = new Regex(
        @"\b(\d{4,5})\s*(feet|ft)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Whole-word matching means "climbed" and "descended" do not hit these two patterns.
    /// </summary>
    private static readonly Regex AlpsClimbRx = new Regex(
        @"\b(climb|climbing)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AlpsDescentRx = new Regex(
        @"\b(descent|descend|descending)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // The descent-to form carries the target level in the same call:
    // "descent to flight level XXX" / "descent to 3000 feet".
    private static readonly Regex AlpsDescentToRx = new Regex(
        @"\b(descent|descend|descending)\s+(to\s+)?(?<v>flight\s+level\s+\d{2,3}|\d{4,5}\s*(feet|ft))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AlpsLeavingRx = new Regex(
        @"\bleaving\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AlpsInformationRx = new Regex(
        @"\binformation\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Case-sensitive and tied to the exact note text, with an optional leading semicolon and
    /// spaces, so the whole note including its separator can be stripped.
    /// </summary>
    private static readonly Regex ReplanNoteRx = new Regex(
        @";?\s*level \d+ ft taken: the flight is re-planned \(rulebook 13\.3\)",
        RegexOptions.Compiled);
    /// <summary>
    /// The variable-length lookbehind rejects "final" after "report ", "reporting " or "will report
    /// ", so "report final" does not match but "on final" does.
    /// </summary>
    private static readonly Regex FinalReportRx = new Regex(
        @"(?<!\b(will\s+)?report(ing)?\s+)\bfinal\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly TimeSpan PilotCall = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Accepts a whole call with one comma, such as "Tower, DEABC." : a comma-free name, one token
    /// of letters, digits or hyphens, and an optional trailing period.
    /// </summary>
    private static readonly Regex Establishing = new Regex(
        @"^\s*[^,]+,\s*[A-Z0-9-]+\s*\.?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Ordinal comparison with lowercase entries means only tokens already lowercased will be
    /// found; the same holds for the other word sets here.
    /// </summary>
    private static readonly HashSet<string> UnitRoleWords = new HashSet<string>(StringComparer.Ordinal)
    { "tower", "ground", "apron", "delivery", "information", "info", "radar", "approach" };

    private static readonly HashSet<string> GreetingWords = new HashSet<string>(StringComparer.Ordinal)
    { "good", "morning", "afternoon", "evening", "day", "hello" };
    private static readonly Regex TaxiingRx = new Regex(
        @"\btaxiing\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static readonly TimeSpan ApronHoldShortGrace = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The array index equals the number, so SmallNumbers[12] is "twelve"; it covers 0 to 20 only.
    /// </summary>
    private static readonly string[] SmallNumbers = { "zero","one","two","three","four","five","six","seven","eight","nine","ten",
        "eleven","twelve","thirteen","fourteen","fifteen","sixteen","seventeen","eighteen","nineteen","twenty" };

    // Chart designators are one or two letters plus at most two digits.
    private static readonly Regex ChartIdRx = new Regex(@"^[A-Z]{1,2}\d{0,2}$",
        RegexOptions.Compiled);

    // Aviation verbs/words that are never callsigns even when uppercase.
    private static readonly HashSet<string> IntentWords = new HashSet<string>(StringComparer.Ordinal)
    { "request", "requesting", "ready", "leaving", "overhead", "downwind", "base", "final",
      "inbound", "entering", "abeam", "approaching", "vacated", "mayday", "pan" };

    /// <summary>
    /// The digit words five, four and three let a readability reply such as "read you five" count
    /// as pure acknowledgement.
    /// </summary>
    private static readonly HashSet<string> AckWords = new HashSet<string>(StringComparer.Ordinal)
    { "wilco", "roger", "readability", "reading", "read", "you", "loud", "and", "clear",
      "squawking", "squawk", "thank", "thanks", "copied", "good", "day", "bye", "five", "four", "three" };

    /// <summary>
    /// "take-?off" matches "takeoff" and "take-off" but not "take off".
    /// </summary>
    private static readonly Regex RunwayItems = new Regex(
        @"\b(hold(ing)? short|cross(ing)? runway|line up|lining up|take-?off|cleared to land|cleared touch and go|cleared low approach)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RequestWords = new Regex(
        @"\b(request(ing)?|touch and go|low approach|full stop|orbits?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// 150 seconds, that is two and a half minutes.
    /// </summary>
    public static readonly TimeSpan FisMarginTime = TimeSpan.FromSeconds(150);

    // Frequency-leave request.
    private static readonly Regex LeaveRx = new Regex(
        @"\b(request(ing)?\s+(to\s+)?(leave|leaving|quit)\s+(the\s+|your\s+)?freq(uency)?" +
        @"|request(ing)?\s+(a\s+)?(frequency\s+change|change\s+of\s+frequency)" +
        @"|request(ing)?\s+(to\s+)?change\s+(the\s+)?frequency" +
        @"|leaving\s+(the\s+|your\s+)freq(uency)?|frequency\s+change\s+request(ed)?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches phrases such as "back on you" or "back with the".
    /// </summary>
    private static readonly Regex BackOnFrequencyRx = new Regex(
        @"\bback\s+(on|with)\s+(you|your|the)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TouchGoRx = new Regex(
        @"\btouch\s+and\s+go\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Nine RadioState values; membership is a plain set lookup.
    /// </summary>
    private static readonly HashSet<RadioState> LeaveStates = new HashSet<RadioState>
    {
        RadioState.Departure, RadioState.AfisDeparture, RadioState.FisInitial,
        RadioState.EnRoute, RadioState.Warning, RadioState.FisChange,
        RadioState.CrossingCall, RadioState.Inside, RadioState.Alps,
    };

    private static readonly Regex CrossRequestRx = new Regex(
        @"\brequest(ing)?\s+(to\s+)?cross(ing)?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex SayAgainRx = new Regex(
        @"(?<!\bI )\bsay again\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// One or two uppercase letters and at most one digit, such as "W" or "N1"; unlike the chart
    /// pattern, two digits fail.
    /// </summary>
    private static readonly Regex DesignatorRx = new Regex(
        @"^[A-Z]{1,2}\d?$", RegexOptions.Compiled);
    /// <summary>
    /// Four uppercase letters and a space at the start, as in "ABCD tower"; no IgnoreCase, so
    /// lowercase codes fail.
    /// </summary>
    private static readonly Regex IcaoPrefixRx = new Regex(
        @"^[A-Z]{4} ", RegexOptions.Compiled);

    // Roger/readback-only words for the frequency-change containment test.
    private static readonly HashSet<string> FrequencyOnlyWords = new HashSet<string>(StringComparer.Ordinal)
    { "roger", "wilco", "thank", "thanks", "good", "day", "bye", "contact",
        "frequency", "changing", "change", "to", "over" };

    // A sector frequency quoted verbatim in a text.
    private static readonly Regex FreqInText = new Regex(
        @"(?<![\d.])(1[1-3]\d\.\d{1,3})(?![\d.])", RegexOptions.Compiled);

    private static readonly Regex RadioCheckRx = new Regex(
        @"\bradio\s+check\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// "fife" is the spoken form of five, so "read you fife" is also taken as a readability-only
    /// reply.
    /// </summary>
    private static readonly HashSet<string> ReadabilityWords = new HashSet<string>(StringComparer.Ordinal)
    {
        "radio","readability","reading","read","you","i","loud","and","clear","by",
        "five","four","three","two","one","fife","thank","thanks","roger","also","too","same",
        "check","how","do"
    };

    private static readonly Regex SectorWord = new Regex(
        @"\b(sector|north|south|east|west|downwind|base|final|circuit|arrival|departure)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// One shared instance reused for every silent outcome, with action NONE, label "silence",
    /// value 1.0 and source "rules".
    /// </summary>
    private static readonly Decision SilenceDecision = new Decision(
        "silence",
        new AiAction("NONE"),
        "",
        null,
        "",
        "",
        null,
        "",
        "",
        Array.Empty<string>(),
        false,
        null,
        false,
        1.0,
        "rules",
        false);

    private static readonly string[] ControlledVolumes = new[] { "CTR", "TMA" };

    /// <summary>
    /// Pairs each item with where it first appears in the spoken text so callers can sort by spoken
    /// order; find replaces the search text, and an item not found gets int.MaxValue and sorts
    /// last. For spoken "runway 27, QNH 1013" the item "QNH 1013" gets index 11.
    /// </summary>
    private static void AddSpokenItem(
        List<(int, string)> items,
        string spoken,
        string item,
        string find = null)
    {
        if (string.IsNullOrWhiteSpace(item)) return;
        var index = spoken.IndexOf(find ?? item, StringComparison.OrdinalIgnoreCase);
        items.Add((index < 0 ? int.MaxValue : index, item));
    }

    /// <summary>
    /// Null or whitespace input is ignored; anything else is stored trimmed.
    /// </summary>
    private static void AddTrimmed(
        ICollection<string> set,
        string s)
    {
        if (!string.IsNullOrWhiteSpace(s)) set.Add(s.Trim());
    }

    /// <summary>
    /// Same body as AddTrimmed: blank input ignored, the rest trimmed.
    /// </summary>
    private static void AddTrimmedWord(
        ICollection<string> set,
        string s)
    {
        if (!string.IsNullOrWhiteSpace(s)) set.Add(s.Trim());
    }

    /// <summary>
    /// The key check ignores case, so the first entry for a key wins and later calls with the same
    /// key are dropped even with another name or frequency.
    /// </summary>
    private void AddUnitOnce(
        string key,
        string name,
        string freq,
        string icao,
        List<AiUnitInfo> list)
    {
        // One entity claims one frequency.
        if (list.Any(u => u.Key.Equals(key, StringComparison.OrdinalIgnoreCase))) return;
        // The region passed is the first item of Regions.Split(key).
        list.Add(new AiUnitInfo(key, name, freq, Regions.Split(key).Item1, icao, IsHuman(key)));
    }

    /// <summary>
    /// Takes the last entry of Points when that list has items and that entry is not null,
    /// otherwise the last entry of Legs; returns null when neither yields one.
    /// </summary>
    internal static string LastFix(PublishedRoute r)
    {
        return (r.Points is { Count: > 0 } ? r.Points[^1] : null)
            ?? (r.Legs is { Count: > 0 } ? r.Legs[^1] : null);
    }

    /// <summary>
    /// Returns null when the template is missing or has no pilot text; clearanceKey takes
    /// precedence over unitKey.
    /// </summary>
    private AiExpected PilotExpected(
        string id,
        string label,
        IReadOnlyDictionary<string, string> values,
        string clearanceKey,
        string unitKey,
        string unitName,
        string unitFreq)
    {
        var t = _s.Templates.Get(id);
        if (t?.Pilot is null) return null;
        return new(id,
            RtfTemplates.Fill(t.Pilot, values), clearanceKey ?? unitKey,
            unitName, unitFreq, t.Title, null, label);
    }

    private static void AddTrimmedPoint(
        ICollection<string> set,
        string s)
    {
        if (!string.IsNullOrWhiteSpace(s)) set.Add(s.Trim());
    }

    private static void AddDistinct(
        List<string> items,
        string s)
    {
        if (!items.Contains(s)) items.Add(s);
    }

    /// <summary>
    /// With no target the correction is added and the store's result returned; otherwise the given
    /// correction is updated in place and returned itself.
    /// </summary>
    private static Correction StoreCorrection(
        Correction c,
        object into,
        CorrectionStore store)
    {
        if (into is null) return store.Add(c, null, null);
        store.Update(c);
        return c;
    }

    /// <summary>
    /// Flat-earth offset of (la, lo) from (lat, lon), one degree being 60 NM and k scaling
    /// longitude; a 0.1 degree difference each way with k 0.6 gives dx 3.6 NM and dy 6 NM.
    /// </summary>
    private static (double dx, double dy) ToLocalNm(
        double la,
        double lo,
        double lat,
        double lon,
        double k)
    => ((lo - lon) * 60.0 * k, (la - lat) * 60.0);

    /// <summary>
    /// Returns null when icao or routeName is null, the aerodrome has no position, the route is not
    /// found or none of its points resolve.
    /// </summary>
    private List<(double Lat, double Lon)> RoutePoints(
        string icao,
        string runway,
        string routeName,
        bool departure)
    {
        if (icao is null || routeName is null || Field(icao!) is not { HasPosition: true } apt) return null;
        var procedures = _s.Procedures.For(icao);
        // A runway-specific list is preferred; with no runway, or no list for it, every route of
        // that direction is flattened into one list.
        var routes = !departure
            ? (runway is null ? null : procedures?.ArrivalsFor(runway))
                ?? (procedures?.Arrivals is { } arrivals ? arrivals.Values.SelectMany(x => x).ToList() : null)
            : (runway is null ? null : procedures?.DeparturesFor(runway))
                ?? (procedures?.Departures is { } departures ? departures.Values.SelectMany(x => x).ToList() : null);
        var route = routes?.FirstOrDefault(x => x.Name.Equals(routeName, StringComparison.OrdinalIgnoreCase));
        // Points are looked up only at this aerodrome, and names that do not resolve are dropped
        // without error.
        var points = (route?.Points ?? new List<string>()).Select(p => _aerodromes.FindReportingPoint(p, new[] { icao }))
            .Where(p => p is not null).Select(p => (p!.Lat, p.Lon)).ToList();
        if (points.Count is 0) return null;
        // Departures start at the aerodrome position and arrivals end there, so the path always
        // touches the field.
        if (departure) points.Insert(0, (apt.Lat, apt.Lon)); else points.Add((apt.Lat, apt.Lon));
        return points;
    }

    /// <summary>
    /// Same projection as ToLocalNm, taking the point as a tuple.
    /// </summary>
    private static (double dx, double dy) ProjectNm(
        (double Lat, double Lon) p,
        double lat,
        double lon,
        double k)
    => ((p.Lon - lon) * 60.0 * k, (p.Lat - lat) * 60.0);

    /// <summary>
    /// Mutable holder with public fields; LevelFt and BelowSince are nullable so that unset stays
    /// distinct from zero.
    /// </summary>
    internal sealed class AlpsStay
    {
        public string Unit;
        public bool Offered, Cleared;
        public double? LevelFt;
        public bool DescentCleared;
        public DateTime? BelowSince;
        public AiContact Next;
    }

    private sealed record CardValues(
        string Runway,
        int Qnh,
        string Wind,
        string Atis);

    /// <summary>
    /// DistanceM is nullable so that an unknown distance differs from zero.
    /// </summary>
    private sealed record HoldShortInfo(
        string Runway,
        string At,
        double? DistanceM,
        bool Reached);

    private sealed partial record HoldShortAnswer(
        Decision Decision,
        string Verdict,
        string Feedback,
        Action Then = null);
}
