namespace DORMETOR.App.Hosting;

public sealed partial class StateHub
{
    // ---------------------------------------------------------------
    // View types for the phone.
    // ---------------------------------------------------------------
    /// <summary>
    /// The ground (taxi) state the phone shows for the aircraft.
    /// </summary>
    public sealed record GroundView(
        string State,
        string Text,
        string Aerodrome,
        string Runway,
        string? Parking,
        string? HoldingPoint,
        IReadOnlyList<string>? Via,
        IReadOnlyList<double[]>? Path,
        IReadOnlyList<GroundTaxiOption>? TaxiOptions = null,
        IReadOnlyList<string>? VacateOptions = null,
        IReadOnlyList<string>? ParkingOptions = null,
        IReadOnlyList<GroundPointView>? Points = null,
        // set when the aircraft has touched down
        bool AfterLanding = false,
        double? ShutdownSec = null,
        bool Chart = false,
        // Node is a chart node id; NodeName its display name;
        // Place is a short human line.
        string? Node = null,
        string? NodeName = null,
        string? Place = null,
        IReadOnlyList<GroundNodeView>? Available = null,
        GroundNodeView? Target = null,
        IReadOnlyList<GroundClickView>? Clicks = null,
        GroundLimitView? Limit = null,
        string? Hint = null,
        IReadOnlyList<string>? Allowed = null,
        bool TakeOffCleared = false,
        bool CanTakeOff = false,
        GroundFinalView? Final = null,
        string? ClearanceKind = null,
        bool Gated = false,
        bool Free = false,
        bool Auto = false,
        bool CanContinue = false,
        bool CanDepart = false);

    /// <summary>
    /// One chart node as the phone reads it: its id, the name on the
    /// node, its kind and its position.
    /// </summary>
    public sealed record GroundNodeView(string Id, string Name, string Kind, double Lat, double Lon);

    /// <summary>
    /// One tap on the chart, acknowledged — which node, what the tap
    /// meant there, whether it was accepted.
    /// </summary>
    public sealed record GroundClickView(
        string? Utc, string? Node, string? Name, bool Accepted, string? Note,
        double? Lat = null, double? Lon = null);
}
