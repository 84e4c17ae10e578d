using System.Text.Json;

namespace DORMETOR.Core.Ai;

/// <summary>
/// The runway-heard-as vocabulary, loaded from a JSON file small facilities can edit
/// (<c>heard-as.json</c>). It carries the four things the parser needs to be data-driven:
/// the runway conventions (<see cref="Replacements"/> — "heard as" spoken readings merged at
/// parse time), the ASR filler words the recogniser injects that carry no meaning
/// (<see cref="Fillers"/>), the aviation telephony words to strip (<see cref="Telephony"/> —
/// "souls on board" etc.), and the words the recogniser injects from callsign noise
/// (<see cref="Noise"/> — "baron" from "B996"). Nothing here changes the core parsing code:
/// a field's local convention, ASR habit or noise word is a JSON edit, never a code change.
/// The default is embedded in the assembly; <see cref="Load"/> reads a word list the field
/// supplies instead.
/// </summary>
public sealed class HeardAs
{
    /// <summary>The file's name — embedded as the default's resource, and the name
    /// <see cref="Load"/> expects next to the candidates you give it.</summary>
    public const string FileName = "heard-as.json";

    /// <summary>
    /// Built on first read of Default; every later read returns this same instance.
    /// </summary>
    private static HeardAs? _default;

    private HeardAs(IReadOnlyList<(string Word, string Replacement)> replacements,
        IReadOnlySet<string> fillers, string? path,
        IReadOnlyList<(string Group, string Phrase)>? telephony = null,
        IReadOnlySet<string>? noise = null)
    {
        Replacements = replacements;
        Fillers = fillers;
        Path = path;
        Telephony = telephony ?? Array.Empty<(string, string)>();
        Noise = noise ?? new HashSet<string>();
    }

    /// <summary>ASR noise words the recogniser injects from callsign audio — "i f r a flight",
    /// where "baron" is the tail of "B996" heard through engine noise. A word here, as its own
    /// word in a cleaner, goes with the callsign it introduces (<see cref="Normalizer.StripNoise"/>),
    /// so the spoken callsign still decodes; as plain free text the word is simply dropped.</summary>
    public IReadOnlySet<string> Noise { get; }

    /// <summary>Aviation telephony that carries no instruction — "souls on board", "persons
    /// on board", "fuel on board" (§5.2.21), repeat/standby/say-it-again and report
    /// tokens. Stripped by <see cref="Normalizer.StripNoise"/>, grouped by the file's
    /// keys for the record: every member is dropped together, since part of a stripped
    /// phrase is never an instruction.</summary>
    public IReadOnlyList<(string Group, string Phrase)> Telephony { get; }

    /// <summary>Merge-replacements in apply order, longest-first — the runway-heard-as
    /// conventions a facility's controllers actually issue ("0982" → "09 82").</summary>
    public IReadOnlyList<(string Word, string Replacement)> Replacements { get; }

    /// <summary>Words that decode to nothing in an instruction — how pilots say "pardon?",
    /// "stand by", "thanks". Real instructions don't use them, so they're dropped wherever
    /// they stand ("descend" is deliberately NOT here, even though its odd homophone is
    /// "I scent" — context-dependent fillers change meaning, see the file's schema note).</summary>
    public IReadOnlySet<string> Fillers { get; }

    /// <summary>Where this vocabulary was loaded from — null for the embedded default.</summary>
    public string? Path { get; }

    /// <summary>The embedded default vocabulary.</summary>
    public static HeardAs Default
    {
        get
        {
            if (_default != null) return _default;
            // The resource name must equal FileName exactly. Unlike AircraftTypes, a missing
            // default is an error here rather than an empty vocabulary.
            using var stream = typeof(HeardAs).Assembly.GetManifestResourceStream(FileName)
                ?? throw new InvalidOperationException("embedded heard-as.json missing");
            using var reader = new StreamReader(stream);
            return _default = Parse(reader.ReadToEnd());
        }
    }

