/*
 * Record for a departure plan: airfield, runway, parking, taxi details, route and route points.
 */
namespace DORMETOR.Core.Ai;

public sealed record AutoDeparture(
    string Icao, string Runway, string Parking,
    AutoTaxi Taxi, string Route, IReadOnlyList<AutoRoutePoint> Points);
