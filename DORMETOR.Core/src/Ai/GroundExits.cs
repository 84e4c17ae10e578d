namespace DORMETOR.Core.Ai;

using DORMETOR.Core.Sources;

/// <summary>
/// One runway exit as a presentable choice: which exit, which side the aircraft turns off to, and where.
/// </summary>
public sealed record GroundExitOption(string RunwayNode, string OffNode, string Taxiway, string Side,
                                      double AlongM, double RollM, double TaxiM, int Crossings, double Cost);

/// <summary>
/// Advisory vacate analysis.
///
/// <para>This is information, not an instruction: it scores the exits off a runway end so the pilot can decide
/// where to leave the runway.</para>
/// </summary>
public static class GroundExits
{
    /// <summary>Each runway crossed on the way to the stand costs as much as this many metres of taxi.</summary>
    public const double CrossingPenaltyM = 5000;

    /// <summary>
    /// Weight of each metre of runway rolled between touchdown and the exit, against one metre of taxi.
    /// </summary>
    public const double RollWeight = 0.50;

    /// <summary>
    /// Every sensible exit off this runway end, best first — the alternatives as much as the answer.
    ///
    /// <para>Distances along the runway are measured from the threshold. Only exits at least <paramref name="minRollM"/>
    /// beyond the touchdown point are considered; every one is costed and the cheapest wins.</para>
    /// </summary>
    public static IReadOnlyList<GroundExitOption> Options(GroundChartAerodrome g, string designator, string standId,
                                             double touchdownAlongM, double minRollM = 300)
    {
        var options = new List<GroundExitOption>();
        var rref = g.RunwayRefOf(designator);
        // An unknown runway or stand gives an empty list rather than an error.
        if (rref is null || g.Node(standId) is null) return options;

        var runway = g.Runways.FirstOrDefault(r => r.Ref == rref);
        var thr = runway?.Thresholds.FirstOrDefault(t => t.Designator.Equals(designator, StringComparison.OrdinalIgnoreCase));
        // The far end is whichever threshold of the same runway is not the one landed on, which
        // fixes the direction of roll.
        var far = runway?.Thresholds.FirstOrDefault(t => t != thr);
        if (thr is null || far is null) return options;

        var frame = new LocalFrame(thr.Lat, thr.Lon);
        var (fx, fy) = frame.ToXy(far.Lat, far.Lon);
        var length = Math.Sqrt(fx * fx + fy * fy);
        // Coincident thresholds would give a zero-length direction and a division by zero below.
        if (length < 1) return options;
        var ux = fx / length;
        var uy = fy / length;

        foreach (var node in g.Nodes.Values)
        {
            if (!GroundChartAerodrome.IsOnRunway(node)) continue;
            if (!g.RunwaysAt(node).Any(r => GroundChartAerodrome.SameRunway(r, rref))) continue;

            var (nx, ny) = frame.ToXy(node.Lat, node.Lon);
            // Projection onto the runway axis gives the distance from the threshold.
            var along = nx * ux + ny * uy;
            // With touchdown at 400 m and the default 300 m roll, the first usable exit is at 700
            // m; nodes more than 30 m past the far threshold are dropped.
            if (along < touchdownAlongM + minRollM || along > length + 30) continue;

            foreach (var (off, edge) in g.Neighbours(node.Id))
            {
                // Only a step that actually leaves the runway counts as a turnoff.
                if (edge.OnRunway || GroundChartAerodrome.IsOnRunway(off)) continue;
                var onward = g.Path(off.Id, standId, null, 25);
                if (onward is null) continue;

                var (ox, oy) = frame.ToXy(off.Lat, off.Lon);
                // The sign of this cross product says which side of the direction of roll the off
                // node lies.
                var cross = ux * (oy - ny) - uy * (ox - nx);
                var crossings = g.Crossings(onward).Count;
                var rollM = along - touchdownAlongM;
                var taxiM = edge.LengthM + onward.LengthM;
                // A 1000 m roll, 1200 m taxi and one crossing cost 500 + 1200 + 5000 = 6700, so
                // one crossing outweighs 10 km of extra roll.
                var cost = RollWeight * rollM + taxiM + CrossingPenaltyM * crossings;

                options.Add(new GroundExitOption(
                    node.Id, off.Id,
                    Taxiway: new[] { edge.Taxiway, onward.ViaLetters.FirstOrDefault(), off.Taxiways.FirstOrDefault() }
                        .FirstOrDefault(t => g.IsSpokenTaxiway(t)),
                    Side: cross > 0 ? "left" : "right",
                    AlongM: Math.Round(along, 1), RollM: Math.Round(rollM, 1), TaxiM: Math.Round(taxiM, 1),
                    Crossings: crossings, Cost: Math.Round(cost, 1)));
            }
        }
        // On equal cost the earlier exit wins.
        return options.OrderBy(o => o.Cost).ThenBy(o => o.AlongM).ToList();
    }

    /// <summary>The single best exit, or <c>null</c> if this aerodrome has no vacatable turnoff.</summary>
    public static GroundExitOption? Best(GroundChartAerodrome g, string designator, string standId,
                                         double touchdownAlongM, double minRollM = 300)
        => Options(g, designator, standId, touchdownAlongM, minRollM).FirstOrDefault();
}
