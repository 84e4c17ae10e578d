/*
 * Samples process and host metrics once per Interval, keeps the last Window of them in memory, and
 * persists each sample as one JSON line in a file that is reloaded at startup. RunAsync calls Load
 * once and then loops on Sample. Sample gets figures from Measure, trims the list under _gate, and
 * then appends the line outside the lock; Persist rewrites the whole file from the kept samples
 * once it would exceed MaxFileBytes. View copies the list under the lock and builds the usage page
 * from it: latest sample, peaks, a downsampled chart, limits, free slots and a capacity estimate
 * based on per-flight medians.
 */
using System.Globalization;
using System.Text.Json;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Settings;
using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Hosting;

/// <summary>Collected app usage: the last 7 days, one sample per minute, so hours/days/weeks are visible.
/// Survives a restart: kept as JSON lines at <c>{datafolder}/usage.jsonl</c>.</summary>
public sealed class UsageStats : IDisposable
{
    /// <summary>
    /// Upper bound on chart points from Downsample. A full 7-day window holds about 10080
    /// one-minute samples, so it gets averaged into buckets.
    /// </summary>
    public const int MaxPoints = 300;
    /// <summary>
    /// 10L &lt;&lt; 20 is 10 MiB. Persist compares its running count against this before each
    /// append.
    /// </summary>
    public const long MaxFileBytes = 10L << 20;

    /// <summary>Reference value for the load estimate, used while no measured sample exists.</summary>
    public const double LoadTestCorePctPerFlight = 1.0;

    /// <summary>
    /// Share of the memory limit that Estimate lets flights use: 0.7 of a 2000 MB limit leaves 1400
    /// MB. The CPU bound in Estimate uses the literal 70 percent instead.
    /// </summary>
    public const double Headroom = 0.7;
    /// <summary>
    /// Written into Capacity.Basis, so the page can tell a sample-based estimate from the
    /// reference-value fallback.
    /// </summary>
    public const string BasisMeasured = "measured";
    public const string BasisLoadTest = "load test";

    /// <summary>
    /// Bounds what Sample keeps, what Load accepts, and the largest hours value View allows (168).
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromDays(7);
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// The same options are used for writing and reading, so lines round-trip; null fields such as
    /// Voice are left out of the line.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Drawn wall-clock, so the chart shows when. Settable for the fixture test.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Oldest first: Load sorts, Sample appends with the current time, and the trim loop in Sample
    /// relies on that order.
    /// </summary>
    private readonly List<UsageSample> _samples = [];
    /// <summary>
    /// Guards _samples and its replacement in Load; readers copy the list under it instead of
    /// exposing it.
    /// </summary>
    private readonly object _gate = new();
    private readonly FlightManager _fm;
    private readonly StateHub _hub;
    private readonly AppSettings _settings;
    private readonly ILogger _log;
    /// <summary>
    /// Defaults to a function returning null; Measure also turns any exception it throws into null.
    /// </summary>
    private readonly Func<int?> _voice;
    private readonly System.Diagnostics.Process _process = System.Diagnostics.Process.GetCurrentProcess();
    private readonly System.Diagnostics.Stopwatch _wall = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// CPU time and stopwatch reading from the previous Measure, so each sample reports CPU over
    /// the interval since the last one.
    /// </summary>
    private TimeSpan _lastCpu;
    private TimeSpan _lastWall;
    /// <summary>
    /// Running size of the file, counted as characters plus one newline per line. Load sets it and
    /// Persist adds to it or resets it on rotation.
    /// </summary>
    private long _fileBytes;
    /// <summary>
    /// The first Measure has no previous reading, so it averages CPU over the whole process
    /// lifetime instead.
    /// </summary>
    private bool _first = true;

    public UsageStats(FlightManager fm, StateHub hub, AppSettings settings, string dataFolder, ILogger log, Func<int?>? voice = null)
    {
        _fm = fm;
        _hub = hub;
        _settings = settings;
        _log = log;
        _voice = voice ?? (() => null);
        DataFolder = dataFolder;
        Path = System.IO.Path.Combine(dataFolder, "usage.jsonl");
        _lastCpu = _process.TotalProcessorTime;
        _lastWall = _wall.Elapsed;
    }

    public string DataFolder { get; }
    public string Path { get; }

    public int Count { get { lock (_gate) return _samples.Count; } }

