using System.Linq;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;

namespace DORMETOR.App.Hosting;

/// <summary>The vertical profile of a flight's remaining path: planned altitude, terrain
/// below it, the airspace bands crossed and the issues found at each waypoint.</summary>
public static class ProfileBuilder
{
    /// <summary>An airspace ridge in profile: its charted lower/upper limits projected onto
    /// the flight line, adjacent cross-sections merged. <c>Severity</c> is what applies at the
    /// *current* aircraft altitude; inactive units are advisory only.</summary>
    public sealed record Band(
        string Name,
        string Type,
        string Class,
        string? Severity,
        double FromNm,
        double ToNm,
        double LowerFt,
        double UpperFt,
        string? Lower,
        string? Upper,
        string UnitKey);

    /// <summary>A waypoint of the remaining route on the profile line, with any issue found
    /// on the leg ending there (minimum clearance, climb/descent rate feasibility).</summary>
    public sealed record Marker(
        string Name,
        double DistNm,
        double AltFt,
        double? TerrainFt = null,
        string? Issue = null);

    /// <summary>Slope limits each leg of the path is checked against.</summary>
    public static double MaxClimbFtPerNm { get; set; } = 500;
    public static double MaxDescentFtPerNm { get; set; } = 900;

    /// <summary>Terrain clearance below which a sample or waypoint is flagged.</summary>
    public static double MinClearanceFt { get; set; } = 500;

    public sealed record Sample(double DistNm, double? TerrainFt, double PlannedFt,
        double Lat, double Lon, bool Controlled, bool Problem = false);

    public sealed record Profile(double TotalNm, IReadOnlyList<Sample> Samples,
        IReadOnlyList<Band> Bands, IReadOnlyList<Marker> Waypoints,
        double AltitudeFt, double GroundSpeedKt);

    /// <summary>
    /// These rates only shape the drawn line; the Max limits above decide whether a leg is
    /// feasible.
    /// </summary>
    public static double ProfileClimbFtPerNm { get; set; } = 500;
    public static double ProfileDescentFtPerNm { get; set; } = 500;

