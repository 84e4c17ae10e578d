namespace DORMETOR.Core.Ai;

/// <summary>
/// The two text-to-speech back ends, and how a distress transmission is assembled from them.
/// Lives in <c>.Core</c> beside <see cref="VoiceCasting"/> — the same dependency-free home as the
/// Piper voice catalogue — so neither <c>AiEngine</c> nor the cost catalogue re-derives these
/// strings and prices independently.
/// </summary>
public static class VoiceEngines
{
    /// <summary>
    /// Record counts a package as Aura only on an exact match with Aura; any other engine name
    /// counts as Piper.
    /// </summary>
    public const string Piper = "piper";
    /// <summary>
    /// Example: 1,500 characters cost 1500 × 0.03 / 1000 = 0.045 USD. Negative input gives a
    /// negative cost, so Record clamps before pricing.
    /// </summary>
    public const string Aura = "aura";

    /// <summary>One spoken MAYDAY/PAN as several rendered parts.</summary>
    public const string AssemblySegments = "segments";

    /// <summary>The same words as one fluent sentence — Aura's native shape.</summary>
    public const string AssemblySentence = "sentence";

    /// <summary>
    /// Deepgram's own list price (https://deepgram.com/pricing): 0.030 USD per 1,000 characters of
    /// Aura-2 speech. Deliberately a constant and not a cost-catalogue row. This is the
    /// authoritative per-character rate used when no cost ledger is bound.
    /// </summary>
    public const double AuraUsdPer1kChars = 0.03;

    /// <summary>Billed speech for <paramref name="chars"/> characters. Cache hits are never billed.</summary>
    public static double AuraCost(long chars) => chars * AuraUsdPer1kChars / 1000d;

    public static readonly string[] Engines = [Piper, Aura];
    public static readonly string[] Assemblies = [AssemblySegments, AssemblySentence];
}
