using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

/// <summary>One broadcast’s words and the info letter it goes out under.</summary>
public sealed record AtisBulletin(string Icao, string Letter, string Text, string Version,
    string? Departure = null, string? Arrival = null);

public static class Atis
{
    /// <summary>A printable A–Z letter for a typed letter or a NATO word, else null.</summary>
    public static string? NormalizeLetter(string? letter)
    {
        if (string.IsNullOrWhiteSpace(letter)) return null;
        var t = letter.Trim();
        if (t.Length == 1 && char.IsLetter(t[0])) return t.ToUpperInvariant();
        var i = Array.FindIndex(Spoken.Nato, n => n.Equals(t, StringComparison.OrdinalIgnoreCase));
        // A word's index in Spoken.Nato is taken as its offset from A, so that list's order must
        // follow the alphabet.
        return i < 0 ? null : ((char)('A' + i)).ToString();
    }

    /// <summary>The letter after <paramref name="letter"/>, “A” after Z.</summary>
    public static string NextLetter(string? letter)
    {
        var l = NormalizeLetter(letter);
        // Null or unreadable input starts the cycle at A, and Z wraps to A.
        return l == null ? "A" : l[0] == 'Z' ? "A" : ((char)(l[0] + 1)).ToString();
    }

    /// <summary>The spoken NATO word for a broadcast letter (radiotelephony capitalizes the word).</summary>
    public static string LetterWord(string letter) =>
        Spoken.Nato[char.ToUpperInvariant(letter[0]) - 'A'].ToUpperInvariant();

    /// <summary>One cloud layer read aloud: “broken 2500 feet” on a field of 2500.</summary>
    public static string CloudText(CloudLayer c) =>
        $"{c.Spoken} {c.BaseFt.ToString(CultureInfo.InvariantCulture)} feet";

    /// <summary>The surface wind read aloud as the broadcast reads it, and
    /// “calm” where there isn't a breath to speak of.</summary>
    public static string WindText(LocalWeather wx)
    {
        if (wx.Calm) return "calm";
        // A gust is read only above the mean wind: 15 knots with a gust of 25 adds " gusting 25",
        // while a gust of 15 adds nothing.
        var g = wx.GustKt is int vh && vh > wx.WindKt ? $" gusting {vh.ToString(CultureInfo.InvariantCulture)}" : "";
        // Direction is padded to three digits: 90 at 12 knots reads "090 degrees 12 knots".
        return $"{wx.WindDirDeg.ToString("000", CultureInfo.InvariantCulture)} degrees {wx.WindKt.ToString(CultureInfo.InvariantCulture)} knots{g}";
    }

    static string Temp(int c) => c < 0 ? $"minus {-c}" : c.ToString(CultureInfo.InvariantCulture);

