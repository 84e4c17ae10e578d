using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Hosting;

/// <summary>A background loop that never dies when a pass throws: a bad record or a dropped connection
/// used to kill the task for good, so a long‑running head would look healthy while it stopped ticking.
/// A failed pass backs off before it retries (doubling to a cap), so a down peer is not hammered at the
/// tick rate, and it warns on the first failure of a run and then every tenth, instead of every tick.</summary>
public static class BackgroundLoop
{
    public static readonly TimeSpan MinBackoff = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

    /// <summary>The retry base times two per failure already in the run, up to the cap.</summary>
    public static TimeSpan Backoff(int failures, TimeSpan? min = null, TimeSpan? max = null)
    {
        var lo = min ?? MinBackoff;
        var hi = max ?? MaxBackoff;
        // With the defaults: 1 failure waits 1 s, 2 wait 2 s, 3 wait 4 s, 6 would be 32 s and are
        // capped at 30 s. Zero failures give the base.
        return TimeSpan.FromMilliseconds(Math.Min(lo.TotalMilliseconds *
            Math.Pow(2, Math.Clamp(failures - 1, 0, 20)), hi.TotalMilliseconds));
    }

    public static async Task RunAsync(string name, TimeSpan interval, Func<CancellationToken, Task> pass,
        ILogger log, CancellationToken ct, TimeSpan? minBackoff = null, TimeSpan? maxBackoff = null)
    {
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            // A cancellation that does not come from ct counts as an ordinary failure.
            try
            {
                // The wait comes before the pass, so the first pass runs one interval after start,
                // and after a failure the backoff replaces the interval.
                await Task.Delay(failures == 0 ? interval : Backoff(failures, minBackoff, maxBackoff), ct);
                await pass(ct);
                if (failures > 0)
                    log.LogInformation("{Loop}: recovered after {Failures} failed passes", name, failures);
                failures = 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                failures++;
                // Warns on failures 1, 10, 20 and so on.
                if (failures == 1 || failures % 10 == 0)
                    log.LogWarning("{Loop} pass failed ({Failures} in a row), next try in {Delay:0.#} s: {Error}",
                        name, failures, Backoff(failures, minBackoff, maxBackoff).TotalSeconds, ex.Message);
            }
        }
    }
}

/// <summary>Lets an event through once per interval (a minute by default) per key. A network that keeps
/// producing a failure (a heart that will not beat, an export that will not get through) would otherwise
/// pour one line every few seconds into megabytes a day.</summary>
public sealed class LogThrottle
{
    public TimeSpan Every { get; init; } = TimeSpan.FromMinutes(1);
    /// <summary>The clock; replaced by a test that would not want to sleep a minute.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    // Updates are compare-and-swapped: rebinding a plain indexer would let the writes of many failing
    // callers interleave and push the window out.
    readonly ConcurrentDictionary<string, DateTime> _last = new();

    public bool Allow(string key)
    {
        // The clock is read once, so retries compare against the same instant.
        var now = Clock();
        while (true)
        {
            // Two first callers racing on a new key: the one whose add loses goes round again and
            // is measured against the winner's time.
            if (!_last.TryGetValue(key, out var previous)) { if (_last.TryAdd(key, now)) return true; continue; }
            // With Every at a minute: allowed at 0 s, refused at 59 s, allowed at 60 s.
            if (now - previous < Every) return false;
            // Fails when another caller moved the time first; the loop re-reads the time, which
            // then usually refuses.
            if (_last.TryUpdate(key, now, previous)) return true;
        }
    }
}
