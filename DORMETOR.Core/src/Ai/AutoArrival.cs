/*
 * Record for an arrival plan: airfield, runway, route, join, inbound and circuit points, vacate
 * details and parking.
 */
namespace DORMETOR.Core.Ai;

public sealed record AutoArrival(
    string Icao, string Runway, string Route, string Join,
    bool Overfly, IReadOnlyList<AutoRoutePoint> Inbound,
    IReadOnlyList<AutoRoutePoint> Circuit, double[] FirstCall,
    AutoVacate Vacate, string Parking);
