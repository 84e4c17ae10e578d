using System.Globalization;
using DORMETOR.Core.Aerodromes;

namespace DORMETOR.App.Hosting;

/// <summary>One hit of the place search: an aerodrome (with its ICAO code) or a reporting point.</summary>
public sealed record Place(string Name, string Kind, string? Icao, double Lat, double Lon);

/// <summary>
/// The map's search box: aerodromes and reporting points of the loaded index, by name, full
/// name or ICAO code, ignoring case and accents ("zurich" finds "Zürich"). An exact code comes
/// first, then names that start with the text, then names that contain it.
/// </summary>
public sealed class PlaceSearch
{
    private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;
    private const CompareOptions Loose = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
    private readonly AerodromeIndex _aerodromes;

    public PlaceSearch(AerodromeIndex aerodromes) => _aerodromes = aerodromes;

    public Task<IReadOnlyList<Place>> SearchAsync(string q, CancellationToken ct, int max = 12)
    {
        var text = q.Trim();
        var hits = new List<(int Rank, Place Place)>();
        foreach (var a in _aerodromes.All.Where(a => a.HasPosition))
        {
            var rank = string.Equals(a.Icao, text, StringComparison.OrdinalIgnoreCase) ? 0 : Rank(text, a.Name, a.Icao);
            if (rank >= 0) hits.Add((rank, new Place(a.Name, "aerodrome", a.Icao, a.Lat, a.Lon)));
        }
        ct.ThrowIfCancellationRequested();
        // A point listed by several aerodromes' sets is offered once.
        foreach (var p in _aerodromes.AllReportingPoints.DistinctBy(p => (p.Name, Math.Round(p.Lat, 4), Math.Round(p.Lon, 4))))
        {
            var rank = Rank(text, p.Name, p.FullName);
            if (rank >= 0) hits.Add((rank, new Place(p.FullName ?? p.Name, p.Kind, null, p.Lat, p.Lon)));
        }
        IReadOnlyList<Place> list = hits.OrderBy(h => h.Rank).ThenBy(h => h.Place.Name, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, max)).Select(h => h.Place).ToList();
        return Task.FromResult(list);
    }

    /// <summary>1 when one of the names starts with the text, 2 when one contains it, -1 otherwise.</summary>
    private static int Rank(string text, params string?[] names)
    {
        var rank = -1;
        foreach (var n in names)
        {
            if (string.IsNullOrEmpty(n)) continue;
            if (Compare.IsPrefix(n, text, Loose)) return 1;
            if (Compare.IndexOf(n, text, Loose) >= 0) rank = 2;
        }
        return rank;
    }
}
