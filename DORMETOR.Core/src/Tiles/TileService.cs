using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Tiles;

/// <summary>
/// Disk-cached proxy for the terminal map tiles. Tiles are immutable per (layer,z,x,y), so
/// cache forever beside the data dir; identical cold requests coalesce into one upstream
/// fetch. Tiles already present in the cache directory are served from local disk.
/// </summary>
public sealed class TileService
{
    public static readonly IReadOnlyList<TileLayer> Layers = new[]
    {
        new TileLayer("icao", "ICAO chart 1:500 000", "ch.bazl.luftfahrtkarten-icao", "png", 12, "© swisstopo / BAZL"),
        new TileLayer("glider", "Glider chart 1:300 000", "ch.bazl.segelflugkarte", "png", 12, "© swisstopo / BAZL"),
        new TileLayer("topo", "swisstopo map", "ch.swisstopo.pixelkarte-farbe", "jpeg", 18, "© swisstopo"),
        new TileLayer("ortho", "swissimage orthophoto", "ch.swisstopo.swissimage", "jpeg", 20, "© swisstopo"),
        // Terrain elevation: Terrarium-encoded PNGs (height = R*256 + G + B/256 - 32768 metres).
        new TileLayer("dem", "Terrain elevation", "", "png", 15, "Terrain: Mapzen / AWS Open Data",
            "https://s3.amazonaws.com/elevation-tiles-prod/terrarium/{z}/{x}/{y}.png"),
    };

    private readonly string _cacheDir;
    private readonly HttpClient _http;
    private readonly ILogger _log;
    /// <summary>
    /// Keyed by cache path: concurrent misses for one tile share one fetch task, and the entry is
    /// dropped once that fetch completes.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<byte[]?>> _inflight = new();
    /// <summary>
    /// Public fields rather than properties so Interlocked can update them by ref.
    /// </summary>
    public long CacheHits;
    public long CacheMisses;
    public long UpstreamErrors;

    // ---- size cap / pruning -------------------------------------------------
    /// <summary>
    /// Upper bound on the DISK cache size (bytes); 0 = unlimited. Past
    /// <see cref="MaxCacheBytes"/> the oldest-by-last-access tiles are deleted (≈10% headroom).
    /// Pruning runs in the background every ~64 MB written, only one prune runs at a time.
    /// </summary>
    public long MaxCacheBytes { get; set; }

    /// <summary>How many cached bytes may be written between two prune checks. Settable so a
    /// test can force a prune after writing little.</summary>
    public long PruneCheckBytes { get; set; } = 64L * 1024 * 1024;

    /// <summary>
    /// Bytes written since the last prune; reset to 0 when a prune finishes.
    /// </summary>
    private long _writtenSincePrune;
    /// <summary>
    /// 0 or 1, taken by CompareExchange so at most one prune runs at a time.
    /// </summary>
    private int _pruning;

    /// <summary>Tiles deleted by pruning since startup (diagnostics).</summary>
    public long PrunedFiles;

    public TileService(string cacheDir, HttpClient? http = null, ILogger? log = null)
    {
        _cacheDir = cacheDir;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // A caller-supplied client keeps its own User-Agent; one is added only if missing.
        if (!_http.DefaultRequestHeaders.Contains("User-Agent"))
            _http.DefaultRequestHeaders.Add("User-Agent", "DORMETOR/0.1 (+https://www.telvimex.example)");
        _log = log ?? NullLogger.Instance;
        Directory.CreateDirectory(_cacheDir);
    }

