namespace DORMETOR.Core.Sources;

/// <summary>One point of a simulated route: fly over it at the given level and speed, or land (full stop
/// or touch-and-go) there.</summary>
public sealed record SimWaypoint(string Name, double Lat, double Lon, double AltFt, double SpeedKt, bool Land, bool TouchGo);
