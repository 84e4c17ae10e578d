using System;
using System.Collections.Generic;
using System.Linq;

namespace DORMETOR.Core.Ai;

/// <summary>A ground route: the node sequence, those edges, and totals + the taxiways used (in order).</summary>
public sealed record GroundPathResult(
    List<string> Nodes,
    List<GroundEdge> Edges,
    double LengthM)
{
    /// <summary>Taxiway names in the order they’re taken (dedup consecutive visits). For "via …" lines.</summary>
    public List<string> Taxiways =>
        Edges.Select(e => e.Taxiway).Where(t => t is not null).Select(t => t!)
             .Aggregate(new List<string>(), (l, t) => { if (l.Count == 0 || l[^1] != t) l.Add(t); return l; });

    /// <summary>The taxiway letters a crew actually names a "via" by — every non-runway run along the route,
    /// consecutive de-dup (case-insensitive).</summary>
    public List<string> ViaLetters =>
        Edges.Where(e => !e.OnRunway && e.Taxiway is not null).Select(e => e.Taxiway!)
             .Aggregate(new List<string>(), (l, t) => { if (l.Count == 0 || !l[^1].Equals(t, StringComparison.OrdinalIgnoreCase)) l.Add(t); return l; });
}
