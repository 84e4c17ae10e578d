using System.Text.RegularExpressions;
using DORMETOR.Core.Geo;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Builds the departure and the arrival of an aerodrome with an enabled auto-route table and a
/// ground chart. It works from what is already known about the aerodrome: its published routes and
/// reporting points, its circuit height, its runways from the chart or the aerodrome list, and the
/// chart's taxi network. A leg with no position is skipped with a note rather than guessed.
/// </summary>
public sealed class AutoRouteBuilder
{
    /// <summary>
    /// The lateral distance of the circuit legs from the centreline when the table gives none.
    /// </summary>
    public const double DefaultCircuitOffsetNm = 1.0;

    // How far before the threshold the base leg sits, and where the final begins.
    public const double BaseBeyondNm = 1.5;

    public const double FinalNm = 2.0;

    private readonly ProcedureStore _procs;
    private readonly DORMETOR.Core.Aerodromes.AerodromeIndex _ads;
    private readonly GroundChart _charts;

    public AutoRouteBuilder(ProcedureStore procedures, DORMETOR.Core.Aerodromes.AerodromeIndex aerodromes, GroundChart charts)
    {
        _procs = procedures;
        _ads = aerodromes;
        _charts = charts;
    }

    /// <summary>The aerodrome's auto-route table where it is enabled and the aerodrome has a ground
    /// chart, else null.</summary>
    public AutoRouteSpec? SpecFor(string icao)
    {
        if (icao == null) return null;
        var spec = _procs.For(icao)?.AutoRoutes;
        // Both an enabled table and a chart are needed, and a missing chart store counts as no
        // chart.
        if (spec is { Enabled: true } && _charts != null && _charts.Has(icao)) return spec;
        return null;
    }

    public bool Supports(string icao) => SpecFor(icao) != null;

