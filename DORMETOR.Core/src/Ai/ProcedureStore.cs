/*
 * Loads aerodrome procedure files and one FIS configuration from JSON folders, refuses any file
 * whose shape fails the static checks, and answers lookups by ICAO code. Load reads every folder
 * in order, keeps the accepted files in a fresh dictionary and swaps it in at the end, recording
 * each refusal in Errors. CheckSchema and CheckFis are the per-file shape checks used while
 * loading. Validate runs afterwards over the loaded set and reports completeness and
 * cross-reference problems, such as taxi routes, holding points, runways, vacate taxiways and
 * route points that do not resolve, without refusing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Ai;

// The per-aerodrome procedure files, loaded as checked data. The loader checks the file shape, not the content.
// A missing folder leaves the store empty.
public sealed class ProcedureStore
{
    /// <summary>
    /// The name of the single FIS configuration file, as opposed to the four-letter aerodrome
    /// files.
    /// </summary>
    public const string FisFileName = "_fis.json";

    private readonly ILogger? _log;
    /// <summary>
    /// Not readonly because Load replaces the whole dictionary rather than editing it, so All never
    /// shows a half-built set.
    /// </summary>
    private Dictionary<string, AerodromeProcedures> _byIcao = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled by Load with one "path: problem" entry per refusal; Validate repeats these with a
    /// "refused:" prefix.
    /// </summary>
    private readonly List<string> _errors = new();

    public ProcedureStore(ILogger? log = null) => _log = log;

    public IReadOnlyDictionary<string, AerodromeProcedures> All => _byIcao;

    public FisConfig? Fis { get; private set; }

    public IReadOnlyList<string> Errors => _errors;

    public string? FisPath { get; private set; }

    /// <summary>
    /// The code is trimmed and looked up case-insensitively, so " lszh " finds "LSZH"; a null or
    /// unknown code gives null.
    /// </summary>
    public AerodromeProcedures? For(string icao) =>
        icao is not null && _byIcao.TryGetValue(icao.Trim(), out var p) ? p : null;

    /// <summary>
    /// Folders are read in the order given, and within a folder by file name ignoring case. A later
    /// file for the same ICAO, or a later valid _fis, replaces the earlier one. Empty, blank or
    /// absent folders are skipped.
    /// </summary>
    public void Load(params string[] folders)
    {
        var byIcao = new Dictionary<string, AerodromeProcedures>(StringComparer.OrdinalIgnoreCase);
        // Errors is cleared at the start, so it only describes the latest Load.
        _errors.Clear();
        FisConfig? fis = null;
        string? fisPath = null;
        foreach (var folder in folders)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;
            foreach (var path in Directory.EnumerateFiles(folder, "*.json").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var file = Path.GetFileNameWithoutExtension(path);
                try
                {
                    // The FIS file is recognised by name before the four-letter filter below,
                    // which would otherwise skip it for its underscore.
                    if (file.Equals("_fis", StringComparison.OrdinalIgnoreCase))
                    {
                        var cfg = JsonSerializer.Deserialize<FisConfig>(File.ReadAllText(path), Json);
                        var problems = cfg is null ? new List<string> { "empty file" } : CheckFis(cfg);
                        if (problems.Count > 0)
                        {
                            foreach (var p in problems) _errors.Add($"{path}: {p}");
                            _log?.LogWarning("procedures: {Path} refused: {Err}", path, string.Join("; ", problems));
                            // A refused _fis leaves any FIS accepted from an earlier folder in
                            // place.
                            continue;
                        }
                        fis = cfg;
                        fisPath = path;
                        continue;
                    }
                    // Only four-character names are read as aerodromes, so "LSZH.json" is read and
                    // "LSZH-old.json" is skipped silently, without an error.
                    if (file.StartsWith('_') || file.Length != 4) continue;   // _fis and other underscore files are not airports
                    var p2 = JsonSerializer.Deserialize<AerodromeProcedures>(File.ReadAllText(path), Json);
                    // The file name is passed so a file whose icao field disagrees with its name
                    // is refused.
                    var problems2 = p2 is null ? new List<string> { "empty file" } : CheckSchema(p2, file);
                    if (problems2.Count > 0)
                    {
                        foreach (var p in problems2) _errors.Add($"{path}: {p}");
                        _log?.LogWarning("procedures: {Path} refused: {Err}", path, string.Join("; ", problems2));
                        continue;
                    }
                    p2!.Path = path;
                    // Keys are upper-cased, and the dictionary ignores case anyway.
                    byIcao[p2.Icao.ToUpperInvariant()] = p2;
                }
                catch (Exception ex)
                {
                    // Unreadable files and JSON syntax errors are recorded the same way as schema
                    // refusals, and loading continues with the next file.
                    _errors.Add($"{path}: {ex.Message}");
                    _log?.LogWarning(ex, "procedures not read from {Path}", path);
                }
            }
        }
        _byIcao = byIcao;
        Fis = fis;
        FisPath = fisPath;
        _log?.LogInformation("procedures: {N} aerodromes ({List}), FIS {Fis}",
            byIcao.Count, string.Join(", ", byIcao.Keys.OrderBy(k => k)), fis is null ? "missing" : "loaded");
    }

    // The shape of an aerodrome file, written down once: the unit roles the directory knows, the frequency format, the checks.
    public static readonly IReadOnlySet<string> UnitRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "TWR", "GND", "APRON", "DEL", "APP", "ATIS", "AFIS", "AD", "INFO", "FIS", "ALPS" };
    /// <summary>
    /// Accepts 110.000 to 139.999 with exactly three decimals, so "118.500" passes while "118.5"
    /// and "140.000" fail.
    /// </summary>
    public static readonly Regex FrequencyPattern = new(@"^1[1-3]\d\.\d{3}$", RegexOptions.Compiled);

    // The checks used by the loader. Every problem found is listed, so a refused file says what is wrong with it.
    public static List<string> CheckSchema(AerodromeProcedures p, string? fileName = null)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(p.Icao) || p.Icao.Length != 4) problems.Add("icao missing or not 4 letters");
        else if (fileName is not null && !fileName.Equals(p.Icao, StringComparison.OrdinalIgnoreCase))
            problems.Add($"icao {p.Icao} does not match the file name {fileName}");
        // A missing units map is treated as empty here; Validate reports it separately as "no
        // units".
        foreach (var (role, u) in p.Units ?? new())
        {
            if (!UnitRoles.Contains(role))
                problems.Add($"unknown unit role {role} (allowed: {string.Join(" ", UnitRoles)})");
            // A null unit gets one problem, and its remaining checks are skipped.
            if (u is null) { problems.Add($"unit {role} is null"); continue; }
            if (u.Freq is not null && !FrequencyPattern.IsMatch(u.Freq))
                problems.Add($"unit {role}: malformed frequency '{u.Freq}' (expected 1xx.xxx)");
            if (u.Fallback is not null && !UnitRoles.Contains(u.Fallback))
                problems.Add($"unit {role}: unknown fallback role {u.Fallback}");
            foreach (var a in u.AltFreqs ?? new List<string>())
            {
                if (a is null || !FrequencyPattern.IsMatch(a))
                    problems.Add($"unit {role}: malformed alternate frequency '{a}' (expected 1xx.xxx)");
                else if (a == u.Freq)
                    problems.Add($"unit {role}: alternate frequency {a} is the primary");
            }
            // Counts repeats such as ["121.500","121.500"], in addition to the per-entry checks
            // above.
            if (u.AltFreqs is { Count: > 0 } alts && alts.Distinct().Count() != alts.Count)
                problems.Add($"unit {role}: alternate frequency listed twice");
        }
        if (p.Atis?.Freq is { } atisFreq && !FrequencyPattern.IsMatch(atisFreq))
            problems.Add($"atis: malformed frequency '{atisFreq}'");
        foreach (var pk in p.Parking ?? new List<ParkingPosition>())
        {
            if (string.IsNullOrWhiteSpace(pk.Id)) problems.Add("parking: id missing");
            if (!ValidLatLon(pk.Lat, pk.Lon)) problems.Add($"parking {pk.Id}: coordinates out of range");
        }
        foreach (var h in p.HoldingPoints ?? new List<HoldingPoint>())
        {
            if (string.IsNullOrWhiteSpace(h.Id)) problems.Add("holding point: id missing");
            if (!ValidLatLon(h.Lat, h.Lon)) problems.Add($"holding point {h.Id}: coordinates out of range");
        }
        foreach (var (tw, pts) in p.Taxiways ?? new())
        {
            // A taxiway with fewer than two points is reported once, and its points are not
            // checked.
            if (pts is null || pts.Count < 2) { problems.Add($"taxiway {tw}: fewer than 2 points"); continue; }
            foreach (var pt in pts) if (pt.Length < 2 || !ValidLatLon(pt[0], pt[1])) problems.Add($"taxiway {tw}: bad point");
        }
        foreach (var r in p.TaxiRoutes ?? new List<TaxiRoute>())
            if (string.IsNullOrWhiteSpace(r.From) || string.IsNullOrWhiteSpace(r.Runway)) problems.Add("taxi route: from/runway missing");
        if (p.Crossing?.Squawk is { } sq)
        {
            // The code is formatted to four digits and every digit must be 0 to 7, so 7000 and
            // 0021 pass while 1280 fails on its 8.
            if (sq < 0 || sq > 7777 || sq.ToString("0000").Any(c => c > '7')) problems.Add($"crossing: squawk {sq} is not an octal code");
        }
        foreach (var t in p.TransitRoutes ?? new List<TransitRoute>())
        {
            if (string.IsNullOrWhiteSpace(t.Id)) problems.Add("transit route: id missing");
            if (t.Points is null || t.Points.Count < 2) problems.Add($"transit route {t.Id}: fewer than 2 points");
            else foreach (var tp in t.Points) if (string.IsNullOrWhiteSpace(tp.Name) || !ValidLatLon(tp.Lat, tp.Lon)) problems.Add($"transit route {t.Id}: bad point '{tp.Name}'");
            // Null is allowed; the other values must match exactly, including case.
            if (t.Directions is not (null or "both" or "forward" or "reverse")) problems.Add($"transit route {t.Id}: directions '{t.Directions}' (allowed: both forward reverse)");
            foreach (var b in t.Bands ?? new List<TransitBand>()) if (!UnitRoles.Contains(b.Unit)) problems.Add($"transit route {t.Id}: unknown band unit {b.Unit}");
        }
        return problems;
    }

    public static List<string> CheckFis(FisConfig f)
    {
        var problems = new List<string>();
        if (f.Boundary is null || f.Boundary.Count < 2) problems.Add("boundary needs at least 2 points");
        else
        {
            // Each point is read as [lat, lon].
            foreach (var p in f.Boundary) if (p.Length < 2 || !ValidLatLon(p[0], p[1])) problems.Add("boundary: bad point");
            var ok = f.Boundary.Where(p => p.Length >= 2).ToList();
            // With the 1e-9 tolerance, a later point must not lie north of the first or south of
            // the last. Latitudes 47.5, 47.0, 46.2 pass; 47.0, 47.5, 46.2 fail because the second
            // is further north than the first.
            if (ok.Count >= 2 && (ok.Any(p => p[0] > ok[0][0] + 1e-9) || ok.Any(p => p[0] < ok[^1][0] - 1e-9)))
                problems.Add("boundary must run north to south (first vertex northernmost, last southernmost)");
        }
        foreach (var (name, u) in new[] { ("west", f.West), ("east", f.East) })
        {
            if (u is null) problems.Add($"{name} FIS unit missing");
            else if (!FrequencyPattern.IsMatch(u.Freq ?? "")) problems.Add($"{name}: malformed frequency '{u.Freq}'");
        }
        if (f.AlpsRadar is null) problems.Add("alpsRadar missing");
        else
        {
            if (!FrequencyPattern.IsMatch(f.AlpsRadar.West ?? "")) problems.Add($"alpsRadar.west malformed '{f.AlpsRadar.West}'");
            if (!FrequencyPattern.IsMatch(f.AlpsRadar.East ?? "")) problems.Add($"alpsRadar.east malformed '{f.AlpsRadar.East}'");
        }
        return problems;
    }

    /// <summary>
    /// Every coordinate checked here must fall inside this fixed box of 44 to 49 degrees latitude
    /// and 4 to 12 degrees longitude; a point left at 0,0 fails.
    /// </summary>
    private static bool ValidLatLon(double lat, double lon)
        => lat >= 44.0 && lat <= 49.0 && lon >= 4.0 && lon <= 12.0;

    // pointExists(icao, pointId) checks a route point against the caller's data; null skips the route-point check.
    public List<string> Validate(Func<string, string, bool>? pointExists = null)
    {
        var problems = new List<string>();
        foreach (var e in _errors) problems.Add($"refused: {e}");
        foreach (var (icao, p) in _byIcao.OrderBy(kv => kv.Key))
        {
            foreach (var g in p.Gaps ?? new List<string>()) problems.Add($"{icao}: {g}");
            var runways = p.Runways ?? new List<string>();
            if (runways.Count == 0) problems.Add($"{icao}: no runways listed");
            if (p.Units is null || p.Units.Count == 0) problems.Add($"{icao}: no units");
            else foreach (var (role, u) in p.Units)
                {
                    // A null unit is reported both as having no frequency and as having no
                    // callsign.
                    if (u?.Freq is null) problems.Add($"{icao}: unit {role} has no frequency");
                    if (string.IsNullOrWhiteSpace(u?.Callsign)) problems.Add($"{icao}: unit {role} has no spoken callsign");
                }
            if (p.Units?.ContainsKey("ATIS") == true && p.Atis is null) problems.Add($"{icao}: ATIS unit without an atis block");
            if (p.Atis is { } atis)
            {
                // The atis block is present, but its Split flag has no value.
                if (!atis.Split.HasValue) problems.Add($"{icao}: atis.split (DEP/ARR indicator) unknown");
            }
            if (p.Circuits is null || p.Circuits.Count == 0) problems.Add($"{icao}: no circuit altitude");
            var tw = new HashSet<string>(p.Taxiways?.Keys.AsEnumerable() ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var hp = new HashSet<string>(p.HoldingPoints?.Select(h => h.Id) ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Sectors come from the parking entries; blank or missing sectors are left out so they
            // cannot match a route.
            var ps = new HashSet<string>(p.Parking?.Select(pk => pk.Sector ?? "").Where(s => s.Length > 0) ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var pid = new HashSet<string>(p.Parking?.Select(pk => pk.Id) ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var r in p.TaxiRoutes ?? new List<TaxiRoute>())
            {
                var tag = $"{r.From} to RWY {r.Runway}";
                // A route may start at a parking id or at a parking sector; both sets ignore case.
                if (!pid.Contains(r.From) && !ps.Contains(r.From)) problems.Add($"{icao}: taxi route {tag} starts at an unknown parking or sector");
                // The runway list is a plain list, so the runway name must match exactly,
                // including case.
                if (!runways.Contains(r.Runway)) problems.Add($"{icao}: taxi route {tag} names an unknown runway");
                foreach (var via in r.Via ?? new List<string>())
                    if (!tw.Contains(via)) problems.Add($"{icao}: taxi route {tag} via unknown taxiway {via}");
                if (r.HoldingPoint is null) problems.Add($"{icao}: taxi route {tag} has no holding point");
                else if (!hp.Contains(r.HoldingPoint)) problems.Add($"{icao}: taxi route {tag} names unknown holding point {r.HoldingPoint}");
                else if (p.HoldingPointById(r.HoldingPoint) is not { } routeHp || !routeHp.Serves(r.Runway))
                    problems.Add($"{icao}: taxi route {tag} ends at holding point {r.HoldingPoint} which does not serve RWY {r.Runway}");
            }
            // Every parking that can be taxied from must have a route to every runway.
            foreach (var pk in p.Parking ?? new List<ParkingPosition>())
            {
                // Kinds are compared exactly, so "towed" and "HEL" are skipped but "Towed" is not.
                if (pk.Kind is "towed" or "HEL") continue;   // a towed-out parking has no taxi route; HEL is out of scope
                foreach (var rw in runways)
                    if (p.TaxiRoutesFrom(pk.Id, rw).Count == 0) problems.Add($"{icao}: no taxi route from {pk.Id} to RWY {rw}");
            }
            // Every runway must have departure and arrival routes and a vacate taxiway.
            foreach (var rw in runways)
            {
                if (p.DeparturesFor(rw).Count == 0) problems.Add($"{icao}: no published departure route for RWY {rw}");
                if (p.ArrivalsFor(rw).Count == 0) problems.Add($"{icao}: no published arrival route for RWY {rw}");
                if (p.VacateFor(rw) is null) problems.Add($"{icao}: no vacate taxiway for RWY {rw}");
                // a vacate taxiway not published in the file falls back to the first candidate
                else if (!(p.Vacate is not null && p.Vacate.TryGetValue(rw, out var vv) && !string.IsNullOrWhiteSpace(vv)))
                    problems.Add($"{icao}: vacate taxiway for RWY {rw} not published, first candidate {p.VacateFor(rw)} used");
                // A null vacate taxiway is checked as an empty string, so it is also reported here
                // as not listed.
                if (!tw.Contains(p.VacateFor(rw) ?? "")) problems.Add($"{icao}: vacate taxiway {p.VacateFor(rw)} for RWY {rw} is not a listed taxiway");
            }
            // Departure and arrival maps are walked together, and pointExists is called once per
            // point name.
            if (pointExists is not null)
                foreach (var (rw, routes) in (p.Departures ?? new()).Concat(p.Arrivals ?? new()))
                    foreach (var route in routes)
                        foreach (var point in route.Points ?? new List<string>())
                            if (!pointExists(icao, point)) problems.Add($"{icao}: route {route.Name} RWY {rw} names unknown point {point}");
            // A first-call entry may be null only when a firstCallNm distance is given instead.
            foreach (var (rw, cp) in p.FirstCall ?? new())
                if (cp is null && p.FirstCallNm is null) problems.Add($"{icao}: no first-call point for {rw} and no firstCallNm");
        }
        if (Fis is null) problems.Add("FIS: _fis.json missing");
        else foreach (var g in Fis.Gaps ?? new List<string>()) problems.Add($"FIS: {g}");
        return problems;
    }

    /// <summary>
    /// Shared by both deserialisations: JSON comments are skipped, trailing commas are allowed, and
    /// property names ignore case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };
}
