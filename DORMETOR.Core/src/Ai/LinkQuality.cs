namespace DORMETOR.Core.Ai;

/// <summary>
/// One site's estimated signal quality at the aircraft plus the distance,
/// horizon and obstruction behind it.
///
/// <paramref name="ObstructionFt"/> is -Infinity when there is no obstruction;
/// <see cref="Site"/> is null for the full-signal default.
/// </summary>
public sealed record LinkQuality(double Quality, double BaseQuality,
    double DistanceNm, double HorizonNm, double ObstructionFt, string? Site)
{
    /// <summary>The "no coverage model" default — full signal everywhere.</summary>
    public static readonly LinkQuality Full = new(1.0, 1.0, 0.0, 0.0, double.NegativeInfinity, null);
}
