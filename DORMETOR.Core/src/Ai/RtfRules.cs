/*
 * Loads rule definitions from JSON into a lookup by id that ignores case, and scores severities.
 * Load tries each given path in turn and falls back to Default, which reads and caches an embedded
 * resource; both go through Parse. Callers look up rules, take the worst severity of a set of ids
 * and turn it into points.
 */
using System.Text.Json;

namespace DORMETOR.Core.Ai;

public sealed record RtfRule(string Id, string Text, string Severity, string Ref);

public sealed class RtfRules
{
    public const string FileName = "rtf-rules.json";
    static RtfRules _default;

    readonly Dictionary<string, RtfRule> _rules;

    private RtfRules(Dictionary<string, RtfRule> rules, string path)
    {
        _rules = rules;
        Path = path;
    }

    public string Path { get; }

    public IReadOnlyDictionary<string, RtfRule> All => _rules;

    public RtfRule Get(string id) => _rules.TryGetValue(id, out var r) ? r : null;

    /// <summary>
    /// Unknown ids grade as "m", the same default Parse uses.
    /// </summary>
    public string SeverityOf(string id) => Get(id)?.Severity ?? "m";

    public static string Cite(string id) => "[" + id + "]";

    public static RtfRules Default
    {
        get
        {
            // The embedded set is parsed on first use and reused afterwards; a missing resource
            // throws.
            if (_default != null) return _default;
            using var stream = typeof(RtfRules).Assembly.GetManifestResourceStream(FileName)
                ?? throw new InvalidOperationException("embedded " + FileName + " missing");
            using var reader = new StreamReader(stream);
            return _default = Parse(reader.ReadToEnd(), null);
        }
    }

    public static RtfRules Load(params string[] paths)
    {
        foreach (var path in paths)
        {
            // Blank or nonexistent paths are skipped, and so is a file that fails to read or
            // parse, so the first good file wins.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
            try { return Parse(File.ReadAllText(path), path); }
            catch { }
        }
        return Default;
    }

    public static RtfRules Parse(string json, string path = null)
    {
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        });
        var root = doc.RootElement;
        // Accepts either an object with a "rules" property or the rules map directly at the root.
        var body = root.TryGetProperty("rules", out var rules) ? rules : root;

        var rulesDict = new Dictionary<string, RtfRule>(StringComparer.OrdinalIgnoreCase);
        foreach (var prop in body.EnumerateObject())
        {
            // Keys starting with an underscore and non-object values are ignored.
            if (prop.Name.StartsWith('_')) continue;
            if (prop.Value.ValueKind != JsonValueKind.Object) continue;

            var text = prop.Value.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
            var sev = prop.Value.TryGetProperty("severity", out var s) ? s.GetString() ?? "m" : "m";
            var cite = prop.Value.TryGetProperty("ref", out var r) ? r.GetString() : null;

            // Ids that differ only in case overwrite each other, and the later one wins. Any
            // severity other than C, M or m is stored as m.
            rulesDict[prop.Name] = new RtfRule(
                Id: prop.Name,
                Text: text,
                Severity: sev is "C" or "M" or "m" ? sev : "m",
                Ref: cite);
        }
        return new RtfRules(rulesDict, path);
    }

    // C beats M beats m — a report with two hits is graded on the worst.
    public string Worst(IEnumerable<string> ids)
    {
        // An empty id list returns "-", which Points turns into 0.
        var worst = "-";
        foreach (var id in ids)
        {
            var s = SeverityOf(id);
            // Stops at the first C, since nothing ranks higher.
            if (s == "C") return "C";
            if (s == "M") worst = "M";
            else if (worst == "-") worst = "m";
        }
        return worst;
    }

    /// <summary>
    /// Any other string, including "-", scores 0. For example, ids rated M and m give Worst "M",
    /// which scores 8.
    /// </summary>
    public static int Points(string severity) => severity switch
    {
        "C" => 25, "M" => 8, "m" => 2, _ => 0
    };
}
