using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

/// <summary>Ground movement verbs for AI traffic. Optional verbs have
/// declining defaults.</summary>
public interface IAiGroundControl
{
    /// <summary>Taxi <paramref name="flight"/> via the given taxiways and hold at
    /// <paramref name="holdingPoint"/>. <paramref name="holdShortRunway"/> stops the
    /// aircraft short of that runway; null for none.</summary>
    void Taxi(Flight flight, IReadOnlyList<string> via, string? holdingPoint, string? holdShortRunway);

    /// <summary>Stop and hold position.</summary>
    void Hold(Flight flight);

    /// <summary>Line up on <paramref name="runway"/>.</summary>
    void LineUp(Flight flight, string runway);

    /// <summary>Leave the runway via <paramref name="taxiway"/> (null = nearest exit ahead).</summary>
    void Vacate(Flight flight, string? taxiway);

    /// <summary>Continue to <paramref name="parking"/>, the assigned stand.</summary>
    void TaxiTo(Flight flight, string parking);

    /// <summary>Cross <paramref name="runway"/>. The default does nothing.</summary>
    void Cross(Flight flight, string runway) { }

    /// <summary>Line up and take off; the default lines up.</summary>
    void ClearTakeOff(Flight flight, string runway) => LineUp(flight, runway);

    /// <summary>The taxi path <paramref name="flight"/> would follow to <paramref name="runway"/>.
    /// Null when unavailable.</summary>
    AiTaxiPlan? Plan(Flight flight, string runway) => null;

    /// <summary>The arrival's exit taxiway and the stand it continues to;
    /// (null, null) when unavailable.</summary>
    (string? Taxiway, string? Parking) Arrival(Flight flight) => (null, null);

    /// <summary>Switch the flight to <paramref name="runway"/>. The default declines.</summary>
    bool UseRunway(Flight flight, string runway) => false;

    /// <summary>The taxi path to <paramref name="parking"/> after landing.
    /// Null when unavailable.</summary>
    AiTaxiPlan? ArrivalPlan(Flight flight, string parking) => null;

    /// <summary>Show a taxi plan for the flight (null clears it). The default does nothing.</summary>
    void ShowPlan(Flight flight, AiTaxiPlan? plan) { }

    /// <summary>The exit option from <paramref name="runway"/>. Null when unavailable.</summary>
    GroundExitOption? ExitPlan(Flight flight, string runway) => null;
}

/// <summary>A planned taxi path with its runway crossing and length.</summary>
public sealed record AiTaxiPlan(
    IReadOnlyList<string> Via,
    string? HoldingPoint,
    string? CrossRunway,
    string? CrossAt,
    string? CrossTaxiway,
    IReadOnlyList<string> ViaAfterCross,
    double LengthM)
{
    /// <summary>The path as a polyline, when known.</summary>
    public IReadOnlyList<(double Lat, double Lon)>? Line { get; init; }
}

/// <summary>Ground control that does nothing (no ground movement support).</summary>
public sealed class NoGroundControl : IAiGroundControl
{
    /// <summary>
    /// The class holds no state, so this one shared instance can serve every caller.
    /// </summary>
    public static readonly NoGroundControl Instance = new();
    /// <summary>
    /// Only the abstract verbs are written out, and the optional ones keep the interface defaults.
    /// Cross does nothing, ClearTakeOff lines up through the empty LineUp, Plan, ArrivalPlan and
    /// ExitPlan give null, Arrival gives (null, null), and UseRunway gives false. Those defaults
    /// are reachable only through an IAiGroundControl reference, not through the class type.
    /// </summary>
    public void Taxi(Flight flight, IReadOnlyList<string> via, string? holdingPoint, string? holdShortRunway) { }
    public void Hold(Flight flight) { }
    public void LineUp(Flight flight, string runway) { }
    public void Vacate(Flight flight, string? taxiway) { }
    public void TaxiTo(Flight flight, string parking) { }
}
