using System.Collections.Concurrent;
using System.Globalization;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Radio coverage (v2.31). The question every real radio operator asks is "can HE hear ME?" —
/// and the honest answer is about line of sight, not distance. This engine answers it:
///   • A VHF path is limited by the radio horizon of both antennas (1.23 · (√h1 + √h2) NM, with
///     the heights in feet above the lower ground), scaled by the mode's horizon factor; quality
///     falls off smoothly past 0.7 of that horizon.
///   • 4/3· earth radius (the standard atmosphere's effective-earth rule) sets the earth bulge
///     used when the terrain profile is checked against the line of sight.
///   • Any terrain standing above the line of sight costs quality by its depth (knife-edge
///     table), so a link over a ridge fades away even at short distance.
/// "realistic" and "harsh" degrade the conversation as the link weakens; "off" treats every
/// link as perfect.
/// </summary>
public sealed class Coverage
{
    public const string ModeOff = "off", ModeRealistic = "realistic", ModeHarsh = "harsh";
    public static readonly string[] Modes = [ModeOff, ModeRealistic, ModeHarsh];

    private readonly ProcedureStore _procedures;
    private readonly AerodromeIndex _aerodromes;

    public Coverage(ProcedureStore procedures, AerodromeIndex aerodromes, ITerrain terrain)
    {
        _procedures = procedures;
        _aerodromes = aerodromes;
        Terrain = terrain;
    }

    /// <summary>
    /// Null, blank or unknown text falls back to realistic. The match is trimmed and
    /// case-insensitive, and the canonical constant is returned.
    /// </summary>
    public static string NormalizeMode(string? s)
        => Modes.FirstOrDefault(m => m.Equals(s?.Trim(), StringComparison.OrdinalIgnoreCase))
           ?? ModeRealistic;

    /// <summary>No contact: below this link quality there is no recognizable signal above the
    /// noise.</summary>
    public const double NoContact = 0.3;
    /// <summary>Typical portable antenna height (a mast or window aerial), feet AGL — added to the
    /// unit's elevation for the reach calculation, so units on hilltops project further.</summary>
    public const double MastFt = 33;
    /// <summary>Aircraft antenna height above the local ground, for the aircraft↔aircraft path.</summary>
    public const double AircraftAntennaFt = 6;
    private const double EarthRadiusM = 6_371_000;
    /// <summary>Standard-atmosphere effective-earth factor 4/3.</summary>
    private const double K = 4.0 / 3.0;
    /// <summary>Terrain is sampled along the path at this spacing; 500 m keeps a 50 NM path at
    /// ~185 samples.</summary>
    public const double SampleM = 500;
    /// <summary>Feet per metre — the path-loss law speaks feet, the tiles speak metres.</summary>
    private const double FtPerM = 3.28084;

    /// <summary>Knife-edge loss by depth of the terrain crest above the line of sight — 1.0 at
    /// depth 0 (just grazing) and falling with obstruction. Depths at or below zero are clear.</summary>
    private static readonly (double depthFt, double quality)[] TerrainSteps =
        [(0, 1.00), (200, 0.70), (500, 0.45), (1000, 0.20), (1500, 0.05), (2000, 0.0)];

    public ITerrain Terrain { get; set; }

    /// <summary>The clock the profile cache ages against — injectable so tests drive a long-lived
    /// stub in virtual time.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    public TimeSpan ProfileCacheFor { get; set; } = TimeSpan.FromSeconds(30);
    private readonly ConcurrentDictionary<(long, string), (double[] profile, DateTime at)> _profiles = new();
    private int _sampled, _hits;
    /// <summary>Terrain profiles actually read off the terrain vs served from the cache.</summary>
    public int ProfilesSampled => _sampled;
    public int ProfileHits => _hits;

