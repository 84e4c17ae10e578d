using System.Text.RegularExpressions;

namespace DORMETOR.Core.Aerodromes;

/// <summary>
/// Pull communication-service frequencies out of an Italian aerodrome-chart header (or
/// any AIP-flavoured "SVC nnn.mmm" blob). Two shapes:
///   <c>TWR 119.5   RADAR TIV. 121.7</c>   (service first — ENR 2.1/3.1 airspace text)
///   <c>126.400 MHz (Roma TWR)</c>          (value first — what the chart box carries)
/// An INFO frequency named after a neighbouring FIR / foreign unit is dropped, so it
/// does not get painted as the aerodrome's own frequency.
/// </summary>
public static partial class FrequencyParser
{
    /// <summary>
    /// Matched case-insensitively against the single word just before INFO.
    /// </summary>
    private static readonly HashSet<string> ForeignUnits = new(StringComparer.OrdinalIgnoreCase)
    {
        "BALE", "LANGEN", "MUNCHEN", "MÜNCHEN", "MILANO", "PADOVA", "MARSEILLE", "REIMS",
        "ZURICH", "GENEVA", "GENEVE", "FIR", "FIC",
    };

    /// <summary>
    /// Accepts 110.000–139.999 with three decimals, comma or dot. Up to 20 non-digit characters may
    /// sit between service and value. The lookarounds keep a service name inside a longer word from
    /// matching.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Z])(?<pre>[A-ZÄÖÜ]{3,12}[ \t]+)?(?<role>TWR|APP|AFIS|ATIS|INFO|GND|DEL|TOWER|AD)(?![A-Z])[^\d\n]{0,20}?(?<f>1[123]\d[.,]\d{3})(?!\d)", RegexOptions.IgnoreCase)]
    private static partial Regex RoleThenFreq();

    [GeneratedRegex(@"(?<f>1[123]\d[.,]\d{3})\s*MHz\s*\((?<pre>[A-Za-zÀ-ÿ\-]+\s+)?(?<role>TWR|APP|AFIS|ATIS|INFO|GND|DEL|TOWER)\)", RegexOptions.IgnoreCase)]
    private static partial Regex FreqThenRole();

    public static Dictionary<string, string> Parse(string text, Dictionary<string, string>? into = null)
    {
        // A passed dictionary is added to, but never overwritten: the first value found for a role
        // wins.
        var result = into ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in RoleThenFreq().Matches(text))
        {
            var role = Normalize(m.Groups["role"].Value);
            var pre = m.Groups["pre"].Success ? m.Groups["pre"].Value.Trim() : "";
            if (role == "INFO" && ForeignUnits.Contains(pre)) continue;
            Add(result, role, m.Groups["f"].Value);
        }
        // value-first ("126.400 MHz (Roma TWR)") only fills the roles the service-first
        // pass did not find.
        foreach (Match m in FreqThenRole().Matches(text))
        {
            var role = Normalize(m.Groups["role"].Value);
            var pre = m.Groups["pre"].Success ? m.Groups["pre"].Value.Trim() : "";
            if (role == "INFO" && ForeignUnits.Contains(pre)) continue;
            Add(result, role, m.Groups["f"].Value);
        }
        return result;
    }

    /// <summary>
    /// TOWER and TWR share one key.
    /// </summary>
    private static string Normalize(string role) =>
        role.ToUpperInvariant() == "TOWER" ? "TWR" : role.ToUpperInvariant();

    private static void Add(Dictionary<string, string> result, string role, string freq)
    {
        freq = freq.Replace(',', '.');
        if (!result.ContainsKey(role)) result[role] = freq;
    }

    /// <summary>The frequency an airspace block is normally labelled with, by type.</summary>
    public static string? ForAirspaceType(IReadOnlyDictionary<string, string>? table, string type)
    {
        if (table is null) return null;
        // Roles are tried in order of preference. Example: a CTR with only INFO gets INFO. An
        // unknown type gets null.
        foreach (var role in type switch
        {
            "CTR" => new[] { "TWR", "AFIS", "INFO", "AD" },
            "TMA" or "CTA" => new[] { "APP", "INFO" },
            "FIZ" => new[] { "AFIS", "INFO" },
            _ => Array.Empty<string>(),
        })
            if (table.TryGetValue(role, out var f)) return f;
        return null;
    }
}
