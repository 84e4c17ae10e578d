using DORMETOR.Core.Ai;
using DORMETOR.Core.Geo;

namespace DORMETOR.Core.Sources;

/// <summary>
/// Modello di terra dell'aeroporto preso dalla carta (GROUND CHART): parcheggio assegnato
/// dall'ATC + pista in uso con il suo soglia. Rappresentazione locale
/// (metri) per proiettare la traccia senza librerie geospaziali.
/// </summary>
public sealed class GroundAerodrome
{
    public required string Icao { get; init; }
    public required AerodromeProcedures Procedures { get; init; }
    public required string Runway { get; set; }
    public required double RunwayHeadingDeg { get; set; }
    public double RunwayLengthM { get; set; } = 1000;
    public required double ArpLat { get; init; }
    public required double ArpLon { get; init; }

    /// <summary>Posizione di parcheggio assegnata dall'ATC (piazzale, es. P1).</summary>
    public required ParkingPosition Parking { get; init; }

    /// <summary>Elevazione del campo (ft); 0 se non nota.</summary>
    public double ElevationFt { get; init; }

    /// <summary>Carta di terra dell'aeroporto (grafo di piste e vie di rullaggio).</summary>
    public GroundChartAerodrome? Chart { get; init; }

    /// <summary>Nodo di sosta assegnato dall'ATC.</summary>
    public string? StandNode { get; init; }

    /// <summary>
    /// The threshold lies half the runway length from the ARP, against the runway heading. Metres
    /// are divided by 1852 to pass nautical miles: the default 1000 m gives 500 m, about 0.27 NM.
    /// </summary>
    public (double Lat, double Lon) Threshold =>
        GeoMath.Destination(ArpLat, ArpLon, GeoMath.NormalizeDeg(RunwayHeadingDeg + 180), RunwayLengthM / 2 / 1852d);
}

/// <summary>
/// Riferimento locale in metri (piano tangente) centrato su un punto.
/// Asse: x = est, y = nord.
/// </summary>
internal readonly struct LocalFrame
{
    private readonly double _lat0, _lon0, _kx, _ky;
    public LocalFrame(double lat0, double lon0)
    {
        _lat0 = lat0;
        _lon0 = lon0;
        _ky = 111_320d;
        // The east scale shrinks with cos(latitude) because meridians converge. At 45° this gives
        // about 78,716 m per degree. The flat approximation holds only near the origin.
        _kx = 111_320d * Math.Cos(lat0 * Math.PI / 180d);
    }

    public (double X, double Y) ToXy(double lat, double lon) => ((lon - _lon0) * _kx, (lat - _lat0) * _ky);
    public (double Lat, double Lon) ToLatLon(double x, double y) => (_lat0 + y / _ky, _lon0 + x / _kx);
}

/// <summary>
/// Percorso di rullaggio come polilinea in metri locali.
/// Partenza -> vie di rullaggio in sequenza -> arrivo.
/// </summary>
internal sealed class GroundPath
{
    public readonly List<(double X, double Y)> Points;
    public readonly double[] Cum;
    public double Length => Cum[^1];

    public const double TurnDeg = 25;
    public const double TurnBeforeM = 25;
    public const double TurnAfterM = 15;
    private readonly List<(double Start, double End)> _turnZones = [];

    public GroundPath(List<(double X, double Y)> pts)
    {
        Points = [];
        foreach (var p in pts)
        {
            // Points within 0.5 m of the previous kept point are dropped, so no near-zero segment
            // yields an arbitrary heading.
            if (Points.Count == 0 || Dist(Points[^1], p) > 0.5) Points.Add(p);
        }
        // A single point is duplicated so Cum has two entries and At and Project work with Length
        // 0.
        if (Points.Count == 1) Points.Add(Points[0]); // degenerato: segmento zero
        Cum = new double[Points.Count];
        for (int i = 1; i < Points.Count; i++) Cum[i] = Cum[i - 1] + Dist(Points[i - 1], Points[i]);

        for (int i = 1; i < Points.Count - 1; i++)
        {
            var h1 = Heading(Points[i - 1], Points[i]);
            var h2 = Heading(Points[i], Points[i + 1]);
            // A vertex whose heading changes by more than 25° opens a zone from 25 m before it to
            // 15 m after it. Zones may overlap, and Start may be negative near the beginning.
            if (Math.Abs(GeoMath.DeltaDeg(h1, h2)) > TurnDeg)
                _turnZones.Add((Cum[i] - TurnBeforeM, Cum[i] + TurnAfterM));
        }
    }

    public bool InTurn(double along) => _turnZones.Any(z => along >= z.Start && along <= z.End);
    public double? ToNextTurn(double along)
    {
        // Only zones not yet entered count. NaN marks that none remain.
        var d = _turnZones.Where(z => z.Start > along).Select(z => z.Start - along).DefaultIfEmpty(double.NaN).Min();
        return double.IsNaN(d) ? null : d;
    }

    public (double X, double Y, double Heading) At(double along)
    {
        along = Math.Clamp(along, 0, Length);
        int i = 1;
        while (i < Cum.Length - 1 && Cum[i] < along) i++;
        var a = Points[i - 1]; var b = Points[i];
        var seg = Cum[i] - Cum[i - 1];
        // A zero-length segment yields its end point.
        double f = seg < 1e-6 ? 1 : (along - Cum[i - 1]) / seg;
        return (a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, Heading(a, b));
    }

