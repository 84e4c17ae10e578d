using System.Text.Json;
using DORMETOR.Core.Geo;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Ai;

/// <summary>
/// All taxi charts, one per aerodrome. GeoJSON and its aliases live in folders that are merged in
/// order: a later folder's GeoJSON for an aerodrome replaces an earlier one's.
/// </summary>
public sealed class GroundChart
{
    /// <summary>The alias file in each ground folder, _-prefixed so the loader never takes it for an ICAO.
    /// One map per ICAO: a name (TWY-, RWY- or LINK-prefixed for ways) to an OSM ref, node id or name.
    /// Keys starting with _ are skipped.</summary>
    public const string AliasFileName = "_aliases.json";

    /// <summary>Leads an alias key that gives a taxiway its chart name; the value is the OSM ref of the
    /// taxiway ways that take it.</summary>
    public const string TaxiwayAliasPrefix = "TWY ";

    /// <summary>Leads an alias key (with a '/' in it) that names a runway; the value is the OSM ref of the
    /// runway ways that take the key's designator.</summary>
    public const string RunwayAliasPrefix = "RWY ";

    /// <summary>Leads an alias key whose value is two OSM node ids, space- or comma-separated; the two graph
    /// nodes get a straight edge across the apron between them.</summary>
    public const string LinkAliasPrefix = "LINK ";

    /// <summary>How far a stand or placed point may be from the nearest taxi node and still be attached
    /// to it.</summary>
    public const double AttachM = 150;

    /// <summary>Length of the hold-short bar drawn across the taxiway at a holding node, centred on it.</summary>
    public const double HoldBarM = 30;

    private readonly ILogger? _log;
    public GroundChart(ILogger? log = null) => _log = log;

    private Dictionary<string, GroundChartAerodrome> _byIcao = new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, GroundChartAerodrome> All => _byIcao;

    /// <summary>ICAO to that aerodrome's name-to-OSM-ref map (kind-prefixed keys), from the alias files;
    /// a later folder's key wins. Alias files that do not read are in Errors.</summary>
    public Dictionary<string, Dictionary<string, string>> Aliases { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Files that did not read or build, each "path: problem".</summary>
    public List<string> Errors { get; } = new();

    /// <summary>Alias keys that name a way outright, not a node.</summary>
    public static bool IsWayAlias(string key) => IsRunwayAlias(key) || IsLinkAlias(key) ||
        key.StartsWith(TaxiwayAliasPrefix, StringComparison.OrdinalIgnoreCase);

    public static bool IsRunwayAlias(string key)
        => key.StartsWith(RunwayAliasPrefix, StringComparison.OrdinalIgnoreCase) && key.Contains('/');

    public static bool IsLinkAlias(string key)
        => key.StartsWith(LinkAliasPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lookup trims the ICAO and ignores case.
    /// </summary>
    public GroundChartAerodrome? For(string? icao) => icao == null || !_byIcao.TryGetValue(icao.Trim(), out var a) ? null : a;
    public bool Has(string? icao) => icao != null && _byIcao.ContainsKey(icao.Trim());

    /// <summary>A later folder's GeoJSON for an ICAO replaces an earlier one's; within a folder the files
    /// are taken in name order. Alias entries merge, a later folder's key winning.</summary>
    public void Load(IEnumerable<string> folders, ProcedureStore? procedures = null)
    {
        // Later folders overwrite the path for the same ICAO, and keys are upper-cased.
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // ICAO -> path
        var merged = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Errors.Clear();
        foreach (var dir in folders)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
            foreach (var f in Directory.EnumerateFiles(dir, "*.geojson").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var icao = Path.GetFileNameWithoutExtension(f);
                // Only four-character names are aerodromes.
                if (icao.StartsWith('_') || icao.Length != 4) continue;      // _sample.geojson, not an aerodrome
                files[icao.ToUpperInvariant()] = f;
            }
            var af = Path.Combine(dir, AliasFileName);
            if (!File.Exists(af)) continue;
            try
            {
                foreach (var (icao, el) in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(af), Json)
                                          ?? new())
                {
                    if (icao.StartsWith('_') || el.ValueKind != JsonValueKind.Object) continue;   // "_note"
                    if (!merged.TryGetValue(icao, out var m)) merged[icao] = m = new(StringComparer.OrdinalIgnoreCase);
                    foreach (var j in el.EnumerateObject())
                        if (!j.Name.StartsWith('_') && j.Value.ValueKind == JsonValueKind.String)
                            m[j.Name] = j.Value.GetString()!;
                }
            }
            catch (Exception e) { Errors.Add($"{af}: {e.Message}"); _log?.LogWarning(e, "ground aliases not read from {Path}", af); }
        }
        // Aliases are set before any chart is built, and charts are built from the merged map.
        Aliases = merged;
        // Built fresh on each load. An aerodrome whose file now fails is gone, not kept from the
        // previous load.
        var built = new Dictionary<string, GroundChartAerodrome>(StringComparer.OrdinalIgnoreCase);
        foreach (var (icao, path) in files)
        {
            try
            {
                merged.TryGetValue(icao, out var al);
                var g = Build(icao, File.ReadAllText(path), path, al, procedures?.For(icao));
                built[icao] = g;
                foreach (var line in g.Report) _log?.LogInformation("ground chart {Icao}: {Line}", icao, line);
                _log?.LogInformation("ground chart {Icao}: {Nodes} nodes ({Stands} stands, {Holding} holding positions, {Junctions} junctions), {Edges} edges, {Runways} runways, {Report} report lines",
                    icao, g.Nodes.Count, g.Nodes.Values.Count(n => n.Kind == "stand"), g.Nodes.Values.Count(n => n.Kind.StartsWith("holding")),
                    g.Nodes.Values.Count(n => n.Kind == "junction"), g.Edges.Count, g.Runways.Count, g.Report.Count);
            }
            catch (Exception e) { Errors.Add($"{path}: {e.Message}"); _log?.LogWarning(e, "ground chart not read from {Path}", path); }
        }
        // Swapped in whole at the end, so All shows the old set until the new one is complete.
        _byIcao = built;
        _log?.LogInformation("ground charts: {N} aerodromes ({List})", built.Count, string.Join(", ", built.Keys.OrderBy(k => k)));
    }

    /// <summary>The shipped folder then the user folder; a later root's file for an ICAO replaces the
    /// shipped one. Pass null for either when it does not exist.</summary>
    public void Load(string? shippedFolder, string? userFolder, ProcedureStore? procedures = null)
        => Load(new[] { shippedFolder, userFolder }.Where(f => f != null)!, procedures);

