// Stand-in for the map data DORMETOR fetches, at the same paths as the real hosts so only the host changes:
//   swisstopo WMTS tiles   (wmts.geo.admin.ch)  GET /1.0.0/{layer}/default/current/3857/{z}/{x}/{y}.{png|jpeg}
//   Terrarium DEM tiles    (s3.amazonaws.com)   GET /elevation-tiles-prod/terrarium/{z}/{x}/{y}.png
//   geo.admin identify     (api3.geo.admin.ch)  GET /rest/services/api/MapServer/identify?geometry=…&layers=all:…
//   BAZL aircraft register (app02.bazl.admin.ch) POST /web/bazl-backend/lfr {"criteria":{"registration":…}}
// Tiles are drawn here (PNG, also for the jpeg layers: browsers read the bytes): relief of a generated terrain
// (one smooth hill, the Weissenstein north of Grenchen, on a 430 m plain), a tile grid and a mark on LSZG. The DEM
// encodes that terrain (R*256 + G + B/256 - 32768 m). Identify answers the few airspaces around LSZG Grenchen below
// that meet the request's envelope and layers; the register, its entries whose registration starts with the query.
// Start: dotnet run --project stubs -- maps [--port 8705]
// DORMETOR: the tile, DEM, identify and register base URLs = http://127.0.0.1:8705 (see README)
using System.IO.Compression;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Stubs;

public static class MapDataStub
{
    public const int DefaultPort = 8705;

    /// <summary>The airspaces: layer, properties as the BAZL layers give them, and the outer ring (lon, lat).</summary>
    static readonly (string Layer, string Type, string Designator, string Name, double Lower, string LowerRef, double Upper, string UpperRef, double[] Box)[] Airspaces =
    [
        ("ch.bazl.luftraeume-kontrollzonen", "CTR", "LSZG", "GRENCHEN CTR", 0, "AGL", 4500, "AMSL", [7.30, 47.14, 7.55, 47.23]),
        ("ch.bazl.luftraeume-nahkontrollbezirke", "TMA", "LSZB", "BERN TMA 1", 4500, "AMSL", 100, "FL", [7.25, 46.85, 7.75, 47.12]),
        ("ch.bazl.luftraeume-kontrollbezirke", "CTA", "LSAZ", "ZURICH CTA", 7500, "AMSL", 195, "FL", [7.00, 46.90, 9.50, 47.80]),
        ("ch.bazl.luftraeume-fluginformationszonen", "FIZ", "LSZP", "BIEL-KAPPELEN FIZ", 0, "AGL", 2000, "AGL", [7.22, 47.05, 7.33, 47.11]),
    ];

    /// <summary>The register: registration, ICAO type, model, manufacturer.</summary>
    static readonly (string Registration, string IcaoCode, string Model, string Manufacturer)[] Register =
    [
        ("HB-ABC", "C172", "172S", "Textron Aviation Inc."),
        ("HB-ABD", "P28A", "PA-28-181", "Piper Aircraft, Inc."),
        ("HB-KLM", "DR40", "DR 400/180", "Robin Aircraft"),
        ("HB-XPL", "C152", "152", "Cessna Aircraft Company"),
        ("HB-MSF", "SR22", "SR22", "Cirrus Design Corporation"),
    ];

