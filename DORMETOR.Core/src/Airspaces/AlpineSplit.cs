/*
 * Clips polygon rings to the part north or south of a fixed border polyline. LatAt interpolates
 * the border latitude, which IsSouth and Clip use to classify points. Clip keeps the vertices on
 * the chosen side, adds edge crossings found by bisection in Cross, routes the cut along border
 * vertices and drops results with negligible area.
 */
using System.Runtime.CompilerServices;

namespace DORMETOR.Core.Airspaces;

/// <summary>
/// Splits polygons along a fixed Alpine border polyline into a northern and a southern part.
/// </summary>
public static class AlpineSplit
{
    public static readonly double[][] Line =
    [
        [  6.805, 46.367222], [  7.064444, 46.528611], [  8.002778, 47.041389],
        [  8.238611, 47.119167], [  8.370556, 47.138333], [  8.492222, 47.144722],
        [  8.923889, 47.217778], [  8.9725,   47.255278], [  9.045556, 47.273333],
        [  9.081111, 47.346944], [  9.281111, 47.396111], [  9.665278, 47.393333],
    ];

    /// <summary>
    /// Picks the first segment whose east end is at or beyond lon, capped at the last segment, so
    /// longitudes outside the line extrapolate from an end segment.
    /// </summary>
    public static double LatAt(double lon)
    {
        var i = 0;
        while (i < Line.Length - 2 && lon > Line[i + 1][0]) i++;
        var ab = Line[i];
        var cd = Line[i + 1];
        return ab[1] + (cd[1] - ab[1]) * (lon - ab[0]) / (cd[0] - ab[0]);
    }

    public static bool IsSouth(double lat, double lon) => lat < LatAt(lon);

    public static double[][]? Clip(double[][] ring, bool south)
    {
        // A repeated closing vertex is dropped so it is not processed twice, and the ring is
        // closed again at the end.
        var r = ring.Length > 1
            && ring[0][0] == ring[^1][0] && ring[0][1] == ring[^1][1]
            ? ring[..^1] : ring;
        if (r.Length < 3) return null;
        // Positive values mean the kept side, and points exactly on the border count as kept.
        double SideOf(double[] p) => (p[1] - LatAt(p[0])) * (south ? -1 : 1);

        var kept = new List<(double[] P, bool Red)>();
        for (var i = 0; i < r.Length; i++)
        {
            var a = r[i];
            var b = r[(i - 1 + r.Length) % r.Length];
            var ha = SideOf(a) >= 0;
            var hb = SideOf(b) >= 0;
            if (ha)
            {
                if (!hb) kept.Add((Cross(b, a, SideOf), true));
                kept.Add((a, false));
            }
            else if (hb)
            {
                kept.Add((Cross(b, a, SideOf), true));
            }
        }
        if (kept.Count < 3) return null;

        var outP = new List<double[]>();
        for (var k = 0; k < kept.Count; k++)
        {
            var (p, pr) = kept[k];
            outP.Add(p);
            var (n, nr) = kept[(k + 1) % kept.Count];
            // Between two consecutive crossing points, border vertices strictly between their
            // longitudes are inserted, reversed when heading west, so the cut follows the
            // polyline.
            if (!pr || !nr) continue;
            var a = Math.Min(p[0], n[0]);
            var b = Math.Max(p[0], n[0]);
            var ext = Line.Where(v => v[0] > a && v[0] < b).ToList();
            if (p[0] > n[0])
            {
                ext.Reverse();
            }
            outP.AddRange(ext);
        }
        outP.Add(outP[0]);

        // Require a real polygon, not just a shared vertex.
        double s2 = 0;
        // The shoelace area is in square degrees, and below 1e-6 the result counts as empty.
        for (var k = 0; k + 1 < outP.Count; k++)
            s2 += outP[k][0] * outP[k + 1][1] - outP[k + 1][0] * outP[k][1];
        return Math.Abs(s2) / 2 < 1e-6 ? null : outP.ToArray();
    }

    private static double[] Cross(double[] a, double[] b, Func<double[], double> side)
    {
        var ha = side(a);
        var t0 = 0.0;
        var t1 = 1.0;
        // Forty bisection steps keep t0 on a's side and locate the crossing to about 2^-40 of the
        // edge.
        for (var k = 0; k < 40; k++)
        {
            var tm = (t0 + t1) / 2;
            var p = new[] { a[0] + (b[0] - a[0]) * tm, a[1] + (b[1] - a[1]) * tm };
            if (Math.Sign(side(p)) == Math.Sign(ha) || side(p) == 0) t0 = tm; else t1 = tm;
        }
        var t = (t0 + t1) / 2;
        return [a[0] + (b[0] - a[0]) * t, a[1] + (b[1] - a[1]) * t];
    }
}
