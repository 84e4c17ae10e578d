/*
 * Keeps rolling AI usage counters: an hourly window of calls and TTS seconds, daily USD, LLM call,
 * rejection and token tallies, and lifetime totals. Exceeded and UsdExceeded read the counters as
 * they stand, so callers roll first for current windows.
 */
using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

/// <summary>Mutable daily/hourly usage.</summary>
public sealed class AiBudgetCounters
{
    public DateTime HourStartUtc { get; set; }
    public int CallsThisHour { get; set; }
    public double TtsSecThisHour { get; set; }
    public int CallsTotal { get; set; }
    public double TtsSecTotal { get; set; }
    public DateTime Day { get; set; }
    public double UsdToday { get; set; }
    public double UsdTotal { get; set; }
    public int LlmCallsToday { get; set; }
    public int LlmCallsTotal { get; set; }
    /// <summary>Fail-closed rejections today.</summary>
    public int LlmRejectedToday { get; set; }
    public long PromptTokensToday { get; set; }
    public long CacheReadTokensToday { get; set; }

    /// <summary>
    /// Ratio of cached to all prompt tokens today; for example 300 of 1200 gives 0.25, and no
    /// prompt tokens gives 0 rather than a division by zero.
    /// </summary>
    public double CacheHitRate => PromptTokensToday <= 0 ? 0
        : (double)CacheReadTokensToday / PromptTokensToday;

    public void Roll(DateTime now)
    {
        // The hour restarts at the given time, not on a clock hour; a gap of exactly one hour
        // already resets.
        if (now - HourStartUtc >= TimeSpan.FromHours(1)) { HourStartUtc = now; CallsThisHour = 0; TtsSecThisHour = 0; }
        if (now.Date != Day) { Day = now.Date; UsdToday = 0; LlmCallsToday = 0;
            LlmRejectedToday = 0; PromptTokensToday = 0; CacheReadTokensToday = 0; }
    }

    /// <summary>
    /// A limit of zero or less turns that check off.
    /// </summary>
    public bool Exceeded(AiBudget b) =>
        (b.CallsPerHour > 0 && CallsThisHour >= b.CallsPerHour)
        || (b.TtsSecPerHour > 0 && TtsSecThisHour >= b.TtsSecPerHour);

    public bool UsdExceeded(AiBudget b) => b.UsdPerDay > 0 && UsdToday >= b.UsdPerDay;

    /// <summary>Record one brain call — daily USD, daily/lifetime counters and
    /// cache tokens. Usage may be null (no token counts).</summary>
    public void AddLlm(BrainUsage? u, double usd)
    {
        LlmCallsToday++; LlmCallsTotal++;
        UsdToday += usd; UsdTotal += usd;
        if (u is not null)
        {
            PromptTokensToday += u.PromptTokens;
            CacheReadTokensToday += u.CacheReadTokens;
        }
    }
}
