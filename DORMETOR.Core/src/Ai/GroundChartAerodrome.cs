using System.Text.Json;
using System.Text.RegularExpressions;
using DORMETOR.Core.Geo;

namespace DORMETOR.Core.Ai;

/// <summary>Aerodrome ground chart: node/edge ground graph, runways and apron polygons.
/// <see cref="Path"/> is a plain Dijkstra over the indexed edge graph.</summary>
public sealed class GroundChartAerodrome
{
    public required string Icao { get; init; }
    public string? FilePath { get; init; }
    public double ArpLat { get; init; }
    public double ArpLon { get; init; }
    public JsonElement GeoJson { get; init; }
    // Node id -> node.
    public Dictionary<string, GroundNode> Nodes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<GroundEdge> Edges { get; } = new();
    public List<GroundRunway> Runways { get; } = new();
    public string Attribution { get; init; } = "© OpenStreetMap contributors";
    /// <summary>Data vintage (UTC).</summary>
    public string? OsmBaseUtc { get; init; }
    /// <summary>Data-quality annotations.</summary>
    public List<string> Report { get; } = new();
    /// <summary>Taxiway names accepted as spoken even though they fail the designator pattern.</summary>
    public HashSet<string> ManualTaxiways { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Local designator aliases: canonical name -> local form.</summary>
    public Dictionary<string, string> TaxiwayAliases { get; } = new(StringComparer.OrdinalIgnoreCase);

    readonly Dictionary<string, List<GroundEdge>> _adj = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Spoken taxiway designators: one or two letters, up to two digits and an optional
    /// suffix letter, or one or two digits.</summary>
    static readonly Regex DesignatorRx = new(@"^([A-Z]{1,2}\d{0,2}[A-Z]?|\d{1,2})$", RegexOptions.Compiled);

    /// <summary>True when <paramref name="used"/> is the letter itself or the letter followed only by digits.</summary>
    internal static bool IsLetterOrNumbered(string used, string letter) =>
        used.Equals(letter, StringComparison.OrdinalIgnoreCase) ||
        (used.StartsWith(letter, StringComparison.OrdinalIgnoreCase) &&
         used[letter.Length..].All(char.IsDigit));

    /// <summary>
    /// Each edge is listed under both endpoints, so the graph is undirected. Must be run again
    /// after Edges changes or the searches use stale adjacency.
    /// </summary>
    internal void Index()
    {
        _adj.Clear();
        foreach (var e in Edges)
        {
            if (!_adj.TryGetValue(e.From, out var a)) _adj[e.From] = a = new();
            a.Add(e);
            if (!_adj.TryGetValue(e.To, out var b)) _adj[e.To] = b = new();
            b.Add(e);
        }
    }

    public GroundNode? Node(string id) => Nodes.TryGetValue(id, out var n) ? n : null;

    /// <summary>Structural spoken-designator test, or an explicit allowlist or alias entry.</summary>
    public bool IsSpokenTaxiway(string? name) => !string.IsNullOrWhiteSpace(name) &&
        (DesignatorRx.IsMatch(name.Trim()) || ManualTaxiways.Contains(name.Trim()) ||
         TaxiwayAliases.ContainsValue(name.Trim()));

    /// <summary>Exact id match, then a normalised name match, then a normalised OSM name match.</summary>
    public GroundNode? ByName(string name)
    {
        // The id lookup ignores case; the name matches take the first hit in dictionary order.
        var key = Norm(name);
        return Nodes.TryGetValue(name, out var n) ? n :
               Nodes.Values.FirstOrDefault(x => Norm(x.Name) == key) ??
               Nodes.Values.FirstOrDefault(x => x.OsmName is not null && Norm(x.OsmName) == key);
    }
    /// <summary>
    /// "a-1" and "A 1" both normalise to "A1".
    /// </summary>
    internal static string Norm(string s) => s.Replace(" ", "").Replace("-", "").ToUpperInvariant();

    /// <summary>Nearest node by geodesic distance, optionally filtered by kind. Returns (node, metres).</summary>
    public (GroundNode Node, double M)? Nearest(double lat, double lon, double maxM = double.MaxValue,
        params string[] kinds)
    {
        GroundNode? best = null;
        // Starting at maxM keeps only nodes strictly closer than maxM; none within it gives null.
        double bm = maxM;
        foreach (var n in Nodes.Values)
        {
            if (kinds.Length > 0 && !kinds.Contains(n.Kind, StringComparer.OrdinalIgnoreCase)) continue;
            // Distances come in nautical miles; 1852 converts to metres.
            var m = GeoMath.DistanceNm(lat, lon, n.Lat, n.Lon) * 1852.0;
            if (m < bm) (bm, best) = (m, n);
        }
        return best is null ? null : (best, bm);
    }

    public IReadOnlyList<(GroundNode Node, GroundEdge Edge)> Neighbours(string nodeId)
    {
        if (!_adj.TryGetValue(nodeId, out var es)) return Array.Empty<(GroundNode, GroundEdge)>();
        var list = new List<(GroundNode, GroundEdge)>();
        foreach (var e in es)
        {
            // Edges whose far endpoint is missing from Nodes are left out.
            if (Nodes.TryGetValue(e.From.Equals(nodeId, StringComparison.OrdinalIgnoreCase) ? e.To : e.From, out var other))
                list.Add((other, e));
        }
        return list;
    }

    /// <summary>Dijkstra over edge lengths, runway edges weighted by a cost factor. Optionally
    /// constrained to pass the given taxiway designators in order; search states carry an index
    /// into the via list.</summary>
    public GroundPathResult? Path(string fromId, string toId, IReadOnlyList<string>? via = null)
        => Path(fromId, toId, via, 1.0);

    public GroundPathResult? Path(string fromId, string toId, IReadOnlyList<string>? via, double runwayCost)
        => Path(fromId, toId, via, runwayCost, false);

    // Runway length cost scale used for taxi routing.
    public const double TaxiRunwayCost = 25.0;
    // freeStart: the search begins in the virtual state -1 and may walk any taxiway until it meets
    // the first via letter.
    public GroundPathResult? Path(string fromId, string toId, IReadOnlyList<string>? via, double runwayCost,
        bool freeStart)
    {
        if (!Nodes.ContainsKey(fromId) || !Nodes.ContainsKey(toId)) return null;
        var vias = (via ?? Array.Empty<string>()).Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim()).ToList();
        int last = vias.Count;
        // State −1 is used only when there are vias and a free start; otherwise the first named
        // edge must already carry the first or second letter.
        var ve = (fromId, vias.Count > 0 && freeStart ? -1 : 0);
        var dist = new Dictionary<(string, int), double> { [ve] = 0 };
        var prev = new Dictionary<(string, int), ((string, int) S, GroundEdge E)>();
        var pq = new PriorityQueue<(string Node, int I), double>();
        pq.Enqueue(ve, 0);
        var done = new HashSet<(string, int)>();
        while (pq.TryDequeue(out var cur, out var d))
        {
            // PriorityQueue has no decrease-key, so superseded entries stay queued and are skipped
            // here once their state has been settled.
            if (!done.Add(cur)) continue;
            var (node, vi) = cur;
            // The destination counts once the last via letter is current (vi ≥ last − 1) or after
            // a closing runway edge (vi == last). With a single via letter and no free start the
            // search begins at state 0, so the destination is accepted even if that letter was
            // never walked; with vias present, state −1 never qualifies.
            if (node.Equals(toId, StringComparison.OrdinalIgnoreCase) &&
                (vias.Count == 0 || vi >= last - 1))
            {
                var nodes = new List<string> { node };
                var edges = new List<GroundEdge>();
                var s = cur;
                while (prev.TryGetValue(s, out var p)) { edges.Add(p.E); nodes.Add(p.S.Item1); s = p.S; }
                nodes.Reverse(); edges.Reverse();
                // LengthM is raw metres, not the weighted search cost: a 100 m runway edge weighs
                // 2500 in the search at cost 25 but adds 100 here.
                return new(nodes, edges, Math.Round(edges.Sum(x => x.LengthM), 1));
            }
            if (_adj.TryGetValue(node, out var outEdges))
                foreach (var e in outEdges)
                    foreach (var vi2 in NextStates(e, vi))
                    {
                        var t = e.From.Equals(node, StringComparison.OrdinalIgnoreCase) ? e.To : e.From;
                        var st = (t, vi2);
                        var cost = d + e.LengthM * (e.OnRunway ? runwayCost : 1.0);
                        // Relax only on a strictly lower cost; ties keep the first predecessor
                        // found.
                        if (dist.TryGetValue(st, out var old) && old <= cost) continue;
                        dist[st] = cost; prev[st] = (cur, e);
                        pq.Enqueue(st, cost);
                    }
        }
        return null;

        // Via states reachable over an edge: unnamed taxiway edges keep the state, a named edge
        // stays on the current letter or advances to the next one; runway edges are only allowed
        // at the end of the list, or mid-list on a free start.
        IEnumerable<int> NextStates(GroundEdge e, int vi)
        {
            // With no vias every edge, runway included, keeps state 0 and the search is plain
            // Dijkstra.
            if (vias.Count == 0) { yield return 0; yield break; }
            // Unnamed taxiway connectors never change the state, so they may link cleared letters.
            if (e.Taxiway is null && !e.OnRunway) { yield return vi; yield break; }
            if (vi < 0)
            {
                // Before the first letter is joined, runway edges are not followed at all.
                if (e.OnRunway) yield break;
                if (e.Taxiway!.Equals(vias[0], StringComparison.OrdinalIgnoreCase)) yield return 0;
                else yield return -1;
                yield break;
            }
            if (e.OnRunway)
            {
                // Only the final letter may move onto a runway, to state last. From state last
                // named taxiway edges yield nothing, so after that the route continues only over
                // unnamed or runway edges.
                if (vi >= last - 1) yield return last;
                // On a free start a runway edge mid-list keeps the current letter, so the route
                // may cross a runway between cleared taxiways.
                if (freeStart && vi >= 0 && vi < last - 1) yield return vi;
                yield break;
            }
            // A named edge must carry the current letter or the next one, and any other name
            // yields no state, so letters cannot be skipped. For vias [A, B, C] at state 0, an
            // edge named C is unusable.
            if (vi < last && e.Taxiway!.Equals(vias[vi], StringComparison.OrdinalIgnoreCase)) yield return vi;
            if (vi + 1 < last && e.Taxiway!.Equals(vias[vi + 1], StringComparison.OrdinalIgnoreCase)) yield return vi + 1;
            if (vi == last - 1 && e.Taxiway!.Equals(vias[vi], StringComparison.OrdinalIgnoreCase))
                yield return last - 1;
        }
    }