    public UsageSample? Latest
    {
        get { lock (_gate) return _samples.Count == 0 ? null : _samples[^1]; }
    }

    public IReadOnlyList<UsageSample> Samples
    {
        get { lock (_gate) return _samples.ToList(); }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // A missing or unreadable file is logged and sampling still starts, just with an empty
        // history.
        try { Load(Clock()); }
        catch (Exception ex) { _log.LogWarning(ex, "usage.jsonl not read from {Path}", Path); }
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A failed sample is logged and the loop keeps its one-minute pace.
                try { Sample(Clock()); }
                catch (Exception ex) { _log.LogWarning(ex, "usage sample failed"); }
                // Cancellation during the delay throws OperationCanceledException, which the outer
                // catch swallows so the task ends quietly.
                await Task.Delay(Interval, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Restore the window from the last run, then remember the file's size.</summary>
    public int Load(DateTime now)
    {
        // No file: returns 0 and leaves the in-memory list and byte count as they were.
        if (!System.IO.File.Exists(Path)) return 0;
        var window = now - Window;
        var read = new List<UsageSample>();
        long bytes = 0;
        foreach (var line in System.IO.File.ReadLines(Path))
        {
            // Counted before any filtering, because blank, torn and out-of-window lines still
            // occupy the file.
            bytes += line.Length + 1; // UTF-8, ASCII digits: matches what Persist counted
            if (line.Length == 0) continue;
            UsageSample? s;
            try { s = JsonSerializer.Deserialize<UsageSample>(line, Json); }
            catch { continue; } // a torn line is skipped
            // Drops samples older than Window or more than five minutes after now: with now at
            // 12:00, 12:04 is kept but 12:06 is not.
            if (s is null || s.Utc < window || s.Utc > now.AddMinutes(5)) continue;
            read.Add(s);
        }
        // Restores the oldest-first order that Sample's trim loop depends on.
        read.Sort((a, b) => a.Utc.CompareTo(b.Utc));
        // Replaces whatever was in memory rather than merging with it.
        lock (_gate) { _samples.Clear(); _samples.AddRange(read); _fileBytes = bytes; }
        _log.LogInformation("usage: {Count} samples of the last 7 days reloaded from {Path}", read.Count, Path);
        return read.Count;
    }

    /// <summary>Take and keep one sample. RunAsync calls it every Interval; the tests call it directly.</summary>
    public UsageSample Sample(DateTime now)
    {
        var sample = Measure(now);
        string line;
        lock (_gate)
        {
            _samples.Add(sample);
            var cut = now - Window;
            // Counts leading samples older than cut. The Count - 1 bound always keeps the newest
            // sample, even with an unusual clock.
            int i = 0;
            while (i < _samples.Count - 1 && _samples[i].Utc < cut) i++;
            if (i > 0) _samples.RemoveRange(0, i);
            line = JsonSerializer.Serialize(sample, Json);
        }
        // File I/O runs after the lock is released, so readers are not blocked by the disk.
        Persist(line);
        return sample;
    }

    private UsageSample Measure(DateTime now)
    {
        var sessions = _fm.Sessions;
        var rooms = _fm.Rooms;
        var cpu = _process.TotalProcessorTime;
        var wall = _wall.Elapsed;
        double pct;
        // Lifetime average: 30 s of CPU over 60 s of uptime on 4 cores gives 30000 / 60000 / 4 *
        // 100 = 12.5 %.
        if (_first)
        {
            var uptime = ProcessUptime();
            // An unknown uptime, or one of 1 s or less, reports 0 instead of dividing by a tiny
            // interval.
            pct = uptime is { TotalSeconds: > 1 } up ? cpu.TotalMilliseconds / up.TotalMilliseconds / Environment.ProcessorCount * 100 : 0;
            _first = false;
        }
        else
        {
            // Interval average: 6 s of CPU over a 60 s wall delta on 4 cores gives 2.5 %. A
            // non-positive delta gives 0.
            double dwall = (wall - _lastWall).TotalMilliseconds;
            pct = dwall > 0 ? (cpu - _lastCpu).TotalMilliseconds / dwall / Environment.ProcessorCount * 100 : 0;
        }
        // Stored for the next call, whichever branch was taken.
        _lastCpu = cpu;
        _lastWall = wall;
        pct = Math.Clamp(Math.Round(pct, 2), 0, 100);
        var (used, total) = HostMemory();
        int? voice = null;
        try { voice = _voice(); } catch { }
        // Sessions counts only connected sessions whose id does not start with "render-". Working
        // set is converted from bytes to MiB with one decimal.
        return new UsageSample(
            now,
            rooms.Count,
            rooms.Count(r => r.Permanent),
            rooms.Count(r => r.Private),
            sessions.Count(s => s.Connected && !s.Id.StartsWith("render-", StringComparison.Ordinal)),
            _fm.PilotsOnline, _fm.ControllersOnline, _fm.Flights.Count, _hub.ClientCount,
            voice,
            pct,
            Math.Round(Environment.WorkingSet / 1048576.0, 1),
            used, total,
            Load1(),
            DiskFreeGb(DataFolder));
    }

    private TimeSpan? ProcessUptime()
    {
        // DateTime.Now matches the local-time StartTime. If StartTime throws, the result is null,
        // and the first CPU figure becomes 0.
        try { return DateTime.Now - _process.StartTime; }
        catch { return null; }
    }

    /// <summary>
    /// Write failures are logged and not thrown; the sample stays in memory either way.
    /// </summary>
    private void Persist(string line)
    {
        try
        {
            System.IO.Directory.CreateDirectory(DataFolder);
            // Characters plus the newline; this equals the UTF-8 byte count only for ASCII lines.
            int bytes = line.Length + 1;
            if (_fileBytes + bytes > MaxFileBytes)
            {
                // Rotate: rewrite the file from what is kept, so it never grows unbounded
                List<UsageSample> keep;
                // The sample just added by Sample is already in the list, so the rewritten file
                // includes it.
                lock (_gate) keep = [.. _samples];
                var text = string.Join('\n', keep.Select(s => JsonSerializer.Serialize(s, Json))) + "\n";
                System.IO.File.WriteAllText(Path, text);
                _fileBytes = text.Length;
                _log.LogInformation("usage.jsonl rotated: {Count} samples kept", keep.Count);
            }
            else
            {
                System.IO.File.AppendAllText(Path, line + "\n");
                _fileBytes += bytes;
            }
        }
        catch (Exception ex) { _log.LogWarning(ex, "usage.jsonl not written to {Path}", Path); }
    }

    /// <summary>Host memory as (used, total) in MB. Linux: MemTotal - MemAvailable.
    /// Elsewhere: the process-side fallback.</summary>
    public static (double? UsedMb, double? TotalMb) HostMemory()
    {
        try
        {
            // Linux path: used memory is MemTotal minus MemAvailable, both in kB, divided by 1024
            // for MB (8192000 kB gives 8000 MB).
            if (System.IO.File.Exists("/proc/meminfo"))
            {
                double? total = null, available = null;
                foreach (var line in System.IO.File.ReadLines("/proc/meminfo"))
                {
                    if (line.StartsWith("MemTotal:", StringComparison.Ordinal)) total = KbOf(line);
                    else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal)) available = KbOf(line);
                    // Stops reading once both fields are found.
                    if (total is not null && available is not null) break;
                }
                if (total is not null && available is not null)
                    return (Math.Round((total.Value - available.Value) / 1024.0, 0), Math.Round(total.Value / 1024.0, 0));
            }
        }
        catch { }
        // Fallback when /proc/meminfo is absent or incomplete: "used" is this process's working
        // set, and total is the GC's available memory, or null.
        var gc = GC.GetGCMemoryInfo();
        return (Math.Round(Environment.WorkingSet / 1048576.0, 0),
                gc.TotalAvailableMemoryBytes > 0 ? Math.Round(gc.TotalAvailableMemoryBytes / 1048576.0, 0) : null);
    }

