using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

// ---- Model ----

/// A node of the aerodrome ground-movement graph: a runway threshold (designator like
/// "11L"), a taxiway intersection, or an apron holding point. Coordinates are WGS-84.
public sealed class GroundNode
{
    /// <summary>
    /// Edges refer to nodes through this value in From and To, so it has to be unique within a
    /// graph.
    /// </summary>
    public required string Id { get; init; }
    public string Name { get; set; } = "";              // human label; never null
    public string? OsmName { get; set; }
    public required string Kind { get; init; }   // "threshold" | "intersection" | "holding"
    public double Lat { get; init; }
    public double Lon { get; init; }
    public string? Runway { get; set; }
    public List<string> Taxiways { get; } = new();   // taxiway refs you can be on AT this node
    public bool Approx { get; init; }
    /// Where this node came from, e.g. "osm" (a real surveyed node).
    public string Source { get; init; } = "osm";
    public string? Osm { get; init; }                // OSM node/area id, for tooling/debug
    [JsonIgnore]
    public bool Generated { get; set; }               // not serialized
    public double[][]? Bar { get; set; }              // threshold bar endpoints [[lat,lon],[lat,lon]]
    public double? HeadingDeg { get; set; }            // runway heading, threshold nodes only
}

/// An edge of the graph: a travel segment along a named taxiway (open polyline; edges are
/// chained end to end at shared nodes) — or a corridor along a runway surface (OnRunway).
public sealed class GroundEdge
{
    public required string From { get; init; }   // node id
    public required string To { get; init; }     // node id
    public string? Taxiway { get; init; }        // "A", "W6"... — the edge is TYPED by this
    public double LengthM { get; init; }
    public bool OnRunway { get; init; }
    public string? Osm { get; init; }
    /// <summary>
    /// Walking the edge from To back to From needs this list reversed. Points are [lat, lon], not
    /// GeoJSON's [lon, lat] order.
    /// </summary>
    public required List<double[]> Coords { get; init; }  // polyline [lat, lon] from `from` to `to`
}

public sealed record GroundRunway(string Ref, List<GroundThreshold> Thresholds);
public sealed record GroundThreshold(string Designator, double Lat, double Lon, double HeadingDeg, string NodeId);