    /// <summary>Route as a point list: each edge drawn in its travel direction, consecutive
    /// duplicate points dropped.</summary>
    public List<double[]> Polyline(GroundPathResult path)
    {
        var pts = new List<double[]>();
        for (int i = 0; i < path.Edges.Count; i++)
        {
            var e = path.Edges[i];
            // Edge i runs from Nodes[i] to Nodes[i+1]; when its From is the far node its
            // coordinates are reversed so the line stays continuous. The duplicate check below
            // drops the point two consecutive edges share, using exact coordinate equality.
            var seg = e.From.Equals(path.Nodes[i], StringComparison.OrdinalIgnoreCase) ? e.Coords : e.Coords.AsEnumerable().Reverse().ToList();
            foreach (var p in seg)
                if (pts.Count == 0 || pts[^1][0] != p[0] || pts[^1][1] != p[1]) pts.Add(p);
        }
        return pts;
    }

    /// <summary>Mapped apron rings.</summary>
    public List<List<double[]>> Aprons { get; } = new();
    public bool OnApron(double lat, double lon) => Aprons.Any(ring => Inside(ring, lat, lon));
    static bool Inside(List<double[]> ring, double lat, double lon)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            // Ring points are [x, y] = [lon, lat]. The straddle test already rules out horizontal
            // edges, so the denominator is never zero there.
            var (xi, yi) = (ring[i][0], ring[i][1]);
            var (xj, yj) = (ring[j][0], ring[j][1]);
            if ((yi > lat) != (yj > lat) &&
                lon < (xj - xi) * (lat - yi) / (yj - yi + 1e-15) + xi) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Junction and end nodes count as runway nodes only when they carry a runway ref.
    /// </summary>
    public static bool IsOnRunway(GroundNode n) => n.Kind is "runwayEntry" or "threshold" ||
        (n.Kind is "junction" or "end" && n.Runway is not null);

