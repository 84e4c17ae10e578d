using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Per-process voice-synthesis accounting: render vs cache mix and — for the Aura engine — billed
/// volume and spend. Instance-owned so each server keeps its own counters.
/// </summary>
public sealed class VoiceUsage
{
    private readonly object _gate = new();
    private CostLedger? _ledger;
    /// <summary>
    /// An empty room means none. Bind turns blank codes into "", and Record books that as null.
    /// </summary>
    private string _room = "";
    private string? _label;

    public DateTime DayUtc { get; private set; }
    public long CharsToday { get; private set; }
    public double UsdToday { get; private set; }
    public long CharsTotal { get; private set; }
    public double UsdTotal { get; private set; }
    public int PiperCount { get; private set; }
    public int AuraCount { get; private set; }
    public int Fallbacks { get; private set; }
    public int SegmentsRendered { get; private set; }
    public int SegmentsCached { get; private set; }
    public string? LastFallback { get; private set; }

    /// <summary>The cost ledger this instance feeds, or <c>null</c> when unbound.</summary>
    public CostLedger? Ledger => _ledger;

    /// <summary>
    /// Wire this instance to <paramref name="ledger"/> under a room code. An unbound
    /// instance keeps the process-local counters.
    /// </summary>
    public void Bind(CostLedger ledger, string roomCode, string? label = null)
    {
        lock (_gate)
        {
            _ledger = ledger;
            _room = string.IsNullOrWhiteSpace(roomCode) ? "" : roomCode;
            _label = label;
        }
    }

    /// <summary>
    /// Callers hold _gate. The day reset assumes now is UTC. When bound, the ledger overwrites all
    /// four figures, so the local counters matter only while unbound.
    /// </summary>
    private void Roll(DateTime now)
    {
        if (now.Date != DayUtc) { DayUtc = now.Date; CharsToday = 0; UsdToday = 0; }
        if (_ledger is { } l)
        {
            var today = DateOnly.FromDateTime(now);
            // Ledger totals cover the 400 days up to today, not all time.
            var week = today.AddDays(-400);
            // "tts" is the ledger kind assigned exactly where these counters advance, so the rollup
            // and the lifetime totals never drift apart.
            UsdToday = l.Usd("deepgram", today, today, "tts", _room);
            UsdTotal = l.Usd("deepgram", week, today, "tts", _room);
            CharsToday = (long)Math.Round(l.Quantity("deepgram", "chars", today, today, "tts", _room));
            CharsTotal = (long)Math.Round(l.Quantity("deepgram", "chars", week, today, "tts", _room));
        }
    }

    /// <summary>
    /// Room <c>Ai.UsdPerDay</c> caps the cloud spend for a day (<c>0</c> = no cap). The gate is
    /// consulted common-mode only — a package is one transaction, so it is either fully rendered in
    /// the chosen assembly or fully rendered locally.
    /// </summary>
    public bool AuraAllowed(AiBudget budget, DateTime now)
    {
        // A cap of zero or below disables the gate without taking the lock.
        if (budget.UsdPerDay <= 0) return true;
        lock (_gate)
        {
            if (_ledger is { } l)
            {
                // Same ledger figures as the rollup, so the gate and the view agree.
                var today = DateOnly.FromDateTime(now);
                // The test is strictly below, so a day at exactly the cap is refused. Only spend
                // already booked counts, so the package this allows can carry the day past the
                // cap.
                return l.Usd("deepgram", today, today, "tts", _room) < budget.UsdPerDay;
            }
            Roll(now);
            return UsdToday < budget.UsdPerDay;
        }
    }

    /// <summary>
    /// One completed TTS package. <paramref name="cachedChars"/> carries the wav-cache share of the
    /// characters alongside the billed remainder — both feed the transparency view, so the cache's
    /// effect stays visible instead of silently vanishing from the cost.
    /// </summary>
    public void Record(string engine, long billedChars, int rendered, int cached, string? fallback, DateTime now,
        long cachedChars = 0, double seconds = 0, bool fromCache = false, string? flight = null)
    {
        lock (_gate)
        {
            // Ledger first: it owns today/total against its own retention. The instance fields
            // below remain the fallback history and the sticky LastFallback note.
            _ledger?.BookTts(engine, Math.Max(0, billedChars), Math.Max(0, cachedChars),
                seconds, fromCache, now, string.IsNullOrEmpty(_room) ? null : _room, flight, _label);
            Roll(now);
            if (engine == VoiceEngines.Aura) AuraCount++; else PiperCount++;
            // When bound, Roll has already pulled these figures from the ledger, so adding here
            // would count the package twice.
            if (_ledger == null)
            {
                var usd = VoiceEngines.AuraCost(Math.Max(0, billedChars));
                CharsToday += Math.Max(0, billedChars); CharsTotal += Math.Max(0, billedChars);
                UsdToday += usd; UsdTotal += usd;
            }
            SegmentsRendered += Math.Max(0, rendered);
            SegmentsCached += Math.Max(0, cached);
            // LastFallback keeps the most recent note; later packages without a fallback leave it
            // as is.
            if (fallback is not null) { Fallbacks++; LastFallback = fallback; }
        }
    }

    public VoiceUsageView View(DateTime now)
    {
        lock (_gate)
        {
            Roll(now);
            // With no segments yet the ratio is null instead of dividing by zero; 3 cached of 8
            // gives 0.375.
            var total = SegmentsRendered + SegmentsCached;
            return new VoiceUsageView(
                CharsToday, Math.Round(UsdToday, 4), CharsTotal, Math.Round(UsdTotal, 4),
                PiperCount, AuraCount, Fallbacks, LastFallback,
                SegmentsRendered, SegmentsCached,
                total == 0 ? null : Math.Round((double)SegmentsCached / total, 3));
        }
    }
}
