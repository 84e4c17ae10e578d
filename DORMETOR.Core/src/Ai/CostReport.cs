/*
 * Turns the cost ledger's snapshot into one dashboard report, made of provider rows for today and
 * the month, a run of calendar days, a per-room ranking for the month and a month-end projection.
 * Each entry in the series table selects ledger entries by provider and kind. Its id picks how
 * quantity, ratio and credit are shown. All sections read the same snapshot, taken once in Build,
 * so their figures agree with each other. Count, Minutes and the internal helpers are pure
 * functions over those entries.
 */
using System.Globalization;

namespace DORMETOR.Core.Ai;

/// <summary>The finance view of <see cref="CostLedger"/>: one row per provider series. Anthropic has
/// <c>text</c> (the brain); Deepgram has <c>stt</c> and <c>tts</c>; Piper has the on-device <c>tts</c>.
/// Entries are grouped (provider, kind).</summary>
public static class CostReport
{
    /// <summary>
    /// Provider and Kind filter ledger entries. Id only drives the switches in Build, so a new
    /// series needs matching switch arms.
    /// </summary>
    private sealed record Series(string Id, string Name, string Provider, string Kind);

    /// <summary>
    /// Array order is the order of provider rows in the report. Piper has no switch arm of its own,
    /// so it gets the default branches: minutes from seconds, characters per call, and no credit.
    /// </summary>
    private static readonly Series[] All =
    [
        new("anthropic", "Claude (brain)", "anthropic", "text"),
        new("deepgram-stt", "Deepgram (ears)", "deepgram", "stt"),
        new("deepgram-tts", "Aura-2 (voice)", "deepgram", "tts"),

        // On-device Piper: listed so its usage still shows.
        new("piper", "Piper (voice, free)", "piper", "tts"),
    ];

    /// <summary>
    /// Describes what Projection computes. ProjectionDays is the cap on how many past active days
    /// are averaged.
    /// </summary>
    public const string ProjectionMethod = "average of the last 7 active days × remaining days";
    public const int ProjectionDays = 7;

