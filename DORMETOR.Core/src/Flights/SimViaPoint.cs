namespace DORMETOR.Core.Flights;

/// <summary>
/// A simulator route's "via" waypoint; coordinates are null when unknown.
/// </summary>
public sealed record SimViaPoint(string Icao, double? Lat, double? Lon, string? Name);
