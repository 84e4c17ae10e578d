/*
 * Declares the immutable records the hub uses to describe a flight for display. FlightView is the
 * top-level record: besides its own fields, it nests lists of clearance, advisory and event views,
 * an optional GroundView for movement on the aerodrome and an optional AutoRouteView for the
 * automatically planned route. GroundView, in turn, carries GroundTaxiOption and GroundPointView
 * lists. Since these are positional records, two instances are equal when their members are equal,
 * and changes are made by building a copy.
 */
using System.Text.Json;

using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;

namespace DORMETOR.App.Hosting;

public sealed partial class StateHub
{
    /// <summary>The pilot's own flight, the fields of <see cref="AtcFlightView"/> that her panel
    /// shows, plus the standby frequency and whether this tab owns the flight.</summary>
    public sealed partial record FlightView(
        string Id, string Callsign, string Kind, string? Simulator, string Type,
        int Squawk, int? AssignedSquawk, double Com1Mhz, double Com1StandbyMhz, string? OnFrequency,
        string? Departure, string? Destination, double TimeFactor, bool Paused, string Mode,
        string? HoldName, double? HeadingSel,
        IReadOnlyList<RoutePoint> Route, int NextIndex, string? NextWaypoint,
        double? AltitudeFt, bool Landed, bool Owner, IReadOnlyList<string> Acked,
        IReadOnlyList<ClearanceView> Clearances, IReadOnlyList<AdvisoryView> Advisories,
        IReadOnlyDictionary<string, string> Calls, IReadOnlyList<EventView> Events,
        string Code, GroundView? Ground, bool XpdrStandby, AutoRouteView? Auto);

    /// <summary>
    /// Describes the planned route from departure runway, through taxi and arrival, to a stand.
    /// FirstCall and TaxiLine hold raw double arrays. Record equality compares these arrays by
    /// reference, not by content, so two views with identical coordinates in separate arrays are
    /// not equal.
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
    /// One taxi choice offered in GroundView.TaxiOptions: the holding point to reach, the ordered
    /// Via names, and an optional hold-short point and note.
    /// </summary>
    public sealed record GroundTaxiOption(string HoldingPoint, IReadOnlyList<string> Via, string? HoldShort, string? Note);

    /// <summary>
    /// Runway defaults to null, so callers can omit it for points that are not tied to a runway.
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