    // ------------------------------------------------------------------

    /// <summary>One OSM way as it comes off the file, then worked on: refs assigned, chains cut at their
    /// junctions.</summary>
    private sealed class Way
    {
        public required string Osm;       // "way/123"
        public required string Kind;       // taxiway, taxilane, runway, apron
        public string? Ref;
        public string? Name;
        public required List<long> NodeIds;
        public required List<double[]> Coords;      // [lon,lat], parallel to NodeIds
        public bool Area;                          // closed polygon or area=yes
        public bool RefInherited;
    }

    public static GroundChartAerodrome Build(string icao, string geojson, string? path = null,
        IReadOnlyDictionary<string, string>? aliases = null, AerodromeProcedures? procedures = null)
    {
        using var doc = JsonDocument.Parse(geojson, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });

        // Clone keeps the root usable after the document is disposed at the end of Build; it is
        // stored as GeoJson.
        var root = doc.RootElement.Clone();
        var arpLat = 0.0; var arpLon = 0.0;
        // The arp array is [lat, lon], the reverse of GeoJSON coordinates.
        if (root.TryGetProperty("arp", out var arp) && arp.ValueKind == JsonValueKind.Array && arp.GetArrayLength() >= 2)
        { arpLat = arp[0].GetDouble(); arpLon = arp[1].GetDouble(); }

        var g = new GroundChartAerodrome
        {
            Icao = icao, FilePath = path, GeoJson = root,
            ArpLat = arpLat, ArpLon = arpLon,
            Attribution = root.TryGetProperty("attribution", out var att) && att.ValueKind == JsonValueKind.String
                ? att.GetString()! : "© OpenStreetMap contributors",
            OsmBaseUtc = root.TryGetProperty("source", out var srcEl) && srcEl.ValueKind == JsonValueKind.Object
                && srcEl.TryGetProperty("osmBaseUtc", out var base0) && base0.ValueKind == JsonValueKind.String
                ? base0.GetString() : null,
        };

