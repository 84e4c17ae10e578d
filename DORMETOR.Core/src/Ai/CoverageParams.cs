namespace DORMETOR.Core.Ai;

/// A selectable coverage profile: its mode name plus the horizon factor,
/// threshold and jitter it implies. "Realistic" is the default model.
public sealed record CoverageParams(string Mode, double HorizonFactor, double Threshold, double Jitter)
{
    /// <summary>Signal everywhere.</summary>
    public static readonly CoverageParams Off = new("off", 1.0, 0.0, 0.0);

    /// <summary>The default — moderate terrain shaping.</summary>
    public static readonly CoverageParams Realistic = new("realistic", 1.0, 0.30, 0.10);
    /// <summary>
    /// Stricter than realistic: horizon factor 2/3 (not 1.0), threshold 0.40, jitter 0.15. The
    /// literals must stay doubles, since integer 2 / 3 gives 0.
    /// </summary>
    public static readonly CoverageParams Harsh = new("harsh", 2.0 / 3.0, 0.40, 0.15);

    /// <summary>The profile for a mode name (unknown names fall back to realistic).</summary>
    public static CoverageParams For(string mode) => Coverage.NormalizeMode(mode) switch
    {
        "off"   => Off,
        "harsh" => Harsh,
        _       => Realistic,
    };
}
