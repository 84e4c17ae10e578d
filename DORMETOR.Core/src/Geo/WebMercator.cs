/*
 * Converts between latitude/longitude and Web-Mercator slippy-map tile indices at a given zoom,
 * and counts the tiles covering a bounding box. TileCount reuses LatLonToTile on two opposite
 * corners of the box.
 */
namespace DORMETOR.Core.Geo;

/// <summary>Web-Mercator Slippy-Map Tiles (z/x/y) — geteilte Mathematik für Kachel-Umrechnung
/// und Kachel-Zählung.</summary>
public static class WebMercator
{
    /// <summary>Web-Mercator ist bei ±85.05112878° abgeschnitten (= atan(sinh π)).</summary>
    public const double MaxLatitude = 85.05112878;

    public static (int x, int y) LatLonToTile(double lat, double lon, int zoom)
    {
        // Clamping keeps tan and cos finite near the poles, so y stays on the grid.
        lat = Math.Clamp(lat, -MaxLatitude, MaxLatitude);
        // There are n tiles per axis; zoom 3 gives 8.
        var n = 1 << zoom;
        var x = (int)Math.Floor((lon + 180.0) / 360.0 * n);
        var lr = GeoMath.ToRadians(lat);
        var y = (int)Math.Floor((1.0 - Math.Log(Math.Tan(lr) + 1.0 / Math.Cos(lr)) / Math.PI) / 2.0 * n);
        // Longitude 180 gives x = n, one past the last column, so the clamp pulls it back to n -
        // 1.
        return (Math.Clamp(x, 0, n - 1), Math.Clamp(y, 0, n - 1));
    }

    public static (double lat, double lon) TileToLatLon(int x, int y, int zoom)
    {
        var n = 1 << zoom;
        var lon = x / (double)n * 360.0 - 180.0;
        // Returns the tile's north-west corner; y = 0 gives the northern cutoff.
        var lat = GeoMath.ToDegrees(Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * y / n))));
        return (lat, lon);
    }

    /// <summary>Anzahl Tiles im Bounding-Box.</summary>
    public static long TileCount(double south, double west, double north, double east, int zoom)
    {
        // North pairs with min y because rows grow southward; the whole world at zoom 1 gives 2 ×
        // 2 = 4 tiles.
        var (minX, minY) = LatLonToTile(north, west, zoom);
        var (maxX, maxY) = LatLonToTile(south, east, zoom);
        return (long)(maxX - minX + 1) * (maxY - minY + 1);
    }
}
