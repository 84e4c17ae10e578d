using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Id is not read from JSON. Parse fills it from the property key.
/// </summary>
public sealed record RtfTemplate(
    [property: JsonIgnore]                     string? Id,
    [property: JsonPropertyName("unit")]       string Unit,
    [property: JsonPropertyName("title")]      string? Title,
    [property: JsonPropertyName("pilot")]      string? Pilot,
    [property: JsonPropertyName("atc")]        string? Atc,
    [property: JsonPropertyName("readback")]   List<string>? Readback,
    [property: JsonPropertyName("mustReadBack")] bool MustReadBack,
    [property: JsonPropertyName("kind")]       string? Kind,
    [property: JsonPropertyName("next")]       string? Next,
    [property: JsonPropertyName("note")]       string? Note = null,
    [property: JsonPropertyName("runwayReadback")] bool RunwayReadback = false
)
{
    public bool Answers               => !string.IsNullOrWhiteSpace(Atc);
    /// <summary>
    /// A blank kind reads as "NONE", so callers compare against one upper-case token.
    /// </summary>
    public string KindOrNone          => string.IsNullOrWhiteSpace(Kind) ? "NONE" : Kind!.Trim().ToUpperInvariant();
    /// <summary>
    /// The 6 skips the "state:" prefix, so "state: climb" gives "CLIMB". Any other prefix gives
    /// null.
    /// </summary>
    public string? NextState          => Next is { } n && n.StartsWith("state:", StringComparison.OrdinalIgnoreCase)
                                              ? n[6..].Trim().ToUpperInvariant() : null;
    public bool HandsToFis            => Next?.Equals("handover:FIS", StringComparison.OrdinalIgnoreCase) == true;
}

/// <summary>Data-driven RTF phraseology templates, keyed by id.</summary>
public sealed class RtfTemplates
{
    public const string FileName = "rtf-templates.json";
    private static RtfTemplates? _default;

    /// <summary>
    /// Names match case-insensitively, and comments and trailing commas are accepted. Unknown
    /// properties are ignored by System.Text.Json's default.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };

    private readonly Dictionary<string, RtfTemplate> _byId;

    private RtfTemplates(Dictionary<string, RtfTemplate> byId, string? path) { _byId = byId; Path = path; }

    public string? Path { get; }
    public IReadOnlyDictionary<string, RtfTemplate> All => _byId;
    public int Count => _byId.Count;
    public RtfTemplate? Get(string id) => _byId.TryGetValue(id, out var t) ? t : null;
    public RtfTemplate Require(string id) => Get(id) ?? throw new KeyNotFoundException($"rtf template {id} missing");
    public bool Has(string id) => _byId.ContainsKey(id);

    // ---- loading ---------------------------------------------------------------------------------

    public static RtfTemplates Default
    {
        get
        {
            // The cache is set only after a successful parse. A missing resource throws on every
            // access.
            if (_default is not null) return _default;
            using var s = typeof(RtfTemplates).Assembly.GetManifestResourceStream(FileName)
                ?? throw new InvalidOperationException("embedded rtf-templates.json missing");
            using var sr = new StreamReader(s);
            return _default = Parse(sr.ReadToEnd(), null);
        }
    }

    public static RtfTemplates Load(params string?[] paths)
    {
        foreach (var p in paths)
            if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
            {
                // A path that fails to read or parse, including one with no templates, is skipped
                // and the next is tried. If none works, the embedded default is used.
                try { return Parse(File.ReadAllText(p), p); } catch { /* fall through */ }
            }
        return Default;
    }

    public static RtfTemplates Parse(string json, string? path = null)
    {
        using var doc   = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        // Templates may sit under a "templates" wrapper or directly at the root.
        var root        = doc.RootElement.TryGetProperty("templates", out var t) ? t : doc.RootElement;
        // Ids are case-insensitive. A later key that differs only in case overwrites an earlier
        // one.
        var map         = new Dictionary<string, RtfTemplate>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in root.EnumerateObject())
        {
            // Keys starting with '_' and non-object values are skipped, so they can hold metadata.
            if (p.Name.StartsWith('_') || p.Value.ValueKind != JsonValueKind.Object) continue;
            var tpl = JsonSerializer.Deserialize<RtfTemplate>(p.Value, Json);
            if (tpl is not null) map[p.Name] = tpl with { Id = p.Name };
        }
        // An empty set throws, which makes Load fall back to the default.
        if (map.Count == 0) throw new InvalidDataException("rtf-templates: no templates");
        return new RtfTemplates(map, path);
    }

    // ---- filling ---------------------------------------------------------------------------------

    private static readonly System.Text.RegularExpressions.Regex Placeholder =
        new(@"\{(\w+)\}", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex Optional =
        new(@"\[([^\[\]]*)\]", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Fills the template: the fields that ARE known are taken from <paramref name="values"/>, every
    /// unknown one is crossed out. A bracketed optional section is kept only when all of its
    /// placeholders are known.
    ///
    /// Substitution is LEFT TO RIGHT, and a placeholder a value contains is never rescanned — the
    /// target set is the template text itself, not its gaps.
    /// </summary>
    public static string Fill(string template, IReadOnlyDictionary<string, string?> values)
    {
        var bracketed = Optional.Replace(template, m =>
        {
            // One unknown placeholder drops the whole section. A section with no placeholders is
            // always kept, without its brackets.
            if (Placeholder.Matches(m.Groups[1].Value).Any(p => Resolve(p.Groups[1].Value) is null))
                return "";
            return m.Groups[1].Value;
        });
        // A single pass, so a "{x}" inside a value stays literal. Unknown names become empty.
        var s = Placeholder.Replace(bracketed, m => Resolve(m.Groups[1].Value) ?? "");
        // The order matters. For "{cs}, climb {alt}," with cs unknown and alt 5000, the fill gives
        // ", climb 5000,", and these steps reduce it to "climb 5000".
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+,", ",");       // " ," -> ","
        s = System.Text.RegularExpressions.Regex.Replace(s, @",(\s*,)+", ",");    // ",," -> ","
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s{2,}", " ");
        s = System.Text.RegularExpressions.Regex.Replace(s, @",\s*$", "");   // dangling comma from a crossed line end
        s = System.Text.RegularExpressions.Regex.Replace(s, @"^\s*,\s*", ""); // leading comma from a crossed first field
        return s.Trim();

        // No recursion into the value.
        string? Resolve(string name)
            => values.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
    }

    /// <summary>
    /// Fills only the required part of the template: every bracketed optional section is dropped
    /// before the fill, and the unit and type are crossed out when requested.
    /// </summary>
    public static string FillRequired(string template, IReadOnlyDictionary<string, string?> values,
        bool withoutUnit, bool withoutType = false)
    {
        // This works on a copy, so the caller's dictionary is untouched. A null value counts as
        // unknown in Fill.
        var v = values.ToDictionary(kv => kv.Key, kv => kv.Value);
        if (withoutUnit) v["unit"] = null;    // unit not applicable  -> cross the unit out of the line
        if (withoutType) v["type"] = null;    // no type value -> cross it out
        // Sections are stripped first, so none survive even when fully known.
        return Fill(Optional.Replace(template, ""), v);
    }

    /// <summary>
    /// Each name is listed once, in order of first appearance, including names inside brackets.
    /// </summary>
    public static IReadOnlyList<string> PlaceholdersOf(string template)
        => Placeholder.Matches(template).Select(m => m.Groups[1].Value).Distinct().ToList();
}
