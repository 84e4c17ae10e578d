namespace DORMETOR.Core.Ai;

/// A ground station antenna site: position, ground elevation and mast height.
public sealed record AntennaSite(
    string Name,
    double Lat,
    double Lon,
    double ElevFt,
    bool Approx = false,
    double MastFt = 33.0);
