/*
 * Spherical-earth navigation on a sphere of mean radius 3440.065 NM: great-circle distance,
 * initial bearing, destination point, angle wrapping and unit conversions. Trigonometry works in
 * radians through ToRadians, and bearings come back through NormalizeDeg. Every method is a
 * stateless static function.
 */
namespace DORMETOR.Core.Geo;

/// <summary>Kugel-Geometrie (Grosskreis) und Einheiten-Umrechnung.</summary>
public static class GeoMath
{
    /// <summary>Mittlerer Erdradius in nautischen Meilen.</summary>
    public const double EarthRadiusNm = 3440.065;

    public static double ToRadians(double deg) => deg * Math.PI / 180.0;

    public static double ToDegrees(double rad) => rad * 180.0 / Math.PI;

    public static double MetersToFeet(double m) => m / 0.3048;

    /// <summary>
    /// 1852 m per nautical mile and 3600 s per hour, so 10 m/s gives 36000 / 1852 ≈ 19.44 kt.
    /// </summary>
    public static double MpsToKnots(double mps) => mps * 3600.0 / 1852.0;

    public static double InHgToHpa(double inHg) => inHg * 33.8638866667;

    /// <summary>Winkel auf 0..360.</summary>
    public static double NormalizeDeg(double deg)
    {
        // C# % keeps the sign of the dividend, so −30 gives −30 here and 330 after the correction.
        var d = deg % 360.0;
        return d < 0 ? d + 360.0 : d;
    }

    /// <summary>Vorzeichenbehaftete Differenz to − from, auf −180..180.</summary>
    public static double DeltaDeg(double from, double to)
    {
        var d = NormalizeDeg(to - from);
        // From 350 to 10: 10 − 350 = −340 normalizes to 20, which stays 20, a right turn of 20°.
        return d > 180.0 ? d - 360.0 : d;
    }

    /// <summary>Grosskreis-Distanz (Haversine) in NM.</summary>
    public static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = ToRadians(lat2 - lat1);
        var dLon = ToRadians(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
              + Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // The Min guards against rounding pushing sqrt(a) just above 1, where Asin would return
        // NaN near antipodal points.
        return 2 * EarthRadiusNm * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
    }

    /// <summary>Anfangskurs (rechtweisend, 0..360) von Punkt 1 nach Punkt 2.</summary>
    public static double BearingDeg(double lat1, double lon1, double lat2, double lon2)
    {
        var f1 = ToRadians(lat1);
        var f2 = ToRadians(lat2);
        var dLon = ToRadians(lon2 - lon1);
        var y = Math.Sin(dLon) * Math.Cos(f2);
        var x = Math.Cos(f1) * Math.Sin(f2) - Math.Sin(f1) * Math.Cos(f2) * Math.Cos(dLon);
        // Atan2 yields −180..180; normalizing maps −90 (west) to 270.
        return NormalizeDeg(ToDegrees(Math.Atan2(y, x)));
    }

    /// <summary>Zielpunkt nach <paramref name="distNm"/> auf Kurs <paramref name="bearingDeg"/>.</summary>
    public static (double Lat, double Lon) Destination(double lat, double lon, double bearingDeg, double distNm)
    {
        // Distance as an angle in radians on the sphere.
        var d = distNm / EarthRadiusNm;
        var b = ToRadians(bearingDeg);
        var f1 = ToRadians(lat);
        var l1 = ToRadians(lon);
        var f2 = Math.Asin(Math.Sin(f1) * Math.Cos(d) + Math.Cos(f1) * Math.Sin(d) * Math.Cos(b));
        var l2 = l1 + Math.Atan2(Math.Sin(b) * Math.Sin(d) * Math.Cos(f1), Math.Cos(d) - Math.Sin(f1) * Math.Sin(f2));
        // Wraps longitude to −180..180: 190 becomes (730 % 360) − 180 = −170.
        return (ToDegrees(f2), (ToDegrees(l2) + 540.0) % 360.0 - 180.0);
    }

    /// <summary>Druckhöhe (ft) aus MSL-Höhe und QNH: 27 ft pro hPa Abweichung von 1013.25.</summary>
    public static double PressureAltitudeFt(double altMslFt, double qnhHpa) => altMslFt + (1013.25 - qnhHpa) * 27.0;
}
