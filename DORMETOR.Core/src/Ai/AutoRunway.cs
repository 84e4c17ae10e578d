/*
 * Record for one runway: heading, length, and threshold and end coordinates.
 */
namespace DORMETOR.Core.Ai;

public sealed record AutoRunway(
    string Id, double HeadingDeg, double ThrLat, double ThrLon,
    double EndLat, double EndLon, double LengthM)
{
    /// <summary>
    /// Averages each coordinate separately; for example, latitudes 50.00 and 50.02 give 50.01.
    /// </summary>
    public (double Lat, double Lon) Mid => ((ThrLat + EndLat) / 2, (ThrLon + EndLon) / 2);
}
