/*
 * Holds a case-insensitive table from airspace designators to class entries and picks the entry
 * for a designator and area type. Entries come from JSON text, such as the built-in Defaults,
 * passed to FromJson or Load, and each Load merges its entries over those already held. Lookup
 * tries the exact designator first, then keys built from the designator's unit and the type, and
 * returns null when nothing fits.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORMETOR.Core.Airspaces;

/// <summary>
/// One table value as read from JSON; when Class is null, Lookup uses a unit-level entry only for a
/// CTR.
/// </summary>
public sealed record AirspaceClassEntry(
    [property: JsonPropertyName("class")] string? Class,
    [property: JsonPropertyName("classAbove")] string? ClassAbove = null,
    [property: JsonPropertyName("splitFl")] int? SplitFl = null,
    [property: JsonPropertyName("alpineSplitFl")] int? AlpineSplitFl = null,
    [property: JsonPropertyName("hx")] bool Hx = false,
    [property: JsonPropertyName("verify")] bool Verify = false
);

public sealed class AirspaceClasses
{
    /// <summary>
    /// Load skips keys that start with an underscore, such as _comment.
    /// </summary>
    public const string Defaults = """
        {
          "_comment": "Airspace classes and HX flags per designator. A TMA sector inherits <UNIT>-TMA, a CTR <UNIT>. CTA: class below the split FL and above it.",
          "LSAZ": { "class": "E", "classAbove": "C", "splitFl": 100 },
          "LSAG": { "class": "E", "classAbove": "C", "splitFl": 100 },
          "LSZH": { "class": "D" }, "LSZH-TMA": { "class": "C" },
          "LSGG": { "class": "D" }, "LSGG-TMA": { "class": "C" },
          "LSZB": { "class": "D" }, "LSZB-TMA": { "class": "D" },
          "LSGS": { "class": "D", "hx": true }, "LSGS-TMA": { "class": "D", "hx": true },
          "LSZA": { "class": "D" }, "LSZA-TMA": { "class": "D" },
          "LSZG": { "class": "D" }, "LSZR": { "class": "D" }, "LSGC": { "class": "D" }, "LSZL": { "class": "D" },
          "LSME": { "class": "D", "hx": true }, "LSME-TMA": { "class": "D", "hx": true },
          "LSMP": { "class": "D", "hx": true }, "LSMP-TMA": { "class": "D", "hx": true },
          "LSMM": { "class": "D", "hx": true }, "LSMM-TMA": { "class": "D", "hx": true },
          "LSMD": { "class": "D", "hx": true }, "LSMD-TMA": { "class": "D", "hx": true },
          "LSMA": { "class": "D", "hx": true }, "LSMA-TMA": { "class": "D", "hx": true },
          "LSZC": { "class": "D", "hx": true },
          "LFSB": { "class": "D" }, "LFSB-TMA": { "class": "D" },
          "EDNY": { "class": "D" }, "EDNY-TMA": { "class": "D" },
          "SAMEDAN": { "class": "G" }
        }
        """;

    /// <summary>
    /// Each Load replaces the whole table at its end; the table is never edited in place.
    /// </summary>
    private Dictionary<string, AirspaceClassEntry> _table =
        new(StringComparer.OrdinalIgnoreCase);

    public int Count => _table.Count;

    public static AirspaceClasses FromJson(string json)
    {
        var classes = new AirspaceClasses();
        classes.Load(json);
        return classes;
    }

    /// <summary>Loads entries from JSON; '_'-prefixed keys are comments. Bad entries are skipped.</summary>
    public void Load(string json)
    {
        var options = new JsonSerializerOptions
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
        };
        var raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json, options)
                  ?? new Dictionary<string, JsonElement>();

        // Starts from a copy of the current entries, so a key loaded again overwrites its old
        // value and other keys stay. Invalid top-level JSON throws before this point and leaves
        // the table unchanged.
        var table = new Dictionary<string, AirspaceClassEntry>(_table, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in raw)
        {
            if (key.StartsWith('_') || value.ValueKind != JsonValueKind.Object) continue;
            try
            {
                // An object with wrongly typed fields throws here and the empty catch drops it, so
                // one bad entry does not stop the rest.
                var entry = JsonSerializer.Deserialize<AirspaceClassEntry>(value, options);
                if (entry is not null) table[key] = entry;
            }
            catch { }
        }
        _table = table;
    }

    /// <summary>More precise entry: the designator itself, then UNIT-TYPE, then UNIT-TMA for
    /// a TMA; an area other than a CTR only falls back to the UNIT class while no UNIT-CTR
    /// is known.</summary>
    public AirspaceClassEntry? Lookup(string designator, string type)
    {
        if (string.IsNullOrWhiteSpace(designator)) return null;
        // Key lookups ignore case, but the type comparisons below are case-sensitive.
        if (_table.TryGetValue(designator, out var exact)) return exact;

        var unit = Airspace.UnitOf(designator);
        if (_table.TryGetValue(unit + "-" + type, out var specific)) return specific;
        if (type != "CTR" && _table.TryGetValue(unit + "-TMA", out var tma) && type == "TMA")
            return tma;

        if (_table.TryGetValue(unit, out var baseEntry)
            && (type == "CTR" || baseEntry.Class is not null))
        {
            // Example: for a designator of unit U, type CTA and a U entry in the table, the U
            // entry is returned unless U-CTR is also in the table, in which case the result is
            // null.
            return (type != "CTR" && _table.ContainsKey(unit + "-CTR")) ? null : baseEntry;
        }
        return null;
    }
}
