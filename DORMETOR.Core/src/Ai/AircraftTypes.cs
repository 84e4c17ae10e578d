using System.Text.Json;

namespace DORMETOR.Core.Ai;

/// <summary>
/// The aircraft-type lexicon (<c>aircraft-types.json</c>) — the closed list of type designators
/// and the manufacturer → ramp-callsign-prefix crosswalk. It lives in data rather than in the
/// LLM prompt so the parser and the prompt read the same list. Small facilities edit a JSON
/// file, not code.
/// </summary>
public sealed class AircraftTypes
{
    public const string FileName = "aircraft-types.json";

    private static AircraftTypes? _default;

    private AircraftTypes(IReadOnlySet<string> designators,
        IReadOnlyDictionary<string, string> manufacturers,
        IReadOnlyList<(string Designator, string Phrase)> aliases,
        IReadOnlyDictionary<string, string>? models = null)
    {
        Designators = designators;
        Manufacturers = manufacturers;
        Aliases = aliases;
        Models = models ?? new Dictionary<string, string>();
    }

    /// <summary>Designator (normalised) → manufacturer model name (§5.2.4 Ref 5). A Boeing 777-
    /// 300ER is a BOEING 777 — what a controller is handed is the model, not the family.</summary>
    public IReadOnlyDictionary<string, string> Models { get; }

    /// <summary>Plain-form designators: "b738", "c172", "h60", "b777". Two characters minimum
    /// — a single letter is never a readback.</summary>
    public IReadOnlySet<string> Designators { get; }

    /// <summary>Manufacturer → company-callsign token as ground controllers say it
    /// ("DHC-8" → "dash eight").</summary>
    public IReadOnlyDictionary<string, string> Manufacturers { get; }

    /// <summary>Spoken → ICAO aliases, longest phrase first, so the longer phrase wins.
    /// Designators absent from the designator set still canonicalise.</summary>
    public IReadOnlyList<(string Designator, string Phrase)> Aliases { get; }

    /// <summary>
    /// The set holds Normalizer.Plain output compared ordinally, so the token must already be in
    /// that plain form.
    /// </summary>
    public bool IsType(string token) => Designators.Contains(token);

    /// <summary>Spoken model name for a type designator (§5.2.4 Ref 5) — "A333" is an Airbus
    /// A330-300, "B789" a Boeing 787-9. Strings only: no physics derived from a designator, by
    /// design. Uncatalogued designators pass through as the bare designator.</summary>
    public string Named(string designator)
    {
        // Normalised the same way Parse stored the key, so "B738" and "b738" find the same model.
        var key = Normalizer.Plain(designator);
        if (!Models.TryGetValue(key, out var model))
            return designator.ToUpperInvariant();
        // Cut at the first '(' or '/' and trim: "Airbus A330-300 (A333)" becomes "Airbus
        // A330-300". A model that starts with either character has index 0 and is returned whole.
        var paren = model.IndexOfAny(new[] { '(', '/' });
        return (paren > 0 ? model[..paren] : model).Trim();
    }

    /// <summary>The embedded default list; an empty one if the resource is missing.</summary>
    public static AircraftTypes Default
    {
        get
        {
            if (_default != null) return _default;
            using var stream = typeof(AircraftTypes).Assembly.GetManifestResourceStream(FileName);
            // A missing resource gives an empty lexicon, cached like a real one.
            if (stream == null) return _default = Parse("{}");
            using var reader = new StreamReader(stream);
            return _default = Parse(reader.ReadToEnd());
        }
    }

    /// <summary>Parses aircraft-types JSON. Keys starting with an underscore are comments.</summary>
    public static AircraftTypes Parse(string json)
    {
        using var doc = JsonDocument.Parse(json,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

        var designators = new HashSet<string>(StringComparer.Ordinal);
        var aliases = new List<(string, string)>();
        var manufacturers = new Dictionary<string, string>(StringComparer.Ordinal);
        // Model names keep their original case; every other string here is lowercased.
        var models = new Dictionary<string, string>(StringComparer.Ordinal);

        if (doc.RootElement.TryGetProperty("manufacturers", out var mfr) && mfr.ValueKind == JsonValueKind.Object)
            foreach (var prop in mfr.EnumerateObject())
                if (!prop.Name.StartsWith('_') && prop.Value.ValueKind == JsonValueKind.String)
                    manufacturers[prop.Name.Trim().ToLowerInvariant()] =
                        (prop.Value.GetString() ?? "").Trim().ToLowerInvariant();

        if (doc.RootElement.TryGetProperty("types", out var typ) && typ.ValueKind == JsonValueKind.Object)
            foreach (var prop in typ.EnumerateObject())
            {
                if (prop.Name.StartsWith('_')) continue;
                // Different spellings can normalise to the same designator. The set ignores the
                // repeat, the model is overwritten by the last one, and the spoken aliases
                // accumulate.
                var d = Normalizer.Plain(prop.Name);           // "B738" / "C-17A" → b738 / c17a
                // Checked after normalisation, so punctuation doesn't count toward the
                // two-character minimum.
                if (d.Length < 2) continue;                    // a one-letter designator is no readback
                // Added even when the value is not an object, so a bare key still marks a type.
                designators.Add(d);
                if (prop.Value.ValueKind == JsonValueKind.Object &&
                    prop.Value.TryGetProperty("model", out var mdl) &&
                    mdl.ValueKind == JsonValueKind.String)
                {
                    var m = mdl.GetString();
                    if (m is { Length: > 0 }) models[d] = m.Trim();
                }
                if (prop.Value.ValueKind == JsonValueKind.Object &&
                    prop.Value.TryGetProperty("spoken", out var sp) && sp.ValueKind == JsonValueKind.Array)
                    foreach (var p in sp.EnumerateArray())
                    {
                        if (p.ValueKind != JsonValueKind.String) continue;
                        var phrase = p.GetString();
                        if (phrase is { Length: > 0 })
                            aliases.Add((d, phrase.Trim().ToLowerInvariant()));
                    }
            }

        // Longest phrase first. Equal lengths keep file order because the sort is stable.
        return new AircraftTypes(designators, manufacturers,
            aliases.OrderByDescending(a => a.Item2.Length).ToList(),
            models);
    }
}
