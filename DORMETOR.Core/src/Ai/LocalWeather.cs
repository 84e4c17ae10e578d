using System.Globalization;
using System.Text.RegularExpressions;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Per-aerodrome report built by WeatherSet.For, which upper-cases Icao and reports a calm wind as
/// direction 0 with no gust.
/// </summary>
public sealed record LocalWeather(
    string Icao,
    int WindDirDeg,
    int WindKt,
    int? GustKt,
    int VisibilityKm,
    string? Phenomena,
    IReadOnlyList<CloudLayer> Clouds,
    int TemperatureC,
    int DewPointC,
    int QnhHpa,
    string Trend)
{
    public const string NoSignificantChange = "no significant change";

    /// <summary>
    /// An empty cloud list passes the cloud test, so a clear sky with 10 km and no phenomena is
    /// CAVOK.
    /// </summary>
    public bool Cavok => VisibilityKm >= 10 && Phenomena == null && Clouds.All(c => c.BaseFt > 5000);
    public bool Calm => WindKt <= 0;
}

/// <summary>
/// One weather situation for the whole simulated world during an observation window, generated
/// deterministically from a seed. <see cref="For"/> derives from it the report of a single aerodrome.
/// </summary>
public sealed class WeatherSet
{
    /// <summary>The seed the weather was generated from.</summary>
    public int Seed { get; }
    /// <summary>When it was generated.</summary>
    public DateTime GeneratedUtc { get; }
    /// <summary>The observation window, counted from the UTC epoch — see <see cref="BlockOf"/>.</summary>
    public long Block { get; }
    /// <summary>Which variant of the weather this window: 0 is the shared one. See <see cref="ForBlock"/>.</summary>
    public int Epoch { get; }

    /// <summary>One QNH per altimeter region.</summary>
    public IReadOnlyDictionary<string, int> RegionQnh { get; }
    public int WindDirDeg { get; }
    public int WindKt { get; }
    public int? GustKt { get; }
    public int VisibilityKm { get; }
    public string? Phenomena { get; }
    public IReadOnlyList<CloudLayer> Clouds { get; }
    public int TemperatureC { get; }
    public int DewPointC { get; }
    public string Trend { get; }

    private WeatherSet(int seed, DateTime utc, long block, int epoch, IReadOnlyDictionary<string, int> qnh, int dir, int kt, int? gust,
        int vis, string? phenomena, IReadOnlyList<CloudLayer> clouds, int t, int td, string trend)
    {
        Seed = seed; GeneratedUtc = utc; Block = block; Epoch = epoch; RegionQnh = qnh; WindDirDeg = dir; WindKt = kt; GustKt = gust;
        VisibilityKm = vis; Phenomena = phenomena; Clouds = clouds; TemperatureC = t; DewPointC = td; Trend = trend;
    }

    // Stable across processes and platforms, unlike string.GetHashCode.
    public static int SeedOf(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return 0;
        // FNV-1a
        uint h = 2166136261;
        foreach (char c in code.Trim()) { h ^= c; h *= 16777619; }
        // Clearing the sign bit keeps every seed in 0..int.MaxValue.
        return (int)(h & 0x7fffffff);
    }

    /// <summary>How long one observation window lasts.</summary>
    public static readonly TimeSpan BlockLength = TimeSpan.FromHours(4);

    /// <summary>The window a time falls in, counted from the UTC epoch.</summary>
    public static long BlockOf(DateTime utc)
        => (utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc).Ticks / BlockLength.Ticks;

    /// <summary>The instant a window starts at.</summary>
    public static DateTime BlockStartUtc(long block) => new(block * BlockLength.Ticks, DateTimeKind.Utc);

    /// <summary>The per-place seed. The block and the epoch both fold in, so two windows — and two
    /// variants of one window — do not come out the same.</summary>
    public static int SeedOf(string? code, long block, int epoch = 0)
        => SeedOf((code ?? "").Trim() + "|" + block.ToString(CultureInfo.InvariantCulture)
            + (epoch == 0 ? "" : "|" + epoch.ToString(CultureInfo.InvariantCulture)));

    /// <summary>The weather a window holds, for whichever variant, generated for the middle of the window.</summary>
    public static WeatherSet ForBlock(string? code, long block, int epoch = 0)
        => Generate(SeedOf(code, block, epoch), BlockStartUtc(block) + (BlockLength / 2), block: block, epoch: epoch);

    /// <summary>The weather of the window an instant falls in.</summary>
    public static WeatherSet At(string? code, DateTime utc, int epoch = 0) => ForBlock(code, BlockOf(utc), epoch);