    /// <summary>
    /// Quality [0,1] of an established link between two positions, with altitudes ABOVE A COMMON
    /// MSL DATUM. Kept for callers with elevations instead of terrain; the distance law is
    /// horizon-factor × distance curve. When <paramref name="terrain"/> is given, a sampled
    /// profile adds the max-obstruction loss, so a link over a ridge fades on its own.
    /// </summary>
    public static LinkQuality Quality(double acLat, double acLon, double acAltFt,
        double antLat, double antLon, double antElevFt, Random rng, ITerrain terrain = null, CoverageParams p = null,
        double antMastFt = MastFt, double? acGroundFt = null)
    {
        var acGround = acGroundFt ?? terrain?.ElevationFt(acLat, acLon);
        var profile = terrain is null ? null : SampleProfile(terrain, acLat, acLon, antLat, antLon);
        // When the aircraft's ground is unknown, the lower of its altitude and the antenna
        // elevation is used as the common ground.
        return Link(acLat, acLon, acAltFt + AircraftAntennaFt, acGround ?? Math.Min(acAltFt, antElevFt),
            antLat, antLon, antElevFt + antMastFt, antElevFt, profile, rng, p ?? CoverageParams.Realistic);
    }

    /// <summary>The primitive: a path between two TOP-OF-STRUCTURE heights over the given terrain
    /// profile (null = flat earth). Antenna heights for the horizon are measured above the lower
    /// of the two grounds.</summary>
    public static LinkQuality Link(double lat1, double lon1, double top1Ft, double ground1Ft,
        double lat2, double lon2, double top2Ft, double ground2Ft,
        double[] profile, Random rng, CoverageParams p, string site = null)
    {
        var d = GeoMath.DistanceNm(lat1, lon1, lat2, lon2);
        var ground = Math.Min(ground1Ft, ground2Ft);
        // The 1 ft floor keeps the square root real when a top lies below the lower ground.
        double heff1 = Math.Max(1, top1Ft - ground), heff2 = Math.Max(1, top2Ft - ground);
        // Example: an aircraft 5 000 ft and a mast 33 ft above the lower ground give 1.23 · (70.7
        // + 5.7) ≈ 94 NM before the horizon factor is applied.
        var horizon = 1.23 * (Math.Sqrt(heff1) + Math.Sqrt(heff2)) * p.HorizonFactor;
        var distanceFactor = DistanceFactor(d, horizon);

        var depth = profile is null ? double.NegativeInfinity : ObstructionFt(profile, d, top1Ft, top2Ft);
        var terrainFactor = TerrainFactor(depth);

        var q = Math.Clamp(distanceFactor * terrainFactor, 0.0, 1.0);
        // Jitter is uniform within ±Jitter. The unjittered value is kept separately as
        // BaseQuality.
        var jittered = rng is null || p.Jitter <= 0
            ? q : Math.Clamp(q + p.Jitter * (2 * rng.NextDouble() - 1), 0.0, 1.0);
        return new LinkQuality(Math.Round(jittered, 3), Math.Round(q, 3), Math.Round(d, 2), Math.Round(horizon, 1),
            double.IsNegativeInfinity(depth) ? depth : Math.Round(depth), site);
    }

    /// <summary>Smooth piecewise horizon falloff: full quality to 0.7 d_h, a linear knee from 0.7
    /// to 1.0 d_h (1.0→0.25), then a fringe that reaches 0 at 1.1 d_h. Beyond 40 NM path loss
    /// takes a further 10 % per 100 NM past 40, capped at 20 %.</summary>
    public static double DistanceFactor(double dNm, double horizonNm)
    {
        if (horizonNm <= 0) return 0;
        var ratio = dNm / horizonNm;
        double f;
        if (ratio <= 0.7) f = 1.0;
        else if (ratio <= 1.0) f = 1.0 - 0.75 * (ratio - 0.7) / 0.3;
        else f = Math.Max(0.0, 0.25 - (ratio - 1.0) * 2.5);
        // At 140 NM the factor is multiplied by 0.9. The 20 % cap is reached at 240 NM.
        if (dNm > 40) f *= 1 - Math.Min(0.2, (dNm - 40) / 1000);
        return f;
    }

