/*
 * Checks the airspace store and monitor: features are read from GeoJSON into airspaces with their
 * limits, the aircraft's position and track give the airspaces it is inside and the ones ahead, a
 * class table splits a CTA into lowland and alpine parts with extra FIS sectors, and a download
 * that times out falls back to the cached file. Box builds a closed rectangular polygon with lower
 * and upper limits, and Collection wraps features into a collection.
 */
using System.Globalization;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Model;

namespace DORMETOR.Tests;

public class AirspacesTests
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark in coordinates; the $$ raw string leaves
    /// single braces as JSON and interpolates {{…}}; the ring ends on its first corner to close it.
    /// </summary>
    private static string Box(string name, string designator, string type, double west, double south, double east, double north,
        double lo, string loType, double up, string upType) => string.Create(CultureInfo.InvariantCulture, $$"""
        {"type":"Feature","geometry":{"type":"Polygon","coordinates":[[[{{west}},{{south}}],[{{east}},{{south}}],[{{east}},{{north}}],[{{west}},{{north}}],[{{west}},{{south}}]]]},
         "properties":{"name":"{{name}}","designator":"{{designator}}","type":"{{type}}","loli_value":{{lo}},"loli_type":"{{loType}}","upli_value":{{up}},"upli_type":"{{upType}}"} }
        """);

    private static string Collection(params string[] features) => $$"""{"type":"FeatureCollection","features":[{{string.Join(",", features)}}]}""";

    [Fact]
    public void GeoJsonAirspaces_AreInsideAndAheadOfATrack()
    {
        var store = new AirspaceStore(Path.Combine(Directory.CreateTempSubdirectory("dormetor-").FullName, "airspaces.json"));
        store.Apply(Collection(
            Box("ZURICH CTR", "LSZH", "CTR", 8.4, 47.35, 8.7, 47.48, 0, "AGL", 3000, "AMSL"),
            Box("GRENCHEN CTR", "LSZG", "CTR", 8.5, 47.50, 8.6, 47.60, 0, "AGL", 4000, "AMSL"),
            Box("FAR TMA", "LSZB-TMA", "TMA", 7.0, 46.0, 7.1, 46.1, 1000, "AMSL", 95, "FL")));
        Assert.Equal(3, store.All.Count);
        // The upper limit 3000 AMSL reads "3000 ft", and 95 of type FL reads "FL95".
        Assert.Equal(LimitRef.Amsl, store.All[0].UpperRef);
        Assert.Equal("3000 ft", store.All[0].UpperText);
        Assert.Equal("FL95", store.All[2].UpperText);

        var monitor = new AirspaceMonitor(() => store.All);
        // At 47.45 N, 8.55 E the aircraft is in the Zurich box (47.35–47.48) and flies due north;
        // the Grenchen box starts at 47.50, 0.05° of latitude or about 3 NM ahead, hence the
        // 2.5–3.5 range.
        var state = new AircraftState
        {
            Latitude = 47.45, Longitude = 8.55, AltitudeMslFt = 2000, AltitudeAglFt = 600,
            TrackDeg = 0, HeadingTrueDeg = 0, GroundSpeedKt = 120,
        };
        var s = monitor.Evaluate(state);

        Assert.Equal("LSZH", Assert.Single(s.Inside).Designator);
        var ahead = Assert.Single(s.Ahead);
        Assert.Equal("LSZG", ahead.Designator);
        Assert.InRange(ahead.DistanceNm, 2.5, 3.5);
        Assert.DoesNotContain(s.Inside.Concat(s.Ahead), h => h.Designator == "LSZB-TMA");
    }

    [Fact]
    public void Classes_FollowTheTable_AndASplitCtaGetsItsAlpineSectors()
    {
        var store = new AirspaceStore(Path.Combine(Directory.CreateTempSubdirectory("dormetor-").FullName, "airspaces.json"));
        // LSAZ is class E with C above a split at FL100, or at FL130 in the alpine part.
        store.Classes.Load("""{ "LSAZ": { "class": "E", "classAbove": "C", "splitFl": 100, "alpineSplitFl": 130 } }""");
        store.Apply(Collection(
            Box("ZURICH TMA 2", "LSZH-2", "TMA", 8.3, 47.5, 8.4, 47.6, 2500, "AMSL", 95, "FL"),
            Box("ZURICH CTA", "LSAZ", "CTA", 8.5, 46.9, 8.9, 47.4, 5500, "AMSL", 195, "FL")));

        Assert.Equal("C", store.All.Single(a => a.Designator == "LSZH-2").Class);      // the unit's TMA entry
        var ctas = store.All.Where(a => a.Type == "CTA").ToList();
        // With standard pressure 1013.25 the lowland split at FL100 lies between 9000 and 11000
        // ft, and the alpine split at FL130 between 12000 and 14000 ft.
        Assert.Equal(2, ctas.Count);
        var lowland = ctas.Single(a => !a.Alpine);
        var alpine = ctas.Single(a => a.Alpine);
        Assert.Equal("ZURICH CTA ALPINE PART", alpine.Name);
        Assert.Equal(("E", "C"), (lowland.ClassAt(9000, 1013.25), lowland.ClassAt(11000, 1013.25)));
        Assert.Equal(("E", "C"), (alpine.ClassAt(12000, 1013.25), alpine.ClassAt(14000, 1013.25)));
        // Class E gives an advisory, class C an alert.
        Assert.Equal("advisory", lowland.SeverityAt(9000, 1013.25));
        Assert.Equal("alert", lowland.SeverityAt(11000, 1013.25));
        Assert.Equal(AirspaceStore.AlpsRadarFrequency, alpine.FrequencyAt(14000, 1013.25));

        // The split adds three FIS sectors without a class: two ZURICH INFORMATION and one alps
        // radar from FL130 up to the CTA's FL195.
        var fis = store.All.Where(a => a.Type == "FIS").ToList();
        Assert.Equal(3, fis.Count);
        Assert.All(fis, f => Assert.Null(f.Class));
        Assert.Equal(2, fis.Count(f => f.Name == "ZURICH INFORMATION"));
        var radar = fis.Single(f => f.Name == AirspaceStore.AlpsRadarName);
        Assert.Equal((130.0, LimitRef.Fl, 195.0), (radar.LowerValue, radar.LowerRef, radar.UpperValue));
        Assert.True(AlpineSplit.IsSouth(radar.MinLat, 8.7));
    }

    [Fact]
    public async Task ADownloadThatTimesOut_LoadsTheCachedFile()
    {
        var cache = Path.Combine(Directory.CreateTempSubdirectory("dormetor-").FullName, "airspaces.json");
        File.WriteAllText(cache, Collection(Box("GRENCHEN CTR", "LSZG", "CTR", 8.5, 47.50, 8.6, 47.60, 0, "AGL", 4000, "AMSL")));
        // The handler never answers, so the 200 ms client timeout ends the download and the store
        // must load the file already on disk.
        var store = new AirspaceStore(cache, new HttpClient(new NoAnswer()) { Timeout = TimeSpan.FromMilliseconds(200) });

        await store.LoadAsync(TimeSpan.Zero, CancellationToken.None);

        Assert.Contains(store.All, a => a.Designator == "LSZG");
    }

    private sealed class NoAnswer : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // With an infinite delay the task only ends when the token is cancelled, which throws
            // out of SendAsync.
            await Task.Delay(Timeout.Infinite, ct);
            throw new OperationCanceledException(ct);
        }
    }
}
