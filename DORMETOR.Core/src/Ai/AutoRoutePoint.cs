using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Ai;

/// <summary>
/// One geographic waypoint of the auto-route: decimal degrees, feet and knots.
/// </summary>
public sealed record AutoRoutePoint(
    string Name,
    double Lat,
    double Lon,
    double AltFt,
    double SpeedKt,
    string Kind,
    bool Land = false)
{
    /// <summary>
    /// Converts this point to a <see cref="SimWaypoint"/> (never a pushback point).
    /// </summary>
    public SimWaypoint ToWaypoint()
        => new(Name, Lat, Lon, AltFt, SpeedKt, Land, false);
}
