namespace DORMETOR.Core.Ai;

/// <summary>
/// What a facility's vocabulary files carry about ONE facility — its callsigns, units, points
/// and chart ids — as plain name lists.
/// </summary>
public sealed record NormalizerContext(
    IReadOnlyList<string> Callsigns,
    IReadOnlyList<string>? Units = null,
    IReadOnlyList<string>? Points = null,
    IReadOnlyList<string>? ChartIds = null);