    /// <summary>Attenuation by terrain depth over the line of sight, interpolated in the table:
    /// 1.0 at grazing → 0.7 at 200 ft → 0.45 → 0.2 → 0.05 → 0.0 at 2 000 ft blocked; a clear line
    /// (depth at or below zero) or an unknown depth stays 1.0.</summary>
    public static double TerrainFactor(double depthFt)
    {
        // NaN needs its own test because NaN <= 0 is false. The NegativeInfinity returned for a
        // null or empty profile is caught by <= 0.
        if (depthFt <= 0 || double.IsNaN(depthFt)) return 1.0;
        for (var i = 1; i < TerrainSteps.Length; i++)
            if (depthFt <= TerrainSteps[i].depthFt)
            {
                var (d0, q0) = TerrainSteps[i - 1];
                var (d1, q1) = TerrainSteps[i];
                // Linear interpolation between table rows: 350 ft lies between 200 ft (0.70) and
                // 500 ft (0.45), giving 0.575.
                return q0 + (q1 - q0) * (depthFt - d0) / (d1 - d0);
            }
        return 0;
    }

    /// <summary>Terrain elevation (ft MSL) at SampleM spacing along a path, strictly between the
    /// endpoints; points without terrain data are NaN.</summary>
    public static double[] SampleProfile(ITerrain terrain, double lat1, double lon1, double lat2, double lon2)
    {
        var nm = GeoMath.DistanceNm(lat1, lon1, lat2, lon2);
        var meters = nm * 1852.0;
        var n = (int)Math.Floor(meters / SampleM);
        // Paths shorter than 500 m get an empty profile, which later reads as a clear line.
        if (n < 1) return [];
        var brg = GeoMath.BearingDeg(lat1, lon1, lat2, lon2);
        var profile = new double[n];
        for (var i = 1; i <= n; i++)
        {
            var along = i * SampleM;
            // On a path that is an exact multiple of SampleM, the last slot would fall on the far
            // endpoint. Trimming keeps every sample strictly between the ends, so a 1 000 m path
            // yields one sample.
            if (along >= meters) { Array.Resize(ref profile, i - 1); break; }
            var (lat, lon) = GeoMath.Destination(lat1, lon1, brg, along / 1852.0);
            profile[i - 1] = terrain.ElevationFt(lat, lon) ?? double.NaN;
        }
        return profile;
    }

    /// <summary>Max obstruction of the terrain profile (raised by the 4/3-earth bulge) above the
    /// line of sight between the two top-of-stuff points, in feet — NaN samples (tile gap) are
    /// skipped; an all-NaN profile returns NegativeInfinity = full clear line.</summary>
    public static double ObstructionFt(double[] profile, double dNm, double top1Ft, double top2Ft)
    {
        var totalM = dNm * 1852.0;
        var worst = double.NegativeInfinity;
        for (var i = 0; i < profile.Length; i++)
        {
            var ground = profile[i];
            if (double.IsNaN(ground)) continue;
            // Sample i of the profile sits (i+1)·SampleM from the first end, matching
            // SampleProfile. Both must use the same spacing and starting point, or crests are
            // placed at the wrong distance along the line.
            var dk = (i + 1) * SampleM;
            var dj = totalM - dk;
            // A cached profile may have been sampled toward a slightly different far point, so
            // samples at or beyond this path's end are dropped.
            if (dj <= 0) break;                            // shadow tip — the sample is past the far end
            var lineFt = top1Ft + (top2Ft - top1Ft) * dk / totalM;
            // Earth bulge with the 4/3 radius, in feet. At the middle of a 50 NM path (46 300 m on
            // each side) it is about 126 m, roughly 414 ft.
            var bulgeFt = dk * dj / (2 * K * EarthRadiusM) * FtPerM;
            var depth = ground + bulgeFt - lineFt;
            if (depth > worst) worst = depth;
        }
        return worst;
    }

    /// <summary>Voice pipeline: map quality to the pilot-degradation level. "off" = the base
    /// level; otherwise level 2 below 0.75, level 3 below 0.5, and below the mode's threshold
    /// no read at all (-1).</summary>
    public static int LevelFor(double q, int baseLevel, CoverageParams p)
    {
        // Off mode returns baseLevel as given, without the 0–3 clamp.
        if (p.Mode == ModeOff) return baseLevel;
        if (q < p.Threshold) return -1;
        var atFront = q < 0.5 ? 3 : q < 0.75 ? 2 : 0;
        // A weak link can only raise the base level, never lower it.
        return Math.Clamp(Math.Max(baseLevel, atFront), 0, 3);
    }

