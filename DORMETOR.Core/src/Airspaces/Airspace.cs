using DORMETOR.Core.Model;
using DORMETOR.Core.Geo;

namespace DORMETOR.Core.Airspaces;

public sealed class Airspace
{
    public required string Name { get; init; }
    public required string Designator { get; init; }
    public required string Type { get; init; }
    public string? Frequency { get; init; }
    // A second frequency that applies at or above the split flight level.
    public string? FrequencyAbove { get; init; }
    public bool Alpine { get; init; }
    public string? FrequencyAt(double altMslFt, double qnhHpa)
    {
        // FL95 switches at 9500 ft pressure altitude. Both FrequencyAbove and SplitFl are needed.
        if (FrequencyAbove != null && SplitFl is { } fl
            && GeoMath.PressureAltitudeFt(altMslFt, qnhHpa) >= fl * 100) return FrequencyAbove;
        return Frequency;
    }
    // Two classes with the flight level between them: below the split flight level the base class applies.
    public string? Class { get; init; }
    public string? ClassAbove { get; init; }
    public int? SplitFl { get; init; }
    public bool Hx { get; init; }
    public string Key => Designator + "|" + Name;
    /// <summary>
    /// "ABC-2" and "ABC 3" of one type share the unit key "ABC".
    /// </summary>
    public string UnitKey => Type + "|" + UnitOf(Designator);
    // The unit is the designator up to the first '-', '_' or space.
    public static string UnitOf(string designator) => designator.Split(['-', '_', ' '])[0];

    // Feet for MSL and AGL limits, the flight level number for FL limits.
    public required double LowerValue { get; init; }
    public required LimitRef LowerRef { get; init; }
    public required double UpperValue { get; init; }
    public required LimitRef UpperRef { get; init; }
    /// <summary>One or more rings, each a loop of [lon, lat] pairs; a ring may be left open.</summary>
    public required IReadOnlyList<double[][]> Rings { get; init; }
    public double MinLat { get; init; }
    public double MaxLat { get; init; }
    public double MinLon { get; init; }
    public double MaxLon { get; init; }

    public string LowerText => FormatLimit(LowerValue, LowerRef);
    public string UpperText => FormatLimit(UpperValue, UpperRef);

    public static string FormatLimit(double v, LimitRef r) => r switch
        {
            LimitRef.Msl => $"{v:0} ft",
            LimitRef.Agl => v == 0 ? "GND" : $"{v:0} ft AGL",
            LimitRef.Fl => $"FL{v:0}",
            _ => $"{v:0} ft"
        };

    public bool ContainsPoint(double lat, double lon)
    {
        // Min/Max must cover the rings, or points are rejected before the ring test.
        if (lat < MinLat || lat > MaxLat || lon < MinLon || lon > MaxLon) return false;
        // Any ring containing the point counts, so a ring is never treated as a hole.
        foreach (var ring in Rings) if (PointInRing(ring, lon, lat)) return true;
        return false;
    }

    /// <summary>Nearest point on any boundary edge, as the distance in nm on a local equirectangular
    /// projection plus its lat/lon. The segment run wraps from the last point back to the first.</summary>
    public (double Distance, double SnapLat, double SnapLon) NearestBoundary(double lat, double lon)
    {
        const double NmPerDegLat = 60.0;
        // Longitude degrees shrink with latitude: about 40.9 nm at 47°.
        double nmPerDegLon = NmPerDegLat * Math.Cos(lat * Math.PI / 180.0);
        // With no ring points the result stays MaxValue at the query point.
        var best = (Dist: double.MaxValue, SnapLat: lat, SnapLon: lon);
        foreach (var ring in Rings)
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                // The query point is the origin, and the edge runs from ring[j] to ring[i].
                double px = (ring[j][0] - lon) * nmPerDegLon, py = (ring[j][1] - lat) * NmPerDegLat;
                double vx = (ring[i][0] - lon) * nmPerDegLon - px, vy = (ring[i][1] - lat) * NmPerDegLat - py;
                double len = vx * vx + vy * vy;
                // Projection of the origin onto the edge, clamped to its ends. A zero-length edge,
                // such as a repeated closing point, uses its start.
                double t = len < 1e-12 ? 0 : Math.Clamp(-(px * vx + py * vy) / len, 0.0, 1.0);
                double ax = px + t * vx, ay = py + t * vy, d = Math.Sqrt(ax * ax + ay * ay);
                if (d < best.Dist) best = (d, lat + ay / NmPerDegLat, lon + ax / nmPerDegLon);
            }
        return best;
    }

    /// <summary>
    /// Standard ray-casting even-odd test on [lon, lat] pairs.
    /// </summary>
    public static bool PointInRing(double[][] ring, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
        {
            double xi = ring[i][0], yi = ring[i][1], xj = ring[j][0], yj = ring[j][1];
            // The half-open test counts a shared vertex once and skips horizontal edges, so yj -
            // yi is never zero in the division.
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    public bool ContainsAltitude(AircraftState s) => ContainsAltitude(s.AltitudeMslFt, s.AltitudeAglFt, s.QnhHpa);

    /// <summary>
    /// Each limit is compared in its own reference, and both ends are inclusive.
    /// </summary>
    public bool ContainsAltitude(double altMslFt, double aglFt, double qnhHpa)
        => AltitudeIn(altMslFt, aglFt, qnhHpa, LowerRef) >= LowerValue
        && AltitudeIn(altMslFt, aglFt, qnhHpa, UpperRef) <= UpperValue;

    /// <summary>
    /// FL limits compare hundreds of feet of pressure altitude: 5500 ft gives 55.
    /// </summary>
    static double AltitudeIn(double altMslFt, double aglFt, double qnhHpa, LimitRef r)
        => r switch
        {
            LimitRef.Agl => aglFt,
            LimitRef.Fl => GeoMath.PressureAltitudeFt(altMslFt, qnhHpa) / 100.0,
            _ => altMslFt,
        };
    // Which side of the band if outside it; null if inside. Inclusive ends.
    public string? VerticalRelation(AircraftState s) => VerticalRelation(s.AltitudeMslFt, s.AltitudeAglFt, s.QnhHpa);
    public string? VerticalRelation(double altMslFt, double aglFt, double qnhHpa)
        => AltitudeIn(altMslFt, aglFt, qnhHpa, LowerRef) < LowerValue ? "below"
        : AltitudeIn(altMslFt, aglFt, qnhHpa, UpperRef) > UpperValue ? "above"
        : null;
    /// <summary>Which class applies at an altitude — the base one below <see cref="SplitFl"/>, <see cref="ClassAbove"/>
    /// at or above it.</summary>
    public string? ClassAt(double altMslFt, double qnhHpa)
    {
        if (SplitFl is int fl && ClassAbove != null
            && GeoMath.PressureAltitudeFt(altMslFt, qnhHpa) >= fl * 100) return ClassAbove;
        return Class;
    }

    // "advisory" for FIS/FIR, class E or G, and CTA without a class; "alert" otherwise.
    public string SeverityAt(double altMslFt, double qnhHpa)
    {
        // FIS and FIR are advisory whatever their class.
        if (Type == "FIS" || Type == "FIR") return "advisory";
        var cls = ClassAt(altMslFt, qnhHpa);
        return cls is "E" or "G" ? "advisory"
            : Type == "CTA" && cls == null ? "advisory"
            : "alert";
    }

    /// <summary>
    /// FIR is graded in SeverityAt but does not warn on entry.
    /// </summary>
    public bool WarnOnEntry => Type is "CTR" or "TMA" or "CTA" or "FIZ" or "FIS";
}
