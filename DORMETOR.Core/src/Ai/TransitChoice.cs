namespace DORMETOR.Core.Ai;

/// <summary>Which of an airspace's possibly-two transits this air-plane is
/// flying, and in which direction. Vertices are rounded to 5 dp.</summary>
public sealed record TransitChoice(string Icao, TransitRoute Route, bool Forward,
    TransitPoint Entry, TransitPoint Exit, bool EntryPassed)
{
    /// <summary>Points in flight order, entry first.</summary>
    public IReadOnlyList<TransitPoint> Ordered => Forward
        ? Route.Points ?? new List<TransitPoint>()
        : (Route.Points ?? new List<TransitPoint>()).AsEnumerable().Reverse().ToList();

    /// <summary>The fixed vertices as [lon,lat], entry first, 5 dp.</summary>
    public IReadOnlyList<double[]> Path => Ordered
        .Select(p => new[] { Math.Round(p.Lon, 5), Math.Round(p.Lat, 5) }).ToList();
}
