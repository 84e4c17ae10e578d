using System.Collections.Generic;
using System.Linq;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Ai;

/// <summary>
/// The AI pilot's link to the shared traffic picture.
/// <para>
/// Every command it gives is the same <see cref="FlightManager"/> call that a
/// controller's instruction makes, so the bots and the humans share one set of
/// rules. Taxi plans are read from the flight's <see cref="GroundModel"/>.
/// </para>
/// <para>
/// It touches no socket and calls back into no room, which keeps the whole
/// loop unit-testable.
/// </para>
/// </summary>
public sealed class AiGroundBridge : IAiGroundControl
{
    readonly FlightManager _fm;

    public AiGroundBridge(FlightManager fm) => _fm = fm;

    public void Taxi(Flight flight, IReadOnlyList<string> via, string holdingPoint, string holdShortRunway)
    {
        _fm.ApplyGroundMode(flight);
        _fm.Taxi(flight.Id, holdingPoint, via, holdShortRunway, out _);
    }

    public void Hold(Flight flight) => flight.Model?.HoldPosition();

    public void LineUp(Flight flight, string runway)
    {
        _fm.LineUp(flight.Id, out _);
    }

    public void Vacate(Flight flight, string taxiway)
    {
        // With a chart the ground model takes over; when it does not taxi on
        // its own, there is nothing more to order here.
        if (flight.Model?.Ground is { Chart: not null })
        {
            _fm.ApplyGroundMode(flight);
            if (!flight.Model.Ground.AutoTaxi) return;
        }
        _fm.Vacate(flight.Id, taxiway, out _);
    }

    public void TaxiTo(Flight flight, string parking)
    {
        _fm.ApplyGroundMode(flight);
        _fm.TaxiToParking(flight.Id, parking, out _);
    }

    public void Cross(Flight flight, string runway)
    {
        _fm.ApplyGroundMode(flight);
        _fm.CrossRunway(flight.Id, runway, out _);
    }

    public void ClearTakeOff(Flight flight, string runway)
    {
        _fm.ClearTakeOff(flight.Id, runway, out _);
    }

    public bool UseRunway(Flight flight, string runway) => _fm.UseRunway(flight.Id, runway);

    /// <summary>
    /// Builds the departure taxi plan from the aircraft's current node. When there is no clearance
    /// route, a published taxi route is preferred. A path is searched on the chart itself when
    /// there is a clearance route, or when no published route can be followed.
    /// </summary>
    public AiTaxiPlan? Plan(Flight flight, string runway)
    {
        var g = flight.Model?.Ground;
        var d = g?.Departure;
        var chart = d?.Chart;
        // There is no plan after landing, without a departure chart, or while the aircraft has no
        // current node.
        if (g is null || d is null || chart is null || g.AfterLanding || g.NodeId is not { } from) return null;

        // A blank runway means the departure's own runway.
        var rwy = string.IsNullOrWhiteSpace(runway) ? d.Runway : runway;

        // Without a clearance route, the first published taxi route from the
        // stand to the runway in use that the chart can follow is taken, with
        // its own holding point.
        if (!g.HasClearance || g.Route is null)
            foreach (var route in d.Procedures.TaxiRoutesFrom(d.Parking.Id, rwy))
            {
                var path = chart.PublishedPath(from, route, rwy);
                // A published route the chart cannot follow from here is skipped, not shortened.
                // When none fits, the chart search below is used.
                if (path is null) continue;
                // The taxiways beyond the first runway crossing are kept
                // apart for the crossing.
                var cross = chart.Crossings(path).FirstOrDefault();
                var via = (route.Via ?? new List<string>()).ToList();
                var afterLetters = cross is null ? new List<string>()
                    : new GroundPathResult(path.Nodes.Skip(cross.ExitIndex).ToList(),
                        path.Edges.Skip(cross.ExitIndex).ToList(), 0).ViaLetters;
                // These are the route's letters that come back after the crossing, in route order
                // and compared ignoring case. With via A, B, C and only B and C past the runway,
                // this gives B, C.
                var seen = via.Where(v => afterLetters.Contains(v, System.StringComparer.OrdinalIgnoreCase)).ToList();
                return new AiTaxiPlan(via, route.HoldingPoint,
                    cross is null ? null : GroundChartAerodrome.Designator(cross.Runway),
                    cross?.HoldName, cross?.Taxiway, seen, path.LengthM)
                {
                    Line = LineOf(chart, path, g),
                };
            }

        // With a clearance, the cleared holding point is tried first. If no path reaches it, any
        // holding point for the runway will do.
        var path0 = chart.DeparturePath(from, rwy, g.HasClearance ? g.HoldingPointId : null)
            ?? chart.DeparturePath(from, rwy);
        if (path0 is null) return null;

        var cross0 = chart.Crossings(path0.Value.Path).FirstOrDefault();
        var seen0 = cross0 is null
            ? (IReadOnlyList<string>)System.Array.Empty<string>()
            : new GroundPathResult(path0.Value.Path.Nodes.Skip(cross0.ExitIndex).ToList(),
                path0.Value.Path.Edges.Skip(cross0.ExitIndex).ToList(), 0).ViaLetters;
        // Here the letters come from the chart path and are cut down to the spoken ones, unlike
        // the published route's letters above.
        return new AiTaxiPlan(Spoken(chart, path0.Value.Path.ViaLetters), path0.Value.Node.Name,
            cross0 is null ? null : GroundChartAerodrome.Designator(cross0.Runway),
            cross0?.HoldName, cross0?.Taxiway, Spoken(chart, seen0), path0.Value.Path.LengthM)
        {
            Line = LineOf(chart, path0.Value.Path, g),
        };
    }

