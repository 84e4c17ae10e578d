namespace DORMETOR.Core.Flights;

/// <summary>Start request for the simulated flight: route plus optional flight and wind parameters.</summary>
public sealed record SimStartRequest(
    string From, string To, List<SimViaPoint> Via,
    double? CruiseAltFt, double? TimeFactor,
    string? Callsign = null, string? Type = null,
    double? WindDirDeg = null, double? WindKt = null, double? QnhHpa = null,
    string? ArrivalVia = null, bool? Ai = null,
    string? Parking = null, string? ArrivalParking = null, bool? AutoRoutes = null);   // departure/arrival parking stand

/// <summary>An en-route point for the simulated aircraft, with target altitude and ground speed.</summary>
public sealed record RoutePoint(string Name, double Lat, double Lon,
    double AltFt, double SpeedKt, bool Land, bool TouchGo = false);

/// <summary>A detected conflict with neighbouring traffic: distance, altitude offset, and relative level.</summary>
public sealed record TrafficConflict(string OtherId, string OtherCallsign, double DistanceNm,
    double AltDiffFt, string Level = "same level", int Clock = 12, string Direction = "",
    double? CpaNm = null, double? CpaSec = null, string Severity = "info");
