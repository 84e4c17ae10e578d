using System.Collections.Concurrent;
using DORMETOR.Core.Tiles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;

namespace DORMETOR.Core.Geo;

/// <summary>
/// Ground elevation from the Terrarium DEM tiles that <see cref="TileService"/> serves (layer <c>dem</c>): each PNG
/// pixel holds <c>R*256 + G + B/256 - 32768</c> metres. Tiles are read at one zoom and kept decoded in memory; the
/// synchronous <see cref="ElevationFt"/> answers from them (or from the tile cache on disk) and otherwise starts the
/// fetch and answers null until it is in.
/// </summary>
public sealed class TerrainService : ITerrain
{
    /// <summary>Zoom 11: about 55 m per pixel at Swiss latitudes.</summary>
    public const int DefaultZoom = 11;

    /// <summary>Decoded tiles kept in memory (256 KB each).</summary>
    public const int MaxTiles = 400;

    /// <summary>How long a tile that could not be had is not asked for again.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(5);

    private sealed record Tile(int Width, int Height, float[] Metres);

    private readonly TileService _tiles;
    private readonly TileLayer _layer;
    private readonly int _zoom;
    private readonly ILogger _log;
    private readonly ConcurrentDictionary<(int X, int Y), Tile> _decoded = new();
    private readonly ConcurrentDictionary<(int X, int Y), Task<Tile?>> _loading = new();
    private readonly ConcurrentDictionary<(int X, int Y), DateTime> _failed = new();

    public TerrainService(TileService tiles, ILogger? log = null, int zoom = DefaultZoom)
    {
        _tiles = tiles;
        _layer = TileService.FindLayer("dem") ?? throw new InvalidOperationException("no dem tile layer");
        _zoom = Math.Min(zoom, _layer.MaxZoom);
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>Tiles decoded and held in memory.</summary>
    public int DecodedTiles => _decoded.Count;

    /// <summary>Feet AMSL from the tiles at hand; null (and the tile fetched in the background) when not there yet.</summary>
    public double? ElevationFt(double lat, double lon)
    {
        var (key, px, py) = Locate(lat, lon);
        if (!_decoded.TryGetValue(key, out var tile))
        {
            var cached = _tiles.CachePath(_layer, _zoom, key.X, key.Y);
            tile = File.Exists(cached) ? Store(key, Decode(File.ReadAllBytes(cached))) : null;
            if (tile == null)
            {
                _ = LoadAsync(key);
                return null;
            }
        }
        return At(tile, px, py) is double m ? GeoMath.MetersToFeet(m) : null;
    }

    /// <summary>Metres AMSL, fetching the tile when needed; null when it cannot be had.</summary>
    public async Task<double?> ElevationMAsync(double lat, double lon, CancellationToken ct)
    {
        var (key, px, py) = Locate(lat, lon);
        var tile = _decoded.TryGetValue(key, out var t) ? t : await LoadAsync(key).WaitAsync(ct);
        return tile == null ? null : At(tile, px, py);
    }

    /// <summary>The highest ground (metres) along the legs between the points, sampled every <paramref name="stepNm"/>;
    /// null when none of it is known.</summary>
    public async Task<double?> MaxElevationMAsync(IReadOnlyList<(double lat, double lon)> points, double stepNm, CancellationToken ct)
    {
        double? max = null;
        for (var i = 0; i < points.Count; i++)
        {
            var (lat, lon) = points[i];
            var next = i + 1 < points.Count ? points[i + 1] : points[i];
            var legNm = GeoMath.DistanceNm(lat, lon, next.lat, next.lon);
            var steps = Math.Max(1, (int)Math.Ceiling(legNm / Math.Max(0.05, stepNm)));
            for (var s = 0; s < (i + 1 < points.Count ? steps : 1); s++)
            {
                var f = (double)s / steps;
                if (await ElevationMAsync(lat + (next.lat - lat) * f, lon + (next.lon - lon) * f, ct) is double m && (max is null || m > max))
                    max = m;
            }
        }
        return max;
    }

    /// <summary>Loads the tile under a position (and holds it decoded), so later synchronous reads find it.</summary>
    public async Task PrefetchAsync(double lat, double lon, CancellationToken ct)
    {
        var (key, _, _) = Locate(lat, lon);
        if (!_decoded.ContainsKey(key))
            await LoadAsync(key).WaitAsync(ct);
    }

    private ((int X, int Y) Key, double Px, double Py) Locate(double lat, double lon)
    {
        var n = 1 << _zoom;
        var fx = (lon + 180.0) / 360.0 * n;
        var lr = GeoMath.ToRadians(Math.Clamp(lat, -WebMercator.MaxLatitude, WebMercator.MaxLatitude));
        var fy = (1.0 - Math.Log(Math.Tan(lr) + 1.0 / Math.Cos(lr)) / Math.PI) / 2.0 * n;
        var (x, y) = WebMercator.LatLonToTile(lat, lon, _zoom);
        return ((x, y), fx - x, fy - y);
    }

    private static double? At(Tile tile, double px, double py)
    {
        var x = Math.Clamp((int)(px * tile.Width), 0, tile.Width - 1);
        var y = Math.Clamp((int)(py * tile.Height), 0, tile.Height - 1);
        var m = tile.Metres[y * tile.Width + x];
        return float.IsNaN(m) ? null : m;
    }

    /// <summary>One fetch per tile at a time; a tile that could not be had is not asked for again for <see cref="RetryAfter"/>.</summary>
    private Task<Tile?> LoadAsync((int X, int Y) key)
    {
        if (_failed.TryGetValue(key, out var at) && DateTime.UtcNow - at < RetryAfter)
            return Task.FromResult<Tile?>(null);
        var task = _loading.GetOrAdd(key, FetchAsync);
        // Dropped once done (only this task, not a newer one), so a later miss fetches again.
        _ = task.ContinueWith(t => _loading.TryRemove(new KeyValuePair<(int X, int Y), Task<Tile?>>(key, t)), TaskScheduler.Default);
        return task;
    }

    private async Task<Tile?> FetchAsync((int X, int Y) key)
    {
        try
        {
            var bytes = await _tiles.GetTileAsync(_layer, _zoom, key.X, key.Y, CancellationToken.None).ConfigureAwait(false);
            var tile = bytes == null ? null : Store(key, Decode(bytes));
            if (tile == null)
                _failed[key] = DateTime.UtcNow;
            return tile;
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "terrain: tile {Z}/{X}/{Y} not loaded", _zoom, key.X, key.Y);
            _failed[key] = DateTime.UtcNow;
            return null;
        }
    }

    private Tile? Store((int X, int Y) key, Tile? tile)
    {
        if (tile == null)
            return null;
        // Past the cap any held tile makes room; a route seldom comes back to the ones it left.
        while (_decoded.Count >= MaxTiles && _decoded.Keys.FirstOrDefault() is var old && _decoded.TryRemove(old, out _)) { }
        _decoded[key] = tile;
        return tile;
    }

    /// <summary>A Terrarium PNG as metres per pixel; null when the bytes are no image.</summary>
    private static Tile? Decode(byte[] png)
    {
        using var bitmap = SKBitmap.Decode(png);
        if (bitmap == null)
            return null;
        var pixels = bitmap.Pixels;
        var metres = new float[pixels.Length];
        for (var i = 0; i < pixels.Length; i++)
            metres[i] = pixels[i].Alpha == 0 ? float.NaN : pixels[i].Red * 256f + pixels[i].Green + pixels[i].Blue / 256f - 32768f;
        return new Tile(bitmap.Width, bitmap.Height, metres);
    }
}