    public static TileLayer? FindLayer(string id)
        => Layers.FirstOrDefault(l => l.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Cache path of one tile: {layer}/{z}/{x}/{y}.{format} under the cache directory.</summary>
    public string CachePath(TileLayer layer, int z, int x, int y)
        => Path.Combine(_cacheDir, layer.Id, z.ToString(), x.ToString(), $"{y}.{layer.Format}");

    /// <summary>
    /// The tile bytes: local cache first, then the layer's upstream URL. null when the tile
    /// is out of range or both fail (no network, not cached).
    /// </summary>
    public Task<byte[]?> GetTileAsync(TileLayer layer, int z, int x, int y, CancellationToken ct)
    {
        // At zoom z the grid is 2^z by 2^z cells, e.g. z=3 allows x and y in 0..7. Out-of-range
        // requests return null without touching disk or network.
        if (z < 0 || z > layer.MaxZoom || x < 0 || y < 0 || x >= (1 << z) || y >= (1 << z))
            return Task.FromResult<byte[]?>(null);
        var path = CachePath(layer, z, x, y);
        if (File.Exists(path))
        {
            Interlocked.Increment(ref CacheHits);
            return File.ReadAllBytesAsync(path, ct);
        }
        // The token cancels only this caller's continuation, not the shared fetch, so one
        // cancelled caller does not abort the others. Removing the entry afterwards lets a failed
        // tile be retried on the next request.
        return _inflight.GetOrAdd(path, _ => FetchAndStoreAsync(layer, z, x, y, path))
                        .ContinueWith(t => { _inflight.TryRemove(path, out _); return t.Result; }, ct);
    }

    /// <summary>
    /// Takes no token because the task is shared by every caller waiting on the same tile.
    /// </summary>
    private async Task<byte[]?> FetchAndStoreAsync(TileLayer layer, int z, int x, int y, string path)
    {
        Interlocked.Increment(ref CacheMisses);
        try
        {
            using var resp = await _http.GetAsync(layer.UpstreamUrl(z, x, y)).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // 404/400 are normal for outside-coverage cells; not counted as errors.
                if (resp.StatusCode != System.Net.HttpStatusCode.NotFound && resp.StatusCode != System.Net.HttpStatusCode.BadRequest)
                    Interlocked.Increment(ref UpstreamErrors);
                _log.LogDebug("tile {Layer} {Z}/{X}/{Y}: upstream {Status}", layer.Id, z, x, y, (int)resp.StatusCode);
                return null;
            }
            var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // An empty body is not cached, so the tile is fetched again next time.
            if (bytes.Length == 0)
                return null;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written to a .part file and then moved, so File.Exists on the tile path only ever
            // sees a complete file.
            var tmp = path + ".part";
            await File.WriteAllBytesAsync(tmp, bytes).ConfigureAwait(false);
            File.Move(tmp, path, overwrite: true);
            // Prune lazily: only when a prune is due (enough bytes written AND the cap set) and
            // none is already running. Out of the response path — the tile goes out immediately.
            if (MaxCacheBytes > 0 && Interlocked.Add(ref _writtenSincePrune, bytes.Length) >= PruneCheckBytes
                && Interlocked.CompareExchange(ref _pruning, 1, 0) == 0)
            {
                _ = Task.Run(() =>
                {
                    // The flag and counter are reset in finally, so a failing prune does not block
                    // all later prunes.
                    try { Prune(); }
                    finally { Volatile.Write(ref _writtenSincePrune, 0); Volatile.Write(ref _pruning, 0); }
                });
            }
            return bytes;
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref UpstreamErrors);
            _log.LogDebug(ex, "tile {Layer} {Z}/{X}/{Y} fetch failed", layer.Id, z, x, y);
            return null;
        }
    }

    /// <summary>
    /// When the disk cache is over the cap: deletes the files of the cache directory least
    /// recently used (later of LastAccessTimeUtc and LastWriteTimeUtc) first until the sum
    /// is ≤ 90% of the cap. Returns the number of files deleted.
    /// </summary>
    public int Prune()
    {
        if (MaxCacheBytes <= 0 || !Directory.Exists(_cacheDir))
            return 0;
        var files = new List<(string Path, long Size, DateTime LastUsed)>();
        long total = 0;
        foreach (var f in Directory.EnumerateFiles(_cacheDir, "*", SearchOption.AllDirectories))
        {
            try
            {
                var fi = new FileInfo(f);
                // Write time is the floor because access times are not updated on every file
                // system.
                var last = fi.LastAccessTimeUtc > fi.LastWriteTimeUtc ? fi.LastAccessTimeUtc : fi.LastWriteTimeUtc;
                files.Add((f, fi.Length, last));
                total += fi.Length;
            }
            catch { }
        }
        if (total <= MaxCacheBytes)
            return 0;
        // Example: a cap of 1000 MB prunes down to 900 MB, so the next prune is not due right
        // away.
        var target = MaxCacheBytes * 9 / 10; // ≈10% headroom
        int deleted = 0;
        foreach (var f in files.OrderBy(x => x.LastUsed))
        {
            if (total <= target)
                break;
            // Size is subtracted only after a successful delete, so a locked file still counts
            // toward the total.
            try { File.Delete(f.Path); total -= f.Size; deleted++; }
            catch { }
        }
        Interlocked.Add(ref PrunedFiles, deleted);
        _log.LogInformation("tile cache pruned: {Deleted} tiles deleted, {Mb} MB kept (cap {Cap} MB)",
            deleted, total / (1024 * 1024), MaxCacheBytes / (1024 * 1024));
        return deleted;
    }

    /// <summary>File count + total bytes of the disk cache (diagnostics, cache-info).</summary>
    public (long Tiles, long Bytes) CacheStats()
    {
        long n = 0, b = 0;
        if (!Directory.Exists(_cacheDir))
            return (0, 0);
        foreach (var f in Directory.EnumerateFiles(_cacheDir, "*", SearchOption.AllDirectories))
        {
            n++;
            // Unreadable files still count as tiles but add no bytes; .part files are counted too.
            try { b += new FileInfo(f).Length; } catch { }
        }
        return (n, b);
    }
}