    /// <summary>
    /// Upper-casing makes the station jitter independent of how the code was typed.
    /// </summary>
    private static int SubSeed(int seed, string icao) => seed * 31 + SeedOf(icao.ToUpperInvariant());

    public static WeatherSet Generate(int seed, DateTime utcNow, long? block = null, int epoch = 0)
    {
        // The order of the rnd draws below is part of the output: adding, removing or reordering
        // one changes every later value for every seed.
        var rnd = new Random(seed);
        int month = utcNow.Month, hour = utcNow.Hour;
        bool summer = month >= 10 || month <= 2; // northern winter → more low stratus and mist

        // Peaks at 14:00 UTC: +4 °C at 14h, -4 °C at 02h.
        double diurnal = 4.0 * Math.Cos((hour - 14) / 24.0 * 2 * Math.PI);
        int tC = (int)Math.Round(MonthTemp[month - 1] + diurnal + (rnd.NextDouble() * 10 - 5));

        bool mist = summer && hour is >= 5 and <= 10 && rnd.NextDouble() < 0.4;
        bool rain = !mist && rnd.NextDouble() < 0.15;
        // Next's upper bound is exclusive, so the spread is 0..1 in mist, 1..3 in rain and 2..11
        // otherwise.
        int spread = mist ? rnd.Next(0, 2) : rain ? rnd.Next(1, 4) : rnd.Next(2, 12);
        int tdC = tC - spread;

        int vis = mist ? rnd.Next(2, 7) : rain ? rnd.Next(6, 10) : 10;
        string? phenomena = mist ? "mist" : rain ? "light rain" : null;

        double windRoll = rnd.NextDouble();
        int baseDir, baseKt;
        // 35% from 040..079° at 6..17 kt, 35% from 220..289° at 5..15 kt, and otherwise any
        // ten-degree direction at 0..5 kt.
        if (windRoll < 0.35) { baseDir = rnd.Next(40, 80); baseKt = rnd.Next(6, 18); }
        else if (windRoll < 0.7) { baseDir = rnd.Next(220, 290); baseKt = rnd.Next(5, 16); }
        else { baseDir = rnd.Next(0, 36) * 10; baseKt = rnd.Next(0, 6); }
        // Gusts only from 12 kt, and then 6..11 kt above the mean.
        int? gust = baseKt >= 12 && rnd.NextDouble() < 0.4 ? baseKt + rnd.Next(6, 12) : null;

        var clouds = new List<CloudLayer>();
        if (mist)
            clouds.Add(new(rnd.NextDouble() < 0.5 ? "BKN" : "SCT", rnd.Next(6, 16) * 100));
        else if (rain)
        {
            clouds.Add(new("SCT", rnd.Next(12, 25) * 100));
            clouds.Add(new("OVC", rnd.Next(30, 50) * 100));
        }
        else
        {
            int layers = rnd.Next(0, 3);
            if (layers >= 1) clouds.Add(new(rnd.NextDouble() < 0.5 ? "FEW" : "SCT", rnd.Next(25, 45) * 100));
            if (layers >= 2) clouds.Add(new(rnd.NextDouble() < 0.6 ? "BKN" : "SCT", rnd.Next(45, 80) * 100));
        }

        // QNH spans 1001..1025 hPa.
        int qnh = 1013 + (int)Math.Round(rnd.NextDouble() * 24 - 12);
        // Geneva lies within -2..+2 and Ticino within -3..+1 of Zurich, and Zurich is always
        // present for the fallback in For.
        return new WeatherSet(
            seed, utcNow,
            // Without a block, the window the generation time falls in.
            block ?? BlockOf(utcNow), epoch,
            new Dictionary<string, int> { ["Zurich"] = qnh, ["Geneva"] = qnh + rnd.Next(-2, 3), ["Ticino"] = qnh + rnd.Next(-3, 2) },
            baseDir, baseKt, gust, vis, phenomena, clouds, tC, tdC,
            mist && hour >= 8 ? "becoming visibility 10 kilometres" : LocalWeather.NoSignificantChange);
    }