        // Thrown inside Load's try, so the file goes to Errors.
        if (!root.TryGetProperty("features", out var feats) || feats.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("no features array");

        var ways = new List<Way>();
        var nodePoints = new List<(string Osm, string Kind, string? Ref, string? Name, string? HpType, double Lat, double Lon, long NodeWayId)>();
        var nodePos = new Dictionary<long, double[]>();      // OSM node id -> [lon,lat]
        foreach (var feat in feats.EnumerateArray())
        {
            if (!feat.TryGetProperty("properties", out var props) || !feat.TryGetProperty("geometry", out var geom)
                || geom.ValueKind != JsonValueKind.Object) continue;
            var kind = Str(props, "kind");
            if (kind == null) continue;
            var osm = Str(props, "osm") ?? "";
            var gtype = Str(geom, "type");

            if (gtype == "Point")
            {
                var c = geom.GetProperty("coordinates");
                // An osm value that does not parse leaves the id 0, which stands for "no node"
                // below: no break is keyed on it, and no stand is matched by it.
                _ = long.TryParse(osm.Replace("node/", ""), out var nid);
                nodePoints.Add((osm, kind, Str(props, "ref"), Str(props, "name"), Str(props, "holding_position:type"),
                    c[1].GetDouble(), c[0].GetDouble(), nid));
                continue;
            }
            if (gtype != "LineString" && gtype != "Polygon") continue;

            var coords = new List<double[]>();
            // For a Polygon only the outer ring is read.
            var ring = gtype == "LineString" ? geom.GetProperty("coordinates") : geom.GetProperty("coordinates")[0];
            foreach (var p in ring.EnumerateArray())
                coords.Add(new[] { p[0].GetDouble(), p[1].GetDouble() });

            var nids = new List<long>();
            if (props.TryGetProperty("nodes", out var narr) && narr.ValueKind == JsonValueKind.Array)
                foreach (var n in narr.EnumerateArray()) nids.Add(n.GetInt64());
            if (nids.Count != coords.Count)                 // malformed: keep the shape, share no junctions
                nids = coords.Select((_, i) => -(long)(ways.Count * 100000 + i + 1)).ToList();
            for (var i = 0; i < nids.Count; i++) nodePos[nids[i]] = coords[i];

            ways.Add(new Way
            {
                Osm = osm, Kind = kind, Ref = Str(props, "ref"), Name = Str(props, "name"),
                NodeIds = nids, Coords = coords, Area = gtype == "Polygon" || Str(props, "area") == "yes",
            });
        }

        // Taxiways the procedure file names are listed whether OSM shows them or not.
        foreach (var t in procedures?.Taxiways?.Keys ?? Enumerable.Empty<string>())
            g.ManualTaxiways.Add(t);

        // The chart's own name over OSM's ref: renamed first, so neighbour inference, cutting, node names
        // and the named lookup all work in the chart's vocabulary. Keyed by way, never by name.
        if (aliases != null)
            foreach (var (key, osmRef) in aliases.Where(a => a.Key.StartsWith(TaxiwayAliasPrefix, StringComparison.OrdinalIgnoreCase)))
            {
                var chartRef = key[TaxiwayAliasPrefix.Length..].Trim();
                var hits = ways.Where(w => w.Kind is "taxiway" or "taxilane"
                    && string.Equals(w.Ref, osmRef, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var w in hits) w.Ref = chartRef;
                g.TaxiwayAliases[osmRef] = chartRef;
                g.Report.Add($"taxiway alias {key} ← OSM ref {osmRef}: {hits.Count} ways");
            }

        // The runway's name too: every way OSM gives that ref (a divided runway is two ways) takes the
        // designator of the alias key.
        if (aliases != null)
            foreach (var (key, osmRef) in aliases.Where(a => IsRunwayAlias(a.Key)))
            {
                var chartRef = key[RunwayAliasPrefix.Length..].Trim();
                var hits = ways.Where(w => w.Kind == "runway"
                    && string.Equals(w.Ref, osmRef, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var w in hits) w.Ref = chartRef;
                g.Report.Add($"runway alias {key} ← OSM ref {osmRef}: {hits.Count} ways");
            }

        var chainways = ways.Where(w => !w.Area && w.Kind is "taxiway" or "taxilane").ToList();

        // Neighbour inference: ways with no ref take the ref of the ways they share an end with. Only
        // when the neighbours agree, and repeated until nothing moves, so chains of them get through.
        var byNode = new Dictionary<long, List<Way>>();
        // Only way ends are indexed. A way whose end touches the middle of another way does not
        // count as its neighbour.
        foreach (var w in chainways)
            foreach (var id in new[] { w.NodeIds[0], w.NodeIds[^1] })
            {
                if (!byNode.TryGetValue(id, out var list)) byNode[id] = list = new();
                list.Add(w);
            }
        var inferred = 0;
        // Each pass can only name ways, never unname them, and named ways drop out of the filter.
        // The loop therefore ends after at most one pass per unnamed way. A ref named earlier in a
        // pass can already feed a later way in the same pass.
        for (var changed = true; changed;)
        {
            changed = false;
            foreach (var w in chainways.Where(w => string.IsNullOrWhiteSpace(w.Ref)))
            {
                var ends = new[] { w.NodeIds[0], w.NodeIds[^1] };
                var named = ends.Where(byNode.ContainsKey)
                    .SelectMany(id => byNode[id])
                    .Where(o => !ReferenceEquals(o, w) && !string.IsNullOrWhiteSpace(o.Ref))
                    .Select(o => o.Ref!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Neighbours with two or more different refs leave the way unnamed rather than
                // guess.
                if (named.Count == 1)
                {
                    w.Ref = named[0];
                    w.RefInherited = true;
                    inferred++;
                    changed = true;
                }
            }
        }
        if (inferred > 0) g.Report.Add($"{inferred} taxiway ways without a ref took the letter of their neighbours");

        // A runway centreline without a ref of its own takes the ref of the centreline it shares an end
        // with, when those agree.
        var rwayways = ways.Where(w => !w.Area && w.Kind == "runway").ToList();
        for (var changed = true; changed;)
        {
            changed = false;
            foreach (var w in rwayways.Where(w => string.IsNullOrWhiteSpace(w.Ref)))
            {
                var ends = new[] { w.NodeIds[0], w.NodeIds[^1] };
                var named = rwayways.Where(o => !ReferenceEquals(o, w) && !string.IsNullOrWhiteSpace(o.Ref)
                        && (ends.Contains(o.NodeIds[0]) || ends.Contains(o.NodeIds[^1])))
                    .Select(o => o.Ref!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (named.Count == 1)
                {
                    w.Ref = named[0];
                    changed = true;
                    g.Report.Add($"runway centreline {w.Osm} without a ref continues RWY {named[0]}: took its ref");
                }
            }
        }

        // Apron outlines: grouping targets, and the map's grey ground.
        foreach (var w in ways.Where(w => w.Kind == "apron" && w.Area && w.Coords.Count >= 3))
            g.Aprons.Add(w.Coords);

        // Cut the ways into edges at every node they share with something, an endpoint, or a holding
        // position. The set is fixed before anything is cut.
        var tx = ways.Where(w => !w.Area && w.Kind is "taxiway" or "taxilane" or "runway").ToList();
        var usage = new Dictionary<long, List<Way>>();
        // Distinct keeps a closed way from counting twice at its first and last node.
        foreach (var w in tx) foreach (var id in w.NodeIds.Distinct())
            { if (!usage.TryGetValue(id, out var l)) usage[id] = l = new(); l.Add(w); }

        // Two holding positions with the same node id make ToDictionary throw, and Load records
        // the file in Errors.
        var posNode = nodePoints.Where(pt => pt.Kind == "holding_position" && pt.NodeWayId != 0)
            .ToDictionary(pt => pt.NodeWayId, pt => pt);

        var breaks = new HashSet<long>();
        foreach (var w in tx) { breaks.Add(w.NodeIds[0]); breaks.Add(w.NodeIds[^1]); }
        foreach (var (id, all) in usage)
        {
            // Three or more ways always cut. Two cut when their kind or ref differ, with a null
            // ref equal to an empty one.
            if (all.Count >= 3) breaks.Add(id);
            else if (all.Count == 2 && (all[0].Kind != all[1].Kind || !string.Equals(all[0].Ref ?? "", all[1].Ref ?? "", StringComparison.OrdinalIgnoreCase)))
                breaks.Add(id);                                                          // crossing or ends
            if (posNode.ContainsKey(id)) breaks.Add(id);                                 // hold position on it
        }
        // Two ways meeting end to end with the same kind and ref are one carriageway, not a junction.
        foreach (var id in breaks.ToList())
        {
            if (!usage.TryGetValue(id, out var all) || all.Count != 2 || posNode.ContainsKey(id)) continue;
            var a = all[0]; var b = all[1];
            var aEnd = a.NodeIds[0] == id || a.NodeIds[^1] == id;
            var bEnd = b.NodeIds[0] == id || b.NodeIds[^1] == id;
            if (aEnd && bEnd && a.Kind == b.Kind
                && string.Equals(a.Ref ?? "", b.Ref ?? "", StringComparison.OrdinalIgnoreCase))
                breaks.Remove(id);
        }

        // Each way's ends always cut; runway edges carry "RWY <ref>".
        foreach (var w in tx)
        {
            var onRunway = w.Kind == "runway";
            var start = 0;
            // A way's own ends always open and close an edge, so every edge runs between two graph
            // nodes. Ends where ways of the same taxiway pass straight through are joined later by
            // MergePassNodes.
            breaks.Add(w.NodeIds[0]);
            breaks.Add(w.NodeIds[^1]);
            for (var i = 1; i < w.NodeIds.Count; i++)
            {
                // The last index always closes a segment, even when it is not a break.
                if (!breaks.Contains(w.NodeIds[i]) && i < w.NodeIds.Count - 1) continue;
                // GetRange counts from start to i inclusive, so consecutive edges share the cut
                // coordinate.
                var seg = w.Coords.GetRange(start, i - start + 1);
                // A closed way that comes back to its start with no break in between would give a
                // zero-length loop; no edge is made for it.
                if (w.NodeIds[start] != w.NodeIds[i])
                    g.Edges.Add(new GroundEdge { From = NodeKey(w.NodeIds[start]), To = NodeKey(w.NodeIds[i]),
                        Taxiway = onRunway ? (w.Ref == null ? "RWY" : RunwayAliasPrefix + w.Ref) : w.Ref,
                        LengthM = Math.Max(0.1, Math.Round(Len(seg), 1)), OnRunway = onRunway, Osm = w.Osm, Coords = seg });
                start = i;
            }
        }

        // A node at every cut: a holding position, a runway entry, a threshold, a way end or a junction.
        foreach (var id in breaks)
        {
            if (!nodePos.TryGetValue(id, out var pos)) continue;
            var onRunway = usage.TryGetValue(id, out var users) && users.Any(w => w.Kind == "runway");
            var offRunway = users != null && users.Any(w => w.Kind != "runway");
            var wayEnd = users != null && users.All(w => w.NodeIds[0] == id || w.NodeIds[^1] == id) && users.Count == 1;
            // Precedence: a holding position wins, then a node shared by runway and non-runway
            // ways is a runway entry. A runway node used by one way only at its end is a
            // threshold.
            var kind = posNode.TryGetValue(id, out var hold) ? (hold.HpType == "intermediate" ? "holdingIntermediate" : "holding")
                : onRunway && offRunway ? "runwayEntry"
                : onRunway ? (wayEnd ? "threshold" : "junction")
                : wayEnd ? "end" : "junction";
            var node = new GroundNode { Id = NodeKey(id), Kind = kind, Lat = pos[1], Lon = pos[0], Osm = $"node/{id}" };
            // When the node is not a holding position, hold is the default tuple with a null Osm,
            // so only a real holding point names the node here.
            if (hold.Osm != null) { node.OsmName = hold.Ref ?? hold.Name; node.Name = node.OsmName ?? ""; }
            g.Nodes[node.Id] = node;
        }
        // Pass nodes are joined before stands are hooked on. A stand lead-in that meets a taxiway
        // at a joined-away point therefore needs SplitAt below to bring that point back as a node.
        MergePassNodes(g);

        foreach (var w in ways.Where(w => w.Kind == "parking_position" && !w.Area))
        {
            // Index of the first way node already on the taxi network, or -1. The stand sits at
            // the far end. For example, standIdx 0 puts it at the last coordinate, while -1, a
            // middle index or the last index put it at coordinate 0.
            var standIdx = w.NodeIds.FindIndex(id => g.Nodes.ContainsKey(NodeKey(id)) || usage.ContainsKey(id));
            var endIdx = standIdx == 0 ? w.NodeIds.Count - 1 : 0;
            var sp = w.Coords[endIdx];
            var st = new GroundNode
            {
                Id = $"s{w.Osm.Replace("way/", "")}",
                Kind = "stand", Lat = sp[1], Lon = sp[0], Osm = w.Osm,
                OsmName = w.Ref ?? w.Name, Name = w.Ref ?? w.Name ?? "",
            };
            if (w.Coords.Count >= 2)
            {
                var prev = w.Coords[endIdx == 0 ? 1 : endIdx - 1];
                st.HeadingDeg = Math.Round(GeoMath.BearingDeg(prev[1], prev[0], sp[1], sp[0]));
            }
            g.Nodes[st.Id] = st;
            // Coordinates are ordered so the edge geometry ends at the stand.
            var coords = endIdx == 0 ? w.Coords.AsEnumerable().Reverse().ToList() : w.Coords;
            var lenM = 0.0; for (var i = 1; i < coords.Count; i++) lenM += GeoMath.DistanceNm(coords[i-1][1],coords[i-1][0],coords[i][1],coords[i][0])*1852;
            if (standIdx >= 0)
            {
                var junction = w.NodeIds[standIdx];
                // The lead-in may meet the taxiway at an inner vertex or at a point merged away.
                // SplitAt makes it a node when an edge has it exactly; otherwise the stand is
                // attached to the nearest node.
                if (!g.Nodes.ContainsKey(NodeKey(junction))) SplitAt(g, junction, nodePos[junction]);
                if (g.Nodes.ContainsKey(NodeKey(junction)))
                {
                    g.Edges.Add(new GroundEdge { From = NodeKey(junction), To = st.Id, Taxiway = null,
                        LengthM = Math.Round(lenM, 1), Osm = w.Osm, Coords = coords });
                    continue;
                }
            }
            AttachToNearest(g, st, AttachM);
        }

        foreach (var pt in nodePoints.Where(pt => pt.Kind == "parking_position"))
        {
            if (pt.NodeWayId != 0 && usage.ContainsKey(pt.NodeWayId))
            {
                if (!g.Nodes.ContainsKey(NodeKey(pt.NodeWayId))) SplitAt(g, pt.NodeWayId, nodePos[pt.NodeWayId]);
                // Only a plain junction or end becomes the stand, keeping its id so its edges
                // still reach it. A holding or entry node at that point keeps its kind, and the
                // stand is made as a node of its own.
                if (g.Nodes.TryGetValue(NodeKey(pt.NodeWayId), out var on) && on.Kind is "junction" or "end")
                {
                    g.Nodes[on.Id] = new GroundNode
                    {
                        Id = on.Id,
                        Kind = "stand", Lat = on.Lat, Lon = on.Lon, Osm = pt.Osm,
                        OsmName = pt.Ref ?? pt.Name, Name = pt.Ref ?? pt.Name ?? "",
                    };
                    continue;
                }
            }
            var st = new GroundNode
            {
                Id = $"s{pt.Osm.Replace("node/","")}",
                Kind = "stand", Lat = pt.Lat, Lon = pt.Lon, Osm = pt.Osm,
                OsmName = pt.Ref ?? pt.Name, Name = pt.Ref ?? pt.Name ?? "",
            };
            g.Nodes[st.Id] = st;
            AttachToNearest(g, st, AttachM);
        }

        // Holding positions not already a node on a way are snapped onto the nearest taxiway or runway
        // edge; a holding-position way takes its midpoint.
        foreach (var pt in nodePoints.Where(pt => pt.Kind == "holding_position" && !g.Nodes.ContainsKey(NodeKey(pt.NodeWayId))))
            AddSnappedNode(g, $"h{pt.Osm.Replace("node/","")}", pt.HpType == "intermediate" ? "holdingIntermediate" : "holding",
                           pt.Ref ?? pt.Name, pt.Lat, pt.Lon, pt.Osm, false, 60);
        foreach (var w in ways.Where(w => w.Kind == "holding_position"))
        {
            // Middle coordinate: 5 points give index 2, and 4 points also give index 2.
            var mid = w.Coords[w.Coords.Count / 2];
            AddSnappedNode(g, $"h{w.Osm.Replace("way/","")}", "holding", w.Ref ?? w.Name,
                           mid[1], mid[0], w.Osm, false, 60);
        }

        if (aliases != null)
        {
            // LINK <osm> <osm>: an edge straight across the apron between the two nodes, not in OSM.
            foreach (var (key, target) in aliases.Where(a => IsLinkAlias(a.Key)))
            {
                // The value must give exactly two ids that match a node's Osm text, such as
                // "node/123".
                var members = target.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => g.Nodes.Values.FirstOrDefault(n => (n.Osm ?? "").Equals(id, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                if (members.Count != 2 || members[0] is null || members[1] is null)
                {
                    g.Report.Add($"link {key} → {target}: not two graph nodes");
                    continue;
                }
                var (a, b) = (members[0]!, members[1]!);
                var lenM = Math.Round(GeoMath.DistanceNm(a.Lat, a.Lon, b.Lat, b.Lon) * 1852, 1);
                g.Edges.Add(new GroundEdge { From = a.Id, To = b.Id, Taxiway = null, LengthM = Math.Max(lenM, 0.1),
                    Coords = new List<double[]> { new[] { a.Lon, a.Lat }, new[] { b.Lon, b.Lat } } });
                g.Report.Add($"link {key}: {a.Id} - {b.Id}, {lenM} m across the apron (not in OSM)");
            }
        }

        g.Index(); g.Index();

        // Runways: the two ends of each runway's centreline farthest apart are its thresholds, named by
        // the designator nearest their heading.
        foreach (var group in tx.Where(w => w.Kind == "runway").GroupBy(w => w.Ref ?? "", StringComparer.OrdinalIgnoreCase))
        {
            var osmIds = group.Select(w => w.Osm).ToHashSet();
            // Every edge endpoint on the runway's ways counts, entries and junctions included. The
            // farthest pair is taken as the two ends.
            var ends = g.Edges.Where(e => e.OnRunway && e.Osm != null && osmIds.Contains(e.Osm))
                .SelectMany(e => new[] { e.From, e.To }).Distinct()
                .Select(id => g.Node(id)).Where(n => n != null).Select(n => n!).ToList();
            if (group.Key.Length == 0) { g.Report.Add($"runway centreline without a ref ({string.Join(", ", group.Select(w => w.Osm))})"); continue; }

            var parts = group.Key.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var thresholds = new List<GroundThreshold>();
            if (ends.Count >= 2)
            {
                var pair = (A: ends[0], B: ends[1], Nm: -1.0);
                foreach (var e1 in ends) foreach (var e2 in ends)
                {
                    var d = GeoMath.DistanceNm(e1.Lat, e1.Lon, e2.Lat, e2.Lon);
                    if (d > pair.Nm) pair = (e1, e2, d);
                }
                foreach (var (A, B) in new[] { (pair.A, pair.B), (pair.B, pair.A) })
                {
                    var hdg = GeoMath.BearingDeg(A.Lat, A.Lon, B.Lat, B.Lon);
                    // Each end is named by the designator nearest the bearing from it toward the
                    // other end. For example, a bearing of 268 picks "27" (270) over "09" (90).
                    var name = parts.OrderBy(d => Math.Abs(GeoMath.DeltaDeg(DesignatorHeading(d), hdg))).First();
                    // Holding and entry nodes that already have a name keep it; bare geometry
                    // nodes take the designator.
                    if (A.Kind is "threshold" or "junction" or "end" || string.IsNullOrWhiteSpace(A.Name))
                    { A.Name = name; A.OsmName = null; }
                    A.Runway ??= group.Key;
                    A.HeadingDeg = Math.Round(hdg);
                    thresholds.Add(new GroundThreshold(name, A.Lat, A.Lon, Math.Round(hdg), A.Id));
                }
            }
            foreach (var n in ends) n.Runway ??= group.Key;
            g.Runways.Add(new GroundRunway(group.Key, thresholds));
        }
        // Entries and holds without a runway take the nearest runway centreline's, within 250 m.
        foreach (var n in g.Nodes.Values.Where(n => n.Kind is "runwayEntry" or "holding") .Where(n => n.Runway == null))
            n.Runway = NearestRunwayRef(g, n.Lat, n.Lon, 250);

        // --- manual procedure file: the controller's use of this aerodrome ---------------------
        // A name the procedure file gives to a point OSM already has renames that point, the OSM name
        // kept; a point OSM lacks is placed from the file (approx).
        if (procedures != null)
        {
            foreach (var p in procedures.Parking ?? new())
            {
                var hit = Resolve(g, p.Id, aliases);
                // OsmName keeps the first name ever replaced; later renames do not touch it.
                if (hit != null) { if (!hit.Name.Equals(p.Id, StringComparison.OrdinalIgnoreCase)) { hit.OsmName ??= hit.Name; hit.Name = p.Id; } continue; }
                // A towed stand missing from OSM is not placed.
                if (p.Kind == "towed") continue;
                var st = new GroundNode { Id = "p" + GroundChartAerodrome.Norm(p.Id), Kind = "stand", Name = p.Id,
                    Lat = p.Lat, Lon = p.Lon, Approx = true, Source = "procedure" };
                g.Nodes[st.Id] = st;
                AttachToNearest(g, st, AttachM);
                g.Report.Add($"stand {p.Id} of the procedure file not in OSM: placed from the file (approx)");
            }
            foreach (var hp in procedures.HoldingPoints ?? new())
            {
                var hit = Resolve(g, hp.Id, aliases);
                if (hit != null)
                {
                    if (!hit.Name.Equals(hp.Id, StringComparison.OrdinalIgnoreCase)) { hit.OsmName ??= hit.Name; hit.Name = hp.Id; }
                    // The procedure's runway overrides only when the procedure gives one.
                    hit.Runway = hp.Runway ?? hit.Runway;
                    if (hp.Runway != null)
                        // Other holding nodes that carry the same name take the runway too.
                        foreach (var x in g.Nodes.Values.Where(x => x.Kind.StartsWith("holding", StringComparison.Ordinal) && x != hit
                                && (x.Name.Equals(hp.Id, StringComparison.OrdinalIgnoreCase) || (x.OsmName ?? "").Equals(hp.Id, StringComparison.OrdinalIgnoreCase))))
                            x.Runway = hp.Runway;
                    continue;
                }
                AddSnappedNode(g, "p" + GroundChartAerodrome.Norm(hp.Id), "holding", hp.Id, hp.Lat, hp.Lon, null, true, AttachM).Runway = hp.Runway;
                g.Report.Add($"holding point {hp.Id} of the procedure file not in OSM: placed from the file (approx)");
            }
        }

        // Aliases run after the procedure names, so an alias key is the name that holds.
        if (aliases != null)
        {
            // Whatever the alias names takes the alias key as its name; OSM's name is kept once in
            // OsmName and never overwritten.
            foreach (var (key, target) in aliases.Where(a => !IsWayAlias(a.Key)))
            {
                var hit = g.Nodes.Values.FirstOrDefault(n => n.Osm != null && n.Osm.Equals(target, StringComparison.OrdinalIgnoreCase))
                    ?? g.ByName(target);
                if (hit == null) { g.Report.Add($"alias {key} → {target}: nothing named or numbered so in OSM"); continue; }
                if (!hit.Name.Equals(key, StringComparison.OrdinalIgnoreCase)) { hit.OsmName ??= hit.Name; hit.Name = key; }
            }
        }

        // --- the taxi vocabulary itself, and the gaps between it and the chart -----------------
        var routes = procedures?.TaxiRoutes;
        if (routes != null && routes.Count > 0)
        {
            var letters = new HashSet<string>(g.Edges.Where(e => !e.OnRunway && e.Taxiway != null).Select(e => e.Taxiway!), StringComparer.OrdinalIgnoreCase);
            foreach (var t in routes.SelectMany(r => r.Via ?? new List<string>()).Where(v => !letters.Contains(v)).Distinct(StringComparer.OrdinalIgnoreCase))
                g.Report.Add($"taxiway {t} of the procedure file's taxi routes not on the graph (no OSM way with that ref)");
            foreach (var h in routes.Select(r => r.HoldingPoint).Where(h => h != null).Distinct(StringComparer.OrdinalIgnoreCase))
                if (g.ByName(h!) == null) g.Report.Add($"holding point {h} of the procedure file's taxi routes not on the graph");
        }

        g.Index();

        // --- name every unnamed node from its own taxiways and its neighbours' -----------------
        // Each node's taxiway letters first, from the non-runway edges that meet it.
        foreach (var n in g.Nodes.Values)
        {
            n.Taxiways.Clear();
            foreach (var (_, e) in g.Neighbours(n.Id))
                if (e.Taxiway != null && !e.OnRunway && !n.Taxiways.Contains(e.Taxiway, StringComparer.OrdinalIgnoreCase))
                    n.Taxiways.Add(e.Taxiway);
            n.Taxiways.Sort(StringComparer.OrdinalIgnoreCase);
        }
        // Counted after aliases and neighbour inference, so these are ways still without a letter.
        var chartways = tx.Where(w => w.Kind != "runway" && string.IsNullOrWhiteSpace(w.Ref)).ToList();
        if (chartways.Count > 0) g.Report.Add($"{chartways.Count} of {tx.Count(w => w.Kind != "runway")} taxiway ways without a ref (OSM, neighbours disagree or unnamed too)");
        var namedFromNodes = 0;
        foreach (var n in g.Nodes.Values.Where(n => string.IsNullOrWhiteSpace(n.Name)))
        {
            n.Generated = true;
            namedFromNodes++;
            var nb = g.Neighbours(n.Id);
            var runwayLetters = nb.Select(x => x.Item2).Where(e => e.OnRunway && e.Taxiway != null)
                .Select(e => e.Taxiway!).Distinct().ToList();
            // This is the runway edge's Taxiway, so it carries the prefix. For example, an entry
            // on runway 09/27 at A and B becomes "RWY 09/27 at A/B".
            var entryForRunway = runwayLetters.FirstOrDefault();
            // Letters of neighbours reached through unnamed non-runway edges: stand lead-ins,
            // links and attach edges.
            var joined = nb.Where(x => x.Item2.Taxiway == null && !x.Item2.OnRunway)
                .SelectMany(x => x.Item1.Taxiways)
                .Where(t => !n.Taxiways.Contains(t, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
            var junctions = nb.Count(x => x.Item2.Taxiway == null && !x.Item2.OnRunway && x.Item1.Kind != "stand");
            n.Name = n.Kind switch
            {
                "runwayEntry" => n.Taxiways.Count > 0 ? $"{entryForRunway ?? "RWY"} at {string.Join("/", n.Taxiways)}"
                               : joined.Count > 0 ? $"{entryForRunway ?? "RWY"} at {string.Join("/", joined)}" : (entryForRunway ?? "RWY"),
                "threshold" => entryForRunway ?? "RWY end",
                "stand" => "stand",
                "holding" or "holdingIntermediate" => n.Taxiways.Count > 0 ? "hold " + string.Join("/", n.Taxiways)
                                                    : joined.Count > 0 ? "hold near " + string.Join("/", joined) : "hold",
                "end" => n.Taxiways.Count > 0 ? n.Taxiways[0] + " end" : joined.Count > 0 ? string.Join("/", joined) + " spur" : "end",
                _ => runwayLetters.Count >= 2 ? string.Join(" x ", runwayLetters)
                   : n.Taxiways.Count >= 2 ? string.Join("/", n.Taxiways)
                   : n.Taxiways.Count == 1 ? StandsAt(g, n) is { Length: > 0 } at ? $"{n.Taxiways[0]} at {at}" : junctions > 0 ? $"{n.Taxiways[0]} jct" : $"{n.Taxiways[0]} bend"
                   : StandsAt(g, n) is { Length: > 0 } atStands ? $"at {atStands}"
                   : joined.Count > 0 ? string.Join("/", joined) + " link" : (entryForRunway ?? "junction"),
            };
        }
        // Only generated names are numbered, from south to north and then west to east. For
        // example, two "A/B" become "A/B 1" and "A/B 2".
        foreach (var g2 in g.Nodes.Values.Where(n => n.Generated).GroupBy(n => n.Name, StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1))
        {
            var k = 1;
            foreach (var n in g2.OrderBy(n => n.Lat).ThenBy(n => n.Lon)) n.Name = $"{g2.Key} {k++}";
        }
        // Counted after numbering, so "hold 2" and "junction 3" are matched by prefix.
        var numberedNodes = g.Nodes.Values.Count(n => n.Generated && (n.Name.StartsWith("junction") || n.Name.StartsWith("stand")
            || n.Name.StartsWith("hold ") || n.Name == "hold" || n.Name.StartsWith("end")));
        if (numberedNodes > 0) g.Report.Add($"{numberedNodes} nodes with no name from OSM or the manual (generic names given)");
        if (namedFromNodes > 0) g.Report.Add($"{namedFromNodes} nodes named from their taxiway letters (no OSM ref, no alias)");

        foreach (var n in g.Nodes.Values.Where(n => n.Kind is "holding" or "holdingIntermediate"))
            SetBar(g, n);
        foreach (var n in g.Nodes.Values.Where(n => n.Kind == "stand" && !g.Neighbours(n.Id).Any()))
            g.Report.Add($"stand {n.Name} not connected to a taxiway");

        // Stands do not start a part of their own, so a stand with no edges is reported above, not
        // counted here.
        var comps = Components(g);
        if (comps > 1) g.Report.Add($"the taxi network has {comps} separate parts (no OSM connection between them)");
        return g;
    }

    /// <summary>The named stands next to a node, alphabetical: up to three joined with "/", more than three
    /// as the first two and "+count".</summary>
    private static string? StandsAt(GroundChartAerodrome g, GroundNode n)
    {
        var all = g.Neighbours(n.Id).Where(x => x.Item1.Kind == "stand" && !string.IsNullOrWhiteSpace(x.Item1.Name))
            .Select(x => x.Item1.Name!).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        return all.Count <= 3 ? string.Join("/", all)
            : string.Join("/", all.Take(2)) + $" +{all.Count - 2}";
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Digits only, times ten. For example, "09" gives 90, "27L" gives 270, and none gives 0.
    /// </summary>
    private static double DesignatorHeading(string d)
    {
        var n = new string(d.Where(char.IsDigit).ToArray());
        return int.TryParse(n, out var v) ? v * 10 : 0;
    }

    /// <summary>Manual name: the alias target if it names something OSM has, else the node itself.</summary>
    private static GroundNode? Resolve(GroundChartAerodrome g, string manualName,
        IReadOnlyDictionary<string, string>? aliases)
    {
        if (aliases != null && aliases.TryGetValue(manualName, out var osm))
        {
            var byOsm = g.Nodes.Values.FirstOrDefault(n => n.Osm != null && n.Osm.Equals(osm, StringComparison.OrdinalIgnoreCase));
            if (byOsm != null) return byOsm;
            var byName = g.ByName(osm);
            if (byName != null) return byName;
        }
        return g.ByName(manualName);
    }

    /// <summary>A junction or end with exactly two edges of the same taxiway (or runway) is joined away:
    /// the two edges become one, with both halves of the centreline.</summary>
    private static void MergePassNodes(GroundChartAerodrome g)
    {
        // Neighbours reads the index, so it is rebuilt before the first read and after every
        // merge.
        g.Index();
        // ToList snapshots the nodes so removing them does not break the loop.
        foreach (var n in g.Nodes.Values.Where(n => n.Kind is "junction" or "end").ToList())
        {
            var nb = g.Neighbours(n.Id);
            if (nb.Count != 2) continue;
            var ((o1, e1), (o2, e2)) = (nb[0], nb[1]);
            if (ReferenceEquals(e1, e2) || e1.OnRunway != e2.OnRunway) continue;
            if (!string.Equals(e1.Taxiway ?? "", e2.Taxiway ?? "", StringComparison.OrdinalIgnoreCase)) continue;
            // Both halves are oriented through n, a ending at it and b starting from it. Skip(1)
            // drops the shared point.
            var a = e1.To == n.Id ? e1.Coords : e1.Coords.AsEnumerable().Reverse().ToList();
            var b = e2.From == n.Id ? e2.Coords : e2.Coords.AsEnumerable().Reverse().ToList();
            var person = e1.To == n.Id ? e1.From : e1.To;
            var other = e2.From == n.Id ? e2.To : e2.From;
            // Two edges back to the same far node would merge into a loop, so the node is kept.
            if (person == other) continue;
            var merged = a.Concat(b.Skip(1)).ToList();
            g.Edges.Remove(e1); g.Edges.Remove(e2); g.Nodes.Remove(n.Id);
            g.Edges.Add(new GroundEdge { From = person, To = other, Taxiway = e1.Taxiway,
                LengthM = Math.Round(e1.LengthM + e2.LengthM, 1), OnRunway = e1.OnRunway, Osm = e1.Osm, Coords = merged });
            g.Index();
        }
    }

    /// <summary>Split the edge that has the node's position exactly as an inner coordinate into two edges
    /// sharing a new junction node; nothing is split when no edge has it inside.</summary>
    private static void SplitAt(GroundChartAerodrome g, long osmNodeId, double[] pos)
    {
        var nid = $"n{osmNodeId}";
        foreach (var e in g.Edges.ToList())
        {
            // Exact coordinate match. The first and last points are already nodes, so only inner
            // points split.
            var k = e.Coords.FindIndex(c => c[0] == pos[0] && c[1] == pos[1]);
            if (k <= 0 || k >= e.Coords.Count - 1) continue;
            g.Nodes[nid] = new GroundNode { Id = nid, Kind = "junction", Lat = pos[1], Lon = pos[0], Osm = $"node/{osmNodeId}" };
            var pre = e.Coords.GetRange(0, k + 1);
            var post = e.Coords.GetRange(k, e.Coords.Count - k);
            g.Edges.Remove(e);
            g.Edges.Add(new GroundEdge { From = e.From, To = nid, Taxiway = e.Taxiway, LengthM = Math.Round(Len(pre), 1), OnRunway = e.OnRunway, Osm = e.Osm, Coords = pre });
            g.Edges.Add(new GroundEdge { From = nid, To = e.To, Taxiway = e.Taxiway, LengthM = Math.Round(Len(post), 1), OnRunway = e.OnRunway, Osm = e.Osm, Coords = post });
            g.Index();
            // Only the first edge that has the point is split.
            return;
        }
    }

    private static double Len(List<double[]> c)
    {
        var s = 0.0;
        for (var i = 1; i < c.Count; i++) s += GeoMath.DistanceNm(c[i-1][1], c[i-1][0], c[i][1], c[i][0]) * 1852;
        return s;
    }

    private static void AttachToNearest(GroundChartAerodrome g, GroundNode n, double maxM)
    {
        g.Index();
        var hit = g.Nearest(n.Lat, n.Lon, maxM, "junction", "end", "holding", "holdingIntermediate", "runwayEntry");
        // With no candidate within maxM the node stays unconnected.
        if (hit == null) return;
        var m = Math.Round(GeoMath.DistanceNm(n.Lat, n.Lon, hit.Value.Item1.Lat, hit.Value.Item1.Lon) * 1852, 1);
        g.Edges.Add(new GroundEdge
        {
            From = hit.Value.Item1.Id, To = n.Id, Taxiway = null, LengthM = m,
            Coords = new List<double[]> { new[] { hit.Value.Item1.Lon, hit.Value.Item1.Lat }, new[] { n.Lon, n.Lat } },
        });
        g.Index();
    }

    /// <summary>A point snapped onto the nearest taxiway or runway edge within maxM: the edge is split at
    /// the foot of the perpendicular and the node sits there. With no edge that near, the node stays where
    /// it is and is attached to the nearest taxi node instead. Id is (h|p)&lt;osm-id|name&gt;.</summary>
    private static GroundNode AddSnappedNode(GroundChartAerodrome g, string id, string kind, string? name,
        double lat, double lon, string? osm, bool approx, double maxM)
    {
        g.Index();
        GroundEdge? near = null; var nearM = maxM; var seg = 0; double[]? foot = null;
        // Edges with no taxiway that are not on a runway (stand, link and attach edges) are never
        // snapped to.
        foreach (var e in g.Edges)            // runways too
        {
            if (e.Taxiway == null && !e.OnRunway) continue;
            for (var i = 1; i < e.Coords.Count; i++)
            {
                var (_, m, f) = Project(e.Coords[i-1], e.Coords[i], lat, lon);
                if (m < nearM) { nearM = m; near = e; seg = i; foot = f; }
            }
        }
        if (near == null || foot == null)         // nothing to pin to: a point of its own
        {
            var isolated = new GroundNode { Id = id, Kind = kind, Name = name ?? "", OsmName = name, Lat = lat, Lon = lon, Osm = osm,
                Approx = approx, Source = approx ? "procedure" : "osm" };
            g.Nodes[id] = isolated;
            // The fallback radius is at least 300 m: 60 m and 150 m both give 300 m.
            AttachToNearest(g, isolated, Math.Max(maxM, AttachM) * 2);
            return isolated;
        }
        var nd = new GroundNode { Id = id, Kind = kind, Name = name ?? "", OsmName = name, Lat = foot[1], Lon = foot[0], Osm = osm,
            Approx = approx, Source = approx ? "procedure" : "osm" };
        g.Nodes[id] = nd;
        // Both halves keep the original points up to and from the segment, with the foot as the
        // shared end.
        var left = near.Coords.GetRange(0, seg).Append(foot).ToList();
        var right = new List<double[]> { foot }.Concat(near.Coords.Skip(seg)).ToList();
        g.Edges.Remove(near);
        g.Edges.Add(new GroundEdge { From = near.From, To = id, Taxiway = near.Taxiway, LengthM = Math.Round(Len(left), 1), OnRunway = near.OnRunway, Osm = near.Osm, Coords = left });
        g.Edges.Add(new GroundEdge { From = id, To = near.To, Taxiway = near.Taxiway, LengthM = Math.Round(Len(right), 1), OnRunway = near.OnRunway, Osm = near.Osm, Coords = right });
        g.Index();
        return nd;
    }

    private static (double, double, double[]) Project(double[] a, double[] b, double lat, double lon)
    {
        // Local flat projection in metres around the point, about 111320 m per degree of latitude.
        // Longitude is scaled by the cosine of the latitude.
        const double R = 111320.0;
        var sc = R * Math.Cos(lat * Math.PI / 180);
        var ax = (a[0] - lon) * sc; var ay = (a[1] - lat) * R;
        var bx = (b[0] - lon) * sc; var by = (b[1] - lat) * R;
        var vx = bx - ax; var vy = by - ay; var len2 = vx * vx + vy * vy;
        // t is clamped to the segment; a segment under about 1e-9 m² of squared length projects
        // onto its first point.
        var t = len2 < 1e-9 ? 0 : Math.Clamp(-(ax * vx + ay * vy) / len2, 0, 1);
        var px = ax + t * vx; var py = ay + t * vy;
        // Returns t, the distance in metres, and the foot as [lon, lat].
        return (t, Math.Sqrt(px * px + py * py), new[] { lon + px / sc, lat + py / R });
    }

    private static string? NearestRunwayRef(GroundChartAerodrome g, double lat, double lon, double maxM)
    {
        string? best = null; var bestM = maxM;
        foreach (var e in g.Edges.Where(e => e.OnRunway && e.Taxiway != null && e.Taxiway.StartsWith(RunwayAliasPrefix)))
            for (var i = 1; i < e.Coords.Count; i++)
            {
                var (_, m, _) = Project(e.Coords[i-1], e.Coords[i], lat, lon);
                // Strips the prefix, so "RWY 09/27" gives "09/27".
                if (m < bestM) { bestM = m; var ch = e.Taxiway!; best = ch[RunwayAliasPrefix.Length..]; }
            }
        return best;
    }

    /// <summary>The hold-short bar at a holding node: HoldBarM long, centred on the node, square to its
    /// first non-runway edge (else any edge). A node without a heading takes the edge's.</summary>
    private static void SetBar(GroundChartAerodrome g, GroundNode n)
    {
        var e = g.Neighbours(n.Id).Select(x => x.Item2).FirstOrDefault(x => !x.OnRunway && x.Coords.Count >= 2)
             ?? g.Neighbours(n.Id).Select(x => x.Item2).FirstOrDefault(x => x.Coords.Count >= 2);
        if (e == null) return;
        // This is the point after the node along the edge, whichever way the edge runs.
        var np = e.From == n.Id ? e.Coords[1] : e.Coords[^2];       // the next point along the edge
        var bearing = GeoMath.BearingDeg(n.Lat, n.Lon, np[1], np[0]);
        // Each half is 15 m, converted to NM for Destination. Seven decimals of a degree are about
        // a centimetre.
        var (p0Lat, p0Lon) = GeoMath.Destination(n.Lat, n.Lon, bearing + 90, HoldBarM / 2 / 1852);
        var (p1Lat, p1Lon) = GeoMath.Destination(n.Lat, n.Lon, bearing - 90, HoldBarM / 2 / 1852);
        n.Bar = new[] { new[] { Math.Round(p0Lon, 7), Math.Round(p0Lat, 7) },
                        new[] { Math.Round(p1Lon, 7), Math.Round(p1Lat, 7) } };
        n.HeadingDeg ??= Math.Round(bearing);                       // a bar reads as a heading
    }

    /// <summary>Connected components of the taxi network, counted from every node that is not a stand.</summary>
    private static int Components(GroundChartAerodrome g)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var parts = 0;
        foreach (var n in g.Nodes.Values)
        {
            // Stands reached from a taxi node are marked seen but never start a part.
            if (n.Kind == "stand" || !seen.Add(n.Id)) continue;
            parts++;
            var stack = new Stack<string>(); stack.Push(n.Id);
            while (stack.Count > 0)
                foreach (var (m, _) in g.Neighbours(stack.Pop()))
                    if (seen.Add(m.Id)) stack.Push(m.Id);
        }
        return parts;
    }

    // JSON with // comments and the odd trailing comma.
    private static readonly JsonSerializerOptions Json = new() { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };

    internal static string NodeKey(long id) => $"n{id}";
}
