namespace DORMETOR.Core.Ai;

/// <summary>
/// Continuous taxi line the AI authored for an autonomous departure, from the stand to the hold-short.
/// </summary>
/// <param name="Runway">the runway being taxied to, e.g. "05R".</param>
/// <param name="HoldingPoint">the taxiway holding point the line ends at; null when none.</param>
/// <param name="Via">the taxiway designations walked.</param>
/// <param name="HoldShort">label of the hold-short where the line stops; null when none was found.</param>
/// <param name="Line">the line's vertices in order.</param>
/// <param name="LengthM">line length, metres.</param>
/// <param name="Published">false ⇒ the line was not built from published taxi paths.</param>
public sealed record AutoTaxi(
    string Runway,
    string? HoldingPoint,
    IReadOnlyList<string> Via,
    string? HoldShort,
    IReadOnlyList<double[]> Line,
    double LengthM,
    bool Published);
