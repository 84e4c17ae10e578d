/*
 * Checks three parts of the aerodrome and map code against files written into fresh temporary
 * folders. The first test places a downloaded VAC PDF into its aerodrome folder and writes the
 * extra and points JSON beside it. It then checks what AerodromeIndex derives from these files and
 * renders the PDF's one page to PNG. The second groups eVFR files into editions around a fixed day
 * and parses a dumped page listing. The third writes one single-colour PNG tile into the tile
 * cache, behind an HTTP handler that answers every request with 404, and checks the elevations
 * TerrainService decodes from it.
 */
using System.Net;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Tiles;
using SkiaSharp;

namespace DORMETOR.Tests;

public class AerodromesTests
{
    [Fact]
    public async Task AerodromesFolder_IsIndexed_FoundByIcao_AndAPageRendered()
    {
        var root = Directory.CreateTempSubdirectory("dormetor-").FullName;
        // Placed the way a Skybriefing download places it.
        var pdf = EvfrFiles.Place("downloads/lszh_vac.pdf", root, icao => icao + " Zürich")!;
        Assert.Equal(Path.Combine(root, "LSZH Zürich", "LSZH_VAC.pdf"), pdf);
        // A file name that leads to no aerodrome gives null, so the file is not placed.
        Assert.Null(EvfrFiles.Place("eVFRM_250821.pdf", root, icao => icao));
        Directory.CreateDirectory(Path.GetDirectoryName(pdf)!);
        File.WriteAllBytes(pdf, DORMETOR.Stubs.SkybriefingStub.Pdf("LSZH VAC", "Zurich"));
        File.WriteAllText(Path.Combine(root, "LSZH Zürich", AerodromeIndex.ExtraFileName), """
            { "elevationFt": 1416, "arp": [47.4647, 8.5492],
              "runways": [ { "id": "10", "trueDeg": 95 }, { "id": "28", "trueDeg": 275 } ],
              "circuit": [ { "altitudeFt": 2500 } ],
              "frequencies": { "TWR": ["118.100", "118.105"], "source": "ZURICH APPROACH (APP) 120.750, 124.700 MHz (Zurich INFO)" } }
            """);
        File.WriteAllText(Path.Combine(root, "LSZH Zürich", AerodromeIndex.PointsFileName), """
            { "points": [ { "name": "E", "fullName": "ECHO", "lat": 47.43, "lon": 8.70 } ], "routes": [], "notes": [] }
            """);

        var index = new AerodromeIndex(root);

        Assert.StartsWith("1 aerodrome (1 documents", index.LastMessage);
        var a = index.Find("lszh")!;
        // The name comes from the folder name with its ICAO prefix removed, and the elevation
        // comes from elevationFt in the extra file.
        Assert.Equal(("Zürich", 1416.0, "LSZH Zürich"), (a.Name, a.ElevationFt, index.ShippedNameFor("LSZH")));
        var doc = Assert.Single(a.Documents);
        Assert.Equal(("vac", 1), (doc.Id, doc.Pages));
        // TWR takes the first of its two listed values, and APP takes the first number after
        // "(APP)" in the source text.
        Assert.Equal(("118.100", "120.750"), (index.FrequencyTable("LSZH")["TWR"], index.FrequencyTable("LSZH")["APP"]));
        Assert.Equal(["118.105"], index.AlternateFrequencies("LSZH", "TWR"));
        Assert.False(index.FrequencyTable("LSZH").ContainsKey("INFO"));    // a neighbouring unit's INFO
        Assert.Equal("LSZH", index.FindReportingPoint("echo", "LSZH")!.Icao);
        Assert.Same(a, index.Nearest(47.5, 8.5).First().Aerodrome);
        // The wind from 280° at 10 kt lies 5° off runway 28 (275°) and 175° off runway 10 (95°),
        // so 275 is chosen.
        Assert.Equal(275, index.RunwayHeadingFor("LSZH", 100, 280, 10));    // into the wind
        // With no wind, 95 is picked because it lies 5° from the aircraft's heading of 100, while
        // 275 lies 175° away.
        Assert.Equal(95, index.RunwayHeadingFor("LSZH", 100, 280, 0));      // calm: the way it comes

        var png = await new PdfPageRenderer(Path.Combine(root, ".cache")).RenderAsync(Path.Combine(a.Folder, doc.FileName), 1, 72, CancellationToken.None);
        using var bitmap = SKBitmap.Decode(png);
        // At 72 dpi each PDF point becomes one pixel, so the bitmap's size equals the page size in
        // points.
        Assert.Equal((595, 842), (bitmap.Width, bitmap.Height));
    }

