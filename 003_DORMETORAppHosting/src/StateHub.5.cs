using System.Text.Json;

using DORMETOR.App.Flights;
using DORMETOR.Core.Flights;
using DORMETOR.Core.FlightPlan;
using DORMETOR.Core.Geo;
using DORMETOR.Core.IPC;
using DORMETOR.Core.Aircraft;
using DORMETOR.Core.Ui;
using DORMETOR.Core.VoiceControl;

namespace DORMETOR.App.Hosting;

public sealed partial class StateHub
{
    public sealed partial record FlightView;

    /// <summary>
    /// Record equality compares the array and list members by reference, so two views built from
    /// separate but identical route data are not equal. Parameter names become the serialized
    /// property names, so renaming one changes what the browser receives.
    /// </summary>
    public sealed record AutoRouteView(
        string? Text,
        string? DepartureRunway,
        string? DepartureRoute,
        string? HoldingPoint,
        IReadOnlyList<string> TaxiVia,
        string? ArrivalRunway,
        string? ArrivalRoute,
        string? Join,
        bool Overfly,
        string? Vacate,
        string VacateSide,
        string? Stand,
        double[]? FirstCall,
        IReadOnlyList<double[]>? TaxiLine);

    /// <summary>
    /// Via is required while HoldShort and Note may be null; record equality on Via compares list
    /// references, not contents.
    /// </summary>
    public sealed record GroundTaxiOption(string HoldingPoint, IReadOnlyList<string> Via, string? HoldShort, string? Note);

    /// <summary>
    /// Runway defaults to null, so points not tied to a runway can leave it out.
    /// </summary>
    public sealed record GroundPointView(string Id, string Kind, double Lat, double Lon, string? Runway = null);

    public sealed partial record GroundView(
        string State,
        string Text,
        string? Aerodrome,
        string? Runway,
        string? Parking,
        string? HoldingPoint,
        IReadOnlyList<string>? Via,
        IReadOnlyList<double[]>? Path,
        IReadOnlyList<GroundTaxiOption> TaxiOptions,
        IReadOnlyList<string> VacateOptions,
        IReadOnlyList<string> ParkingOptions,
        IReadOnlyList<GroundPointView> Points,
        bool AfterLanding,
        double? ShutdownSec = null,
        bool Chart = false,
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
}
