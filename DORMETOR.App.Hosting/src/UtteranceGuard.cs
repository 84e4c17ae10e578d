using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace DORMETOR.App.Hosting;

/// <summary>
/// The checks placed before a transmission reaches the voice transcription: the per-tab and
/// per-room limits, the one transmission being understood at a time, and the audio's length.
/// </summary>
public sealed class UtteranceGuard
{
    public const double SlackSeconds = 2.0;

    public static UtteranceGuard FromEnvironment()
    {
        var g = new UtteranceGuard();
        // A missing, unparsable or non-positive value keeps 1800 s. For example, "12.5" gives 750
        // s.
        if (double.TryParse(Environment.GetEnvironmentVariable("DORMETOR_STT_MINUTES_PER_HOUR"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var minutes) && minutes > 0)
            g.RoomSecondsPerHour = minutes * 60;
        return g;
    }

    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    public int PerTabMax { get; set; } = 2;
    public TimeSpan PerTabWindow { get; set; } = TimeSpan.FromSeconds(10);
    public double RoomSecondsPerHour { get; set; } = 1800.0;

    private readonly ConcurrentDictionary<string, byte> _busy = new();
    private readonly ConcurrentDictionary<string, Queue<DateTime>> _recent = new();
    private readonly ConcurrentDictionary<string, (DateTime Hour, double Seconds)> _rooms = new();

    /// <summary>Admits or refuses; on admission, the caller must Release() once the answer is done.</summary>
    public (int Code, string Why)? Admit(string session, string roomId)
    {
        var now = Clock();
        // This check reserves nothing. The room is charged only through Charge, so the seconds
        // left can go negative.
        if (RoomSecondsLeft(roomId) <= 0)
            return (429, "the session's speech recognition budget for this hour is spent: use CALL MADE");

        var queue = _recent.GetOrAdd(session, _ => new());
        lock (queue)
        {
            while (queue.Count > 0 && now - queue.Peek() >= PerTabWindow) queue.Dequeue();
            if (queue.Count >= PerTabMax)
                return (429, "too many transmissions: wait a few seconds");
            // A refused call is never enqueued, so it never uses up one of the tab's slots in the
            // window.
            if (!_busy.TryAdd(session, 0))
                return (429, "the previous transmission is still being understood");
            queue.Enqueue(now);
        }
        // Above 10,000 tabs, drop those with no call inside the window so the map stops growing.
        if (_recent.Count > 10_000)
            foreach (var (key, q) in _recent)
                lock (q) { if (q.Count == 0 || now - q.Peek() >= PerTabWindow) _recent.TryRemove(key, out _); }

        return null;
    }

    public void Release(string session) => _busy.TryRemove(session, out _);

    /// <summary>
    /// The duration of the uploaded audio: the measured one when it can be read, otherwise a bound
    /// estimated from the size. Accepted up to the cap plus two seconds of slack.
    /// </summary>
    public static (double Seconds, bool Known, string? Why) Length(byte[] audio, double maxSeconds)
    {
        var measured = DORMETOR.Core.Ai.AudioDuration.Measure(audio);
        if (measured is { } s)
            return s <= maxSeconds + SlackSeconds
                ? (s, true, null)
                : (s, true, $"the transmission lasts {s:0.#} s: longer than the {maxSeconds:0} s limit");
        var bound = DORMETOR.Core.Ai.AudioDuration.BoundSeconds(audio.Length);
        // An unreadable length is accepted up to four times the cap but reported as at most cap
        // plus slack. With a 30 s cap, a 100 s bound passes as 32 s.
        return bound <= maxSeconds * 4
            ? (Math.Min(bound, maxSeconds + SlackSeconds), false, null)
            : (bound, false, "the audio's length cannot be read and the file is too large for one transmission");
    }

    public double RoomSecondsLeft(string roomId)
    {
        var hour = HourOf(Clock());
        return _rooms.TryGetValue(roomId, out var r) && r.Hour == hour
            ? RoomSecondsPerHour - r.Seconds
            : RoomSecondsPerHour;
    }

    public void Charge(string roomId, double seconds)
    {
        var hour = HourOf(Clock());
        _rooms.AddOrUpdate(roomId, _ => (hour, seconds),
            (_, r) => r.Hour == hour ? (hour, r.Seconds + seconds) : (hour, seconds));
    }

    /// <summary>
    /// Budgets reset at each clock hour, not over a rolling hour: speech at 10:59 does not count at
    /// 11:00.
    /// </summary>
    private static DateTime HourOf(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, 0, 0, t.Kind);
}