    public static async Task RunAsync(string[] args, CancellationToken ct)
    {
        string? Opt(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var app = await StartAsync(int.Parse(Opt("--port") ?? DefaultPort.ToString()));
        Console.WriteLine($"map data stand-in: {app.Urls.First()} (WMTS, terrarium, identify, register)");
        await app.WaitForShutdownAsync(ct);
    }

    public static async Task<WebApplication> StartAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();

        app.MapGet("/1.0.0/{layer}/default/current/3857/{z:int}/{x:int}/{file}", (string layer, int z, int x, string file) =>
        {
            if (!int.TryParse(Path.GetFileNameWithoutExtension(file), out var y) || !Valid(z, x, y) || !layer.StartsWith("ch.")) return Results.NotFound();
            // A colour of its own per layer, shaded by the terrain.
            var tint = (byte)(layer.Aggregate(0, (h, c) => h * 31 + c) & 0x3F);
            var (gx, gy) = Pixel(47.1816, 7.4172, z);
            return Results.Bytes(Png((px, py) =>
            {
                var (lat, lon) = LatLon(z, x * 256 + px + 0.5, y * 256 + py + 0.5);
                var shade = 1 - Math.Clamp((Height(lat, lon) - 430) / 1200, 0, 1) * 0.45;
                if (px == 0 || py == 0) return (120, 120, 120);
                if (Math.Abs(x * 256 + px - gx) + Math.Abs(y * 256 + py - gy) < 6) return (220, 30, 30);
                return ((int)((190 + tint) * shade), (int)(225 * shade), (int)((200 - tint) * shade));
            }), "image/png");
        });
        app.MapGet("/elevation-tiles-prod/terrarium/{z:int}/{x:int}/{file}", (int z, int x, string file) =>
        {
            if (!int.TryParse(Path.GetFileNameWithoutExtension(file), out var y) || !Valid(z, x, y)) return Results.NotFound();
            return Results.Bytes(Png((px, py) =>
            {
                var (lat, lon) = LatLon(z, x * 256 + px + 0.5, y * 256 + py + 0.5);
                var v = Height(lat, lon) + 32768;
                return ((int)(v / 256), (int)v % 256, (int)((v - Math.Floor(v)) * 256));
            }), "image/png");
        });
        app.MapGet("/rest/services/api/MapServer/identify", (HttpRequest r) =>
        {
            var env = r.Query["geometry"].ToString().Split(',').Select(s => double.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray();
            if (env.Length != 4 || env.Any(double.IsNaN)) return Results.Json(new { error = new { code = 400, message = "geometry: minx,miny,maxx,maxy expected" } }, statusCode: 400);
            var layers = r.Query["layers"].ToString().Split(':', 2).Last().Split(',');
            var limit = int.TryParse(r.Query["limit"], out var l) ? l : 50;
            var results = Airspaces.Select((a, i) => (a, i))
                .Where(x => layers.Contains(x.a.Layer) && x.a.Box[0] <= env[2] && x.a.Box[2] >= env[0] && x.a.Box[1] <= env[3] && x.a.Box[3] >= env[1])
                .Take(limit).Select(x => new JsonObject
                {
                    ["layerBodId"] = x.a.Layer, ["layerName"] = x.a.Layer, ["featureId"] = x.i + 1, ["id"] = x.i + 1, ["type"] = "Feature",
                    ["geometry"] = new JsonObject
                    {
                        ["type"] = "Polygon",
                        ["coordinates"] = new JsonArray(new JsonArray(
                            new[] { (0, 1), (2, 1), (2, 3), (0, 3), (0, 1) }.Select(c => (JsonNode)new JsonArray(x.a.Box[c.Item1], x.a.Box[c.Item2])).ToArray())),
                    },
                    ["properties"] = new JsonObject
                    {
                        ["type"] = x.a.Type, ["designator"] = x.a.Designator, ["name"] = x.a.Name,
                        ["loli_value"] = x.a.Lower, ["loli_type"] = x.a.LowerRef, ["upli_value"] = x.a.Upper, ["upli_type"] = x.a.UpperRef,
                    },
                });
            return Results.Json(new { results });
        });
        app.MapPost("/web/bazl-backend/lfr", async (HttpRequest r) =>
        {
            var body = await JsonNode.ParseAsync(r.Body);
            var q = (body?["criteria"]?["registration"]?.GetValue<string>() ?? "").Replace("-", "").Trim().ToUpperInvariant();
            if (q.Length == 0) return Results.Json(Array.Empty<object>());
            return Results.Json(Register.Where(e => e.Registration.Replace("-", "").StartsWith(q)).Select(e => new
            {
                registration = e.Registration, icaoCode = e.IcaoCode, aircraftModelType = e.Model, manufacturer = e.Manufacturer, aircraftStatus = "registered",
            }));
        });
        await app.StartAsync();
        return app;
    }

    static bool Valid(int z, int x, int y) => z is >= 0 and <= 22 && x >= 0 && y >= 0 && x < 1 << z && y < 1 << z;

    /// <summary>The generated terrain in metres: a 430 m plain and a hill rising to 1280 m at 47.25 N 7.50 E.</summary>
    public static double Height(double lat, double lon)
    {
        var dy = (lat - 47.25) * 111.2;
        var dx = (lon - 7.50) * 111.2 * Math.Cos(lat * Math.PI / 180);
        return 430 + 850 * Math.Exp(-(dx * dx + dy * dy) / (2 * 3.0 * 3.0));
    }

    /// <summary>Web Mercator: the latitude and longitude of a global pixel position at zoom <paramref name="z"/>.</summary>
    static (double Lat, double Lon) LatLon(int z, double gx, double gy)
    {
        var n = 256.0 * (1 << z);
        return (Math.Atan(Math.Sinh(Math.PI * (1 - 2 * gy / n))) * 180 / Math.PI, gx / n * 360 - 180);
    }

    static (double X, double Y) Pixel(double lat, double lon, int z)
    {
        var n = 256.0 * (1 << z);
        var s = Math.Sin(lat * Math.PI / 180);
        return ((lon + 180) / 360 * n, (0.5 - Math.Log((1 + s) / (1 - s)) / (4 * Math.PI)) * n);
    }

    /// <summary>A 256×256 RGB PNG: signature, IHDR, one zlib IDAT of filter-0 rows, IEND.</summary>
    public static byte[] Png(Func<int, int, (int R, int G, int B)> pixel)
    {
        const int size = 256;
        var raw = new byte[size * (1 + size * 3)];
        for (int y = 0, i = 0; y < size; y++)
        {
            raw[i++] = 0;
            for (int x = 0; x < size; x++)
            {
                var (r, g, b) = pixel(x, y);
                raw[i++] = (byte)Math.Clamp(r, 0, 255); raw[i++] = (byte)Math.Clamp(g, 0, 255); raw[i++] = (byte)Math.Clamp(b, 0, 255);
            }
        }
        using var data = new MemoryStream();
        using (var z = new ZLibStream(data, CompressionLevel.Fastest, true)) z.Write(raw);
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        void Chunk(string type, byte[] body)
        {
            var head = new byte[8];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, body.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            png.Write(head);
            png.Write(body);
            var crc = 0xFFFFFFFFu;
            foreach (var part in new[] { head[4..], body })
                foreach (var b in part)
                {
                    crc ^= b;
                    for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            var tail = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(tail, ~crc);
            png.Write(tail);
        }
        var ihdr = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, size);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), size);
        ihdr[8] = 8; ihdr[9] = 2;
        Chunk("IHDR", ihdr);
        Chunk("IDAT", data.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }
}
