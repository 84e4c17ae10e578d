using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;

namespace DORMETOR.Core.Ai;

/// <summary>Consumo de tokens de una llamada (prompt cacheable aparte).</summary>
public sealed record BrainUsage(int InputTokens, int OutputTokens,
    int CacheCreationTokens = 0, int CacheReadTokens = 0, int CacheCreation1hTokens = 0)
{
    /// <summary>Escrituras de caché de 5 m (sin retención extendida) = total − las de 1 h.</summary>
    public int CacheCreation5mTokens => Math.Max(0, CacheCreationTokens - CacheCreation1hTokens);

    /// <summary>Tokens de prompt totales procesados (entrada + caché escrita + caché leída).</summary>
    public int PromptTokens => InputTokens + CacheCreationTokens + CacheReadTokens;

    /// <summary>true si el system prompt se sirvió desde la caché (lectura &gt; 0).</summary>
    public bool CacheHit => CacheReadTokens > 0;
}

/// <summary>Petición al cerebro LLM: modelo, bloques de system prompt, mensaje de usuario,
/// tope de tokens de salida, esfuerzo y retención de la caché del prompt.</summary>
public sealed record BrainRequest(
    string Model, IReadOnlyList<string> System, string User,
    int MaxTokens = 400, string Effort = "low", string CacheTtl = BrainRequest.Ttl1h)
{
    /// <summary>Retención extendida de la caché (1 h).</summary>
    public const string Ttl1h = "1h";

    /// <summary>Retención estándar de la caché (5 m).</summary>
    public const string Ttl5m = "5m";
}

/// <summary>Resultado de llamar al cerebro LLM (éxito o degradación segura).</summary>
public sealed record BrainResponse(
    BrainOutcome Outcome, string? Json, BrainUsage Usage,
    string? StopReason, int? Status, double Ms, string? Error = null, int Attempts = 1);

/// <summary>
/// Tarifa de un modelo de IA por 1M tokens: entrada, salida, lectura y escritura de caché.
/// </summary>
public sealed record AiPrice(
    [property: JsonPropertyName("alias")] string Alias,
    [property: JsonPropertyName("input")] double Input,
    [property: JsonPropertyName("output")] double Output,
    [property: JsonPropertyName("cacheRead")] double CacheRead,
    [property: JsonPropertyName("cacheWrite")] double CacheWrite,
    [property: JsonPropertyName("cacheWrite1h")] double? CacheWrite1h = null)
{
    /// <summary>Precio por 1M tokens de escritura de caché de 1 h. Sin valor explícito
    /// mayor que cero, el doble de la entrada.</summary>
    public double CacheWrite1hPrice => CacheWrite1h is > 0 ? CacheWrite1h.Value : 2 * Input;
}

/// <summary>
/// Tarifa unitaria de un servicio que no se cobra por tokens: por minuto de audio o por
/// miles de caracteres, con su origen.
/// </summary>
public sealed record AiUnitPrice(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("usdPerMinute")] double? UsdPerMinute,
    [property: JsonPropertyName("usdPer1kChars")] double? UsdPer1kChars,
    [property: JsonPropertyName("source")] string Source);
