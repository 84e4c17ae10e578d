/*
 * Keeps the official airspace layers in a local GeoJSON cache file and publishes them to the map
 * and to the vertical warnings. LoadAsync downloads all layers when the cache is missing or old,
 * then reads the cache and the user sector file. Apply sends both through Merge and then Parse.
 * Merge adds class and HX data, splits each CTA that has an Alpine split FL in two at the
 * Mittelland/Jura–Alpen line, and adds the FIS and ALPS RADAR sectors built from each CTA's
 * footprint. Parse turns the merged GeoJSON into Airspace objects, which are published through
 * volatile fields together with the merged text.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Airspaces;

/// <summary>
/// The Swiss official airspace layers (BAZL / swisstopo), downloaded from geo.admin.ch once the cache file
/// is stale or missing. Feeds the aircraft/track vertical warnings and serves the combined GeoJSON to the
/// map display. Class letters and HX flags come from <see cref="Classes"/>, since the public data carries none.
/// </summary>
public sealed class AirspaceStore
{
    /// <summary>The geo.admin.ch map-server layer IDs that are downloaded.</summary>
    public static readonly string[] Layers = new[]
    {
        "ch.bazl.luftraeume-kontrollzonen",                 // CTR
        "ch.bazl.luftraeume-nahkontrollbezirke",            // TMA
        "ch.bazl.luftraeume-kontrollbezirke",               // CTA
        "ch.bazl.luftraeume-fluginformationszonen",         // FIZ
        "ch.bazl.luftraeume-fluginformationsgebiet",        // FIS
    };

    /// <summary>CTA designator → the FIS sector derived from that CTA's footprint, with its name and
    /// radio frequency.</summary>
    public static readonly Dictionary<string, (string Name, string Frequency)> FisFromCta = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LSAG"] = ("GENEVA INFORMATION", "126.350"),
        ["LSAZ"] = ("ZURICH INFORMATION", "124.700"),
    };

    /// <summary>ALPS RADAR: the sector derived from the part of a split CTA south of the
    /// Mittelland/Jura–Alpen line, split by <see cref="AlpineSplit"/>.</summary>
    public const string AlpsRadarName = "ALPS RADAR";
    /// <summary>
    /// Used for the ALPS RADAR sector and the Alpine part of every split CTA except LSAG.
    /// </summary>
    public const string AlpsRadarFrequency = "119.225";
    /// <summary>The ALPS RADAR frequency used for the LSAG CTA.</summary>
    public const string AlpsRadarWestFrequency = "119.175";

    /// <summary>Written once as the sector file when none exists — a valid, empty marker (no sector features):
    /// the automatic derivation already covers GENEVA INFORMATION, ZURICH INFORMATION and ALPS RADAR. Add a
    /// feature here only to extend it; it is read into every refresh and drawn and warned like any official
    /// airspace.</summary>
    public const string SectorsTemplate = """
        {
          "type": "FeatureCollection",
          "_comment": "Extra flight information sectors drawn and warned like the official airspaces. GENEVA INFORMATION, ZURICH INFORMATION and ALPS RADAR 119.225 (class C above FL130 south of the AIP Mittelland/Jura-Alpen line) are derived automatically from the CTA footprints; add a feature here only for a sector that is missing (lon, lat pairs, closed ring); a feature without coordinates is ignored. The file is read at start and every refresh.",
          "features": []
        }
        """;

    /// <summary>
    /// Path of the cached download; its directory also holds the user sector file.
    /// </summary>
    private readonly string _file;
    private readonly HttpClient _http;
    private readonly ILogger _log;
    /// <summary>Designator → class/HX, defaulting to the built-in table.</summary>
    public AirspaceClasses Classes { get; set; } = AirspaceClasses.FromJson(
        """
        {
          "_comment": "Airspace classes and HX flags per designator. A TMA sector inherits <UNIT>-TMA, a CTR <UNIT>. CTA: class below the split FL and above it.",
          "LSAZ": { "class": "E", "classAbove": "C", "splitFl": 100 },
          "LSAG": { "class": "E", "classAbove": "C", "splitFl": 100 },
          "LSZH": { "class": "D" }, "LSZH-TMA": { "class": "C" },
          "LSGG": { "class": "D" }, "LSGG-TMA": { "class": "C" },
          "LSZB": { "class": "D" }, "LSZB-TMA": { "class": "D" },
          "LSGS": { "class": "D", "hx": true }, "LSGS-TMA": { "class": "D", "hx": true },
          "LSZA": { "class": "D" }, "LSZA-TMA": { "class": "D" },
          "LSZG": { "class": "D" }, "LSZR": { "class": "D" }, "LSGC": { "class": "D" }, "LSZL": { "class": "D" },
          "LSME": { "class": "D", "hx": true }, "LSME-TMA": { "class": "D", "hx": true },
          "LSMP": { "class": "D", "hx": true }, "LSMP-TMA": { "class": "D", "hx": true },
          "LSMM": { "class": "D", "hx": true }, "LSMM-TMA": { "class": "D", "hx": true },
          "LSMD": { "class": "D", "hx": true }, "LSMD-TMA": { "class": "D", "hx": true },
          "LSMA": { "class": "D", "hx": true }, "LSMA-TMA": { "class": "D", "hx": true },
          "LSZC": { "class": "D", "hx": true },
          "LFSB": { "class": "D" }, "LFSB-TMA": { "class": "D" },
          "EDNY": { "class": "D" }, "EDNY-TMA": { "class": "D" },
          "SAMEDAN": { "class": "G" }
        }
        """);
    /// <summary>
    /// Published snapshot read by All; Apply swaps the whole reference, so a reader sees either the
    /// old list or the new one, never a partly built list.
    /// </summary>
    private volatile IReadOnlyList<Airspace> _airspaces = Array.Empty<Airspace>();
    /// <summary>
    /// The merged GeoJSON served to the map; an empty FeatureCollection until the first Apply.
    /// </summary>
    private volatile string _geoJson = "{\"type\":\"FeatureCollection\",\"features\":[]}";

    /// <summary>
    /// Nothing is loaded here; All and GeoJson stay empty until LoadAsync or Apply runs.
    /// </summary>
    public AirspaceStore(string cacheFile, HttpClient? http = null, ILogger? log = null)
    {
        _file = cacheFile;
        // Without an injected client, a 60 s timeout applies; a timeout cancels without the
        // caller's token being set, so LoadAsync logs it as a failed download.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        _log = log ?? NullLogger.Instance;
    }

    public IReadOnlyList<Airspace> All => _airspaces;
    public string GeoJson => _geoJson;
    /// <summary>
    /// Set by Apply to a count per type, or by LoadAsync when there is neither a download nor a
    /// cache.
    /// </summary>
    public string Status { get; private set; } = "not loaded";
    /// <summary>
    /// Set only after a successful Apply from LoadAsync; stays as before when no cache exists.
    /// </summary>
    public DateTimeOffset? LoadedAt { get; private set; }

    /// <summary>The user-editable extra FIS sectors; written once as an empty
    /// marker when missing, read into every refresh so an edit shows up without a restart.</summary>
    public string SectorsFile => Path.Combine(Path.GetDirectoryName(_file) ?? ".", "fis-sectors.json");

    /// <summary>Fetches a fresh copy when the cache is missing or not younger than <paramref name="maxAge"/>,
    /// then loads the cache together with the user sector file.</summary>
    public async Task LoadAsync(TimeSpan maxAge, CancellationToken ct)
    {
        // Age is the cache file's last write time: with maxAge of one day and a file written 30
        // hours ago, a download is tried; TimeSpan.Zero always downloads.
        bool stale = !File.Exists(_file) || DateTime.UtcNow - File.GetLastWriteTimeUtc(_file) >= maxAge;
        if (stale)
        {
            // A failed download keeps whatever cache exists. Only the caller's cancellation propagates.
            try
            {
                // DownloadAsync throws on any HTTP error or when no features come back, so a
                // partial or empty result never reaches the cache.
                string json = await DownloadAsync(ct).ConfigureAwait(false);
                // GetFullPath makes a bare file name resolve to a real directory, so the
                // null-forgiving directory lookup does not return null.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
                // The cache is overwritten only after every layer was fetched.
                await File.WriteAllTextAsync(_file, json, ct).ConfigureAwait(false);
                _log.LogInformation("airspaces downloaded from geo.admin.ch");
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _log.LogWarning(e, "airspace download failed, using the cached file if any");
            }
        }

        // Here the earlier published airspaces, if any, stay in place; only Status changes.
        if (!File.Exists(_file))
        {
            Status = "no airspace data (download failed, no cache)";
            return;
        }

        string geoJson = await File.ReadAllTextAsync(_file, ct).ConfigureAwait(false);
        string? sectors = null;
        try
        {
            // The empty marker is written on first run so the user has a file to edit; a write or
            // read failure leaves sectors null and the merge runs without user features.
            if (!File.Exists(SectorsFile))
                await File.WriteAllTextAsync(SectorsFile, SectorsTemplate, ct).ConfigureAwait(false);
            sectors = await File.ReadAllTextAsync(SectorsFile, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.LogWarning(e, "FIS sector file not readable");
        }
        // Reads the file on every call, so an edited sector file takes effect at the next refresh
        // without a restart.
        Apply(geoJson, sectors);
        LoadedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>Parses <paramref name="geoJson"/> and publishes it (makes tests independent of the cache file).</summary>
    public void Apply(string geoJson, string? userSectorsJson = null)
    {
        // Classes is read once per step; an invalid cache JSON makes JsonDocument.Parse throw out
        // of Merge, and so out of Apply and LoadAsync.
        string merged = Merge(geoJson, userSectorsJson, Classes);
        // The list is parsed from the merged text, so derived sectors and split CTA parts become
        // Airspace objects like the official ones.
        _airspaces = Parse(merged, Classes);
        _geoJson = merged;
        // GroupBy keeps first-appearance order: two CTRs followed by one FIS give "3 airspaces (2
        // CTR, 1 FIS)".
        Status = $"{_airspaces.Count} airspaces ({string.Join(", ", _airspaces.GroupBy(a => a.Type).Select(g => $"{g.Count()} {g.Key}"))})";
    }

    /// <summary>
    /// Combines the downloaded features (with their classes, split CTAs as two parts), the FIS and ALPS RADAR
    /// sectors derived from the CTAs, and the user's own sectors (<c>fis-sectors.json</c>), which are
    /// appended unchanged.
    /// </summary>
    public static string Merge(string geoJson, string? userSectorsJson, AirspaceClasses? classes = null)
    {
        using JsonDocument auto = JsonDocument.Parse(geoJson);
        using MemoryStream buffer = new();
        // The writer is disposed, and so flushed, before buffer.ToArray below; reading the buffer
        // inside this block could miss unflushed bytes.
        using (Utf8JsonWriter w = new(buffer))
        {
            w.WriteStartObject();
            w.WriteString("type", "FeatureCollection");
            w.WritePropertyName("features");
            w.WriteStartArray();
            JsonElement autoRoot = auto.RootElement;
            // A root without features yields an empty collection plus any user sectors.
            if (autoRoot.TryGetProperty("features", out JsonElement autoFeatures))
            {
                // First pass: every downloaded feature, in input order, with its class data.
                foreach (JsonElement f in autoFeatures.EnumerateArray())
                {
                    // A split CTA is written as two features, either side of the Mittelland/Jura–Alpen line.
                    if (IsSplitCta(f, classes, out string des, out (string Name, string Frequency) fis, out int alpineFl))
                    {
                        IReadOnlyList<double[][]> lowland = ClipRings(f, south: false);
                        IReadOnlyList<double[][]> alpine = ClipRings(f, south: true);
                        // If the line misses the CTA so one side is empty, the CTA falls through
                        // and is written whole below.
                        if (lowland.Count > 0 && alpine.Count > 0)
                        {
                            // Lowland part keeps the original properties, including name and class
                            // data from the table.
                            WriteWithClass(w, f, classes, rings: lowland);
                            // The extra properties replace same-named originals, so the Alpine
                            // part gets its own name and splitFl instead of the table's splitFl.
                            WriteWithClass(w, f, classes, rings: alpine, extra: p =>
                            {
                                // Str gives "" for a missing name, and Trim then leaves just
                                // "ALPINE PART".
                                p.WriteString("name", (Str(f.GetProperty("properties"), "name") + " ALPINE PART").Trim());
                                p.WriteNumber("splitFl", alpineFl);
                                p.WriteString("frequencyAbove", AlpsRadarFrequencyFor(des));
                                p.WriteBoolean("alpine", true);
                            });
                            continue;
                        }
                    }
                    WriteWithClass(w, f, classes);
                }
                // Second pass over the same features, so all sectors follow after every official
                // airspace.
                foreach (JsonElement f in autoFeatures.EnumerateArray())
                {
                    if (!f.TryGetProperty("properties", out JsonElement p) || !f.TryGetProperty("geometry", out JsonElement g) || Str(p, "type") != "CTA")
                        continue;
                    string desig = Str(p, "designator");
                    // Only CTAs listed in FisFromCta produce sectors; all others are skipped here.
                    if (!FisFromCta.TryGetValue(desig, out var fis))
                        continue;
                    // The clipping is repeated with the same tests as the first pass, so sectors
                    // and CTA parts split in the same cases.
                    IReadOnlyList<double[][]> ctaRings = IsSplitCta(f, classes, out string d1, out _, out int alp)
                        ? ClipRings(f, south: false) : new List<double[][]>();
                    IReadOnlyList<double[][]> ctaAlpine = ctaRings.Count > 0
                        ? ClipRings(f, south: true) : new List<double[][]>();
                    if (ctaRings.Count == 0 || ctaAlpine.Count == 0)
                    {
                        // Unsplit CTA: one FIS sector on the CTA's own geometry from 0 AGL to
                        // FL195.
                        WriteSector(w, g, fis.Name, desig + "-FIS", fis.Frequency, 0, "AGL", 195, "FL", "derived from the CTA footprint");
                        continue;
                    }
                    // Split CTA gives three sectors. If AlpineSplitFl were 130 for LSAZ: ZURICH
                    // INFORMATION lowland 0 AGL–FL195, ZURICH INFORMATION Alpine 0 AGL–FL130, and
                    // ALPS-LSAZ at 119.225 from FL130 to FL195.
                    WriteSector(w, ctaRings, fis.Name, desig + "-FIS", fis.Frequency, 0, "AGL", 195, "FL", "derived from the CTA footprint");
                    WriteSector(w, ctaAlpine, fis.Name, desig + "-FIS", fis.Frequency, 0, "AGL", alp, "FL", "derived from the CTA footprint, Alpine part");
                    WriteSector(w, ctaAlpine, AlpsRadarName, "ALPS-" + desig, AlpsRadarFrequencyFor(desig), alp, "FL", 195, "FL", "derived from the CTA footprint south of the Mittelland/Jura–Alpen line (AIP ENR 2.1)");
                }
            }
            // User features go last, after the derived sectors.
            if (!string.IsNullOrWhiteSpace(userSectorsJson))
            {
                try
                {
                    using JsonDocument u = JsonDocument.Parse(userSectorsJson);
                    // Only features with a non-empty coordinates array are copied; any exception
                    // stops the copy, and features already written stay in the output.
                    if (u.RootElement.TryGetProperty("features", out JsonElement uf))
                        foreach (JsonElement f in uf.EnumerateArray())
                            if (f.TryGetProperty("geometry", out JsonElement geo) && geo.TryGetProperty("coordinates", out JsonElement c) && c.GetArrayLength() > 0)
                                f.WriteTo(w); // user feature, style and frequency unchanged
                }
                catch { /* a bad user file is ignored, the built-in sectors are kept */ }
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        // The output is UTF-8 text, since Utf8JsonWriter writes UTF-8 bytes.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>The frequency of <see cref="AlpsRadarName"/> per CTA: LSAG uses
    /// <see cref="AlpsRadarWestFrequency"/>, every other CTA <see cref="AlpsRadarFrequency"/>.</summary>
    public static string AlpsRadarFrequencyFor(string ctaDesignator)
        => ctaDesignator.Equals("LSAG", StringComparison.OrdinalIgnoreCase) ? AlpsRadarWestFrequency : AlpsRadarFrequency;

    // --- ALPS RADAR: derived from the CTA footprints south of the Mittelland/Jura–Alpen line ---

    private static bool IsSplitCta(JsonElement f, AirspaceClasses? classes, out string designator,
        out (string Name, string Frequency) fis, out int alpineFl)
    {
        // The outs are always assigned so callers can read them on a false result; designator may
        // already be set when false is returned.
        designator = ""; fis = default; alpineFl = 0;
        if (!f.TryGetProperty("properties", out JsonElement p) || !f.TryGetProperty("geometry", out JsonElement g)) return false;
        if (Str(p, "type") != "CTA") return false;
        designator = Str(p, "designator");
        if (!FisFromCta.TryGetValue(designator, out fis)) return false;
        // The lookup uses type "CTA"; how AlpineSplitFl is found is up to AirspaceClasses.
        int? split = classes?.Lookup(designator, "CTA")?.AlpineSplitFl;
        if (split is not int s) return false;
        alpineFl = s;
        return true;
    }

    /// <summary>One CTA's polygons, each clipped by <see cref="AlpineSplit"/> to one side of the line.</summary>
    private static List<double[][]> ClipRings(JsonElement f, bool south)
    {
        // Any exception keeps the rings clipped so far and stops; an unknown geometry type gives
        // an empty list.
        List<double[][]> rings = new();
        try
        {
            JsonElement g = f.GetProperty("geometry");
            string type = g.GetProperty("type").GetString()!;
            JsonElement coords = g.GetProperty("coordinates");
            List<JsonElement> polys = new();
            // Only the outer ring (index 0) of each polygon is clipped; holes are dropped.
            if (type == "Polygon") polys.Add(coords[0]);
            else if (type == "MultiPolygon") foreach (JsonElement poly in coords.EnumerateArray()) polys.Add(poly[0]);
            foreach (JsonElement rg in polys)
            {
                double[][]? clipped = AlpineSplit.Clip(Ring(rg), south);
                // A null result from AlpineSplit.Clip, taken here as nothing on that side, adds no
                // ring.
                if (clipped != null) rings.Add(clipped);
            }
        }
        catch { /* malformed CTA: ignored */ }
        return rings;
    }

    /// <summary>A Polygon or MultiPolygon from explicit rings.</summary>
    private static void WriteRings(Utf8JsonWriter w, IReadOnlyList<double[][]> rings)
    {
        w.WriteStartObject();
        // One ring becomes Polygon [[ring]], any other count MultiPolygon [[[ring]], [[ring]]];
        // callers pass at least one ring.
        w.WriteString("type", rings.Count == 1 ? "Polygon" : "MultiPolygon");
        w.WritePropertyName("coordinates");
        if (rings.Count != 1) w.WriteStartArray();
        foreach (double[][] ring in rings)
        {
            w.WriteStartArray(); w.WriteStartArray();
            // Each point is written as [lon, lat] rounded to six decimals, e.g. 7.12345678 →
            // 7.123457.
            foreach (double[] pt in ring) { w.WriteStartArray(); w.WriteNumberValue(Math.Round(pt[0], 6)); w.WriteNumberValue(Math.Round(pt[1], 6)); w.WriteEndArray(); }
            w.WriteEndArray(); w.WriteEndArray();
        }
        if (rings.Count != 1) w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>A derived sector written under its own name/frequency (no copied properties).</summary>
    private static void WriteSector(Utf8JsonWriter w, JsonElement geometry, string name, string designator, string frequency, double lo, string loType, double up, string upType, string source)
        => WriteSector(w, null, geometry, name, designator, frequency, lo, loType, up, upType, source);

    /// <summary>
    /// Used for split CTA sectors; the JsonElement overload copies the whole CTA geometry instead.
    /// </summary>
    private static void WriteSector(Utf8JsonWriter w, IReadOnlyList<double[][]> rings, string name, string designator, string frequency, double lo, string loType, double up, string upType, string source)
        => WriteSector(w, rings, null, name, designator, frequency, lo, loType, up, upType, source);

    /// <summary>
    /// Exactly one of rings and geometry is given by the overloads; rings wins when both are set.
    /// </summary>
    private static void WriteSector(Utf8JsonWriter w, IReadOnlyList<double[][]>? rings, JsonElement? geometry, string name, string designator, string frequency, double lo, string loType, double up, string upType, string source)
    {
        w.WriteStartObject();
        w.WriteString("type", "Feature");
        w.WritePropertyName("geometry");
        if (rings != null) WriteRings(w, rings);
        else geometry!.Value.WriteTo(w);
        w.WritePropertyName("properties");
        w.WriteStartObject();
        w.WriteString("name", name);
        w.WriteString("designator", designator);
        // Every derived sector has type FIS, so the class lookup skips it in WriteWithClass and
        // ClassEntry.
        w.WriteString("type", "FIS");
        w.WriteString("frequency", frequency);
        // Limits are written with the loli/upli names Parse reads, e.g. 0 with "AGL" and 195 with
        // "FL".
        w.WriteNumber("loli_value", lo);
        w.WriteString("loli_type", loType);
        w.WriteNumber("upli_value", up);
        w.WriteString("upli_type", upType);
        w.WriteString("source", source);
        w.WriteEndObject();
        w.WriteEndObject();
    }

    /// <summary>A feature as-is, its properties extended with its class and HX flag, optionally with its own
    /// clipped footprint (<paramref name="rings"/>) and extra properties written after the class data;
    /// properties named by <paramref name="extra"/> replace the original ones.</summary>
    private static void WriteWithClass(Utf8JsonWriter w, JsonElement f, AirspaceClasses? classes,
        IReadOnlyList<double[][]>? rings = null, Action<Utf8JsonWriter>? extra = null)
    {
        // A feature without a properties object is copied verbatim, with no class or hx added.
        if (!f.TryGetProperty("properties", out JsonElement p) || p.ValueKind != JsonValueKind.Object) { f.WriteTo(w); return; }
        string des = p.TryGetProperty("designator", out JsonElement d) ? d.GetString() ?? "" : "";
        string type = p.TryGetProperty("type", out JsonElement t) ? t.GetString() ?? "" : "";
        // FIS and FIR never get a class entry, though hx false is still written for them.
        AirspaceClassEntry? cls = classes == null || type == "FIS" || type == "FIR" ? null : classes.Lookup(des, type);
        HashSet<string> added = new(StringComparer.OrdinalIgnoreCase);
        // extra runs once into a scratch writer only to collect the names it writes; it runs again
        // on the real writer, so it must write the same properties each time.
        if (extra != null)
        {
            using MemoryStream buffer = new();
            using (Utf8JsonWriter w2 = new(buffer))
            {
                w2.WriteStartObject();
                extra(w2);
                w2.WriteEndObject();
            }
            using JsonDocument doc = JsonDocument.Parse(buffer.ToArray());
            foreach (JsonProperty prop in doc.RootElement.EnumerateObject()) added.Add(prop.Name);
        }
        w.WriteStartObject();
        // Top-level members keep their order; only geometry (when rings are given) and properties
        // are rewritten.
        foreach (JsonProperty prop in f.EnumerateObject())
        {
            if (prop.Name == "geometry" && rings != null)
            {
                w.WritePropertyName("geometry");
                WriteRings(w, rings);
            }
            else if (prop.Name != "properties") { prop.WriteTo(w); }
            else
            {
                w.WritePropertyName("properties");
                w.WriteStartObject();
                foreach (JsonProperty prop2 in p.EnumerateObject())
                    if (prop2.Name is not ("class" or "hx" or "classAbove" or "splitFl") && !added.Contains(prop2.Name))
                        prop2.WriteTo(w);
                if (cls?.Class is string sc) w.WriteString("class", sc);
                if (cls?.ClassAbove is string sca) w.WriteString("classAbove", sca);
                // Skipped when extra writes splitFl, as for the Alpine part, to keep one splitFl
                // key.
                if (cls?.SplitFl is int spl && !added.Contains("splitFl")) w.WriteNumber("splitFl", spl);
                // Always written; false when the table has no entry or no HX flag.
                w.WriteBoolean("hx", cls?.Hx == true);
                extra?.Invoke(w);
                w.WriteEndObject();
            }
        }
        w.WriteEndObject();
    }

    /// <summary>
    /// Fetches every layer with the identify service and rewraps the results as one
    /// FeatureCollection.
    /// </summary>
    private async Task<string> DownloadAsync(CancellationToken ct)
    {
        List<JsonElement> features = new();
        foreach (string layer in Layers)
        {
            // A fixed lon/lat envelope in WGS84 (sr=4326), zero tolerance and at most 500 results
            // per layer.
            string url = "https://api3.geo.admin.ch/rest/services/api/MapServer/identify"
                       + "?geometry=5.5,45.5,11.0,48.2&geometryType=esriGeometryEnvelope"
                       + $"&layers=all:{layer}&tolerance=0&sr=4326&geometryFormat=geojson&returnGeometry=true&limit=500";
            using HttpResponseMessage resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
            // A non-success status on any layer throws and aborts the whole download.
            resp.EnsureSuccessStatusCode();
            using JsonDocument doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // A response without results skips that layer.
            if (!doc.RootElement.TryGetProperty("results", out JsonElement results)) continue;
            // Clone is needed because each JsonDocument is disposed at the end of its iteration.
            foreach (JsonElement r in results.EnumerateArray()) features.Add(r.Clone());
        }
        // Throwing here keeps an empty response from overwriting a good cache.
        if (features.Count == 0) throw new InvalidOperationException("geo.admin.ch returned no airspace features");

        using MemoryStream buffer = new();
        using (Utf8JsonWriter w = new(buffer))
        {
            w.WriteStartObject();
            w.WriteString("type", "FeatureCollection");
            w.WriteString("source", "BAZL / swisstopo via api3.geo.admin.ch");
            // Written in the universal sortable format; nothing in this class reads it back.
            w.WriteString("downloaded", DateTime.UtcNow.ToString("u"));
            w.WritePropertyName("features");
            w.WriteStartArray();
            foreach (JsonElement r in features)
            {
                w.WriteStartObject();
                w.WriteString("type", "Feature");
                w.WritePropertyName("geometry");
                // A result without geometry or properties makes GetProperty throw, aborting the
                // download.
                r.GetProperty("geometry").WriteTo(w);
                w.WritePropertyName("properties");
                r.GetProperty("properties").WriteTo(w);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Properties on the feature win; the class table fills in only what is missing.
    /// </summary>
    public static IReadOnlyList<Airspace> Parse(string geoJson, AirspaceClasses? classes = null)
    {
        List<Airspace> result = new();
        using JsonDocument doc = JsonDocument.Parse(geoJson);
        // A root without features returns an empty list.
        if (!doc.RootElement.TryGetProperty("features", out JsonElement features)) return result;
        foreach (JsonElement f in features.EnumerateArray())
        {
            // A feature missing properties or geometry, or with bad coordinates, throws and is
            // skipped.
            try
            {
                JsonElement p = f.GetProperty("properties");
                JsonElement g = f.GetProperty("geometry");
                List<double[][]> rings = new();
                string type = g.GetProperty("type").GetString()!;
                JsonElement coords = g.GetProperty("coordinates");
                // Only outer rings are kept; any other geometry type gives no rings and the
                // feature is skipped.
                if (type == "Polygon") rings.Add(Ring(coords[0]));
                else if (type == "MultiPolygon") foreach (JsonElement poly in coords.EnumerateArray()) rings.Add(Ring(poly[0]));
                if (rings.Count == 0) continue;
                // The bounding box spans every outer-ring vertex; c[0] is longitude and c[1]
                // latitude.
                List<double[]> all = rings.SelectMany(r => r).ToList();
                result.Add(new Airspace
                {
                    Name = p.TryGetProperty("name", out JsonElement n) ? n.GetString() ?? "" : "",
                    Designator = p.TryGetProperty("designator", out JsonElement d) ? d.GetString() ?? "" : "",
                    Type = p.TryGetProperty("type", out JsonElement t) ? t.GetString() ?? "" : "",
                    Frequency = p.TryGetProperty("frequency", out JsonElement fr) && fr.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(fr.GetString()) ? fr.GetString() : null,
                    FrequencyAbove = p.TryGetProperty("frequencyAbove", out JsonElement fra) && fra.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(fra.GetString()) ? fra.GetString() : null,
                    Alpine = p.TryGetProperty("alpine", out JsonElement al) && al.ValueKind == JsonValueKind.True,
                    Class = p.TryGetProperty("class", out JsonElement cl) && cl.ValueKind == JsonValueKind.String ? cl.GetString() : ClassEntry(classes, p)?.Class,
                    ClassAbove = p.TryGetProperty("classAbove", out JsonElement clb) && clb.ValueKind == JsonValueKind.String ? clb.GetString() : ClassEntry(classes, p)?.ClassAbove,
                    SplitFl = p.TryGetProperty("splitFl", out JsonElement spl) && spl.ValueKind == JsonValueKind.Number ? spl.GetInt32() : ClassEntry(classes, p)?.SplitFl,
                    Hx = p.TryGetProperty("hx", out JsonElement hx) && hx.ValueKind == JsonValueKind.True || ClassEntry(classes, p)?.Hx == true,
                    LowerValue = Num(p, "loli_value"), LowerRef = Ref(p, "loli_type"),
                    UpperValue = Num(p, "upli_value"), UpperRef = Ref(p, "upli_type"),
                    Rings = rings,
                    MinLat = all.Min(c => c[1]), MaxLat = all.Max(c => c[1]),
                    MinLon = all.Min(c => c[0]), MaxLon = all.Max(c => c[0]),
                });
            }
            catch { /* malformed feature: skipped, the rest still loads */ }
        }
        return result;
    }

    /// <summary>
    /// Same FIS/FIR exclusion as WriteWithClass; Parse may call it up to four times per feature.
    /// </summary>
    private static AirspaceClassEntry? ClassEntry(AirspaceClasses? classes, JsonElement p)
        => classes != null && Str(p, "type") is not ("FIS" or "FIR") ? classes.Lookup(Str(p, "designator"), Str(p, "type")) : null;
    /// <summary>
    /// A missing or non-string value gives "".
    /// </summary>
    private static string Str(JsonElement p, string k) => p.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Only the first two numbers of each position are kept, so any altitude value is dropped.
    /// </summary>
    private static double[][] Ring(JsonElement ring) => ring.EnumerateArray().Select(c => new[] { c[0].GetDouble(), c[1].GetDouble() }).ToArray();
    /// <summary>
    /// A missing or non-numeric limit becomes 0.
    /// </summary>
    private static double Num(JsonElement p, string k) => p.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    /// <summary>
    /// Case-insensitive: "fl" and "FL" both give Fl; any other value, or a missing key, gives Amsl.
    /// </summary>
    private static LimitRef Ref(JsonElement p, string k) => (p.TryGetProperty(k, out JsonElement v) ? v.GetString() : null)?.ToUpperInvariant() switch
    {
        "FL" => LimitRef.Fl,
        "AGL" => LimitRef.Agl,
        _ => LimitRef.Amsl,
    };
}