    /// <summary>Display bars: 4 clean, 3 readable, 2 noisy, 1 barely, 0 nothing.</summary>
    public static int Bars(double q, CoverageParams p) =>
        p.Mode == ModeOff ? 4
        : q < p.Threshold ? 0 : q < 0.5 ? 1 : q < 0.65 ? 2 : q < 0.8 ? 3 : 4;

    /// <summary>Contact exists when coverage is off or the quality is at or above the mode's
    /// threshold.</summary>
    public static bool Heard(double q, CoverageParams p) => p.Mode == ModeOff || q >= p.Threshold;

    /// <summary>Deterministic per-transmission RNG: any two consumers of the same transmission
    /// draw the same jitter and the same draw order, so the INTERCOM cue and the voice
    /// degradation agree, a replay reproduces, and the per-poll refresh does not re-roll a
    /// MOVING link.</summary>
    public static Random TransmissionRng(params object[] parts)
    {
        var h = unchecked(17);
        // The order of parts matters, and a null part hashes the same as an empty string.
        foreach (var o in parts) h = unchecked(h * 31 + StableHash(o?.ToString() ?? ""));
        return new Random(h);
    }

    /// <summary>FNV-1a, not string.GetHashCode() — the .NET string hash is randomized per process,
    /// and a transmission needs to roll the SAME dice on a replay to be reproducible.</summary>
    private static int StableHash(string s)
    {
        unchecked
        {
            var h = (int)2166136261;
            // This hashes UTF-16 chars, not bytes, so results differ from byte-wise FNV-1a on
            // non-ASCII text.
            foreach (var c in s) h = (h ^ c) * 16777619;
            return h;
        }
    }

    // ------------------------------------------------------------------------
    // The per-unit wrappers (v2.31b): coverage belongs to the UNIT, not the session
    // ------------------------------------------------------------------------

    /// <summary>Antenna sites of a ground unit: FIS and ALPS units use every relay site that
    /// lists the unit; an aerodrome unit uses its published antenna or, failing that, its ARP.
    /// Each site sits <see cref="MastFt"/> above its elevation.</summary>
    public IReadOnlyList<AntennaSite> SitesOf(string unitKey)
    {
        var (kind, fac) = Regions.Split(unitKey);
        if (kind is "FIS" or "ALPS")
            return (_procedures.Fis?.Relays ?? [])
                .Where(r => r.Units?.Any(u => u.Equals(unitKey, StringComparison.OrdinalIgnoreCase)) == true)
                .Select(r => new AntennaSite(r.Name, r.Lat, r.Lon, r.ElevFt, r.Approx, MastFt)).ToList();
        // A unit whose facility part is not four characters has no sites, so its radio link passes
        // as full.
        if (fac.Length != 4) return [];
        var doc = _procedures.For(fac);
        if (doc?.Antenna is { } a)
            // Without its own elevation the antenna takes the aerodrome's.
            return [new AntennaSite(a.Name ?? $"{fac} antenna", a.Lat, a.Lon, a.ElevFt ?? doc.ElevationFt ?? 0, a.Approx, MastFt)];
        var ad = _aerodromes.Find(fac);
        return ad is { HasPosition: true }
            ? [new AntennaSite($"{fac} ARP", ad.Lat, ad.Lon, ad.ElevationFt, false, MastFt)]
            : [];
    }

    /// <summary>Path quality for a station on a RADIO (not intercom) chain: the aircraft vs the
    /// best site of its unit. Unknown unit keys pass — we cannot judge them.</summary>
    public LinkQuality Link(Flight f, string unitKey, CoverageParams p, Random rng)
    {
        var st = f.State;
        if (p.Mode == ModeOff || st is null) return LinkQuality.Full;
        var sites = SitesOf(unitKey);
        if (sites.Count == 0) return LinkQuality.Full;

        LinkQuality best = null;
        var acGround = GroundOf(st);
        foreach (var s in sites)
        {
            var profile = ProfileFor(st.Latitude, st.Longitude, SiteKey(s), s.Lat, s.Lon);
            // Sites are compared without jitter and the RNG draws once for the winner, so the draw
            // order does not depend on how many sites the unit has.
            var l = Link(st.Latitude, st.Longitude, st.AltitudeMslFt + AircraftAntennaFt, acGround,
                s.Lat, s.Lon, s.ElevFt + s.MastFt, s.ElevFt, profile, null, p, s.Name);
            // The comparison is strict, so when two sites have equal base quality the first one
            // listed is kept.
            if (best is null || l.BaseQuality > best.BaseQuality) best = l;
        }
        return WithJitter(best, rng, p);
    }