    /// <summary>Distanza lungo il percorso (metri) del punto proiettato piu' vicino a p, e scostamento.</summary>
    public (double Along, double Dev) Project((double X, double Y) p)
    {
        // The strict < keeps the earliest segment on equal distance.
        var best = (0.0, double.MaxValue);
        for (int i = 1; i < Points.Count; i++)
        {
            var (t, d) = ProjectOnSegment(Points[i - 1], Points[i], p);
            if (d < best.Item2) best = (Cum[i - 1] + t * (Cum[i] - Cum[i - 1]), d);
        }
        return best;
    }

    public static double Dist((double X, double Y) a, (double X, double Y) b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Atan2(dx, dy) gives compass bearings: 0 is north and 90 is east.
    /// </summary>
    public static double Heading((double X, double Y) a, (double X, double Y) b) =>
        GeoMath.NormalizeDeg(Math.Atan2(b.X - a.X, b.Y - a.Y) * 180 / Math.PI);

    public static (double T, double Dist) ProjectOnSegment((double X, double Y) a, (double X, double Y) b, (double X, double Y) p)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // A degenerate segment projects onto its start.
        var t = len2 < 1e-9 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
        var q = (a.X + t * dx, a.Y + t * dy);
        return (t, Dist(q, p));
    }

    /// <summary>
    /// Punto della polilinea piu' vicino a p (proiezione sui segmenti).
    /// </summary>
    public static (int SegIdx, double T, (double X, double Y) Q, double Dist) NearestOn(
        IReadOnlyList<(double X, double Y)> poly, (double X, double Y) p)
    {
        if (poly.Count == 1) return (0, 0, poly[0], Dist(poly[0], p));
        var best = (0, 0.0, poly[0], double.MaxValue);
        for (int i = 1; i < poly.Count; i++)
        {
            var (t, d) = ProjectOnSegment(poly[i - 1], poly[i], p);
            if (d < best.Item4)
                best = (i - 1, t, (poly[i - 1].X + t * (poly[i].X - poly[i - 1].X), poly[i - 1].Y + t * (poly[i].Y - poly[i - 1].Y)), d);
        }
        return best;
    }

    /// <summary>
    /// Percorso completo: per ogni via di rullaggio si entra nel punto piu' vicino, si seguono
    /// i suoi nodi fino al punto piu' vicino alla via successiva (o all'arrivo), poi l'arrivo.
    /// </summary>
    public static GroundPath Resolve((double X, double Y) start, IReadOnlyList<IReadOnlyList<(double X, double Y)>> taxiways, (double X, double Y) end)
    {
        var pts = new List<(double X, double Y)> { start };
        var from = start;
        for (int i = 0; i < taxiways.Count; i++)
        {
            var poly = taxiways[i];
            // An empty taxiway is skipped, and the next one is entered from the same point.
            if (poly.Count == 0) continue;

            var entry = NearestOn(poly, from);
            (int Idx, double T, (double X, double Y) Q, double Dist) exit;
            // The exit is the closest pair between this line and the next. Both directions are
            // searched, because a vertex of either line can be the closest.
            if (i + 1 < taxiways.Count && taxiways[i + 1].Count > 0)
            {
                // Uscita dalla via di rullaggio: il punto piu' vicino tra le due polilinee.
                exit = (0, 0, poly[0], double.MaxValue);
                foreach (var q in taxiways[i + 1])
                {
                    var n = NearestOn(poly, q);
                    if (n.Dist < exit.Dist) exit = n;
                }
                foreach (var q in poly)
                {
                    var n = NearestOn(taxiways[i + 1], q);
                    if (n.Dist < exit.Dist)
                    {
                        var near = NearestOn(poly, q);
                        // Q is this line's own vertex, so the route stays on this line.
                        exit = (near.SegIdx, near.T, q, n.Dist);
                    }
                }
            }
            else
            {
                exit = NearestOn(poly, end);
            }

            var cum = new double[poly.Count];
            for (int p = 1; p < poly.Count; p++) cum[p] = cum[p - 1] + Dist(poly[p - 1], poly[p]);
            double Along((int Idx, double T, (double X, double Y) Q, double Dist) n) =>
                poly.Count == 1 ? 0 : cum[n.Idx] + n.T * (cum[n.Idx + 1] - cum[n.Idx]);
            var entryAlong = Along(entry);
            var exitAlong = Along(exit);

            pts.Add(entry.Q); // punto di ingresso sulla via di rullaggio
            // When the exit lies behind the entry, the nodes are walked in reverse. The 0.5 m
            // margins avoid repeating the entry or exit point.
            if (exitAlong >= entryAlong)
            {
                for (int p = 0; p < poly.Count; p++)
                    if (cum[p] > entryAlong + 0.5 && cum[p] < exitAlong - 0.5) pts.Add(poly[p]);
            }
            else
            {
                for (int p = poly.Count - 1; p >= 0; p--)
                    if (cum[p] < entryAlong - 0.5 && cum[p] > exitAlong + 0.5) pts.Add(poly[p]);
            }

            pts.Add(exit.Q); // uscita
            // The next taxiway is entered nearest to this exit.
            from = exit.Q;
        }
        pts.Add(end);
        return new GroundPath(pts);
    }
}
