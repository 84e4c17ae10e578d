using System.Collections.Concurrent;
using PDFtoImage;
using SkiaSharp;
using Conv = PDFtoImage.Conversion;

namespace DORMETOR.Core.Aerodromes;

/// <summary>
/// Render a single page of a downloaded PDF to PNG, cached on disk. The cache key combines
/// the file name, its length and its last write time with the page and dpi, so a changed
/// file renders afresh.
/// </summary>
/// <remarks>
/// PdfPig has no pure-.NET renderer; this goes through Pdfium. The native pdfium
/// library is downloaded by NuGet at build time — a deployment that mirrors packages has to
/// make sure `runtimes/{rid}/native/pdfium.*` lands in the graph's native tree, or rendering
/// fails at first call with <c>DllNotFoundException</c> rather than at startup.
/// </remarks>
public sealed class PdfPageRenderer
{
    private readonly string _cacheDir;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public PdfPageRenderer(string cacheDir)
    {
        _cacheDir = cacheDir;
        Directory.CreateDirectory(cacheDir);
    }

    public static int PageCount(string pdfPath)
    {
        using var fs = File.OpenRead(pdfPath);
        return Conv.GetPageCount(fs);
    }

    public async Task<byte[]> RenderAsync(string pdfPath, int page, int dpi, CancellationToken ct)
    {
        // Clamped to 50–300, so a request at 600 dpi is served and cached as "p1-300.png".
        dpi = Math.Clamp(dpi, 50, 300);
        var info = new FileInfo(pdfPath);
        // Example key: "chart-48213-8dc1a2b3c4d5e6f". Rewriting the file changes its length or
        // time, so the old renders are no longer found.
        var docKey = $"{Path.GetFileNameWithoutExtension(pdfPath)}-{info.Length}-{info.LastWriteTimeUtc.Ticks:x}";
        var dir = Path.Combine(_cacheDir, docKey);
        var file = Path.Combine(dir, $"p{page}-{dpi}.png");

        // Cache hits are served without taking the per-page gate.
        if (File.Exists(file)) return await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false);

        // One gate per output file, so concurrent requests for the same page render it once. The
        // second check after waiting picks up the first caller's result.
        var gate = _locks.GetOrAdd(file, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (File.Exists(file)) return await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false);
            Directory.CreateDirectory(dir);

            byte[] bytes;
            await using (var fs = File.OpenRead(pdfPath))
            {
                using var ms = new MemoryStream();
                // Pages are 1-based here, but PDFtoImage expects a 0-based index.
                Conv.SavePng(ms, fs, page - 1, options: new RenderOptions(Dpi: dpi));
                bytes = ms.ToArray();
            }

            // The PNG is written under a temporary name and then moved, so a reader never finds a
            // half-written file at the final name.
            var tmp = file + ".part";
            await File.WriteAllBytesAsync(tmp, bytes, ct).ConfigureAwait(false);
            File.Move(tmp, file, overwrite: true);
            return bytes;
        }
        finally
        {
            gate.Release();
            // The gate is dropped after each render so the dictionary does not keep one entry per
            // page ever rendered.
            _locks.TryRemove(file, out _);
        }
    }
}
