namespace DORMETOR.Core.Ai;

/// <summary>
/// Continuous vacate and taxi track the AI authored for an autonomous arrival, from the runway exit to the parking stand.
/// Counterpart of <see cref="AutoTaxi"/>.
/// </summary>
/// <param name="Runway">runway being vacated, e.g. "05L".</param>
/// <param name="Exit">the runway exit used.</param>
/// <param name="Side">side of the exit, or null.</param>
/// <param name="Stand">the parking stand designation the track ends at.</param>
public sealed record AutoVacate(
    string Runway,
    string Exit,
    string? Side,
    string Stand,
    IReadOnlyList<string> Via, // ordered taxiway designations walked (informational)
    string? HoldShort, // label where the taxiway part stops at a hold-short; null when none found
    IReadOnlyList<double[]> Line, // track vertices in order
    double LengthM);