    /// <summary>The aerodromes with an enabled table and a chart, in ordinal order.</summary>
    public IReadOnlyList<string> Aerodromes =>
        _procs.All.Keys.Where(Supports).OrderBy(x => x, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Whether the generated route is in effect: only where it is requested and not in exam mode.
    /// </summary>
    public static bool Effective(bool? requested, bool examMode) => requested == true && !examMode;

    /// <summary>
    /// " final" may occur anywhere, the other words only at the end, and each needs a space before
    /// it, so a bare "base" is not a circuit name. The names built below as icao plus " final", "
    /// base" and so on all match, as does a point renamed with " overhead".
    /// </summary>
    public static bool IsCircuitName(string name) =>
        name.Contains(" final", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(" base", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(" downwind", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(" crosswind", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(" overhead", StringComparison.OrdinalIgnoreCase);

    /// <summary>The exit of a route: its last point, else its last leg.</summary>
    public static string? ExitOf(PublishedRoute r) =>
        r.Points is { Count: > 0 } p ? p[^1] : r.Legs is { Count: > 0 } l ? l[^1] : null;

    /// <summary>The route sharing points with the plan's names: one that starts on a plan name first,
    /// then the one with most names in common. Null where none shares any.</summary>
    public static PublishedRoute? ArrivalByPlan(IReadOnlyList<PublishedRoute> routes, IEnumerable<string> planNames)
    {
        var names = new HashSet<string>(planNames, StringComparer.OrdinalIgnoreCase);
        // Descending on a boolean puts routes that start on a plan name first, and ties keep the
        // input order. A name listed twice in a route counts twice.
        return routes.Select(r => (Route: r, Common: (r.Points ?? new()).Count(names.Contains),
                First: r.Points?.Count > 0 && names.Contains(r.Points[0])))
            .Where(x => x.Common > 0).OrderByDescending(x => x.First).ThenByDescending(x => x.Common)
            .Select(x => x.Route).FirstOrDefault();
    }

    /// <summary>An aerodrome's reference point, from its extra data, else from its index
    /// entry.</summary>
    public (double Lat, double Lon)? Arp(string icao)
    {
        var e = _ads.ExtraFor(icao);
        // The extra data counts only with two values in range, latitude first. Otherwise the index
        // entry is used.
        if (e?.Arp is { Length: >= 2 } v && Math.Abs(v[0]) <= 90 && Math.Abs(v[1]) <= 180) return (v[0], v[1]);
        var a = _ads.Find(icao);
        return a?.HasPosition == true ? (a.Lat, a.Lon) : null;
    }

    /// <summary>A runway in use: its designator, its heading, and the two thresholds' positions. The
    /// ground chart's runway is tried first; else the listed runway's length is laid out either side
    /// of the reference point along its heading.</summary>
    public AutoRunway? Runway(string icao, string designator)
    {
        var rw = (_ads.ExtraFor(icao)?.Runways ?? new List<DORMETOR.Core.Aerodromes.Runway>())
            .FirstOrDefault(r => r.Id.Equals(designator, StringComparison.OrdinalIgnoreCase));
        var chart = _charts?.For(icao);
        var rref = chart?.RunwayRefOf(designator);
        if (rref != null)
        {
            var run = chart!.Runways.FirstOrDefault(r => r.Ref == rref);
            if (run != null)
            {
                var thr = run.Thresholds.FirstOrDefault(t => t.Designator.Equals(designator, StringComparison.OrdinalIgnoreCase));
                // The far end is any threshold other than the named one. A chart runway with a
                // single threshold falls through to the listed layout.
                var end = run.Thresholds.FirstOrDefault(t => t != thr);
                if (thr != null && end != null)
                {
                    var len = GeoMath.DistanceNm(thr.Lat, thr.Lon, end.Lat, end.Lon) * 1852.0;
                    return new AutoRunway(designator, GeoMath.BearingDeg(thr.Lat, thr.Lon, end.Lat, end.Lon),
                        thr.Lat, thr.Lon, end.Lat, end.Lon, len);
                }
            }
        }
        var arp = rw == null ? null : Arp(icao);
        if (rw == null || arp == null) return null;
        // A missing length, or one of 100 m or less, is taken as 1000 m. Half the length goes each
        // way from the reference point, so a 1200 m runway has its threshold about 0.32 nm before
        // the reference point along the heading.
        var half = (rw.LengthM is > 100 ? rw.LengthM.Value : 1000) / 2.0 / 1852.0;
        var (a1, a2) = GeoMath.Destination(arp.Value.Lat, arp.Value.Lon, GeoMath.NormalizeDeg(rw.TrueDeg + 180), half);
        var (b1, b2) = GeoMath.Destination(arp.Value.Lat, arp.Value.Lon, rw.TrueDeg, half);
        // The fallback uses the listed runway's identifier rather than the requested designator.
        // Its length is rebuilt from the half, so a defaulted runway carries 1000 m.
        return new AutoRunway(rw.Id, rw.TrueDeg, a1, a2, b1, b2, half * 2 * 1852.0);
    }

    /// <summary>The runway an arrival lines up with, from its track: one within 10° of it, the
    /// procedure's own runways first, then the closest in heading.</summary>
    public string? RunwayIdFor(string icao, double trueHdg)
    {
        var proc = _procs.For(icao);
        // Only a difference strictly under 10° counts, and the result is null where no listed
        // runway is that close. Runways the procedure names win even against a closer heading.
        return (_ads.ExtraFor(icao)?.Runways ?? new List<DORMETOR.Core.Aerodromes.Runway>())
            .Where(r => Math.Abs(GeoMath.DeltaDeg(r.TrueDeg, trueHdg)) < 10)
            .OrderBy(r => proc?.Runways?.Contains(r.Id) == true ? 0 : 1)
            .ThenBy(r => Math.Abs(GeoMath.DeltaDeg(r.TrueDeg, trueHdg)))
            .Select(r => r.Id).FirstOrDefault();
    }

    private static readonly Dictionary<string, double> Compass = new(StringComparer.OrdinalIgnoreCase)
    {
        ["N"] = 0, ["NE"] = 45, ["E"] = 90, ["SE"] = 135, ["S"] = 180,
        ["SW"] = 225, ["W"] = 270, ["NW"] = 315,
    };

    /// <summary>The bearing of a side relative to a runway: the perpendicular closest to the file's
    /// compass word where it has one, else the one towards the point, else the left one.</summary>
    private static double SideBearing(AutoRunway rw, string? fileSide, (double Lat, double Lon)? towards)
    {
        // head is the perpendicular to the left of the runway direction and tail the one to the
        // right. For a runway heading 270, head is 180 and tail is 0, so the word "N" picks tail.
        // A bearing equally far from both goes to head.
        var head = GeoMath.NormalizeDeg(rw.HeadingDeg - 90);
        var tail = GeoMath.NormalizeDeg(rw.HeadingDeg + 90);
        double raw;
        // A word missing from the compass table falls through to the point, not to the left side.
        if (fileSide != null && Compass.TryGetValue(fileSide.Trim(), out var s)) raw = s;
        else if (towards != null)
            raw = GeoMath.BearingDeg(rw.Mid.Lat, rw.Mid.Lon, towards.Value.Lat, towards.Value.Lon);
        else return head;
        return Math.Abs(GeoMath.DeltaDeg(head, raw)) <= Math.Abs(GeoMath.DeltaDeg(tail, raw)) ? head : tail;
    }

    /// <summary>A position along and across the runway, from its threshold.</summary>
    private static (double Lat, double Lon) Offset(AutoRunway rw, double along, double side, double lateral)
    {
        // A negative along runs back from the threshold on the reciprocal. A lateral of zero or
        // less adds no sideways move.
        var brg = along >= 0 ? rw.HeadingDeg : GeoMath.NormalizeDeg(rw.HeadingDeg + 180);
        var (lat, lon) = GeoMath.Destination(rw.ThrLat, rw.ThrLon, brg, Math.Abs(along));
        return lateral > 0 ? GeoMath.Destination(lat, lon, side, lateral) : (lat, lon);
    }

    /// <summary>How far along the runway, towards the reference heading, a position lies.</summary>
    private static double AlongNm(AutoRunway rw, double lat, double lon)
    {
        var d = GeoMath.DistanceNm(rw.ThrLat, rw.ThrLon, lat, lon);
        var brg = GeoMath.BearingDeg(rw.ThrLat, rw.ThrLon, lat, lon);
        // This projects the threshold-to-point distance onto the runway heading, and is negative
        // before the threshold. A point 1 nm away at 60° off the heading lies 0.5 nm along.
        return d * Math.Cos(GeoMath.DeltaDeg(rw.HeadingDeg, brg) * Math.PI / 180);
    }

    /// <summary>
    /// Where none is listed for the runway, every departure of the aerodrome is offered, one per
    /// name under case-sensitive comparison, with the first kept.
    /// </summary>
    private IReadOnlyList<PublishedRoute> DeparturesOf(AerodromeProcedures proc, string runway) =>
        proc.DeparturesFor(runway) is { Count: > 0 } x ? x
        : proc.Departures?.Values.SelectMany(v => v).GroupBy(r => r.Name).Select(g => g.First()).ToList() ?? new();

    private IReadOnlyList<PublishedRoute> ArrivalsOf(AerodromeProcedures proc, string runway) =>
        proc.ArrivalsFor(runway) is { Count: > 0 } x ? x
        : proc.Arrivals?.Values.SelectMany(v => v).GroupBy(r => r.Name).Select(g => g.First()).ToList() ?? new();

    private DORMETOR.Core.Aerodromes.ReportingPoint? Point(string icao, string name)
    {
        var n = name.Trim();
        return _ads.ReportingPointsOf(icao).FirstOrDefault(p =>
            p.Name.Equals(n, StringComparison.OrdinalIgnoreCase)
            || (p.FullName != null && p.FullName.Equals(n, StringComparison.OrdinalIgnoreCase)));
    }

    // ----- departures, which go with the runway in use -----

    /// <summary>
    /// The published departure to fly from an aerodrome: the one the planned name names (by its
    /// name, its last word, its exit or the exit's full name), else the one whose exit lies nearest
    /// the bearing towards the destination, else the first.
    /// </summary>
    public PublishedRoute? DepartureFor(string icao, string runway, double towardsLat, double towardsLon,
        string? plannedName = null)
    {
        // Both procedures and a reference point are required, even where the planned name alone
        // would pick a route.
        if (_procs.For(icao) is not { } proc || Arp(icao) is not { } arp) return null;
        var all = DeparturesOf(proc, runway);
        if (all.Count == 0) return null;
        if (!string.IsNullOrEmpty(plannedName))
        {
            string pn = plannedName!;
            // The planned name's last word may be the route's name or its exit point.
            var bare = pn.Split(' ').Last();
            // The first route in list order that passes any of the tests wins; the tests are not
            // ranked against each other.
            var named = all.FirstOrDefault(r =>
                r.Name.Equals(pn, StringComparison.OrdinalIgnoreCase)
                || r.Name.Equals(bare, StringComparison.OrdinalIgnoreCase)
                || (ExitOf(r) is { } e &&
                    (e.Equals(bare, StringComparison.OrdinalIgnoreCase)
                     || Point(icao, e) is { } rp && rp.FullName != null
                     && rp.FullName.Equals(pn, StringComparison.OrdinalIgnoreCase))));
            if (named != null) return named;
        }
        // Routes whose exit is not a known reporting point take no part in the ranking. Where none
        // remains, the first route is returned.
        var brg = GeoMath.BearingDeg(arp.Lat, arp.Lon, towardsLat, towardsLon);
        // The destination decides: the route whose exit lies nearest the bearing there.
        return all
            .Select(r => (Route: r, At: ExitOf(r) is { } e ? Point(icao, e) : null))
            .Where(x => x.At != null)
            .OrderBy(x => Math.Abs(GeoMath.DeltaDeg(GeoMath.BearingDeg(arp.Lat, arp.Lon, x.At!.Lat, x.At.Lon), brg)))
            .Select(x => x.Route).FirstOrDefault() ?? all[0];
    }

    // ----- arrivals, which go with the destination, and through it the runway in use -----

    /// <summary>
    /// The published arrival to fly into an aerodrome: the one the entry name names (by its first
    /// point, its name, or any of its points), else the one whose first point lies nearest the bearing
    /// the flight comes from, else the first.
    /// </summary>
    public PublishedRoute? ArrivalFor(string icao, string runway, double fromLat, double fromLon, string? entryName = null)
    {
        if (_procs.For(icao) is not { } proc || Arp(icao) is not { } arp) return null;
        var all = ArrivalsOf(proc, runway);
        if (all.Count == 0) return null;
        if (!string.IsNullOrEmpty(entryName))
        {
            string en = entryName!;
            var bare = en.Split(' ').Last();
            // The three searches run in turn, so a first-point match beats a name match, which
            // beats a match on any point.
            var named = all.FirstOrDefault(r => r.Points is { Count: > 0 } p
                    && (p[0].Equals(bare, StringComparison.OrdinalIgnoreCase)
                        || (Point(icao, p[0])?.FullName != null
                            && Point(icao, p[0])!.FullName!.Equals(en, StringComparison.OrdinalIgnoreCase))))
                ?? all.FirstOrDefault(r => r.Name.Equals(bare, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(r => (r.Points ?? new()).Any(p =>
                    p.Equals(bare, StringComparison.OrdinalIgnoreCase)
                    || (Point(icao, p)?.FullName?.Equals(en, StringComparison.OrdinalIgnoreCase) ?? false)));
            if (named != null) return named;
        }
        // The route whose first point lies nearest the bearing the flight comes from.
        var from = GeoMath.BearingDeg(arp.Lat, arp.Lon, fromLat, fromLon);
        return all
            .Select(r => (Route: r, At: r.Points is { Count: > 0 } p ? Point(icao, p[0]) : null))
            .Where(x => x.At != null)
            .OrderBy(x => Math.Abs(GeoMath.DeltaDeg(GeoMath.BearingDeg(arp.Lat, arp.Lon, x.At!.Lat, x.At.Lon), from)))
            .Select(x => x.Route).FirstOrDefault() ?? all[0];
    }

    // ----- the circuit -----

    /// <summary>The aerodrome's circuit height in feet: its circuit altitude, else its first circuit's
    /// height, else the aerodrome's own height a thousand feet up.</summary>
    private double CircuitAlt(string icao, double elevFt)
    {
        // With neither value set and elevation 500, the circuit is at 1500. With no elevation
        // anywhere it is 2500.
        if (_ads.CircuitAltitudeFor(icao) is { } up) return up;
        if (_procs.For(icao)?.Circuits is { } list && list.FirstOrDefault() is { AltFt: { } a }) return a;
        return elevFt + 1000;
    }

    /// <summary>The aerodrome's elevation in feet: its extra data, else the one its procedure file
    /// states, else its index entry, else 1500.</summary>
    private double Elevation(string icao) =>
        _ads.ExtraFor(icao)?.ElevationFt ?? _procs.For(icao)?.ElevationFt
        ?? _ads.Find(icao)?.ElevationFt ?? 1500;

    /// <summary>The height at a published point: its own, else the route's, else the route's maximum,
    /// else a thousand feet over the circuit; capped at cruise unless it is a minimum, raised to a
    /// minimum, and never below 500 ft over the circuit.</summary>
    private static double PointAlt(DORMETOR.Core.Aerodromes.ReportingPoint p, PublishedRoute r, double cruiseFt,
        double circuitFt)
    {
        var alt = p.AltitudeFt ?? r.AltFt ?? r.MaxAltFt ?? circuitFt + 1000;
        if (p.AltitudeKind is "max" or null && cruiseFt < alt) alt = cruiseFt;
        if (p.AltitudeKind == "min" && alt < p.AltitudeFt.GetValueOrDefault()) alt = p.AltitudeFt!.Value;
        // The 500 ft margin over the circuit is applied last, so it overrides the cruise cap. With
        // circuit 1500, cruise 1800 and a route height of 2500, the cap gives 1800 and the result
        // is 2000.
        return Math.Max(alt, circuitFt + 500);
    }

    /// <summary>
    /// A leg-list position's coordinates and its display name: a reporting point, the end of a
    /// runway, a taxiway in the overhead, a leg point of the table, else null.
    /// </summary>
    private (double Lat, double Lon, string Name)? LegPosition(string icao, string leg, AutoRouteSpec spec)
    {
        var t = leg.Trim();
        if (Point(icao, t) is { } p) return (p.Lat, p.Lon, p.Name);
        // The designator must be one word, so "27L" matches and "09/27" does not. The far
        // threshold of that runway is used.
        var m = Regex.Match(t, @"^end of RWY\s*(\w+)$", RegexOptions.IgnoreCase);
        if (m.Success && Runway(icao, m.Groups[1].Value) is { } rw)
            return (rw.EndLat, rw.EndLon, $"{icao} RWY {rw.Id} end");
        m = Regex.Match(t, @"^(?:overhead|OHD)\s+TWY\s*(\w+)$", RegexOptions.IgnoreCase);
        if (m.Success && TaxiwayCentre(icao, m.Groups[1].Value) is { } c)
            return (c.Lat, c.Lon, $"{icao} TWY {m.Groups[1].Value.ToUpperInvariant()}");
        // Leg point values are read latitude first.
        if (spec.LegPoints?.FirstOrDefault(kv => kv.Key.Equals(t, StringComparison.OrdinalIgnoreCase)).Value
                is { Length: >= 2 } xy)
            return (xy[0], xy[1], $"{icao} {t}");
        return null;
    }

    /// <summary>The average of a taxiway's edge coordinates on the chart, as latitude and
    /// longitude.</summary>
    private (double Lat, double Lon)? TaxiwayCentre(string icao, string letter)
    {
        var chart = _charts?.For(icao);
        if (chart == null) return null;
        var pts = chart.Edges.Where(e => e.Taxiway != null && e.Taxiway.Equals(letter, StringComparison.OrdinalIgnoreCase))
            .SelectMany(e => e.Coords).ToList();
        if (pts.Count == 0) return null;
        // Edge coordinates are [lon, lat]. The mean is taken over vertices, so a shared vertex
        // counts once per edge and edges with more vertices weigh more.
        return (pts.Average(c => c[1]), pts.Average(c => c[0]));
    }

    private static bool IsCircuitLeg(string leg) =>
        Regex.IsMatch(leg, @"\b(AD circuit|circuit|crosswind|downwind|base)\b", RegexOptions.IgnoreCase);

    // ----- building the points -----

    /// <summary>The points of a departure's route: each leg in order, a circuit leg as a crosswind
    /// beyond the runway's end (and a downwind where the next leg lies back along the reciprocal), a
    /// reporting point at its height, another placed leg at the floor, and a crossing marking the
    /// point before it as the overhead.</summary>
    public IReadOnlyList<AutoRoutePoint> DeparturePoints(string icao, string runway, PublishedRoute route,
        double cruiseFt, List<string>? notes = null)
    {
        var pts = new List<AutoRoutePoint>();
        if (SpecFor(icao) is not { } spec || Runway(icao, runway) is not { } rw) return pts;
        double elev = Elevation(icao), circ = CircuitAlt(icao, elev), off = spec.CircuitOffsetNm ?? DefaultCircuitOffsetNm;
        // Legs take precedence over points here, whereas ExitOf prefers points.
        var legs = route.Legs is { Count: > 0 } l ? l : route.Points ?? new();
        // With circuit 1500 and no route minimum the floor is 3000; with circuit 2800 it is 3300.
        var floor = Math.Max(route.MinAltFt ?? 3000, circ + 500);
        for (int i = 0; i < legs.Count; i++)
        {
            var leg = legs[i].Trim();
            // Only a circuit or placed point before the marker is renamed. A reporting point stays
            // as it is, and a point already marked "cross" is not renamed twice.
            if (leg.Equals("#CROSS", StringComparison.OrdinalIgnoreCase))
            {
                // The flight is routed across the aerodrome: the point before it becomes the
                // overhead, no lower than the floor.
                if (pts.Count > 0 && pts[^1].Kind is "circuit" or "place")
                    pts[^1] = pts[^1] with { Name = pts[^1].Name + " overhead", AltFt = Math.Max(pts[^1].AltFt, floor),
                        Kind = "cross" };
                continue;
            }
            // Circuit words are checked before reporting points, so a leg whose text contains one
            // of them is never looked up as a point.
            if (IsCircuitLeg(leg))
            {
                // The crosswind beyond the runway's end, on the side towards the next placed leg.
                var side = spec.CircuitSide;
                (double Lat, double Lon)? towards = null;
                // The side is chosen towards the first later leg that has a position. Where none
                // has, the named side is used, else the left side.
                for (int j = i + 1; j < legs.Count && towards == null; j++)
                    if (LegPosition(icao, legs[j], spec) is { } nx) towards = (nx.Lat, nx.Lon);
                double sideBrg = SideBearing(rw, side, towards);
                // The crosswind lies half a mile beyond the far end. For a 2000 m runway that is
                // about 1.08 + 0.5 = 1.58 nm from the threshold.
                var cw = Offset(rw, rw.LengthM / 1852.0 + 0.5, sideBrg, off);
                // Circuit points are held at circuit height or cruise, whichever is lower, with no
                // floor.
                pts.Add(new AutoRoutePoint(icao + " crosswind", cw.Lat, cw.Lon,
                    Math.Min(circ, cruiseFt), 85, "circuit", false));
                // A downwind is added only when the next placed leg lies within 45° of the
                // reciprocal heading, as seen from the crosswind.
                if (towards is { } nxP && Math.Abs(GeoMath.DeltaDeg(GeoMath.NormalizeDeg(rw.HeadingDeg + 180),
                        GeoMath.BearingDeg(cw.Lat, cw.Lon, nxP.Lat, nxP.Lon))) < 45)
                {
                    // The next leg lies back along the reciprocal: a downwind abeam the runway's
                    // middle as well.
                    var dw = Offset(rw, rw.LengthM / 1852.0 / 2, sideBrg, off);
                    pts.Add(new AutoRoutePoint(icao + " downwind", dw.Lat, dw.Lon,
                        Math.Min(circ, cruiseFt), 90, "circuit", false));
                }
                continue;
            }
            if (Point(icao, leg) is { } p)
            {
                var alt = PointAlt(p, route, cruiseFt, circ);
                // After a crossing, a point is flown no lower than the route's minimum.
                if (route.Cross && route.MinAltFt is { } fl && route.Legs?.Take(i).Any(x =>
                        x.Equals("#CROSS", StringComparison.OrdinalIgnoreCase)) == true)
                    alt = Math.Max(alt, fl);
                pts.Add(new AutoRoutePoint(p.Name, p.Lat, p.Lon, alt, 100, "exit", false));
                continue;
            }
            // The altitude always works out as the floor. The floor is at least circuit height
            // plus 500, so both arguments of Min are at least the floor and the first one equals
            // it. With circuit 1500, no route minimum and cruise 2500, the floor is 3000 and the
            // point sits at 3000.
            if (LegPosition(icao, leg, spec) is { } pos)
                // A leg placed by a runway end, a taxiway or a leg point, at the floor or above.
                pts.Add(new AutoRoutePoint(pos.Name, pos.Lat, pos.Lon,
                    Math.Min(Math.Max(circ, floor), Math.Max(cruiseFt, floor)), 95, "place", false));
            else notes?.Add($"{icao} {route.Name}: the leg \"{leg}\" has no position (not a reporting point, not on the chart): skipped");
        }
        return pts;
    }

    /// <summary>
    /// An arrival's points: the published entry points that have a position, the overhead where the
    /// route crosses, then the join on the downwind, the base, the final and the landing. The join
    /// lies abeam of the last entry point (or of the overhead), at circuit height.
    /// </summary>
    public (IReadOnlyList<AutoRoutePoint> Entry, IReadOnlyList<AutoRoutePoint> Circuit, string Join) ArrivalPoints(
        string icao, string runway, PublishedRoute route, double cruiseFt,
        (double Lat, double Lon)? touchdown, string landName)
    {
        var entry = new List<AutoRoutePoint>();
        var circ = new List<AutoRoutePoint>();
        string join = string.IsNullOrWhiteSpace(route.Join) ? "downwind" : route.Join!;
        if (SpecFor(icao) is not { } spec || Runway(icao, runway) is not { } rw)
            return (entry, circ, join);
        double elev = Elevation(icao), circuitFt = CircuitAlt(icao, elev);
        double off = spec.CircuitOffsetNm ?? DefaultCircuitOffsetNm;
        // Points without a position are dropped without a note.
        foreach (var name in route.Points ?? new List<string>())
            if (Point(icao, name) is { } p)
                entry.Add(new AutoRoutePoint(p.Name, p.Lat, p.Lon,
                    PointAlt(p, route, Math.Max(cruiseFt, p.AltitudeKind == "min" ? (p.AltitudeFt ?? 0) : 0), circuitFt),
                    90, "entry", false));
        // With no placed entry point the circuit is left empty too, and BuildArrival then notes
        // this and gives no arrival.
        if (entry.Count == 0) return (entry, circ, join);
        var last = entry[^1];
        var reference = (last.Lat, last.Lon);
        double sideBrg;
        if (route.Cross)
        {
            // A crossing route overflies the runway first; the circuit is then flown on the far
            // side unless the table names one.
            double along = Math.Clamp(AlongNm(rw, last.Lat, last.Lon), 0, rw.LengthM / 1852.0);
            var (olat, olon) = Offset(rw, along, 0, 0);
            var alt = Math.Max(route.MinAltFt ?? route.AltFt ?? 3000, circuitFt + 500);
            circ.Add(new AutoRoutePoint(icao + " overhead", olat, olon, alt, 90, "cross", false));
            // Without a named side, the circuit goes opposite the side of the last entry point,
            // since the route has crossed the runway. A named side ignores the point, and an
            // unknown word then gives the left side.
            sideBrg = spec.CircuitSide == null
                ? GeoMath.NormalizeDeg(SideBearing(rw, null, reference) + 180)
                : SideBearing(rw, spec.CircuitSide, null);
            reference = (olat, olon);
        }
        else
        {
            sideBrg = SideBearing(rw, spec.CircuitSide, reference);
        }
        double rwNm = rw.LengthM / 1852.0;
        // The join is kept no more than 1 nm before the threshold and no further than the far end.
        // An entry point 3 nm short of the threshold gives a join abeam -1 nm.
        double jAlong = Math.Clamp(AlongNm(rw, reference.Item1, reference.Item2), -1, rwNm);
        var dw = Offset(rw, jAlong, sideBrg, off);
        circ.Add(new AutoRoutePoint(icao + " downwind", dw.Lat, dw.Lon, circuitFt, 85, "join", false));
        var bs = Offset(rw, -BaseBeyondNm, sideBrg, off);
        circ.Add(new AutoRoutePoint(icao + " base", bs.Lat, bs.Lon, circuitFt, 80, "base", false));
        var fl = Offset(rw, -FinalNm, 0, 0);
        circ.Add(new AutoRoutePoint(icao + " final", fl.Lat, fl.Lon,
            Math.Round(elev + 636), 70, "final", false));
        var td = touchdown ?? (rw.ThrLat, rw.ThrLon);
        // Only the landing point carries the true flag.
        circ.Add(new AutoRoutePoint(landName, td.Lat, td.Lon, elev, 65, "land", true));
        return (entry, circ, join);
    }

    /// <summary>A call point on the inbound course: the procedure's first-call distance (8 nm by
    /// default) out from the entry towards where the flight comes from, no further than that; null
    /// within half a mile.</summary>
    public double[]? FirstCall(string icao, AutoRoutePoint entry, (double Lat, double Lon) from)
    {
        double dist = _procs.For(icao)?.FirstCallNm ?? 8.0;
        double d = GeoMath.DistanceNm(from.Lat, from.Lon, entry.Lat, entry.Lon);
        // Closer than half a mile, no call point is given. With the 8 nm default and a flight 5 nm
        // out, the call is placed at the flight's own position.
        if (d < 0.5) return null;
        var (lat, lon) = GeoMath.Destination(entry.Lat, entry.Lon,
            GeoMath.BearingDeg(entry.Lat, entry.Lon, from.Lat, from.Lon), Math.Min(dist, d));
        // Latitude comes first here, unlike the [lon, lat] lines of the taxi paths.
        return new[] { Math.Round(lat, 5), Math.Round(lon, 5) };
    }

    /// <summary>
    /// A stand's node: the stand node the position names, else the nearest stand node within 250 of
    /// the listed position; null where there is none or it has no neighbours.
    /// </summary>
    public GroundNode? StandNode(string icao, string parking)
    {
        if (_charts?.For(icao) is not { } chart) return null;
        var proc = _procs.For(icao);
        // A stand is found by id, else by sector, taking the first matching sector.
        var stand = proc?.ParkingById(parking.Trim()) ??
                    proc?.Parking?.FirstOrDefault(p => string.Equals(p.Sector, parking.Trim(), StringComparison.OrdinalIgnoreCase));
        var byName = chart.ByName(stand?.Id ?? parking.Trim());
        // A chart node found by name counts only if it is a stand. The nearest-node search needs a
        // listed stand.
        var node = byName?.Kind == "stand" ? byName
            : stand == null ? null
            : chart.Nearest(stand.Lat, stand.Lon, 250, new[] { "stand" })?.Item1;
        // A node with no neighbours cannot be routed from, so it is treated as missing.
        return node != null && chart.Neighbours(node.Id).Any() ? node : null;
    }

    /// <summary>
    /// The taxi-in from a runway to a stand: the best exit off that runway, the path from the exit
    /// to the stand, and the line from the runway node along it. Null where the chart has no stand
    /// there or no exit off the runway.
    /// </summary>
    public AutoVacate? Vacate(string icao, string runway, string parking)
    {
        if (_charts?.For(icao) is not { } chart) return null;
        var stand = StandNode(icao, parking);
        if (stand == null) return null;
        if (GroundExits.Best(chart, runway, stand.Id, 300, 300) is not { } exit) return null;
        // A failed path still gives a result, with an empty via list and a line holding only the
        // runway node.
        var path = chart.Path(exit.OffNode, stand.Id, null, 25);
        // The line starts on the runway at the exit, then follows the path to the stand.
        var line = new List<double[]>();
        var node = chart.Node(exit.RunwayNode);
        if (node != null) line.Add(new[] { Math.Round(node.Lon, 6), Math.Round(node.Lat, 6) });
        if (path != null) line.AddRange(Line(chart, path));
        // Only the first crossing is reported.
        var cr = path == null ? null : chart.Crossings(path).FirstOrDefault();
        return new AutoVacate(runway, exit.Taxiway, exit.Side, stand.Name,
            path == null ? new List<string>() : GroundChartAerodrome.SpokenLetters(path.ViaLetters),
            cr == null ? null : GroundChartAerodrome.Designator(cr.Runway),
            line, Math.Round(exit.TaxiM));
    }

    /// <summary>
    /// The taxi-out from a parking position to a runway: the first published taxi route from the
    /// position that the chart can follow, else the chart's own departure path.
    /// </summary>
    public AutoTaxi? TaxiOut(string icao, string parking, string runway)
    {
        if (_charts?.For(icao) is not { } chart) return null;
        if (_procs.For(icao) is not { } proc) return null;
        if (StandNode(icao, parking) is not { } trg) return null;
        // Only the id lookup is used here, so a sector name goes to the taxi routes as given.
        var slot = proc.ParkingById(parking.Trim())?.Id ?? parking.Trim();
        // The first published route the chart can follow wins. The true flag marks a published
        // route; false marks the chart's own path below.
        foreach (var route in proc.TaxiRoutesFrom(slot, runway))
        {
            var p = chart.PublishedPath(trg.Id, route, runway);
            if (p != null)
            {
                var cr = chart.Crossings(p).FirstOrDefault();
                return new AutoTaxi(runway, route.HoldingPoint, (route.Via ?? new List<string>()).ToList(),
                    cr == null ? null : GroundChartAerodrome.Designator(cr.Runway), Line(chart, p),
                    Math.Round(p.LengthM), true);
            }
        }
        if (chart.DeparturePath(trg.Id, runway, null) is not { } dep) return null;
        var cr2 = chart.Crossings(dep.Item2).FirstOrDefault();
        return new AutoTaxi(runway, dep.Item1.Name,
            GroundChartAerodrome.SpokenLetters(dep.Item2.ViaLetters),
            cr2 == null ? null : GroundChartAerodrome.Designator(cr2.Runway), Line(chart, dep.Item2),
            Math.Round(dep.Item2.LengthM), false);
    }

    /// <summary>A path's positions as [lon, lat] pairs, rounded to six decimals.</summary>
    private static List<double[]> Line(GroundChartAerodrome chart, GroundPathResult path) =>
        chart.Polyline(path).Select(c => new[] { Math.Round(c[0], 6), Math.Round(c[1], 6) }).ToList();

    // ----- the whole thing -----

    /// <summary>The whole departure: the published route and its points where there is one, and the
    /// taxi-out where a parking position is named.</summary>
    public AutoDeparture? BuildDeparture(string icao, string runway, string? parking,
        (double Lat, double Lon) towards, string? towardsName, double cruiseFt, List<string>? notes = null)
    {
        if (!Supports(icao)) return null;
        var rte = DepartureFor(icao, runway, towards.Lat, towards.Lon, towardsName);
        // A departure without a published route is still returned, with no points, so the taxi-out
        // can stand alone.
        var pts = rte == null ? Array.Empty<AutoRoutePoint>() : DeparturePoints(icao, runway, rte, cruiseFt, notes);
        var taxi = string.IsNullOrWhiteSpace(parking) ? null : TaxiOut(icao, parking, runway);
        if (!string.IsNullOrWhiteSpace(parking) && taxi == null)
            notes?.Add($"{icao}: no taxi path from {parking} to runway {runway} on the chart");
        return new AutoDeparture(icao, runway, parking, taxi, rte?.Name, pts);
    }

    /// <summary>The whole arrival: the published route, its entry points and the circuit from its
    /// join, the first call, and the runway exit where a parking position is named.</summary>
    public AutoArrival? BuildArrival(string icao, string runway, string? parking,
        (double Lat, double Lon) from, string? entryName, double cruiseFt,
        (double Lat, double Lon)? touchdown, string landName, List<string>? notes = null)
    {
        if (!Supports(icao)) return null;
        var rte = ArrivalFor(icao, runway, from.Lat, from.Lon, entryName);
        // Unlike a departure, an arrival with no published route gives null.
        if (rte == null) return null;
        var (entry, circ, join) = ArrivalPoints(icao, runway, rte, cruiseFt, touchdown, landName);
        if (entry.Count == 0)
        { notes?.Add($"{icao} {rte.Name}: no published point has a position"); return null; }
        var vac = string.IsNullOrWhiteSpace(parking) ? null : Vacate(icao, runway, parking);
        if (!string.IsNullOrWhiteSpace(parking) && vac == null)
            notes?.Add($"{icao}: no exit of runway {runway} towards {parking} on the chart");
        return new AutoArrival(icao, runway, rte.Name, join, rte.Cross, entry, circ,
            FirstCall(icao, entry[0], from), vac, parking);
    }
}