    public AiTaxiPlan? ArrivalPlan(Flight flight, string parking)
    {
        var g = flight.Model?.Ground;
        // A plan is made only after landing, with a chart and a taxi-in path to that parking.
        if (g is not { AfterLanding: true, Chart: { } chart } || g.TaxiInPath(parking) is not { } taxiIn)
            return null;
        var cross = chart.Crossings(taxiIn.Path).FirstOrDefault();
        var seen = cross is null
            ? (IReadOnlyList<string>)System.Array.Empty<string>()
            : new GroundPathResult(taxiIn.Path.Nodes.Skip(cross.ExitIndex).ToList(),
                taxiIn.Path.Edges.Skip(cross.ExitIndex).ToList(), 0).ViaLetters;
        return new AiTaxiPlan(Spoken(chart, taxiIn.Path.ViaLetters), taxiIn.Name,
            cross is null ? null : GroundChartAerodrome.Designator(cross.Runway),
            cross?.HoldName, cross?.Taxiway, Spoken(chart, seen), taxiIn.Path.LengthM)
        {
            Line = LineOf(chart, taxiIn.Path, g),
        };
    }

    /// <summary>Only the taxiways the chart says are spoken, in their spoken
    /// form.</summary>
    static List<string> Spoken(GroundChartAerodrome chart, IReadOnlyList<string> letters) =>
        GroundChartAerodrome.SpokenLetters(letters.Where(chart.IsSpokenTaxiway).ToList());

    /// <summary>The exit expected off the arrival runway, or nothing when the
    /// runway asked about is another one.</summary>
    public GroundExitOption? ExitPlan(Flight flight, string runway)
    {
        var g = flight.Model?.Ground;
        if (g?.Arrival is not { } a) return null;
        // A blank runway matches whichever runway the arrival uses.
        if (!string.IsNullOrWhiteSpace(runway) && !runway.Equals(a.Runway, System.StringComparison.OrdinalIgnoreCase))
            return null;
        return g.ExpectedExit();
    }

    public void ShowPlan(Flight flight, AiTaxiPlan plan)
    {
        var g = flight.Model?.Ground;
        // A one-point line is only the aircraft's own position, so it is not shown.
        if (g is not null && plan.Line is { Count: > 1 } line) g.PlannedPath = line;
    }

    /// <summary>Where the planned taxi goes: the aircraft's own position, then
    /// the chart's shape of the path.</summary>
    static System.Collections.Generic.IReadOnlyList<(double Lat, double Lon)> LineOf(
        GroundChartAerodrome chart, GroundPathResult path, GroundModel g)
    {
        var line = new List<(double, double)> { g.Position };
        // Chart points are longitude first and are swapped into (Lat, Lon), so [10.5, 48.2]
        // becomes (48.2, 10.5).
        foreach (var p in chart.Polyline(path)) line.Add((p[1], p[0]));
        return line;
    }

    public (string Taxiway, string Parking) Arrival(Flight flight)
    {
        var g = flight.Model?.Ground;
        if (g?.Arrival is not { } a) return (null, null);
        string taxiway = null;
        // After landing it asks on the taxiway the exit planner expects;
        // otherwise on a spoken taxiway next to the node it is heading for,
        // and last on the vacate taxiway when that one is spoken.
        if (g.AfterLanding && g.ExpectedExit()?.Taxiway is { } wanted) taxiway = wanted;
        else if (g.Chart is { } chart && g.TargetNode is { } at)
            taxiway = chart.Neighbours(at)
                .Where(x => !x.Edge.OnRunway && chart.IsSpokenTaxiway(x.Edge.Taxiway))
                .Select(x => x.Edge.Taxiway)
                .FirstOrDefault()
                ?? chart.Node(at)?.Taxiways.FirstOrDefault(chart.IsSpokenTaxiway);
        // The vacate taxiway is the fallback only when the chart speaks it or there is no chart.
        // An unspoken one leaves the taxiway null.
        if (taxiway == null && g.Chart is { } c && !c.IsSpokenTaxiway(g.VacateTaxiway))
            taxiway = null;
        else
            taxiway ??= g.VacateTaxiway;
        // The parking asked for comes first, then the current parking target, then the arrival's
        // stand.
        return (taxiway, g.WantedParking ?? g.ParkingTarget ?? a.Parking.Id);
    }
}