    /// <summary>
    /// Takes the second whitespace-separated token, so "MemTotal:   16384 kB" gives 16384. It
    /// returns null when that token is missing or not a number.
    /// </summary>
    private static double? KbOf(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var kb) ? kb : null;
    }

    /// <summary>1-minute load average, or null where there is none.</summary>
    public static double? Load1()
    {
        try
        {
            if (!System.IO.File.Exists("/proc/loadavg")) return null;
            var f = System.IO.File.ReadAllText("/proc/loadavg").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The first field of /proc/loadavg is the 1-minute average; a missing file or a parse
            // failure gives null.
            return f.Length > 0 && double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var l) ? l : null;
        }
        catch { return null; }
    }

    public static double? DiskFreeGb(string folder)
    {
        try
        {
            // A folder that does not exist yet falls back to its parent directory; DriveInfo then
            // resolves the volume. The result is in GiB with one decimal.
            var d = System.IO.Directory.Exists(folder) ? folder : System.IO.Path.GetDirectoryName(folder) ?? folder;
            return Math.Round(new System.IO.DriveInfo(d).AvailableFreeSpace / 1073741824.0, 1);
        }
        catch { return null; }
    }

    /// <summary>The container memory limit; without a cgroup limit, the memory the GC sees as available.</summary>
    public static double? MemLimitMb()
    {
        // Tries the cgroup v2 file first, then the v1 file.
        foreach (var file in new[] { "/sys/fs/cgroup/memory.max", "/sys/fs/cgroup/memory/memory.limit_in_bytes" })
        {
            try
            {
                if (!System.IO.File.Exists(file)) continue;
                var text = System.IO.File.ReadAllText(file).Trim();
                // "max" in the v2 file means no limit; break skips the v1 file and goes to the GC
                // fallback.
                if (text == "max") break; // no limit
                // Values at or above 2^62 are treated as unlimited, as are non-numbers; both fall
                // through to the next file or the fallback.
                if (long.TryParse(text, out var bytes) && bytes > 0 && bytes < 1L << 62)
                    return Math.Round(bytes / 1048576.0, 0);
            }
            catch { }
        }
        var gc = GC.GetGCMemoryInfo();
        return gc.TotalAvailableMemoryBytes > 0 ? Math.Round(gc.TotalAvailableMemoryBytes / 1048576.0, 0) : null;
    }

    /// <summary>Everything the usage page shows. <paramref name="hours"/> selects the chart window,
    /// clamped to what is kept.</summary>
    public UsageView View(int hours, DateTime now)
    {
        // Limits the chart to 1 to 168 hours: 0 becomes 1 and 500 becomes 168.
        hours = Math.Clamp(hours, 1, (int)Window.TotalHours);
        List<UsageSample> all;
        lock (_gate) all = [.. _samples];
        var from = now - TimeSpan.FromHours(hours);
        // Only the chart and peaks use this slice. Estimate sees every kept sample.
        var window = all.Where(s => s.Utc >= from && s.Utc <= now).ToList();
        var limits = new Limits(_settings.MaxRooms, Math.Max(1, _settings.MaxFlightsPerRoom), Environment.ProcessorCount, MemLimitMb());
        // The latest kept sample, taken from the whole list, not from the hour slice.
        var now0 = all.Count == 0 ? null : all[^1];
        // Free rooms and flight slots, floored at 0: with 10 rooms of 8 flights and 4 rooms and 30
        // flights in use, that gives 6 rooms and 50 slots.
        var free = new Free(Math.Max(0, limits.MaxRooms - (now0?.Rooms ?? 0)),
                            Math.Max(0, limits.MaxRooms * limits.MaxFlightsPerRoom - (now0?.Flights ?? 0)));
        return new UsageView(now0, PeaksOf(window), Downsample(window, from, now, MaxPoints),
            limits, Estimate(all, limits), free, hours, all.Count);
    }

    /// <summary>Highest value of each metric and when, over the given samples — the peaks table.</summary>
    public static IReadOnlyDictionary<string, Peak> PeaksOf(IReadOnlyList<UsageSample> samples)
    {
        var peaks = new Dictionary<string, Peak>();
        void Put(string key, Func<UsageSample, double?> f)
        {
            Peak? best = null;
            foreach (var s in samples)
            {
                var v = f(s);
                // Strict greater-than, so a tie keeps the earliest sample in input order. A metric
                // with no values at all, such as voice when every sample has null, gets no entry.
                if (v is { } x && (best is null || x > best.Value)) best = new Peak(x, s.Utc);
            }
            if (best is not null) peaks[key] = best;
        }
        Put("rooms", s => s.Rooms); Put("sessions", s => s.Sessions);
        Put("pilots", s => s.Pilots); Put("controllers", s => s.Controllers);
        Put("flights", s => s.Flights); Put("sockets", s => s.Sockets);
        Put("voice", s => s.Voice); Put("cpuPct", s => s.CpuPct);
        Put("workingSetMb", s => s.WorkingSetMb); Put("hostMemUsedMb", s => s.HostMemUsedMb);
        Put("load1", s => s.Load1);
        return peaks;
    }

    /// <summary>One point per bucket: averages, and the max over each bucket's <i>samples</i>.</summary>
    public static IReadOnlyList<Point> Downsample(
        IReadOnlyList<UsageSample> samples, DateTime from, DateTime to, int maxPoints = MaxPoints)
    {
        var outList = new List<Point>();
        // An empty input or an inverted range gives no points.
        if (samples.Count == 0 || to <= from) return outList;
        // Samples are passed through in input order with N = 1, and each max equals its value.
        if (samples.Count <= maxPoints)
        {
            // Nothing to bucket: every sample is its own point
            return samples.Select(s => new Point(s.Utc, 1,
                s.Rooms, s.Sessions, s.Pilots, s.Controllers, s.Flights, s.Sockets,
                s.CpuPct, s.WorkingSetMb, s.HostMemUsedMb, s.Load1,
                s.Sessions, s.Flights, s.Sockets, s.CpuPct, s.WorkingSetMb)).ToList();
        }
        // Bucket width in ticks: 24 hours over 300 points is 4.8 minutes.
        double width = (to - from).Ticks / (double)maxPoints;
        var byTime = samples.OrderBy(s => s.Utc).ToList();
        int idx = 0;
        for (int b = 0; b < maxPoints && idx < byTime.Count; b++)
        {
            // The last bucket ends one tick after to, so a sample at exactly to is included.
            // Samples before from land in the first bucket.
            DateTime end = b == maxPoints - 1 ? to.AddTicks(1) : from.AddTicks((long)(width * (b + 1)));
            int n = 0, mSessions = 0, mFlights = 0, mSockets = 0;
            double s1 = 0, s2 = 0, s3 = 0, s4 = 0, s5 = 0, s6 = 0, cpu = 0, ws = 0, cpuMax = 0, wsMax = 0, mem = 0, load = 0;
            // Memory and load are averaged only over samples that carry them; a bucket with none
            // gets null.
            int memN = 0, loadN = 0;
            while (idx < byTime.Count && byTime[idx].Utc < end)
            {
                var s = byTime[idx++];
                n++;
                s1 += s.Rooms; s2 += s.Sessions; s3 += s.Pilots; s4 += s.Controllers; s5 += s.Flights; s6 += s.Sockets;
                cpu += s.CpuPct; ws += s.WorkingSetMb;
                if (s.HostMemUsedMb is { } mu) { mem += mu; memN++; }
                if (s.Load1 is { } ld) { load += ld; loadN++; }
                mSessions = Math.Max(mSessions, s.Sessions);
                mFlights = Math.Max(mFlights, s.Flights);
                mSockets = Math.Max(mSockets, s.Sockets);
                cpuMax = Math.Max(cpuMax, s.CpuPct);
                wsMax = Math.Max(wsMax, s.WorkingSetMb);
            }
            // Empty buckets add no point, so the result can be shorter than maxPoints and have
            // gaps in time.
            if (n == 0) continue;
            // Each point is stamped with its bucket's start time.
            outList.Add(new Point(from.AddTicks((long)(width * b)), n,
                R(s1 / n), R(s2 / n), R(s3 / n), R(s4 / n), R(s5 / n), R(s6 / n),
                R(cpu / n), R(ws / n), memN > 0 ? R(mem / memN) : null, loadN > 0 ? R(load / loadN) : null,
                mSessions, mFlights, mSockets, cpuMax, wsMax));
        }
        return outList;
    }

    private static double R(double v) => Math.Round(v, 2);

    /// <summary>How many flights the hardware holds, measured from the samples that carried flights.
    /// The reference value stands in only when there is nothing to measure yet.</summary>
    public static Capacity Estimate(IReadOnlyList<UsageSample> samples, Limits limits)
    {
        int cpus = Math.Max(1, limits.Cpus);
        var loaded = samples.Where(s => s.Flights > 0).ToList();
        int perRoom = Math.Max(1, limits.MaxFlightsPerRoom);
        // Without flights, each flight is assumed to cost one percent of one core, expressed as a
        // share of all cores. With 4 cores that is 0.25, giving floor(70 / 0.25) = 280 flights.
        // Memory stays unknown.
        if (loaded.Count == 0)
        {
            // No flights yet: the reference value per core stands in
            double cpu1 = 1.0 / cpus;
            int byCpu = (int)Math.Floor(70 / cpu1);
            return new Capacity(BasisLoadTest, 0, R(cpu1), null, byCpu, null, byCpu, byCpu / perRoom);
        }
        // Median CPU per flight over loaded samples, floored at 0.01. Samples of 10 %/5, 12 %/4
        // and 30 %/5 flights give 2, 3 and 6, so the median is 3 and the CPU bound is floor(70 /
        // 3) = 23.
        double cpuPerFlight = Math.Max(0.01, Median(loaded.Select(s => s.CpuPct / s.Flights)));
        double memPerFlight = Math.Max(0.1, Median(loaded.Select(s => s.WorkingSetMb / s.Flights)));
        int maxByCpu = (int)Math.Floor(70 / cpuPerFlight);
        // Only a known, positive memory limit gives a memory bound: 0.7 * 2000 MB / 50 MB per
        // flight = 28, so min(23, 28) = 23 flights.
        int? maxByMem = limits.MemLimitMb is > 0 and var cap
            ? (int)Math.Floor(Headroom * cap / memPerFlight) : null;
        // A flight needs both, so the dearer resource rules
        int by = maxByMem is { } m ? Math.Min(maxByCpu, m) : maxByCpu;
        // EstimatedMaxSessions is the flight count divided by flights per room, using integer
        // division: 23 / 8 = 2.
        return new Capacity(BasisMeasured, loaded.Count, R(cpuPerFlight), R(memPerFlight),
            maxByCpu, maxByMem, by, by / perRoom);
    }

    /// <summary>Median: the estimate must not move with a few busy minutes.</summary>
    public static double Median(IEnumerable<double> values)
    {
        var v = values.OrderBy(x => x).ToList();
        if (v.Count == 0) return 0;
        // An empty input gives 0; an even count averages the middle two, so 1, 2, 3, 4 gives 2.5.
        return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2;
    }

    /// <summary>
    /// Releases the process handle taken at construction.
    /// </summary>
    public void Dispose() => _process.Dispose();

    /// <summary>One sample: every metric the usage page shows.</summary>
    public sealed record UsageSample(
        DateTime Utc,
        int Rooms, int Permanent, int Private,
        int Sessions, int Pilots, int Controllers, int Flights, int Sockets,
        int? Voice,                      // relay sockets, when voice runs
        double CpuPct,                   // share of all cores, 0-100
        double WorkingSetMb,             // this process
        double? HostMemUsedMb, double? HostMemTotalMb,
        double? Load1,                   // 1-minute average; 1.0 = one core always busy
        double? DiskFreeGb);             // on the data volume

    /// <summary>The highest value of each metric and when it was reached — the peaks table.</summary>
    public sealed record Peak(double Value, DateTime Utc);

    /// <summary>A chart point: averages and maxes over one bucket.</summary>
    public sealed record Point(
        DateTime Utc, int N,
        double Rooms, double Sessions, double Pilots, double Controllers, double Flights, double Sockets,
        double CpuPct, double WorkingSetMb, double? HostMemUsedMb, double? Load1,
        int MaxSessions, int MaxFlights, int MaxSockets, double MaxCpuPct, double MaxWorkingSetMb);

    /// <summary>
    /// Configured room and per-room flight limits, core count, and memory limit in MB (null when
    /// unknown).
    /// </summary>
    public sealed record Limits(int MaxRooms, int MaxFlightsPerRoom, int Cpus, double? MemLimitMb);

    /// <summary>What the hardware holds.</summary>
    public sealed record Capacity(
        string Basis, int SamplesUsed,
        double CpuPctPerFlight, double? MemMbPerFlight,
        int MaxFlightsByCpu, int? MaxFlightsByMemory,
        int EstimatedMaxFlights, int EstimatedMaxSessions);

    /// <summary>
    /// Rooms and flight slots still open under the configured limits.
    /// </summary>
    public sealed record Free(int Rooms, int FlightSlots);

    /// <summary>
    /// Hours is the clamped value that was actually used, and Total counts every kept sample, not
    /// just those in the chart window.
    /// </summary>
    public sealed record UsageView(
        UsageSample? Now,
        IReadOnlyDictionary<string, Peak> Peaks,
        IReadOnlyList<Point> Samples,
        Limits Limits,
        Capacity Capacity,
        Free Free,
        int Hours, int Total);
}
