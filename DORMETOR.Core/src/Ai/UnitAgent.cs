using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

/// <summary>
/// One virtual ATC function — an ATIS/FIS channel, an AFIS, a tower or an approach unit —
/// and the traffic queued for its voice. Units work in parallel, each with their own
/// channel, so two aircraft can hear ATIS and tower at the same moment; what serialises
/// within a unit is the single channel itself.
/// </summary>
public sealed class UnitAgent
{
    private readonly object _gate = new();
    private readonly List<Transmission> _queue = new();
    private DateTime _busyUntil = DateTime.MinValue;

    public UnitAgent(string key, string name, string freq, string icao)
    {
        Key = key; Name = name; Freq = freq; Icao = icao;
        Role = Regions.Split(key).Unit;
    }

    public string Key { get; }
    public string Name { get; }
    public string Freq { get; }
    public string Icao { get; }
    public string Role { get; }

    /// <summary>An aerodrome with no controller on frequency: nothing is ever heard by it.</summary>
    public bool Blind => Role == "AD";
    public bool Information => Role is "FIS" or "AFIS" or "INFO";
    public bool Controlled => Role is "TWR" or "APP" or "ALPS";

    public int Queued { get { lock (_gate) return _queue.Count; } }
    public bool Busy(DateTime now) => now < _busyUntil;

    /// <summary>When the last transmission started, the reference for the call-spacing gap.</summary>
    public DateTime? LastStartUtc { get; set; }

    /// <summary>When the last transmission finished, the reference for the separation.</summary>
    public DateTime? LastStopUtc { get; set; }

    /// <summary>Assigns the channel at the moment a message goes on the air — the channel cannot be chosen while the message is written.</summary>
    public Func<Transmission, Transmission>? Stamp { get; set; }

    /// <summary>Reports a queued item that was removed before it was voiced.</summary>
    public Action<Transmission>? Discarded { get; set; }

    public void Enqueue(Transmission t)
    {
        t = Stamp?.Invoke(t) ?? t;
        List<Transmission>? overtaken = null;
        lock (_gate)
        {
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = _queue.Count - 1; i >= 0; i--)
            {
                var dup = _queue[i];
                // A duplicate is the same flight, template and solicited flag; the newest copy
                // takes its place, whatever its due time.
                if (dup.Flight.Id != t.Flight.Id || dup.Decision.Template != t.Decision.Template
                    || dup.Decision.Unsolicited != t.Decision.Unsolicited) continue;
                _queue.RemoveAt(i);
                // Only a replaced draft from a different preparation is reported as discarded; one
                // with no PrepareId, or the same one, is replaced silently.
                if (dup.PrepareId is not null && dup.PrepareId != t.PrepareId)
                    (overtaken ??= new()).Add(dup);
            }
            _queue.Add(t);
            // Higher priority first; among equals, the earlier due first.
            _queue.Sort((a, b) => b.Priority == a.Priority
                ? a.DueUtc.CompareTo(b.DueUtc)
                : b.Priority.CompareTo(a.Priority));
        }
        // Callbacks run after the gate is released, so the lock is not held during them.
        if (overtaken is not null && Discarded is { } discarded)
            foreach (var dup in overtaken) discarded(dup);
    }

    /// <summary>The transmission to start now, if this unit is free and something has come due.</summary>
    public Transmission? Next(DateTime now)
    {
        lock (_gate)
        {
            if (now < _busyUntil) return null;
            // Only what has come due can be said; a later one waits for the channel and
            // deliberately yields to anything that needs saying sooner.
            int due = _queue.FindIndex(q => q.DueUtc <= now);
            // A non-empty queue still yields nothing until an entry comes due.
            if (due < 0) return null;
            var next = _queue[due];
            _queue.RemoveAt(due);
            return next;
        }
    }

    /// <summary>Holds the channel, so a newly heard frequency cannot cut in.</summary>
    public void SetBusy(DateTime until)
    {
        // Only extends the reservation; an earlier end never shortens it.
        lock (_gate) { if (until > _busyUntil) _busyUntil = until; }
    }

    /// <summary>
    /// Rebases the busy estimate onto the real playback end once audio is up. Only if the
    /// channel is still held by what was estimated: written in the meantime, a new
    /// reservation belongs to somebody else.
    /// </summary>
    public void SetBusyAudio(DateTime estimatedUntil, DateTime until)
    {
        // Rebases only if the reservation is still the one estimated, or if the new end is later.
        // For example, with the estimate ending at 12:00:08 and playback ending at 12:00:06, the
        // end moves earlier to 12:00:06. If another reservation to 12:00:10 was written in the
        // meantime, it stays.
        lock (_gate) { if (_busyUntil == estimatedUntil || until > _busyUntil) _busyUntil = until; }
    }

    /// <summary>Moves the whole plan later: a game held in a menu frees up nothing.</summary>
    public void Shift(TimeSpan by)
    {
        lock (_gate)
        {
            // Leaves the never-held value as it is.
            if (_busyUntil != DateTime.MinValue) _busyUntil += by;
            for (int i = 0; i < _queue.Count; i++)
                _queue[i] = _queue[i] with { DueUtc = _queue[i].DueUtc + by };
        }
    }

    public void Forget(string flightId) => Drop(q => q.Flight.Id == flightId);

    /// <summary>
    /// Removes what matches and reports it: an unwritten prepared draft that left its
    /// context has to be un-promised, otherwise a forever-Writing placard waits on a card
    /// that will never come, and the compose cap loses a slot for good.
    /// </summary>
    public List<Transmission> Drop(Predicate<Transmission> match)
    {
        List<Transmission> dropped;
        lock (_gate)
        {
            dropped = _queue.FindAll(match);
            _queue.RemoveAll(match);
        }
        if (Discarded is { } discarded)
            foreach (var d in dropped) discarded(d);
        return dropped;
    }

    /// <summary>
    /// Returns a copy taken under the gate.
    /// </summary>
    public IReadOnlyList<Transmission> Pending { get { lock (_gate) return _queue.ToList(); } }

    public sealed record Transmission(
        Decision Decision,
        SpokenSpeed Speed,
        DateTime DueUtc,
        Flight Flight,
        int Priority,
        DateTime QueuedUtc,
        DateTime? HeldSinceUtc = null,
        DateTime? FirstDueUtc = null,
        string? PrepareId = null,
        DateTime? CallUtc = null);

    /// <summary>The airtime at the channel's spoken rate, between one and forty seconds.</summary>
    public static TimeSpan EstimateDuration(string text, SpokenSpeed speed)
    {
        int words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // 13 words at a speed factor of 1 give 0.5 + 13 / 2.6 = 5.5 s. Empty text gives 0.5 s,
        // which is raised to 1 s.
        return TimeSpan.FromSeconds(Math.Clamp(0.5 + words / 2.6 / Spoken.SpeedFactor(speed), 1, 40));
    }
}
