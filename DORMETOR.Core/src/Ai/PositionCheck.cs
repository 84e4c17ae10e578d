using System.Text;
using System.Text.RegularExpressions;
using DORMETOR.Core.Geo;

namespace DORMETOR.Core.Ai;

/// <summary>A place a controller spoke of, with where it actually is.</summary>
public sealed record PositionPlace(string Name, double Lat, double Lon, string Kind);

/// <summary>A place in an utterance, with the position that was claimed.</summary>
public sealed record PositionMention(PositionPlace Place, string Text, int Start, int End, string? Modifier, double? Miles, double? BearingDeg);

/// <summary>
/// Checks what the Tower says his position is against where he actually is. Modifiers say how
/// close counts ("overhead", "abeam", "approaching", "five miles north of").
/// </summary>
public sealed class PositionCheck
{
    /// <summary>What counts as "over" without a modifier.</summary>
    public const double OverNm = 7;

    /// <summary>What counts as "approaching".</summary>
    public const double ApproachNm = 15;

    /// <summary>What counts as "abeam".</summary>
    public const double AbeamNm = 8;

    /// <summary>The least slack allowed for a stated distance and direction.</summary>
    public const double MilesSlackNm = 3;

    private readonly int _longest;

    private readonly Dictionary<string, List<PositionPlace>> _byKey = new(StringComparer.Ordinal);

    public PositionCheck(IEnumerable<PositionPlace> places, double? lat, double? lon)
    {
        (Lat, Lon) = (lat, lon);
        foreach (var p in places)
        {
            if (string.IsNullOrWhiteSpace(p.Name)) continue;
            foreach (var key in KeysOf(p))
            {
                if (!_byKey.TryGetValue(key, out var bucket)) _byKey[key] = bucket = [];
                // Records compare by value, so a duplicate place listed twice is kept only once
                // per key.
                if (!bucket.Contains(p)) bucket.Add(p);
            }
            // The extra word leaves room for the suffixed keys, such as a name plus "airport",
            // which span one token more than the name.
            _longest = Math.Max(_longest, p.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length + 1);
        }
        // With no places this is raised to 1, so single tokens are still tried; the cap of 6
        // bounds the spans tried at each start.
        _longest = Math.Clamp(_longest, 1, 6);
    }

    public double? Lat { get; }
    public double? Lon { get; }
    /// <summary>
    /// This counts lookup keys, not places.
    /// </summary>
    public int Count => _byKey.Count;