    public static async Task<Profile> BuildAsync(Flight f, AircraftState st,
        AirspaceStore store, TerrainService terrain,
        IReadOnlyCollection<string> inactiveUnits, CancellationToken ct)
    {
        // The remaining path ahead of the aircraft.
        IReadOnlyList<PathPoint> path = f.PathAhead() ?? [];
        // Node 0 is the aircraft itself, so leg i ends at path[i], which is waypoint i.
        var nodes = new List<(double Lat, double Lon, double Alt)> { (st.Latitude, st.Longitude, st.AltitudeMslFt) };
        var waypoints = new List<Marker>();
        var route = f.Route;
        double total = 0;

        if (path.Count == 0) // no path: a 20 NM segment along the current track
        {
            var (lat, lon) = GeoMath.Destination(st.Latitude, st.Longitude, st.TrackDeg, 20);
            nodes.Add((lat, lon, st.AltitudeMslFt));
        }
        for (var i = 0; i < path.Count; i++)
        {
            var p = path[i];
            var prev = nodes[^1];
            total += GeoMath.DistanceNm(prev.Lat, prev.Lon, p.Lat, p.Lon);
            nodes.Add((p.Lat, p.Lon, p.AltFt));
            // Assumes path[i] is route[NextIndex + i]; past the route's end a WP name is made up.
            var ri = f.NextIndex + i;
            waypoints.Add(new(ri < route.Count ? route[ri].Name : $"WP{ri}", Math.Round(total, 1), Math.Round(p.AltFt)));
        }
        // The fallback leg runs level at the current altitude and has no waypoint marker.
        if (path.Count == 0) total = 20;

        // The step is never below 0.25 NM, so the loop always ends. For example, 40 NM gives 0.25
        // and 80 NM gives 0.5. Each leg samples both its ends, so leg boundaries repeat a
        // distance.
        var step = Math.Max(0.25, total / 160); // ~160 samples along the path
        var samples = new List<Sample>();
        // Inactive units are shown as advisory and never raise the alert flag.
        var inactive = inactiveUnits.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var bandPieces = new Dictionary<string, (Airspace A, double From, double To, double Lo, double Hi)>();
        double acc = 0;
        // FIR and FIS units are left off the profile.
        var airspaces = store.All.Where(a => a.Type is not ("FIR" or "FIS")).ToList();

        for (var i = 0; i + 1 < nodes.Count; i++)
        {
            var f0 = nodes[i]; var f1 = nodes[i + 1];
            var seg = GeoMath.DistanceNm(f0.Lat, f0.Lon, f1.Lat, f1.Lon);
            // Skipping a zero-length leg avoids dividing by zero; its waypoint keeps no terrain or
            // issue.
            if (seg < 1e-6) continue;
            var bear = GeoMath.BearingDeg(f0.Lat, f0.Lon, f1.Lat, f1.Lon);
            double climb = (f1.Alt - f0.Alt) / seg;
            // The departure ground roll and the final landing leg are not checked for slope.
            bool startupGround = i == 0 && (st.OnGround || st.GroundSpeedKt < 30);
            // Only the last leg, and only when it ends at the route's final point marked for
            // landing.
            bool arrivalGround = i + 1 == nodes.Count - 1 && route.Count > 0 && route[^1].Land && f.NextIndex + i == route.Count - 1;
            var steep = startupGround || arrivalGround ? null
                : climb > MaxClimbFtPerNm ? $"climb of {Math.Round(climb)} ft/NM needed, {Math.Round(MaxClimbFtPerNm)} possible"
                : climb < -MaxDescentFtPerNm ? $"descent of {Math.Round(-climb)} ft/NM needed, {Math.Round(MaxDescentFtPerNm)} possible"
                : null;
            // If every sample is a ground sample or has unknown terrain, the leg gets no clearance
            // issue.
            var worst = double.MaxValue;
            var at = 0.0;
            for (var d = 0.0; d <= seg + 1e-9; d += step)
            {
                var (lat, lon) = GeoMath.Destination(f0.Lat, f0.Lon, bear, d);
                // Climbs from the leg's start and descends towards its end at the profile rate,
                // or at the leg's own slope where that is steeper.
                var climbRate = Math.Max(ProfileClimbFtPerNm, climb);
                var descentRate = Math.Max(ProfileDescentFtPerNm, -climb);
                // On a climb the line rises from the leg start and then holds; on a descent it
                // holds, then falls to arrive exactly at the leg end. For example, 6000 to 2000 ft
                // over 10 NM descends at 500 ft/NM and starts at 2 NM. 3000 to 5000 ft over 10 NM
                // reaches 5000 at 4 NM.
                double alt = climb >= 0 ? Math.Min(f1.Alt, f0.Alt + climbRate * d)
                    : Math.Max(f1.Alt, Math.Min(f0.Alt, f1.Alt + descentRate * (seg - d)));
                var tr = await terrain.ElevationMAsync(lat, lon, ct);
                // Metres to feet.
                var trFt = tr is null ? (double?)null : tr.Value * 3.28084;
                var acrossNm = acc + d;

                var alert = false;
                foreach (var a in airspaces)
                    if (a.ContainsPoint(lat, lon))
                    {
                        // Height above ground uses 1500 ft of terrain where elevation is unknown.
                        if (!alert && !inactive.Contains(a.UnitKey) && a.SeverityAt(alt, st.QnhHpa) == "alert"
                            && a.ContainsAltitude(alt, alt - (trFt ?? 1500), st.QnhHpa)) alert = true;

                        // Resolve both limits' reference (MSL / SFC / FL) so a SFC or FL limit
                        // gets the real altitude, not the raw value.
                        var lo = ToFt(a.LowerValue, a.LowerRef, trFt ?? 1500, st.QnhHpa);
                        var hi = ToFt(a.UpperValue, a.UpperRef, trFt ?? 1500, st.QnhHpa);
                        if (bandPieces.TryGetValue(a.Key, out var prev) && acrossNm - prev.To <= step * 1.5)
                            bandPieces[a.Key] = (a, prev.From, acrossNm, Math.Min(prev.Lo, lo), Math.Max(prev.Hi, hi));
                        else { if (prev.A is not null) bandPieces[$"{a.Key}@{prev.From:F1}"] = prev; bandPieces[a.Key] = (a, acrossNm, acrossNm, lo, hi); }
                    }

                // Unknown terrain never counts as a clearance conflict.
                var clearance = trFt is null ? double.MaxValue : alt - trFt.Value;
                // Samples right after a ground departure and right before the landing are
                // near the ground by design, so they are not a clearance conflict.
                var groundSample = (startupGround && d < 2) || (arrivalGround && seg - d < 3);
                if (!groundSample) worst = Math.Min(worst, clearance);
                samples.Add(new(Math.Round(acrossNm, 2), trFt is null ? null : Math.Round(trFt.Value),
                    Math.Round(alt), Math.Round(lat, 5), Math.Round(lon, 5), alert,
                    steep is not null || (!groundSample && clearance < MinClearanceFt)));
            }
            acc += seg;

            // The waypoint at the leg's far end carries the leg's issue.
            if (i < waypoints.Count)
            {
                var end = await terrain.ElevationMAsync(f1.Lat, f1.Lon, ct);
                var m = waypoints[i];
                waypoints[i] = m with
                {
                    TerrainFt = end is null ? null : Math.Round(end.Value * 3.28084),
                    Issue = steep ?? (worst < MinClearanceFt
                        ? worst < 0
                            ? $"planned altitude {Math.Round(-worst)} ft below the terrain"
                            : $"only {Math.Round(worst)} ft above the terrain ({Math.Round(MinClearanceFt)} needed)"
                        : null),
                };
            }
        }

        var bands = bandPieces.Values.Select(b => new Band(
            b.A.Name,
            b.A.Type,
            b.A.Class,
            inactive.Contains(b.A.UnitKey) ? "advisory" : b.A.SeverityAt(st.AltitudeMslFt, st.QnhHpa),
            Math.Round(b.From, 1), Math.Round(Math.Max(b.To, b.From + step), 1),
            Math.Round(b.Lo), Math.Round(b.Hi),
            b.A.LowerText, b.A.UpperText, b.A.UnitKey)).OrderBy(b => b.FromNm).ThenBy(b => AirspaceMonitor.TypeOrder(b.Type)).ToList();

        // Example for FL limits in ToFt: FL65 at QNH 1003.25 gives 6500 − 10 × 27 = 6230 ft.
        return new(Math.Round(total, 1), samples, bands, waypoints, Math.Round(st.AltitudeMslFt), Math.Round(st.GroundSpeedKt));
    }

    /// <summary>An airspace limit converted to feet, so it can be drawn on the profile line
    /// like any other altitude: a SFC limit sits above the terrain below, FL n at n×100
    /// corrected for the local QNH at 27 ft per hPa, any other limit as it is.</summary>
    private static double ToFt(double value, LimitRef r, double terrainFt, double qnh) => r switch
    { LimitRef.Sfc => terrainFt + value, LimitRef.Fl => value * 100 - (1013.25 - qnh) * 27, _ => value };
}