    static readonly Regex Placeholder = new(@"\{(\w+)\}", RegexOptions.Compiled);
    static readonly Dictionary<string, (string True, string False)> PlaceholderWords =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["atsType"] = ("control zone active, air traffic control service", "radio mandatory zone active, flight information service"),
            ["deliveryStatus"] = ("active", "not active"),
            ["airspaceStatus"] = ("active", "not active"),
        };

    /// <summary>
    /// Fills an item’s <c>{placeholder}</c>s from the switch panel, since a broadcast is read
    /// as the controller set it now. An unknown name reads as active or not active.
    /// </summary>
    public static string LocalItem(string template, IReadOnlyDictionary<string, bool>? switches) =>
        Regex.Replace(Placeholder.Replace(template, m =>
        {
            // A null panel, or a switch the panel lacks, reads as off.
            var on = switches != null && switches.TryGetValue(m.Groups[1].Value, out var v) && v;
            var (t, f) = PlaceholderWords.TryGetValue(m.Groups[1].Value, out var w) ? w : ("active", "not active");
            return on ? t : f;
        }), @"\s{2,}", " ").Trim();

    /// <summary>
    /// The words an ATIS broadcast is read as: transition level, surface wind, visibility
    /// or CAVOK, cloud, temperature, dew-point, QNH and the local items, closed with the trend
    /// or no significant change. A split <paramref name="block"/> gives a departure and an
    /// arrival broadcast, and the controller's <paramref name="locals"/> panel fills the
    /// switch-backed items.
    /// </summary>
    public static AtisBulletin Build(string icao, string spokenName, string letter, string runway,
        LocalWeather wx, AtisBlock? block = null, IReadOnlyDictionary<string, bool>? locals = null)
    {
        // An unreadable letter goes out as A.
        var l = NormalizeLetter(letter) ?? "A";
        var nato = LetterWord(l);
        var split = block?.Split == true;
        var head = new List<string>();
        if (block?.TransitionLevel is int tl) head.Add($"transition level {tl.ToString(CultureInfo.InvariantCulture)}");
        head.Add($"wind {WindText(wx)}");
        var fields = new List<string>(head);
        // CAVOK stands in for visibility, phenomena and cloud.
        if (wx.Cavok) fields.Add("CAVOK");
        else
        {
            fields.Add($"visibility {wx.VisibilityKm.ToString(CultureInfo.InvariantCulture)} kilometres");
            if ((wx.Phenomena?.Length ?? 0) > 0) fields.Add(wx.Phenomena!);
            // Only layers at or below 5000 ft are read, lowest first: layers at 8000 and 1200 read
            // as the 1200 one alone.
            fields.AddRange(wx.Clouds.Where(c => c.BaseFt <= 5000).OrderBy(c => c.BaseFt).Select(CloudText));
        }
        fields.Add($"temperature {Temp(wx.TemperatureC)}");
        fields.Add($"dew point {Temp(wx.DewPointC)}");
        fields.Add($"QNH {wx.QnhHpa.ToString(CultureInfo.InvariantCulture)}");
        foreach (var local in block?.Local ?? [])
        {
            // Filled text has whitespace runs collapsed and is trimmed, and an item that comes out
            // empty is left out.
            var said = LocalItem(local, locals);
            if (said.Length > 0) fields.Add(said);
        }
        fields.Add(string.IsNullOrWhiteSpace(wx.Trend) ? "no significant change" : wx.Trend);
        var core = string.Join(", ", fields);

        string? departure = null, arrival = null, text;
        if (split)
        {
            // Both broadcasts share the letter, runway and core, and the combined text reads
            // departure first.
            departure = $"{spokenName} departure information {nato}, runway {runway} in use for take-off, {core}.";
            arrival = $"{spokenName} arrival information {nato}, main landing runway {runway}, {core}.";
            text = departure + " " + arrival;
        }
        else text = $"{spokenName} information {nato}, runway {runway} in use, {core}.";
        // The marker is hashed from the whole text, so a new letter alone gives a new version.
        return new AtisBulletin(icao.ToUpperInvariant(), l, text, Version(text), departure, arrival);
    }

    /// <summary>
    /// What a broadcast is built from, gathered in one string: the field, runway, weather,
    /// transition level and the local items as the controller’s switch panel fills them.
    /// </summary>
    public static string ContentKey(string icao, string runway, LocalWeather wx, AtisBlock? block,
        IReadOnlyDictionary<string, bool>? locals)
    {
        // The key leaves out the letter and spoken name. It keeps every cloud layer in the given
        // order, and keeps visibility and phenomena even under CAVOK, so it covers more than Build
        // speaks.
        var sb = new StringBuilder().Append(icao.ToUpperInvariant()).Append('|').Append(runway).Append('|')
            .Append(WindText(wx)).Append('|').Append(wx.VisibilityKm).Append('|').Append(wx.Phenomena).Append('|')
            .Append(string.Join(';', wx.Clouds.Select(CloudText))).Append('|')
            .Append(wx.TemperatureC).Append('/').Append(wx.DewPointC).Append('|')
            .Append(wx.QnhHpa).Append('|').Append(wx.Trend).Append('|').Append(block?.TransitionLevel);
        // Local items enter as the panel fills them, so flipping a switch changes the key.
        foreach (var l in block?.Local ?? []) sb.Append('|').Append(LocalItem(l, locals));
        return sb.ToString();
    }

    /// <summary>
    /// The scenario card read for a field: of its cards, the first whose unit type is CTR,
    /// then TWR, ATIS and TMA, else the first card it has.
    /// </summary>
    public static ScenarioCard? CardFor(IEnumerable<ScenarioCard> cards, string icao)
    {
        var matching = cards.Where(c => Regions.Split(c.Unit).Item2 == icao.ToUpperInvariant()).ToList();
        if (matching.Count == 0) return null;
        foreach (var type in new[] { "CTR", "TWR", "ATIS", "TMA" })
        {
            var c = matching.FirstOrDefault(c => Regions.Split(c.Unit).Item1 == type);
            if (c != null) return c;
        }
        // Where no card has a listed unit type, the first match in the cards' own order is read.
        return matching[0];
    }

    /// <summary>
    /// What a field’s current-condition broadcast is true of: the scenario weather it is
    /// drawn from, the runway it names, and the card that weather is declared on.
    /// </summary>
    public static (string Runway, LocalWeather Weather, ScenarioCard? Card) RunwayInUse(
        Room room, string icao, ProcedureStore procedures, AerodromeIndex aerodromes, DateTime now)
    {
        var id = icao.ToUpperInvariant();
        var ws = room.WeatherAt(now);
        var card = CardFor(room.Scenarios.Values, id);
        // The card's QNH is rounded to whole hectopascals, halves to even: 1013.6 gives 1014 and
        // 1012.5 gives 1012.
        var wx = ws.For(id, card?.QnhHpa is double q ? (int?)Math.Round(q) : null, card?.Wind);
        var own = procedures?.For(id)?.Runways;
        // The procedure store's runways come first, then the aerodrome index's de-duplicated ids.
        // An empty list counts as none, and with both empty null is passed on.
        var runways = own is { Count: > 0 }
            ? own
            : aerodromes.ExtraFor(id)?.Runways is { Count: > 0 } extra
                ? extra.Select(r => r.Id).Distinct().ToList()
                : null;
        // A runway set on the card wins over one chosen from the weather, and is trimmed and
        // upper-cased.
        var rwy = card?.Runway is { Length: > 0 } r ? r.Trim().ToUpperInvariant() : WeatherSet.RunwayFor(runways, wx);
        return (rwy, wx, card);
    }

    /// <summary>The change-marker for a broadcast’s words: the first eight hex digits of the text’s SHA-256.</summary>
    public static string Version(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 8).ToLowerInvariant();
}