    public bool IsMilestone(GroundNode n) => n.Kind is "stand" or "holding" or "holdingIntermediate"
        or "runwayEntry" or "threshold" ||
        (n.Kind == "junction" && n.Taxiways.Count >= 2) ||
        (n.Kind == "junction" && n.Runway is not null);

    /// <summary>Runway designators of the runway edges meeting at a node; a runway node without
    /// such edges falls back to its own runway ref.</summary>
    public IReadOnlyList<string> RunwaysAt(GroundNode n)
    {
        // Runway edges carry names such as "RWY 09L/27R"; the four-character prefix is stripped to
        // leave the ref.
        var list = Neighbours(n.Id).Where(x => x.Edge.OnRunway && x.Edge.Taxiway != null)
            .Select(x => x.Edge.Taxiway!.StartsWith("RWY ", StringComparison.Ordinal) ?
                x.Edge.Taxiway![4..] : x.Edge.Taxiway!)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0 && IsOnRunway(n) && n.Runway is not null) list.Add(n.Runway);
        return list;
    }

    /// <summary>Runway ref for a designator ("09L" -> "09L/27R"): the first runway whose ref
    /// contains the designator, else one whose whole ref equals it.</summary>
    public string? RunwayRefOf(string designator)
    {
        if (string.IsNullOrWhiteSpace(designator)) return null;
        var d = designator.Trim();
        // The second match only matters when the designator is itself a composed ref such as
        // "09L/27R".
        return Runways.FirstOrDefault(r => r.Ref.Split('/').Any(x => x.Equals(d, StringComparison.OrdinalIgnoreCase)))?.Ref
               ?? Runways.FirstOrDefault(r => r.Ref.Equals(d, StringComparison.OrdinalIgnoreCase))?.Ref;
    }

    /// <summary>Route decomposed into runway crossings: maximal spans of path nodes lying on a
    /// runway, each with the holding point before it.</summary>
    public IReadOnlyList<GroundCrossing> Crossings(GroundPathResult path)
    {
        bool OnRwy(int s) { var n = Node(path.Nodes[s]); return n is not null && IsOnRunway(n); }
        var strands = new List<GroundCrossing>();
        var cum = new double[path.Nodes.Count];
        for (int s = 1; s < path.Nodes.Count; s++) cum[s] = cum[s - 1] + path.Edges[s - 1].LengthM;
        int i = 0;
        while (i < path.Nodes.Count)
        {
            if (!OnRwy(i)) { i++; continue; }
            int start = i;
            var refs = new List<string>();
            while (i < path.Nodes.Count && OnRwy(i))
            {
                foreach (var x in RunwaysAt(Node(path.Nodes[i])))
                    if (!refs.Contains(x, StringComparer.OrdinalIgnoreCase)) refs.Add(x);
                i++;
            }
            int end = i - 1;
            // A runway span at either end of the path is an origin or destination, not a crossing.
            if (start == 0 || end == path.Nodes.Count - 1) continue;
            int s = -1;
            // Looks back at most 400 m of path length before the span for a holding node of a
            // matching or unset runway; failing that, the node just before the span stands in as
            // the hold.
            for (int j = start - 1; j >= 0 && cum[start] - cum[j] <= 400; j--)
            {
                var n = Node(path.Nodes[j]);
                if (n.Kind == "holding" &&
                    (n.Runway is null || refs.Any(r => SameRunway(r, n.Runway)))) { s = j; break; }
            }
            if (s < 0) s = start - 1;
            var hold = Node(path.Nodes[s]);
            var take = Node(path.Nodes[start]);
            // start is at least 1 here, so this is the taxiway entering the span; names beginning
            // "RWY" are not reported as the entry taxiway.
            var inTxy = start > 0 ? path.Edges[start - 1].Taxiway : null;
            strands.Add(new(refs.FirstOrDefault() ?? (take.Runway ?? "RWY"), refs,
                s, path.Nodes[s], hold.Name, cum[s], start, end,
                inTxy is not null && !inTxy.StartsWith("RWY", StringComparison.Ordinal) ? inTxy : null));
        }
        return strands;
    }

    /// <summary>Composed-runway designator comparison ("09L/27R" vs "09L" vs "27R" same)</summary>
    public static bool SameRunway(string a, string b)
    {
        // Any shared end counts: "09L/27R" matches "27R", "09L" does not match "09R". Empty parts
        // are removed, so an empty string matches nothing.
        var ax = a.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var bx = b.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return ax.Any(p => bx.Contains(p, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>First designator of a runway ref ("09L/27R" -> "09L").</summary>
    public static string Designator(string runwayRef) => runwayRef.Split('/')[0].Trim();

    /// <summary>Published holding points for a runway designator: holds whose runway ref is the
    /// composed ref or exactly this designator, within the given distance of its threshold,
    /// nearest to the threshold first.</summary>
    public IReadOnlyList<GroundNode> HoldingPointsFor(string designator, double maxFromThresholdM = double.MaxValue)
    {
        var rref = RunwayRefOf(designator);
        if (rref is null) return Array.Empty<GroundNode>();
        var thr = Runways.FirstOrDefault(r => r.Ref == rref)?.Thresholds
            .FirstOrDefault(t => t.Designator.Equals(designator.Trim(), StringComparison.OrdinalIgnoreCase));
        // A hold tagged only with the opposite end ("27R" when "09L" is asked) is excluded;
        // composed refs count for both ends. Generated nodes never appear. Without a threshold
        // there is no distance filter, and the sort key is constant.
        return Nodes.Values.Where(n =>
            n.Kind == "holding" && n.Runway is not null && SameRunway(n.Runway, rref) &&
            !n.Generated
            && (n.Runway.Contains('/') || n.Runway.Equals(designator.Trim(), StringComparison.OrdinalIgnoreCase)) &&
            (thr is null || GeoMath.DistanceNm(n.Lat, n.Lon, thr.Lat, thr.Lon) * 1852.0 <= maxFromThresholdM))
            .OrderBy(n => thr is null ? 0 : GeoMath.DistanceNm(n.Lat, n.Lon, thr.Lat, thr.Lon)).ToList();
    }

    /// <summary>Departure taxi: path to a holding point of the cleared runway end that does not
    /// cross that runway. <paramref name="holdingName"/> selects a specific hold; among holds within
    /// 200 m of the one nearest the threshold, the shortest route wins.</summary>
    public (GroundNode Node, GroundPathResult Path)? DeparturePath(string fromId, string designator,
        string? holdingName = null)
    {
        var rref = RunwayRefOf(designator);
        if (rref is null) return null;
        var thr = Runways.FirstOrDefault(r => r.Ref == rref)?.Thresholds
            .FirstOrDefault(t => t.Designator.Equals(designator.Trim(), StringComparison.OrdinalIgnoreCase));
        // "holding" as a prefix also admits intermediate holds, and a hold with no runway ref is
        // accepted for any runway.
        var hps = holdingName is not null
            ? Nodes.Values.Where(n =>
                n.Kind.StartsWith("holding", StringComparison.Ordinal) &&
                (n.Name.Equals(holdingName, StringComparison.OrdinalIgnoreCase) ||
                 (n.OsmName ?? "").Equals(holdingName, StringComparison.OrdinalIgnoreCase)) &&
                 (n.Runway is null || (SameRunway(n.Runway, rref) &&
                     (n.Runway.Contains('/') || n.Runway.Equals(designator.Trim(), StringComparison.OrdinalIgnoreCase)))))
                .ToList()
            : HoldingPointsFor(designator);
        // One full search per candidate hold, weighted against runways at TaxiRunwayCost.
        var reach = hps.Select(hp => (Node: hp, Path: Path(fromId, hp.Id, null, TaxiRunwayCost)))
            .Where(r => r.Path is not null && !Crossings(r.Path!).Any(c => SameRunway(c.Runway, rref)))
            .Select(r => (r.Node, Path: r.Path!, Meters: thr is null ? 0.0 :
                GeoMath.DistanceNm(r.Node.Lat, r.Node.Lon, thr.Lat, thr.Lon) * 1852.0)).ToList();
        if (reach.Count == 0) return null;
        var nearest = reach.Min(r => r.Meters);
        // Among holds within 200 m of the one nearest the threshold, the shortest raw route wins.
        // With holds at 50 m and 230 m both qualify (230 ≤ 250), one at 300 m does not. With no
        // threshold every Meters is 0 and only route length decides.
        var best = reach.Where(r => r.Meters <= nearest + 200).OrderBy(r => r.Path.LengthM).First();
        return (best.Node, best.Path);
    }

    /// <summary>Taxi along a cleared letter route to its named holding point, walking the listed
    /// taxiways in order; falls back to a path that prefers the cleared letters. A route that
    /// crosses the cleared runway is rejected.</summary>
    public GroundPathResult? PublishedPath(string fromId, TaxiRoute route, string designator)
    {
        var hp = route.HoldingPoint;
        var hold = hp is null ? null : Nodes.Values.FirstOrDefault(n => n.Kind.StartsWith("holding", StringComparison.Ordinal) && (n.Name.Equals(hp, StringComparison.OrdinalIgnoreCase) || (n.OsmName ?? "").Equals(hp, StringComparison.OrdinalIgnoreCase)));
        if (hold is null) return null;
        // Only letters that name a taxiway edge on the chart.
        var letters = (route.Via ?? new()).Where(v =>
            Edges.Any(e => !e.OnRunway && v.Equals(e.Taxiway, StringComparison.OrdinalIgnoreCase))).ToList();
        // Letters that name no taxiway edge are dropped; if none remain there is no route, not an
        // unconstrained one.
        if (letters.Count == 0) return null;
        var rref = RunwayRefOf(designator);

        // Free start lets the route use any taxiway to reach the first cleared letter.
        var path = Path(fromId, hold.Id, letters, TaxiRunwayCost, freeStart: true);
        if (path is null || (rref is not null && Crossings(path).Any(c => SameRunway(c.Runway, rref))))
        {
            // The fallback ignores letter order and only weights uncleared taxiways, so it is
            // checked again for crossings of the cleared runway.
            path = PreferredPath(fromId, hold.Id, letters);
            if (path is null || (rref is not null && Crossings(path).Any(c => SameRunway(c.Runway, rref))))
                return null;
            // The fallback must at least use the last cleared letter.
            var used = path.ViaLetters;
            int from = 0;
            // IsLetterOrNumbered lets "A3" count for "A", but not "AB".
            if (!used.Any(u => IsLetterOrNumbered(u, letters[^1]))) return null;
            foreach (var want in letters)
            {
                var at = used.FindIndex(from, u => IsLetterOrNumbered(u, want));
                if (at >= 0) from = at;
            }
        }
        return path;
    }

    /// <summary>Dijkstra in which taxiway edges not among the cleared letters cost four times their
    /// length and runway edges <see cref="TaxiRunwayCost"/> times.</summary>
    GroundPathResult? PreferredPath(string fromId, string toId,
        IReadOnlyList<string> letters)
    {
        var dist = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { [fromId] = 0 };
        var prev = new Dictionary<string, (string, GroundEdge)>(StringComparer.OrdinalIgnoreCase);
        var pq = new PriorityQueue<string, double>();
        pq.Enqueue(fromId, 0);
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (pq.TryDequeue(out var node, out var d))
        {
            if (!done.Add(node)) continue;
            if (node.Equals(toId, StringComparison.OrdinalIgnoreCase))
            {
                var nodes = new List<string> { node };
                var edges = new List<GroundEdge>();
                var cur = node;
                while (prev.TryGetValue(cur, out var p)) { edges.Add(p.Item2); nodes.Add(p.Item1); cur = p.Item1; }
                nodes.Reverse(); edges.Reverse();
                return new(nodes, edges, Math.Round(edges.Sum(x => x.LengthM), 1));
            }
            if (!_adj.TryGetValue(node, out var outEdges)) continue;
            foreach (var e in outEdges)
            {
                var t = e.From.Equals(node, StringComparison.OrdinalIgnoreCase) ? e.To : e.From;
                // Unnamed and cleared taxiways cost their length, other taxiways four times it: a
                // 100 m detour on an uncleared letter weighs 400.
                var cost = d + e.LengthM * (e.OnRunway ? TaxiRunwayCost :
                    e.Taxiway is null || letters.Contains(e.Taxiway, StringComparer.OrdinalIgnoreCase) ? 1 : 4);
                if (dist.TryGetValue(t, out var old) && old <= cost) continue;
                dist[t] = cost; prev[t] = (node, e);
                pq.Enqueue(t, cost);
            }
        }
        return null;
    }

    /// <summary>Spoken letter sequence: a numbered designator between two mentions of its own
    /// base letter ("A A2 A") is dropped, then repeats are removed.</summary>
    public static List<string> SpokenLetters(IReadOnlyList<string> letters)
    {
        var list = letters.ToList();
        // A longer name beginning with the same text as both neighbours is removed, so "AB" goes
        // as well as "A2". "B A A2 A C" becomes "B A A C", then "B A C" after repeats go. i--
        // re-tests the same position after a removal.
        for (int i = 1; i + 1 < list.Count; i++)
        {
            if (list[i - 1].Equals(list[i + 1], StringComparison.OrdinalIgnoreCase) &&
                list[i].StartsWith(list[i - 1], StringComparison.OrdinalIgnoreCase) &&
                list[i].Length > list[i - 1].Length)
            {
                list.RemoveAt(i);
                i--;
            }
        }
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
