using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>Plán dodavatele: kredit v USD, zda se obnovuje měsíčně, prostředí a poznámka.</summary>
public sealed record AiPlan(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("creditUsd")] double CreditUsd,
        [property: JsonPropertyName("monthly")] bool Monthly,
        [property: JsonPropertyName("env")] string Env,
        [property: JsonPropertyName("note")] string Note);

/// <summary>
/// Ceník brainu. Standardní ceny a fallbacky jsou v souboru <c>ai-prices.json</c>,
/// který je i vložený do sestavení.
/// </summary>
public sealed class AiPrices
{
    public const string FileName = "ai-prices.json";

    private readonly Dictionary<string, AiPrice> _models;
    private readonly Dictionary<string, AiUnitPrice> _deepgram;
    private readonly Dictionary<string, AiPlan> _plans;

    /// <summary>Záchyt, když ceník nemá cenu za minutu.</summary>
    public const double DefaultSttUsdPerMinute = 0.0043;

    private AiPrices(Dictionary<string, AiPrice> models, string? path,
                     Dictionary<string, AiUnitPrice>? deepgram = null,
                     Dictionary<string, AiPlan>? plans = null)
    {
        _models = models;
        Path = path;
        // Absent sections become empty ignore-case maps, so lookups need no null checks.
        _deepgram = deepgram ?? new(StringComparer.OrdinalIgnoreCase);
        _plans = plans ?? new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Cena hlasu podle Deepgramu, USD za 1000 znaků; jinak Aura-2, nakonec záchyt.</summary>
    public double TtsUsdPer1kChars(string? model)
    {
        // Same order as for speech-to-text: the model's own positive rate, then aura-2, then
        // 0.030.
        if (model != null && _deepgram.TryGetValue(model, out var p) && p.UsdPer1kChars is > 0 and var c) return c;
        if (_deepgram.TryGetValue("aura-2", out var pg) && pg.UsdPer1kChars is > 0 and var cg) return cg;
        return 0.030;
    }

    /// <summary>Plán a kredit podle dodavatele, nebo null, když není v ceníku.</summary>
    public AiPlan? Plan(string provider) =>
        _plans.TryGetValue(provider, out var p) ? p : null;

    public string? Path { get; }

    public IReadOnlyDictionary<string, AiPrice> Models => _models;
    public IReadOnlyDictionary<string, AiUnitPrice> Deepgram => _deepgram;
    public IReadOnlyDictionary<string, AiPlan> Plans => _plans;

    /// <summary>Cena modelu podle Deepgramu, USD za minutu; když model nemá cenu, Nova-3, nakonec záchyt.</summary>
    public double SttUsdPerMinute(string? model)
    {
        // A missing model, an unlisted model, or a rate of zero or less counts as unpriced and
        // falls through to nova-3.
        if (model != null && _deepgram.TryGetValue(model, out var m) && m.UsdPerMinute is > 0 and var v) return v;
        if (_deepgram.TryGetValue("nova-3", out var flat) && flat.UsdPerMinute is > 0 and var d) return d;
        return DefaultSttUsdPerMinute;
    }

    public static AiPrices Default
    {
        get
        {
            // The embedded list is built once and reused. A missing resource gives an empty list,
            // so every lookup ends in the fixed fallbacks.
            if (_default != null) return _default;
            using var s = typeof(AiPrices).Assembly.GetManifestResourceStream(FileName);
            _default = s == null ? new(new(StringComparer.OrdinalIgnoreCase), null)
                                 : Parse(new StreamReader(s).ReadToEnd());
            return _default;
        }
    }
    private static AiPrices? _default;

    /// <summary>První soubor, který existuje a jde načíst, jinak vložený výchozí.</summary>
    public static AiPrices Load(params string?[] paths)
    {
        foreach (var p in paths)
        {
            // Paths are tried in the given order. Blank or missing paths are skipped silently.
            if (string.IsNullOrWhiteSpace(p) || !File.Exists(p)) continue;
            // A parse failure only moves on to the next path. The embedded copy is used after all
            // paths fail.
            try { return Parse(File.ReadAllText(p), p); }
            catch { /* rozbitý ceník neshazuje program, zkusí další cestu */ }
        }
        return Default;
    }

    public static AiPrices Parse(string json, string? path = null)
    {
        using var doc = JsonDocument.Parse(json);
        var map = new Dictionary<string, AiPrice>(StringComparer.OrdinalIgnoreCase);
        if (doc.RootElement.TryGetProperty("models", out var arr) && arr.ValueKind == JsonValueKind.Object)
            foreach (var p in arr.EnumerateObject())
            {
                // Every entry under "models" must be an object, because there is no skip here as
                // there is for "deepgram" and "plans". Any other value throws, and Load then moves
                // to the next path.
                var pr = JsonSerializer.Deserialize<AiPrice>(p.Value);
                if (pr != null) map[p.Name] = pr;
            }

        var dg = new Dictionary<string, AiUnitPrice>(StringComparer.OrdinalIgnoreCase);
        if (doc.RootElement.TryGetProperty("deepgram", out var dgEl) && dgEl.ValueKind == JsonValueKind.Object)
            foreach (var p in dgEl.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.Object) continue; // _comment apod.
                var pr = JsonSerializer.Deserialize<AiUnitPrice>(p.Value);
                if (pr != null) dg[p.Name] = pr;
            }

        var plans = new Dictionary<string, AiPlan>(StringComparer.OrdinalIgnoreCase);
        if (doc.RootElement.TryGetProperty("plans", out var plansEl) && plansEl.ValueKind == JsonValueKind.Object)
            foreach (var p in plansEl.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.Object) continue;
                var pl = JsonSerializer.Deserialize<AiPlan>(p.Value);
                if (pl != null) plans[p.Name] = pl;
            }

        return new AiPrices(map, path, dg, plans);
    }

    /// <summary>Cena modelu; pro neznámý model nejdražší známá z ceníku, bezpečnější než nula.</summary>
    public AiPrice PriceFor(string? model) =>
        Of(model) ??
        _models.Values.OrderByDescending(x => x.Output).FirstOrDefault()
        ?? new AiPrice(null, 2.00, 10.00, 0.20, 2.50);

    /// <summary>Cena konkrétního id nebo aliasu, nebo null, když není v ceníku.</summary>
    public AiPrice? Of(string? model) =>
        model != null && _models.TryGetValue(model, out var p) ? p
        : _models.Values.FirstOrDefault(x => x.Alias?.Equals(model, StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>
    /// Cena jednoho volání v USD, podle ceníku v době volání.
    /// </summary>
    public double Cost(string? model, BrainUsage u)
    {
        // Unknown models are priced at the entry with the highest output price, so costs are
        // overestimated rather than dropped. Prices are per million tokens. For example, 1000
        // input tokens at 3.00 plus 500 output tokens at 15.00 gives (3000 + 7500) / 1e6 = 0.0105
        // USD.
        var pr = PriceFor(model);
        const double m = 1_000_000.0;
        return (u.InputTokens * pr.Input
              + u.OutputTokens * pr.Output
              + u.CacheReadTokens * pr.CacheRead
              + u.CacheCreation5mTokens * pr.CacheWrite
              + u.CacheCreation1hTokens * pr.CacheWrite1hPrice) / m;
    }
}