    /// <summary>Lower-case letters and digits only, accents folded.</summary>
    public static string Key(string name)
    {
        var s = Normalizer.Folded(name).ToLowerInvariant();
        var b = new StringBuilder(s.Length);
        foreach (var c in s) if (char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c)) b.Append(c);
        // Both stored names and spoken tokens pass through this, so "Zuerich" and "Zurich" both
        // give "zurich".
        return b.ToString().Replace("ue", "u").Replace("oe", "o").Replace("ae", "a");
    }

    private static IEnumerable<string> KeysOf(PositionPlace p)
    {
        var key = Key(p.Name);
        if (key.Length == 0) yield break;
        yield return key;
        var words = p.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 1 && words[^1].ToLowerInvariant() is "pass" or "pas" or "passo" or "col")
        {
            // A pass also answers to its name without the trailing word.
            var bare = Key(string.Join(' ', words[..^1]));
            if (bare is { Length: >= 4 }) yield return bare;
        }
        // A single-word name such as "Sustenpass" also answers to "susten"; the length check keeps
        // at least four letters.
        if (words.Length == 1 && key.EndsWith("pass", StringComparison.Ordinal) && key.Length >= 8)
            yield return key[..^4];
        if (p.Kind == "aerodrome") foreach (var suffix in new[] { " aerodrome", " airport", " airfield" })
                yield return Key(p.Name + suffix);
    }

    /// <summary>Words after which a place name is not a claimed position.</summary>
    private static readonly HashSet<string> NotPositionBefore =
    [
        "from", "to", "via", "towards", "report", "reporting", "contact", "estimating", "estimate",
        "then", "next", "for", "runway", "taxiway", "information", "holding", "point", "squawk",
        "qnh", "stand", "parking", "sector", "route", "and", "destination", "into", "until",
    ];

    /// <summary>A place followed by one of these is a station's call sign, not a position.</summary>
    private static readonly HashSet<string> UnitWords =
    [
        "tower", "information", "info", "ground", "apron", "radar", "approach", "delivery", "control", "tma", "ctr", "zone", "cta",
    ];

    /// <summary>Words that end a spoken route.</summary>
    private static readonly HashSet<string> RouteEnd =
    [
        "flight", "level", "feet", "request", "requesting", "information", "estimating", "squawk", "qnh", "cruising", "maintaining", "climbing", "descending", "for", "with",
    ];

    /// <summary>Compass points and their bearings in degrees.</summary>
    private static readonly Dictionary<string, double> Directions = new(StringComparer.Ordinal)
    {
        ["north"] = 0, ["northeast"] = 45, ["east"] = 90, ["southeast"] = 135,
        ["south"] = 180, ["southwest"] = 225, ["west"] = 270, ["northwest"] = 315,
    };

    /// <summary>The first claim in the utterance, modifier and distance included. Longest names
    /// first, word-aligned; the call sign at <paramref name="callsignIndex"/> is skipped.</summary>
    public PositionMention? Find(IReadOnlyList<string> tokens, int callsignIndex = -1)
    {
        bool routing = false;
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            if (t == "route") routing = true;
            else if (routing && (RouteEnd.Contains(t) || char.IsDigit(t[0]))) routing = false;
            if (routing || i == callsignIndex) continue;
            if (i > 0 && NotPositionBefore.Contains(tokens[i - 1])) continue;
            for (int len = Math.Min(_longest, tokens.Count - i); len >= 1; len--)
            {
                if (callsignIndex >= i && callsignIndex < i + len) continue;
                // Tokens are joined without spaces, which matches how Key drops spaces from a
                // multi-word name.
                var key = Key(string.Concat(tokens.Skip(i).Take(len)));
                if (key.Length == 0 || !_byKey.TryGetValue(key, out var list)) continue;
                // Break rather than continue: once a matched name is followed by a unit word such
                // as "tower", no shorter span from this start is tried either, so "Cardiff
                // approach" never yields a claim.
                if (i + len < tokens.Count && UnitWords.Contains(tokens[i + len])) break;
                var (start, mod, miles, bearing) = ModifierBefore(tokens, i);
                // A place whose key is "a" matches only after a modifier.
                if (key == "a" && mod is null) continue;  // a bare "a" is the article
                return new(Nearest(list), string.Join(" ", tokens.Skip(start).Take(i + len - start)), start, i + len, mod, miles, bearing);
            }
        }
        return null;
    }

    /// <summary>
    /// Without an aircraft position, the place first registered under the key wins.
    /// </summary>
    private PositionPlace Nearest(List<PositionPlace> places) =>
        Lat is not { } la || Lon is not { } lo ? places[0]
            : places.OrderBy(p => GeoMath.DistanceNm(la, lo, p.Lat, p.Lon)).First();

    private static (int Start, string? Modifier, double? Miles, double? Bearing) ModifierBefore(IReadOnlyList<string> tokens, int i)
    {
        if (i == 0) return (i, null, null, null);
        var a = tokens[i - 1];
        if (a is "overhead" or "over" or "at" or "passing") return (i - 1, "overhead", null, null);
        if (a == "abeam") return (i - 1, "abeam", null, null);
        // "near" takes the abeam tolerance.
        if (a is "approaching" or "near") return (i - 1, a == "near" ? "abeam" : "approaching", null, null);
        // "leaving" has no case in Fits, so it is held to OverNm.
        if (a == "leaving") return (i - 1, "leaving", null, null);
        // "two miles southwest of Cardiff": direction and distance stand before "of".
        if (a != "of") return (i, null, null, null);
        int d = i - 2;
        if (d < 0) return (i, null, null, null);
        string direction;
        // "north east" as two tokens is joined into "northeast" before the lookup; the
        // single-token branch below also accepts "north-east".
        if (d >= 1 && Directions.ContainsKey(tokens[d - 1] + tokens[d])) { direction = tokens[d - 1] + tokens[d]; d -= 2; }
        else if (Directions.ContainsKey(tokens[d].Replace("-", ""))) { direction = tokens[d].Replace("-", ""); d--; }
        else return (i, null, null, null);
        double bearing = Directions[direction];
        // Example: "10 miles south of X" gives start at "10", Miles 10 and bearing 180. Only a
        // number that parses with the invariant culture counts.
        if (d >= 1 && tokens[d] is "miles" or "mile" or "nm" or "nautical" && double.TryParse(tokens[d - 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var m))
            return (d - 1, "miles", m, bearing);
        // "nautical miles" fails the check above, because the token before "miles" is "nautical",
        // not a number.
        if (d >= 2 && tokens[d] == "miles" && tokens[d - 1] == "nautical" && double.TryParse(tokens[d - 2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var nm))
            return (d - 2, "miles", nm, bearing);
        // A direction without a distance counts as abeam, and the mention starts at the direction
        // word.
        return (d + 1, "abeam", null, bearing);
    }

    /// <summary>How far the claimed position lies from the aircraft.</summary>
    public double? MissNm(PositionMention m)
    {
        if (Lat is not { } la || Lon is not { } lo) return null;
        var lat = m.Place.Lat; var lon = m.Place.Lon;
        if (m.Miles is { } miles && m.BearingDeg is { } bearing)
            (lat, lon) = GeoMath.Destination(lat, lon, bearing, miles);
        return GeoMath.DistanceNm(la, lo, lat, lon);
    }

    public bool Fits(PositionMention m)
    {
        // With no known aircraft position every claim is accepted.
        if (MissNm(m) is not { } miss) return true;
        return m.Modifier switch
        {
            "miles" => miss <= Math.Max(MilesSlackNm, 0.4 * (m.Miles ?? 0)),
            "approaching" => miss <= ApproachNm,
            "abeam" => miss <= AbeamNm,
            _ => miss <= OverNm,
        };
    }

    /// <summary>How a place name is spoken: short all-capital codes stay as they are, other words
    /// are capitalized, and small particles after the first word stay lower-case.</summary>
    public static string Spoken(string name)
    {
        // Codes of one or two capitals with an optional digit are returned unchanged.
        if (Regex.IsMatch(name, @"^[A-Z]{1,2}\d?$")) return name;
        var folded = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var initialized = folded.Select((w, i) =>
        {
            var l = w.ToLowerInvariant();
            return i > 0 && l is
                "de" or "du" or "des" or "del" or "della" or "le" or "la" or "les" or "sur" or
                "sous" or "bei" or "am" or "im" or "an" or "en" or "di" or "ob" ? l
                : char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant();
        });
        return string.Join(' ', initialized);
    }
}