    [Fact]
    public void EvfrListing_GroupsFilesIntoEditions()
    {
        EvfrFile F(string name, DateOnly? date, string? section = null) => new("https://x.example/" + name, name, name, section, date, false);
        var sets = EvfrListing.GroupIntoSets(
            [F("a_250710.pdf", new(2025, 7, 10)), F("b_250821.pdf", new(2025, 8, 21)), F("c_250821.pdf", new(2025, 8, 21)),
             F("d_251002.pdf", new(2025, 10, 2)), F("old.pdf", null, "Archive"), F("x.pdf", null, "Misc")],
            new DateOnly(2025, 9, 1));
        // With 1 September 2025 as the day, 10 July is previous, 21 August is current and 2
        // October is future. The two undated files are classed by their section: Archive gives
        // previous and Misc gives unknown.
        Assert.Equal(["previous", "current", "future", "previous", "unknown"], sets.Select(s => s.Kind));
        Assert.Equal(2, sets.Single(s => s.IsCurrent).Files.Count);

        // On the rendered page a button without a date takes the edition heading above it.
        EvfrUiElement E(int order, string classes, string text, string? href = null) => new(order, "0/" + order, "div", classes, text, null, href, true, "Manual");
        var listing = EvfrUiListing.Parse(new EvfrUiDump("https://x.example/evfr-manual", "", DateTime.UtcNow, "", ["Manual"],
            [E(0, "v-tabsheet-tabitem", "Manual"), E(1, "v-label", "AIRAC 21 AUG 2025"), E(2, "v-button", "Download AD charts", "/docs/charts")]),
            new DateOnly(2025, 9, 1));
        var file = Assert.Single(listing.Files);
        // The button has no date of its own, so it takes 21 August 2025 and its section text from
        // the label just above it.
        Assert.Equal((new DateOnly(2025, 8, 21), "AIRAC 21 AUG 2025", "0/2"), (file.Date, file.Section, file.Selector));
        Assert.True(Assert.Single(listing.Sets).IsCurrent);
    }

    private sealed class NotFound : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task Terrain_IsDecodedFromACachedTerrariumTile()
    {
        // Because the handler returns 404 for everything, only tiles already in the cache can give
        // an elevation.
        var tiles = new TileService(Directory.CreateTempSubdirectory("dormetor-").FullName, new HttpClient(new NotFound()));
        var (x, y) = WebMercator.LatLonToTile(46.5, 7.5, TerrainService.DefaultZoom);
        var path = tiles.CachePath(TileService.FindLayer("dem")!, TerrainService.DefaultZoom, x, y);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var bitmap = new SKBitmap(256, 256))
        {
            bitmap.Erase(new SKColor(128, 100, 128));                      // 128*256 + 100 + 0.5 - 32768 = 100.5 m
            File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        var terrain = new TerrainService(tiles);

        // 100.5 m divided by 0.3048 is about 329.72 ft, and the comparison uses 3 decimal places.
        Assert.Equal(100.5 / 0.3048, terrain.ElevationFt(46.5, 7.5)!.Value, 3);
        Assert.Equal(100.5, await terrain.MaxElevationMAsync([(46.5, 7.5), (46.5001, 7.5001)], 1.0, CancellationToken.None));
        // Both points fall in the same tile, so it is decoded only once and then reused.
        Assert.Equal(1, terrain.DecodedTiles);
        // Nothing is cached near 10°, 10°, and the download fails with 404, so the result is null.
        Assert.Null(await terrain.ElevationMAsync(10, 10, CancellationToken.None));   // not cached, not served
    }
}
