using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Validated <c>fis_config.json</c> — the Swiss/French FIS-split brain input:
/// the boundary polygon, the west/east FIS units plus the ALPS-radar and
/// squawk sets.
/// </summary>
public sealed record FisConfig(
    [property: JsonPropertyName("boundary")] List<double[]> Boundary,
    [property: JsonPropertyName("boundaryNames")] List<string> BoundaryNames,
    [property: JsonPropertyName("west")] FisUnit West,
    [property: JsonPropertyName("east")] FisUnit East,
    [property: JsonPropertyName("alpsRadar")] AlpsRadarSpec AlpsRadar,
    [property: JsonPropertyName("squawks")] SquawkSpec Squawks,
    [property: JsonPropertyName("_source")] System.Text.Json.JsonElement? Source = null,
    [property: JsonPropertyName("_gaps")] List<string>? Gaps = null,
    [property: JsonPropertyName("relays")] List<RelaySite>? Relays = null)
{
    /// <summary>
    /// True if (<paramref name="lat"/>, <paramref name="lon"/>) is left of the
    /// Swiss boundary (west unit side), interpolating between the boundary
    /// points whose latitude brackets the position: above max-lat use the top
    /// segment, below min-lat the bottom segment, else the segment spanning
    /// the position's latitude.
    /// </summary>
    public bool IsWest(double lat, double lon)
    {
        // With fewer than two usable points, the 7.5 meridian decides the side.
        if (Boundary is null || Boundary.Count < 2) return lon < 7.5;
        var pRows = Boundary.Where(p => p.Length >= 2).ToList();
        if (pRows.Count < 2) return lon < 7.5;
        var a = pRows[0];
        var b = pRows[1];
        // Treats the first row as the northern end and the last row as the southern end. Latitudes
        // above the first row keep the top segment.
        if (lat < pRows[^1][0])
        {
            a = pRows[^2];
            b = pRows[^1];
        }
        else if (lat <= pRows[0][0])
        {
            // The first bracketing segment wins, so a shared vertex uses the earlier segment. If
            // nothing brackets, the top segment stays.
            for (int i = 0; i < pRows.Count - 1; i++)
            {
                var loLat = Math.Min(pRows[i][0], pRows[i + 1][0]);
                var hiLat = Math.Max(pRows[i][0], pRows[i + 1][0]);
                if (lat <= hiLat && lat >= loLat)
                {
                    a = pRows[i];
                    b = pRows[i + 1];
                    break;
                }
            }
        }
        var dlat = a[0] - b[0];
        // Beyond the end points frac leaves 0..1, so the end segments are extrapolated. A segment
        // with equal latitudes uses a's longitude. Example: a=(47,7), b=(46,8), lat 46.5 gives
        // frac 0.5 and a boundary longitude of 7.5.
        var frac = Math.Abs(dlat) < 1e-9 ? 0.0 : (a[0] - lat) / dlat;
        var bLon = a[1] + frac * (b[1] - a[1]);
        // A position exactly on the line counts as east.
        return lon < bLon;
    }

    /// <summary>FIS unit for the geographic side.</summary>
    public FisUnit FisFor(double lat, double lon) => IsWest(lat, lon) ? West : East;

    /// <summary>
    /// The ALPS RADAR code germane to this FIS's side of the boundary; null
    /// when no ALPS radar spec is configured.
    /// </summary>
    public string? AlpsRadarFor(double lat, double lon)
        => AlpsRadar is null ? null : (IsWest(lat, lon) ? AlpsRadar.West : AlpsRadar.East);

    /// <summary>
    /// Threshold flight level: alpine AD/heliport (130 FL default) vs
    /// plateau/lowland (100 FL default).
    /// </summary>
    public int AlpsThresholdFl(bool alpine)
    {
        var t = AlpsRadar?.ThresholdFl;
        if (t is null) return alpine ? 130 : 100;
        // A missing key falls back to the same defaults.
        return alpine
            ? t.GetValueOrDefault("alps", 130)
            : t.GetValueOrDefault("plateau", 100);
    }
}
