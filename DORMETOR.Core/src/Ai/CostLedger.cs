using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>
/// The record of vendor spend. One line per billed unit in a JSON-lines file, kept for
/// <see cref="RetentionDays"/> days, priced against <see cref="AiPrices"/>, and rolled up to a
/// day / provider / kind / room bucket in memory so readers need not re-read the file.
///
/// A line the vendor charges for is summed into the dollar total. A cached or locally rendered
/// reply is also written as a line, at zero dollars, so its volume remains visible.
///
/// Without a path the ledger keeps its lines in memory only.
/// </summary>
public sealed class CostLedger
{
    public CostLedger(string path, AiPrices? prices = null, Func<DateTime>? clock = null)
    {
        // A blank path means memory-only mode, with no Load and no file.
        Path = string.IsNullOrWhiteSpace(path) ? null : path;
        Prices = prices ?? AiPrices.Default;
        if (clock is not null) Clock = clock;
        if (Path is null) _memory = new List<CostEntry>();
        else Load();
    }

    /// <summary>The clock used to stamp lines and call ids, and to apply retention at load. Settable
    /// so a test can pin time.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    public string? Path { get; }
    public AiPrices Prices { get; set; }

    /// <summary>Raised when the file could not be written or read. Booking still happens — a full
    /// disk must not lose the total — and an exception thrown by a handler is swallowed.</summary>
    public event Action<string>? WriteFailed;

    /// <summary>Lines retained on disk at load.</summary>
    public int Loaded { get; private set; }

    /// <summary>Lines unreadable or older than <see cref="RetentionDays"/>, removed with the file rewrite at load.</summary>
    public int Dropped { get; private set; }

    public const string FileName = "costs.jsonl";
    public const int RetentionDays = 400;
    public const string PiperModel = "piper";
    public const string AuraModel = "aura-2";
    public const string SttModel = "nova-3";

    /// <summary>
    /// Appended to the unit of a cached, zero-dollar line of a billed provider, so the rollup keeps
    /// that volume apart from the billed volume of the same unit.
    /// </summary>
    public const string FreeSuffix = ":cached";

    /// <summary>
    /// Guards the file, the buckets, the labels and the in-memory lines.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<Key, Bucket> _buckets = new();
    /// <summary>Newest non-empty label seen per radio room, so the rollup ships a roster with its totals.</summary>
    private readonly Dictionary<string, string> _labels = new(StringComparer.Ordinal);
    private readonly List<CostEntry>? _memory;
    private long _seq;

    /// <summary>
    /// Binds the ambient room, flight and label for the work that follows, so callers need not pass
    /// them to be billed against a room. <see cref="Ambient"/> is asynchronous-local, so concurrent
    /// work in the same process does not see another's context. Disposing restores the previous one.
    /// </summary>
    public static IDisposable For(string? room, string? flight = null, string? label = null)
    {
        var previous = Ambient.Value;
        // Blank values are stored as null, so Attribution falls back past them.
        Ambient.Value = new(string.IsNullOrWhiteSpace(room) ? null : room!,
            string.IsNullOrWhiteSpace(flight) ? null : flight, string.IsNullOrWhiteSpace(label) ? null : label);
        return new Restore(previous);
    }

    /// <summary>The current context, or <c>null</c> outside any span.</summary>
    public static CostContext? Current => Ambient.Value;

    /// <summary>
    /// Books one Anthropic exchange from the usage reported on the response. Cost is
    /// input + output + cache read + 5-minute write + 1-hour write; zero counts write no line.
    /// </summary>
    public double BookAnthropic(string? model, BrainUsage u, AiPrices? prices = null, DateTime? now = null,
        string? room = null, string? flight = null)
    {
        var price = (prices ?? Prices).PriceFor(model);
        var (roomOf, flightOf, label) = Attribution(room, flight);
        var at = now ?? Clock();
        var call = NewCall(at);
        var lines = new List<CostEntry>(4);

        void Line(long qty, string unit, double perMillion)
        {
            // Zero or negative counts write no line. If every count is zero, Book gets an empty
            // list, no call is counted and 0 is returned.
            if (qty <= 0) return;
            // For example, $3 per million tokens is $0.000003 a token, so 1,000 tokens cost
            // $0.003.
            var rate = perMillion / 1_000_000;
            lines.Add(new(at, roomOf, "anthropic", "text", model, qty, unit, rate, qty * rate,
                flightOf, unit == "tokens_cache_read", call, label));
        }

        Line(u.InputTokens, "tokens_in", price.Input);
        Line(u.OutputTokens, "tokens_out", price.Output);
        Line(u.CacheReadTokens, "tokens_cache_read", price.CacheRead);
        // Both cache writes share one unit, so the rollup sums them; only the line's Price tells a
        // 5-minute write from a 1-hour write.
        Line(u.CacheCreation5mTokens, "tokens_cache_write", price.CacheWrite);
        Line(u.CacheCreation1hTokens, "tokens_cache_write", price.CacheWrite1hPrice);

        Book(lines);
        return lines.Sum(l => l.Usd);
    }