    /// <summary>The per-place report. Per-station jitter is drawn from a generator seeded by
    /// (seed, icao), so the same place always comes out the same and different places do not.</summary>
    public LocalWeather For(string icao, int? qnhOverride = null, string? windOverride = null)
    {
        string key = icao.ToUpperInvariant();
        var rnd = new Random(SubSeed(Seed, key));
        // Double modulo keeps negatives in range: 5 + (-15) = -10 gives 350. A calm base wind
        // keeps its direction unjittered.
        int dir = WindKt > 0 ? (((WindDirDeg + rnd.Next(-15, 16)) % 360) + 360) % 360 : WindDirDeg;
        int kt = Math.Max(0, WindKt + rnd.Next(-2, 3));
        int? gust = GustKt is int g ? g + rnd.Next(-2, 3) : null;

        var w = ParseWind(windOverride);
        if (w is not null) { dir = w.Value.dir; kt = w.Value.kt; gust = w.Value.gust; }
        // Applies after the override too, so "00005KT" is reported as calm.
        if (kt <= 0) { dir = 0; gust = null; }

        // Jitter only below 10 km, then clamped to 1..10.
        int vis = Math.Clamp(VisibilityKm + (VisibilityKm < 10 ? rnd.Next(-1, 2) : 0), 1, 10);
        int t = TemperatureC + rnd.Next(-1, 2);
        // Dew point is never above the temperature.
        int td = Math.Min(t, DewPointC + rnd.Next(-1, 2));
        // Bases move in 100 ft steps by up to ±300 ft, with a floor of 300 ft.
        var clouds = Clouds.Select(c => new CloudLayer(c.Cover, Math.Max(300, c.BaseFt + rnd.Next(-3, 4) * 100))).ToList();
        // Zero or negative overrides are ignored. A region without an entry uses Zurich's QNH.
        int qnh = qnhOverride is { } o && o > 0
            ? o
            : RegionQnh.TryGetValue(Regions.AltimeterRegion(key), out var q) ? q : RegionQnh["Zurich"];

        return new LocalWeather(key, dir, kt, gust, vis, Phenomena, clouds, t, td, qnh, Trend);
    }

    // METAR style or spoken wind: 18010KT, 180/10, 18010G15KT, 090/12G16, CALM, "290 degrees 6 knots".
    // Null when nothing matches (keep the sampled wind); direction wraps into 0..359, VRB is 0.
    public static (int dir, int kt, int? gust)? ParseWind(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Strips "wind" anywhere, so "wind 290/06" becomes "290/06".
        var t = text.Trim().Replace("wind", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (t.Equals("calm", StringComparison.OrdinalIgnoreCase) || t == "00000" || t == "000/00")
            return (0, 0, null);

        var m = WindCompact.Match(t);
        if (!m.Success) m = WindWords.Match(t);
        if (!m.Success) return null;

        int dir = m.Groups[1].Value.Equals("VRB", StringComparison.OrdinalIgnoreCase)
            ? 0 : int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        int kt = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        int? gust = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : null;
        // Wraps 360 to 0. WindWords accepts up to 999, so 450 becomes 90.
        return ((dir % 360), kt, gust);
    }


    /// <summary>Which published runway has the most headwind; the first one when the wind is light.</summary>
    public static string? RunwayFor(IReadOnlyList<string> runways, LocalWeather wx)
    {
        if (runways is null || runways.Count == 0) return null;
        // Below 4 kt the first listed runway is used whatever the direction.
        if (wx.WindKt < 4) return runways[0];
        string? best = null;
        double bestScore = double.NegativeInfinity;
        foreach (var r in runways)
        {
            // "09L" gives 9, so heading 090°. A runway without digits is skipped.
            var digits = new string(r.Where(char.IsDigit).ToArray());
            if (!int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var heading)) continue;
            // With wind 250/10 on runway 27, 10·cos(-20°) ≈ 9.4 kt of headwind. Tailwinds are
            // negative.
            double headWind = wx.WindKt * Math.Cos((wx.WindDirDeg - (heading * 10)) * Math.PI / 180.0);
            // The 0.01 margin makes near-ties keep the earlier runway.
            if (headWind > bestScore + 0.01) { bestScore = headWind; best = r; }
        }
        return best ?? runways[0];
    }

    private static readonly int[] MonthTemp = { 2, 4, 8, 12, 17, 21, 23, 22, 18, 13, 7, 3 };

    /// <summary>
    /// Speeds have at most two digits, so "180100KT" does not match.
    /// </summary>
    static readonly Regex WindCompact = new(@"^(\d{3}|VRB)/?(\d{1,2})(?:G(\d{1,2}))?(?:KT)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex WindWords = new(@"^(\d{1,3})\s*(?:degrees|deg|°)?\s*/?\s*(\d{1,2})\s*(?:knots|kt|kts)?(?:\s*(?:gusting|G)\s*(\d{1,2}))?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

}