    public static CostReportView Build(
        CostLedger ledger,
        int days,
        DateTime now,
        CostBudget budget,
        CreditInfo anthropicCredit,
        CreditInfo deepgramCredit,
        Func<string, string>? labelOf = null)
    {
        // Keeps the daily series between 1 and 400 points, so 0 becomes 1 and 1000 becomes 400.
        days = Math.Clamp(days, 1, 400);
        var snap = ledger.Snapshot();
        var today = DateOnly.FromDateTime(now);
        // Both bounds are compared inclusively below.
        var (monthFirst, monthLast) = CostLedger.MonthOf(now);

        // Days left *after today* — today's own spend already happened, so the projection adds to it.
        var remainingDays = monthLast.DayNumber - today.DayNumber;

        // ---------- providers
        var providers = new List<CostProviderView>();
        foreach (var s in All)
        {
            // Lazy and enumerated several times. PerDay(filtered) sees every day of the series, so
            // the projection's recent days can fall in the previous month.
            var filtered = snap.Where(b => b.Key.Provider == s.Provider && b.Key.Kind == s.Kind);
            var todayRows = filtered.Where(b => b.Key.Day == today).ToList();
            var monthRows = filtered.Where(b => b.Key.Day >= monthFirst && b.Key.Day <= monthLast).ToList();
            var today_ = todayRows.Sum(b => b.Usd);
            var month = monthRows.Sum(b => b.Usd);
            var monthCalls = monthRows.Sum(b => b.Calls);

            // Each quantity is a pair for today and the month. Anthropic sums input, output,
            // cache-read and cache-write tokens.
            var quantity = s.Id switch
            {
                "anthropic" => new CostQuantity(
                    Count(Tokens(todayRows), "tokens"),
                    Count(Tokens(monthRows), "tokens")),
                "deepgram-stt" => new CostQuantity(Minutes(Get(todayRows, "seconds")), Minutes(Get(monthRows, "seconds"))),
                "deepgram-tts" => new CostQuantity(Count(Get(todayRows, "chars"), "chars"), Count(Get(monthRows, "chars"), "chars")),
                _ => new CostQuantity(Minutes(Get(todayRows, "seconds")), Minutes(Get(monthRows, "seconds"))),
            };

            // Anthropic: share of input tokens read from cache. Voices: characters per call.
            double? ratio = s.Id switch
            {
                "anthropic" => CacheRatio(monthRows),
                "deepgram-stt" => null,
                _ => CharsPerCall(monthRows),
            };

            // The balance rides along with the provider that sells it.
            CreditInfo? credit = s.Id switch
            {
                "anthropic" => anthropicCredit,
                "deepgram-stt" => deepgramCredit,
                "deepgram-tts" => deepgramCredit,
                _ => null,
            };

            // Today and month figures are rounded to 4 decimals. The projection uses the unrounded
            // month sum.
            providers.Add(new CostProviderView(
                s.Id, s.Name, s.Kind,
                Round(today_), Round(month),
                Projection(PerDay(filtered), month, remainingDays, today),
                new CostCalls(todayRows.Sum(b => b.Calls), monthCalls),
                quantity, ratio, credit));
        }

        // ---------- days (one point per calendar day, oldest first; gaps are real zeros)
        var daysOut = new List<CostDay>(days);
        // Counting i down yields oldest first and ends on today. With days = 3 it yields today−2,
        // today−1, today. A day with no entries still produces a row of zeros.
        for (var i = days - 1; i >= 0; i--)
        {
            var d = today.AddDays(-i);
            var bs = snap.Where(b => b.Key.Day == d).ToList();
            // Unlike the provider rows, these sums cover the whole day, not just the current
            // month.
            var anthropic = Pick(bs, "anthropic", "text");
            var stt = Pick(bs, "deepgram", "stt");
            var tts = Pick(bs, "deepgram", "tts");

            // Neutral-voice sessions never touch Deepgram, so their voice seconds are surfaced per day.
            var piperSeconds = bs.Where(b => b.Key.Provider == "piper").Sum(b => { b.Quantity.TryGetValue("seconds", out var s); return s; });

            // Total sums every provider's cost, Piper included. Calls are grouped by kind only, so
            // Piper's tts calls count together with Deepgram's.
            daysOut.Add(new CostDay(
                d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Round(anthropic),
                Round(stt),
                Round(tts),
                Round(piperSeconds, 1),
                Round(bs.Sum(b => b.Usd)),
                new CostDailyCalls(
                    bs.Where(b => b.Key.Kind == "text").Sum(b => b.Calls),
                    bs.Where(b => b.Key.Kind == "stt").Sum(b => b.Calls),
                    bs.Where(b => b.Key.Kind == "tts").Sum(b => b.Calls))));
        }

        // ---------- rooms (related context — this month, priciest first)
        var rooms = snap.Where(b => b.Key.Day >= monthFirst && b.Key.Day <= monthLast)
            .GroupBy(b => b.Key.Room)
            .Select(g => new CostRoom(
                g.Key,
                g.Key.Length == 0 ? "no room" : labelOf?.Invoke(g.Key) ?? ledger.LabelOf(g.Key) ?? "",
                Round(g.Sum(b => b.Usd)),
                Round(g.Where(b => b.Key.Day == today).Sum(b => b.Usd))))
            .OrderByDescending(r => r.Month)
            .ThenBy(r => r.Room, StringComparer.Ordinal)
            .ToList();

        // ---------- roll-ups (this month across all providers)
        var totalMonth = snap.Where(b => b.Key.Day >= monthFirst && b.Key.Day <= monthLast).Sum(b => b.Usd);
        // Same rule as per provider, but over every series at once.
        var totalProjection = Projection(PerDay(snap), totalMonth, remainingDays, today);

        // The currency label is fixed. The budget is passed through unchanged.
        return new CostReportView(now, "USD", providers, daysOut, rooms, budget,
            new CostProjection(ProjectionMethod, totalProjection));
    }

    /// <summary>Counts the way the console writes them — 842 tokens, 4.2k tokens, 14k tokens, 1.3M tokens.</summary>
    public static string Count(double n, string unit) => n switch
    {
        < 1_000 => $"{Math.Round(n).ToString("0", CultureInfo.InvariantCulture)} {unit}",
        < 1_000_000 => $"{UnitValue(n / 1_000)}k {unit}",
        _ => $"{UnitValue(n / 1_000_000)}M {unit}",
    };