    /// <summary>Books one finished transcription by seconds of audio, rounded to three decimals,
    /// priced from the per-minute rate. Non-positive or NaN durations book nothing.</summary>
    public double BookStt(string? model, double seconds, DateTime? now = null, string? room = null, string? flight = null)
    {
        // The NaN test is needed because NaN <= 0 is false.
        if (seconds <= 0 || double.IsNaN(seconds)) return 0;
        var (roomOf, flightOf, label) = Attribution(room, flight);
        var at = now ?? Clock();
        // For example, $0.006 a minute is $0.0001 a second, so 90 seconds cost $0.009.
        var rate = Prices.SttUsdPerMinute(model) / 60; // per second, not per minute
        // Quantity and cost both use the rounded seconds, so the stored Usd is Quantity × Price.
        var line = new CostEntry(at, roomOf, "deepgram", "stt", model, Math.Round(seconds, 3), "seconds",
            rate, Math.Round(seconds, 3) * rate, flightOf, false, NewCall(at), label);
        Book(new[] { line });
        return line.Usd;
    }

    /// <summary>
    /// Books one synthesised reply. Billed characters are priced at the Aura rate. For the Aura
    /// engine a zero-dollar cached line carries the cached characters (or stands in when nothing was
    /// billed). For any other engine a zero-dollar Piper line carries the rendered seconds, marked
    /// with <paramref name="cached"/>.
    /// </summary>
    public double BookTts(string engine, long billedChars, long cachedChars = 0, double seconds = 0,
        bool cached = false, DateTime? now = null, string? room = null, string? flight = null, string? label = null)
    {
        var (roomOf, flightOf, resolved) = Attribution(room, flight);
        // An explicit label wins over the one resolved from the ambient context.
        label ??= resolved;
        var at = now ?? Clock();
        var call = NewCall(at);
        var lines = new List<CostEntry>(3);
        // For example, $0.03 per 1,000 chars is $0.00003 a char, so 500 billed chars cost $0.015.
        var aura = Prices.TtsUsdPer1kChars(AuraModel) / 1000;
        if (billedChars > 0) lines.Add(new(at, roomOf, "deepgram", "tts", AuraModel, billedChars, "chars", aura,
            billedChars * aura, flightOf, false, call, label));
        // The Aura engine's cached share, at zero dollars.
        if (engine == "aura" && (cachedChars > 0 || billedChars <= 0))
            lines.Add(new(at, roomOf, "deepgram", "tts", AuraModel, Math.Max(0, cachedChars), "chars", aura,
                0, flightOf, true, call, label));
        // Any other engine renders locally with Piper, booked by seconds at zero dollars.
        if (engine != "aura")
            lines.Add(new(at, roomOf, PiperModel, "tts", PiperModel, Math.Round(Math.Max(0, seconds), 3), "seconds", 0,
                0, flightOf, cached, call, label));
        Book(lines);
        return lines.Sum(l => l.Usd);
    }

