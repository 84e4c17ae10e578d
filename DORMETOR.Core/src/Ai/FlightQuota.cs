/*
 * Limits events per flight with a one-hour sliding window, keeping a timestamp queue for each
 * kind-and-flight pair. Allow drops expired entries and records the event only when it is under
 * the limit. Forget drops a flight's call and brain queues. FromEnvironment adjusts the static
 * hourly limits.
 */
using System.Collections.Concurrent;

namespace DORMETOR.Core.Ai;

public sealed class FlightQuota
{
    public const string Call = "call";
    public const string Brain = "brain";

    public static int CallsPerHour { get; set; } = 60;
    public static int BrainPerHour { get; set; } = 30;

    readonly ConcurrentDictionary<string, Queue<DateTime>> _events = new();

    public bool Allow(string flightId, string kind, int max, DateTime now)
    {
        // A zero or negative limit means unlimited, and nothing is recorded.
        if (max <= 0) return true;

        var queue = _events.GetOrAdd(kind + "|" + flightId, _ => new Queue<DateTime>());
        // The concurrent dictionary guards only the lookup, not the Queue itself, so each queue is
        // locked while it is changed.
        lock (queue)
        {
            // An entry exactly one hour old counts as expired. With max 2 and events at 10:00 and
            // 10:30, an attempt at 10:59 is refused but one at 11:00 passes.
            while (queue.Count > 0 && now - queue.Peek() >= TimeSpan.FromHours(1))
                queue.Dequeue();

            // Refused attempts are not enqueued, so they don't extend the block.
            if (queue.Count >= max) return false;

            queue.Enqueue(now);
            return true;
        }
    }

    public void Forget(string flightId)
    {
        _events.TryRemove(Call + "|" + flightId, out _);
        _events.TryRemove(Brain + "|" + flightId, out _);
    }

    public static void FromEnvironment()
    {
        // Unset, non-numeric or non-positive values leave the current limit unchanged.
        if (int.TryParse(Environment.GetEnvironmentVariable("DORMETOR_AI_CALLS_PER_FLIGHT_HOUR"), out var c) && c > 0)
            CallsPerHour = c;
        if (int.TryParse(Environment.GetEnvironmentVariable("DORMETOR_AI_BRAIN_PER_FLIGHT_HOUR"), out var b) && b > 0)
            BrainPerHour = b;
    }
}