    /// <summary>Seconds as the minutes the console reports — 1.2 min, 4.7 min, 104 min.</summary>
    public static string Minutes(double seconds)
    {
        // 72 s gives "1.2 min". From 100 minutes the decimal is dropped, so 6240 s gives "104
        // min".
        var minutes = seconds / 60;
        return (minutes < 100 ? minutes.ToString("0.0", CultureInfo.InvariantCulture)
                              : minutes.ToString("0", CultureInfo.InvariantCulture)) + " min";
    }

    // ---------- internals

    internal static Dictionary<DateOnly, double> PerDay(IEnumerable<(CostLedger.Key Key, double Cost, long Calls, long Chars, IReadOnlyDictionary<string, double> Extra)> bs) =>
        bs.GroupBy(b => b.Key.Day).ToDictionary(g => g.Key, g => g.Sum(b => b.Cost));

    /// <summary>
    /// A unit missing from an entry counts as 0, so rows without it sum to 0.
    /// </summary>
    internal static double Get(IEnumerable<(CostLedger.Key Key, double Cost, long Calls, long Chars, IReadOnlyDictionary<string, double> Extra)> bs, string unit) =>
        bs.Sum(b => b.Extra.TryGetValue(unit, out var v) ? v : 0);

    internal static double Tokens(IEnumerable<(CostLedger.Key Key, double Cost, long Calls, long Chars, IReadOnlyDictionary<string, double> Extra)> bs) =>
        Get(bs, "tokens_in") + Get(bs, "tokens_out") + Get(bs, "tokens_cache_read") + Get(bs, "tokens_cache_write");

    private static double Pick(IEnumerable<(CostLedger.Key Key, double Cost, long Calls, long Chars, IReadOnlyDictionary<string, double> Extra)> bs, string provider, string kind) =>
        bs.Where(b => b.Key.Provider == provider && b.Key.Kind == kind).Sum(b => b.Cost);

    /// <summary>
    /// The share of input that came from cache reads. For example, in 200, read 600 and write 200
    /// give 600/1000 = 0.6. It is null when there is no input at all.
    /// </summary>
    private static double? CacheRatio(IEnumerable<(CostLedger.Key Key, double Cost, long Calls, long Chars, IReadOnlyDictionary<string, double> Extra)> bs)
    {
        var input = Get(bs, "tokens_in") + Get(bs, "tokens_cache_read") + Get(bs, "tokens_cache_write");
        return input > 0 ? Math.Round(Get(bs, "tokens_cache_read") / input, 3) : null;
    }

    /// <summary>
    /// 1000 characters over 8 calls gives 125. It is null when there were no calls, rather than
    /// dividing by zero.
    /// </summary>
    private static double? CharsPerCall(IEnumerable<(CostLedger.Key Key, double Cost, long Calls, long Chars, IReadOnlyDictionary<string, double> Extra)> bs)
    {
        var calls = bs.Sum(b => b.Calls);
        return calls <= 0 ? null : Math.Round((double)bs.Sum(b => b.Chars) / calls, 3);
    }

    /// <summary>
    /// Averages up to seven of the most recent days before today that had positive spend. Zero days
    /// are skipped, not averaged in. Example: recent days 2 and 4 average 3. With a month so far of
    /// 30 and 5 days left, that gives 30 + 3×5 = 45. Today's spend is already in month.
    /// </summary>
    private static double Projection(Dictionary<DateOnly, double> perDay, double month, int remainingDays, DateOnly today)
    {
        var recent = perDay.Where(kv => kv.Key < today && kv.Value > 0)
            .OrderByDescending(kv => kv.Key)
            .Take(ProjectionDays)
            .Select(kv => kv.Value)
            .ToList();

        // No earlier active day yet: today's own spend is the only rate there is.
        if (recent.Count == 0 && perDay.TryGetValue(today, out var todaySpend) && todaySpend > 0)
            recent.Add(todaySpend);

        // With no active day at all, the projection is just the month so far. Max(0, …) keeps a
        // negative remaining count from lowering it.
        var average = recent.Count == 0 ? 0 : recent.Average();
        return Math.Round(month + average * Math.Max(0, remainingDays), 4);
    }

    /// <summary>
    /// Shows one optional decimal below 10, so 4.2 stays "4.2" and 14.3 becomes "14".
    /// </summary>
    private static string UnitValue(double value) =>
        value.ToString(value < 10 ? "0.#" : "0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Four decimals by default keep sub-cent API costs visible.
    /// </summary>
    private static double Round(double value, int digits = 4) => Math.Round(value, digits);
}