    /// <summary>Appends and rolls up one logical call's lines under one lock, so the file and the
    /// totals agree about whether the call happened.</summary>
    public void Book(IReadOnlyList<CostEntry> lines)
    {
        if (lines.Count == 0) return;
        lock (_gate)
        {
            if (Path is not null)
            {
                try
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
                    var sb = new StringBuilder();
                    // One JSON object per line, with null members omitted.
                    foreach (var l in lines) sb.Append(JsonSerializer.Serialize(l, Json)).Append('\n');
                    File.AppendAllText(Path, sb.ToString());
                }
                catch (Exception ex) { try { WriteFailed?.Invoke(ex.Message); } catch { } }
            }
            else _memory!.AddRange(lines);
            // The rollup runs even when the append failed, so the totals can include lines the
            // file lacks, and they will be smaller after a restart.
            Add(lines);
        }
    }

    /// <summary>The unit a line is rolled up under: a cached, zero-dollar line of a provider other
    /// than Piper gets <see cref="FreeSuffix"/>.</summary>
    private static string RollupUnit(CostEntry l) =>
        l.Cached && l.Usd == 0 && l.Provider != PiperModel ? l.Unit + FreeSuffix : l.Unit;

    private void Add(IReadOnlyList<CostEntry> lines)
    {
        // Add must be given the lines of exactly one call. Lines of two calls passed together
        // would count as one call per provider and kind.
        var charged = new HashSet<(string Provider, string Kind)>();
        foreach (var l in lines)
        {
            // A null room is bucketed under "", the same key Match expects for no room.
            var key = new Key(DateOnly.FromDateTime(l.Utc), l.Provider, l.Kind, l.Room ?? "");
            if (!_buckets.TryGetValue(key, out var b)) _buckets[key] = b = new();
            b.Usd += l.Usd;
            var unit = RollupUnit(l);
            b.Quantity[unit] = b.Of(unit) + l.Quantity;
            // A call counts once per provider and kind, however many lines it wrote; it counts as
            // cached when all of those lines are cached.
            if (charged.Add((l.Provider, l.Kind)))
            {
                b.Calls++;
                // A call counts as cached only when every line of its provider and kind is cached.
                // An Anthropic call with nothing but a cache read is cached; one that also has
                // input tokens is not.
                if (lines.Where(x => x.Provider == l.Provider && x.Kind == l.Kind).All(x => x.Cached)) b.CachedCalls++;
            }
            // Lines rebuilt at Load pass through here too, so labels from the retained file are
            // restored.
            if (l.Room is { Length: > 0 } r && l.Label is { Length: > 0 } labelled) _labels[r] = labelled;
        }
    }

    /// <summary>
    /// Resolves room and flight: an argument the caller named, else the ambient context. The ambient
    /// label is used only when the resolved room is the ambient context's own room, so a label never
    /// follows a call billed to a different room.
    /// </summary>
    private (string? RoomOf, string? FlightOf, string? LabelOf) Attribution(string? room, string? flight)
    {
        var ambient = Ambient.Value;
        // A whitespace room or flight argument falls back to the ambient value, just like a
        // missing one.
        var roomOf = !string.IsNullOrWhiteSpace(room) ? room! : ambient?.Room;
        var flightOf = !string.IsNullOrWhiteSpace(flight) ? flight : ambient?.Flight;
        // When there is no ambient context and no room, both sides are null and the label is null.
        var label = ambient?.Room == roomOf ? ambient?.Label : null;
        return (roomOf, flightOf, label);
    }

    /// <summary>
    /// A call id: <c>yyyyMMddHHmmss</c> of <paramref name="at"/>, a dash, a process-wide counter in
    /// hex and a random hex suffix, so lines of one call can be grouped again at load.
    /// </summary>
    private string NewCall(DateTime at) =>
        at.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" +
        Interlocked.Increment(ref _seq).ToString("x", CultureInfo.InvariantCulture) +
        Random.Shared.Next(0x1000, 0xFFFF).ToString("x", CultureInfo.InvariantCulture);

    private void Load()
    {
        if (Path is null || !File.Exists(Path)) return;
        // The cutoff is midnight of the clock's day, 400 days back, so a whole day is kept or
        // dropped together.
        var cutoff = Clock().Date.AddDays(-RetentionDays);
        var keep = new List<string>();
        var dropped = 0;
        try
        {
            string? call = null;
            var group = new List<CostEntry>();
            foreach (var line in File.ReadLines(Path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                CostEntry? e = null;
                try { e = JsonSerializer.Deserialize<CostEntry>(line, Json); } catch { }
                // Lines missing a provider, kind or unit count as dropped, so the rewrite removes
                // them from the file.
                if (e is null || e.Provider is null || e.Kind is null || e.Unit is null) { dropped++; continue; }
                // A time with no kind is taken as local time by ToUniversalTime.
                var utc = e.Utc.Kind == DateTimeKind.Utc ? e.Utc : e.Utc.ToUniversalTime();
                e = e with { Utc = utc };
                if (utc < cutoff) { dropped++; continue; }
                // The raw text is kept rather than re-serialised, so a rewrite leaves the
                // surviving lines unchanged.
                keep.Add(line);
                // Lines of one call are written consecutively, so they are rolled up together and
                // the call counts once, as in Add.
                if (e.Call is null || e.Call != call)
                {
                    if (group.Count > 0) Add(group);
                    group = new();
                    call = e.Call;
                }
                group.Add(e);
            }
            if (group.Count > 0) Add(group);
            Loaded = keep.Count;
            Dropped = dropped;
            // The file is rewritten only when something was dropped; otherwise it is left
            // untouched.
            if (dropped > 0)
            {
                // Rewrite, to a temp file, then swap it in — a crash midway cannot truncate the
                // history.
                var tmp = Path + ".tmp";
                File.WriteAllText(tmp, keep.Count == 0 ? "" : string.Join('\n', keep) + "\n");
                File.Move(tmp, Path, overwrite: true);
            }
        }
        catch (Exception ex) { try { WriteFailed?.Invoke("load: " + ex.Message); } catch { } }
    }

    /// <summary>Every line whose UTC day falls in the inclusive range, read from the file (or from
    /// memory when there is no file).</summary>
    public IEnumerable<CostEntry> Entries(DateOnly from, DateOnly to)
    {
        if (Path is null)
        {
            List<CostEntry> snapshot;
            lock (_gate) snapshot = _memory!.ToList();
            foreach (var l in snapshot)
            {
                var day = DateOnly.FromDateTime(l.Utc);
                if (day >= from && day <= to) yield return l;
            }
            yield break;
        }
        if (!File.Exists(Path)) yield break;
        List<string> lines;
        // The file is read whole under the lock, so a concurrent append or rewrite is never seen
        // half done.
        lock (_gate) lines = File.ReadAllLines(Path).ToList();
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            CostEntry? e = null;
            try { e = JsonSerializer.Deserialize<CostEntry>(line, Json); } catch { }
            // Only the provider is required here, so a line Load would drop can still be returned.
            if (e is null || e.Provider is null) continue;
            var day = DateOnly.FromDateTime(e.Utc.Kind == DateTimeKind.Utc ? e.Utc : e.Utc.ToUniversalTime());
            if (day >= from && day <= to) yield return e;
        }
    }

    public string Csv(DateOnly from, DateOnly to)
    {
        // Uses invariant culture so the decimal point is always a dot, with up to ten decimals and
        // no exponent. A value below 1e-10 prints as 0.
        static string N(double v) => v.ToString("0.##########", CultureInfo.InvariantCulture);
        // Rows end in CRLF, as CSV readers expect.
        var sb = new StringBuilder("utc,date,room,label,flight,provider,kind,model,quantity,unit,unit_price_usd,usd,cached,call\r\n");
        foreach (var l in Entries(from, to))
        {
            sb.Append(l.Utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)).Append(',')
              .Append(l.Utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(',')
              .Append(CsvCell(l.Room)).Append(',').Append(CsvCell(l.Label)).Append(',')
              .Append(CsvCell(l.Flight)).Append(',').Append(CsvCell(l.Provider)).Append(',')
              .Append(CsvCell(l.Kind)).Append(',').Append(CsvCell(l.Model)).Append(',')
              .Append(N(l.Quantity)).Append(',').Append(CsvCell(l.Unit)).Append(',').Append(N(l.Price)).Append(',')
              .Append(N(l.Usd)).Append(',').Append(l.Cached ? "true" : "false").Append(',')
              .Append(CsvCell(l.Call)).Append("\r\n");
        }
        return sb.ToString();
    }

    // ---- Read side: what the control tower's Costs table is built from. ----

    /// <summary>A copy of the buckets in memory, in no particular order.</summary>
    public IReadOnlyList<(Key Key, double Usd, long Calls, long CachedCalls, IReadOnlyDictionary<string, double> Quantity)> Snapshot()
    {
        // Each Quantity dictionary is copied, so callers never see a bucket changing under the
        // lock.
        lock (_gate) return _buckets
            .Select(kv => (kv.Key, kv.Value.Usd, kv.Value.Calls, kv.Value.CachedCalls,
                           (IReadOnlyDictionary<string, double>)new Dictionary<string, double>(kv.Value.Quantity)))
            .ToList();
    }

    /// <summary>Newest label this process has seen for a room, or <c>null</c>.</summary>
    public string? LabelOf(string room)
    {
        lock (_gate) return _labels.TryGetValue(room, out var l) ? l : null;
    }

    /// <summary>Summed dollars over an inclusive day range of the rolled-up buckets; <paramref name="kind"/>
    /// and <paramref name="room"/> narrow it when given, either alone is an exact match.</summary>
    public double Usd(string provider, DateOnly from, DateOnly to, string? kind = null, string? room = null)
    {
        lock (_gate) return _buckets.Where(kv => Match(kv.Key, provider, kind, room) && kv.Key.Day >= from && kv.Key.Day <= to)
            .Sum(kv => kv.Value.Usd);
    }

    /// <summary>Summed quantity in <paramref name="unit"/> over an inclusive day range.</summary>
    public double Quantity(string provider, string unit, DateOnly from, DateOnly to, string? kind = null, string? room = null)
    {
        lock (_gate) return _buckets.Where(kv => Match(kv.Key, provider, kind, room) && kv.Key.Day >= from && kv.Key.Day <= to)
            .Sum(kv => kv.Value.Of(unit));
    }

    /// <summary>Calls made over an inclusive day range — one per logical call however many lines
    /// carried it.</summary>
    public long Calls(string provider, DateOnly from, DateOnly to, string? kind = null, string? room = null)
    {
        lock (_gate) return _buckets.Where(kv => Match(kv.Key, provider, kind, room) && kv.Key.Day >= from && kv.Key.Day <= to)
            .Sum(kv => kv.Value.Calls);
    }

    /// <summary>Dollars in <paramref name="now"/>'s calendar month.</summary>
    public double MonthUsd(string provider, DateTime now, string? kind = null, string? room = null)
    {
        var (from, to) = MonthOf(now);
        return Usd(provider, from, to, kind, room);
    }

    /// <summary>The calendar month containing <paramref name="now"/>.</summary>
    public static (DateOnly First, DateOnly Last) MonthOf(DateTime now)
    {
        // Uses now's fields as given, with no UTC conversion. For a 30-day month it returns the
        // 1st and the 30th.
        var first = new DateOnly(now.Year, now.Month, 1);
        return (first, first.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// Provider always matches exactly; a null kind or room matches any. Room "" matches only
    /// buckets booked without a room.
    /// </summary>
    private static bool Match(Key k, string provider, string? kind, string? room) =>
        k.Provider == provider && (kind is null || k.Kind == kind) && (room is null || k.Room == room);

    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private static readonly AsyncLocal<CostContext?> Ambient = new();

    /// <summary>Leading characters that make a spreadsheet evaluate a cell as a formula rather than
    /// print it; such a cell is prefixed with an apostrophe in the CSV.</summary>
    private static readonly char[] CsvInjection = { '=', '+', '-', '@' };

    internal static string CsvCell(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // The apostrophe is added before quoting, so "-5" becomes '-5 and "=a,b" becomes "'=a,b"
        // in quotes.
        if (s.Length > 0 && CsvInjection.Contains(s[0])) s = "'" + s;
        // Quotes inside a value are doubled: a"b,c becomes "a""b,c".
        return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>One day, one provider, one kind, one room (empty when none).</summary>
    public readonly record struct Key(DateOnly Day, string Provider, string Kind, string Room);

    /// <summary>One rolled-up bucket. <c>Calls</c> counts logical calls — two lines of one Deepgram
    /// reply are one call, not two. <c>Quantity</c> is summed per unit; cached free volume of a
    /// billed provider sits under the unit with <see cref="FreeSuffix"/>.</summary>
    public sealed class Bucket
    {
        public double Usd;
        public long Calls;
        public long CachedCalls;
        public readonly Dictionary<string, double> Quantity = new(StringComparer.Ordinal);
        public double Of(string unit) => Quantity.TryGetValue(unit, out var q) ? q : 0;
    }

    private sealed class Restore : IDisposable
    {
        private readonly CostContext? _previous;
        private bool _done;
        public Restore(CostContext? previous) => _previous = previous;
        public void Dispose()
        {
            // Dispose is idempotent, so a second dispose does not restore an older context over a
            // newer one.
            if (_done) return;
            _done = true;
            Ambient.Value = _previous;
        }
    }
}