    /// <summary>Loads the first of the given paths that exists and parses; falls back to
    /// the embedded default. Callers pass their search path explicitly (a facility data
    /// dir, then the executable's dir).</summary>
    public static HeardAs Load(params string[] paths)
    {
        foreach (var path in paths)
        {
            // Paths are tried in the order given, so the first usable file takes priority. Blank
            // entries and files that don't exist are passed over.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
            // A file that fails to parse is skipped and the next candidate is tried. The winning
            // file's path is recorded on the result.
            try { return Parse(File.ReadAllText(path), path); }
            catch { /* a facility's own broken copy must not abort the app */ }
        }
        // Reached when no candidate loads. Path is then null.
        return Default;
    }

    /// <summary>Parses heard-as JSON. Keys starting with an underscore are comments and skipped.</summary>
    public static HeardAs Parse(string json, string? path = null)
    {
        // Comments and trailing commas are accepted so a hand-edited file still parses. Other
        // malformed JSON throws here; only Load catches that.
        using var doc = JsonDocument.Parse(json,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

        var replacements = new List<(string, string)>();
        if (doc.RootElement.TryGetProperty("replacements", out var reps) && reps.ValueKind == JsonValueKind.Object)
            foreach (var prop in reps.EnumerateObject())
            {
                // Each key is a heard word and its array lists the replacements, so one key can
                // yield several pairs. A string value such as "_comment" is not an array and drops
                // out.
                if (prop.Value.ValueKind != JsonValueKind.Array) continue; // "_comment" etc.
                foreach (var r in prop.Value.EnumerateArray())
                {
                    if (r.ValueKind != JsonValueKind.String) continue;
                    var repl = r.GetString();
                    // Empty strings are skipped. Keys and values are stored trimmed and
                    // lowercased.
                    if (repl is { Length: > 0 })
                        replacements.Add((prop.Name.Trim().ToLowerInvariant(), repl.Trim().ToLowerInvariant()));
                }
            }

        // Ordinal and lowercased at load, so a lookup only matches a lowercased word. Duplicate
        // entries collapse to one.
        var fillers = new HashSet<string>(StringComparer.Ordinal);
        if (doc.RootElement.TryGetProperty("fillers", out var fil) && fil.ValueKind == JsonValueKind.Array)
            foreach (var f in fil.EnumerateArray())
            {
                if (f.ValueKind != JsonValueKind.String) continue;
                var w = f.GetString();
                if (w is { Length: > 0 }) fillers.Add(w.Trim().ToLowerInvariant());
            }

        var noise = new HashSet<string>(StringComparer.Ordinal);
        if (doc.RootElement.TryGetProperty("noise", out var noi) && noi.ValueKind == JsonValueKind.Array)
            foreach (var n in noi.EnumerateArray())
            {
                if (n.ValueKind != JsonValueKind.String) continue;
                var w = n.GetString();
                if (w is { Length: > 0 }) noise.Add(w.Trim().ToLowerInvariant());
            }

        var telephony = new List<(string, string)>();
        if (doc.RootElement.TryGetProperty("telephony", out var tel) && tel.ValueKind == JsonValueKind.Object)
            foreach (var prop in tel.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Array) continue; // "_comment" etc.
                // Unlike the replacements section, an underscore key is skipped here even when it
                // holds an array.
                if (prop.Name.StartsWith('_')) continue;                   // a comment that carries its own array
                foreach (var p in prop.Value.EnumerateArray())
                {
                    if (p.ValueKind != JsonValueKind.String) continue;
                    var word = p.GetString();
                    if (word is { Length: > 0 })
                        telephony.Add((prop.Name.Trim().ToLowerInvariant(), word.Trim().ToLowerInvariant()));
                }
            }

        // Both lists sort by the length of the second item: the replacement text, not the key.
        // OrderByDescending is stable, so equal lengths keep file order. "persons on board" (16)
        // precedes "souls on board" (14).
        return new HeardAs(
            replacements.OrderByDescending(x => x.Item2.Length).ToList(),
            fillers,
            path,
            telephony.OrderByDescending(x => x.Item2.Length).ToList(),
            noise);
    }
}