    /// <summary>Aircraft-to-aircraft chain quality: both ends airborne (ground = their own
    /// ground), profile over whatever stands between, cached per source cell and the other
    /// aircraft's position cell.</summary>
    public LinkQuality Between(Flight a, Flight b, CoverageParams p, Random rng)
    {
        var sa = a.State;
        var sb = b.State;
        if (p.Mode == ModeOff || sa is null || sb is null) return LinkQuality.Full;
        // The "ac:" prefix keeps aircraft keys apart from site keys. Within the cache window, a
        // profile is reused as long as the other aircraft stays in the same 500 m cell.
        var profile = ProfileFor(sa.Latitude, sa.Longitude,
            $"ac:{CellOf(sb.Latitude, sb.Longitude)}", sb.Latitude, sb.Longitude);
        return WithJitter(Link(sa.Latitude, sa.Longitude, sa.AltitudeMslFt + AircraftAntennaFt, GroundOf(sa),
            sb.Latitude, sb.Longitude, sb.AltitudeMslFt + AircraftAntennaFt, GroundOf(sb), profile,
            null, p, b.Callsign), rng, p);
    }

    private static LinkQuality WithJitter(LinkQuality l, Random rng, CoverageParams p) => rng is null || p.Jitter <= 0 ? l
        : l with { Quality = Math.Round(Math.Clamp(l.BaseQuality + p.Jitter * (2 * rng.NextDouble() - 1), 0, 1), 3) };

    private double GroundOf(Model.AircraftState st)
    {
        var ground = Terrain?.ElevationFt(st.Latitude, st.Longitude);
        // Without terrain data, the ground is taken from the aircraft's own MSL altitude minus its
        // AGL altitude.
        return ground ?? (st.AltitudeMslFt - st.AltitudeAglFt);
    }

    private static string SiteKey(AntennaSite s)
        => $"{s.Name}@{s.Lat.ToString("0.0000", CultureInfo.InvariantCulture)},{s.Lon.ToString("0.0000", CultureInfo.InvariantCulture)}";

    /// <summary>Profile lookup: per receiving 500 m cell + site, 30 s cache; every miss counts.</summary>
    private double[] ProfileFor(double lat, double lon, string siteKey, double lat2, double lon2)
    {
        if (Terrain is null) return null;
        var cell = CellOf(lat, lon);
        var key = (cell, siteKey);
        var now = Clock();
        // Expired entries are not removed here; the resample below overwrites them. Concurrent
        // misses on the same key may each sample, and each one is counted.
        if (_profiles.TryGetValue(key, out var hit) && now - hit.at < ProfileCacheFor)
        {
            Interlocked.Increment(ref _hits);
            return hit.profile;
        }
        var p = SampleProfile(Terrain, lat, lon, lat2, lon2);
        Interlocked.Increment(ref _sampled);
        _profiles[key] = (p, now);
        // Pruning removes only expired entries, so the dictionary can stay above 5 000 while every
        // entry is still fresh.
        if (_profiles.Count > 5_000)
            foreach (var k in _profiles.Where(kv => now - kv.Value.at >= ProfileCacheFor).Select(kv => kv.Key).ToList())
                _profiles.TryRemove(k, out _);
        return p;
    }

    /// <summary>500 m cell: latitude and longitude converted to metres and floored by SampleM —
    /// cheap integer key, good enough for a 30 s cache.</summary>
    public static long CellOf(double lat, double lon)
        => (long)Math.Floor(lat * 111_320 / SampleM) * 1_000_000
           + (long)Math.Floor(lon * 111_320 * Math.Cos(lat * Math.PI / 180) / SampleM);
}
