using System.Collections.Concurrent;

namespace DORMETOR.Core.Ai;

/// <summary>One flight's debrief: its header fields and the findings noted
/// while it was flown.</summary>
public sealed class FlightDebrief
{
    public FlightDebrief(DORMETOR.Core.Flights.Flight f, string roomId, DateTime now)
    {
        FlightId = f.Id;
        Callsign = f.Callsign;
        Type = f.AircraftType;
        Departure = f.Departure;
        Destination = f.Destination;
        RoomId = roomId;
        StartedUtc = now;
    }

    public string FlightId { get; }
    public string Callsign { get; set; }
    public string Type { get; }
    public string Departure { get; }
    public string Destination { get; }
    /// <summary>The active room this flight was flown in.</summary>
    public string RoomId { get; }
    public DateTime StartedUtc { get; }
    public DateTime? EndedUtc { get; set; }

    private readonly List<DebriefItem> _items = new();
    /// <summary>
    /// Returns a copy made under the lock, so callers can enumerate it without holding the lock.
    /// </summary>
    public IReadOnlyList<DebriefItem> Items { get { lock (_items) return _items.ToList(); } }

    private int _seq;
    public void Add(DebriefItem item)
    {
        lock (_items)
        {
            // The sequence number is assigned under the lock and overrides any Seq the caller set.
            // It starts at 1 and only ever grows, so a seq is never reused, even after old items
            // are dropped.
            _items.Add(item with { Seq = ++_seq });
            // Past 1000 items the oldest is dropped. Seq keeps counting, so after 1005 adds the
            // list holds seqs 6 through 1005.
            if (_items.Count > 1000) _items.RemoveAt(0);   // bound a pathological flight
        }
    }

    // ── Debrief strikethrough. Marking a note struck removes it from the
    //    counts and the score. Guarded with the same object as Add/Items so
    //    a snapshot and a change cannot race. ──
    private readonly HashSet<int> _struck = new();
    /// <summary>The struck sequence numbers, as a snapshot.</summary>
    public IReadOnlySet<int> StruckSeqs { get { lock (_items) return _struck.ToHashSet(); } }

    /// <summary>Mark or un-mark the note with <paramref name="seq"/>. True when a
    /// note with that seq exists.</summary>
    public bool Strike(int seq, bool struck)
    {
        lock (_items)
        {
            // Only a seq still in the list can be struck or un-struck. A dropped or unknown seq
            // returns false.
            if (!_items.Any(i => i.Seq == seq)) return false;
            if (struck) _struck.Add(seq); else _struck.Remove(seq);
            return true;
        }
    }

    /// <summary>The tile: the header, the scored findings and the counted rules, under <paramref name="rules"/>.</summary>
    public DebriefView View(RtfRules rules)
    {
        var items = Items;
        var struck = StruckSeqs;
        var r = DebriefScoring.Score(items, struck);
        var counts = r.Items.Where(i => i.Counted).SelectMany(i => i.Rules)
            .GroupBy(id => id, StringComparer.OrdinalIgnoreCase)
            .Select(g => new DebriefRuleCount(g.Key, rules.SeverityOf(g.Key), rules.Get(g.Key)?.Text ?? "", g.Count()))
            .OrderByDescending(c => SeverityRank(c.Severity)).ThenByDescending(c => c.Count).ThenBy(c => c.Id, StringComparer.Ordinal)
            .ToList();
        int Of(string kind) => items.Count(i => i.Kind == kind);
        return new DebriefView(FlightId, Callsign, Type, Departure, Destination,
            StartedUtc.ToString("o"), EndedUtc?.ToString("o"), EndedUtc is not null,
            r.Critical, r.Major, r.Minor, r.Score, Of(DebriefItem.KindGrade), Of(DebriefItem.KindWatchdog),
            Of(DebriefItem.KindClearance), Of(DebriefItem.KindEmergency),
            counts, r.Items, r.Phases.Count > 0 ? r.Phases : null, DebriefScoring.ScoreRule, struck.Count);
    }

    /// <summary>
    /// The severity roll-up: Critical over Major over Minor.
    /// </summary>
    public static int SeverityRank(string s) => s switch
    {
        "C" => 3, "M" => 2, "m" => 1, _ => 0,
    };
}

/// <summary>One rule's tally (display-facing).</summary>
public sealed record DebriefRuleCount(string Id, string Severity, string Text, int Count);

/// <summary>
/// What a subscriber's Flights-tab debrief tile shows: the flight header (live
/// fields, not a snapshot — debriefs outlive flights) + the findings.
/// <paramref name="Phases"/> is how the flight broke into phase blocks by the
/// FL-change rule — the tile leads with those blocks, the flat list is backup.
/// Null for an empty flight's record, whose tile has no blocks.
/// <paramref name="ScoreRule"/> is the scoring rule this debrief was scored
/// under; null for a record that predates it.
/// </summary>
public sealed record DebriefView(
    string FlightId, string Callsign, string Type, string Departure, string Destination,
    string StartedUtc, string EndedUtc, bool Ended,
    int Critical, int Major, int Minor, int Score, int Graded, int Watchdog, int Clearances,
    int Emergencies,
    IReadOnlyList<DebriefRuleCount> Rules, IReadOnlyList<DebriefItem> Items,
    IReadOnlyList<DebriefPhase>? Phases = null,
    string? ScoreRule = null,
    int Struck = 0);

/// <summary>
/// Keeps each closed flight's debrief, retained server-side after the flight
/// closes and its display is removed: a subscriber can open the flight's
/// debrief tile later, and ten subscribers looking at one flight share one
/// debrief rather than each re-grading it. Retained a day (memory only — a
/// restart empties it).
/// </summary>
public sealed class DebriefStore
{
    /// <summary>
    /// Keyed by flight id, ignoring case. Each debrief is kept with the rules it is viewed under.
    /// </summary>
    private readonly ConcurrentDictionary<string, (FlightDebrief, RtfRules)> _all = new(StringComparer.OrdinalIgnoreCase);
    public TimeSpan Keep { get; set; } = TimeSpan.FromHours(24);

    /// <summary>
    /// A second Add for the same flight id replaces the earlier debrief and its rules.
    /// </summary>
    public void Add(FlightDebrief d, RtfRules rules) => _all[d.FlightId] = (d, rules);

    /// <summary>Strike / un-strike one of a closed flight's notes. Lives on the
    /// store (not the app) so the debrief can be reached from outside the
    /// application.</summary>
    public bool Strike(string flightId, int seq, bool struck)
    {
        var d = Find(flightId);
        return d != null && d.Strike(seq, struck);
    }

    /// <summary>The retained debrief with its findings, or null.</summary>
    public FlightDebrief? Find(string flightId)
        => flightId != null && _all.TryGetValue(flightId, out var e) ? e.Item1 : null;

    /// <summary>
    /// The open tile's findings, for HTTP serving. Null when there is no such
    /// debrief.
    /// </summary>
    public DebriefView? ViewOf(string flightId)
        => flightId != null && _all.TryGetValue(flightId, out var e) && e.Item1.View(e.Item2) is { } v ? v : null;

    /// <summary>Retained debriefs in a room, newest first (a debrief survives
    /// its flight and its room).</summary>
    public IReadOnlyList<DebriefView> InRoom(string roomId)
        => _all.Values.Where(e => e.Item1.RoomId == roomId)
               .OrderByDescending(e => e.Item1.StartedUtc)
               .Select(e => e.Item1.View(e.Item2)).ToList();

    public int Count => _all.Count;

    /// <summary>
    /// A debrief outlives its flight but not the flight's sim: one minute after
    /// the flight disappears the debrief is stamped closed, and one day after
    /// closing it is dropped.
    /// </summary>
    public void Sweep(DateTime now, Func<string, bool> flightExists)
    {
        // Iterates over a snapshot, so entries can be removed during the loop.
        foreach (var (fid, e) in _all.ToList())
        {
            var (d, rules) = e;
            if (d.EndedUtc == null && !flightExists(fid))
            {
                // Records the first sweep that found the flight missing. Later sweeps measure from
                // that time.
                var gone = _gone.GetOrAdd(fid, now);
                // The gap must exceed one minute. If a flight goes missing at 10:00:00, a sweep at
                // 10:01:00 leaves it open and one at 10:01:05 closes it.
                if (now - gone > TimeSpan.FromMinutes(1))
                {
                    d.EndedUtc = now;                 // stamp the close
                    _gone.TryRemove(fid, out _);
                }
            }
            else _gone.TryRemove(fid, out _);
            // On the sweep that closes a debrief, now minus end is zero, so it is never dropped in
            // that same pass while Keep is not negative.
            if (d.EndedUtc is { } end && now - end > Keep) _all.TryRemove(fid, out _);
        }
    }

    private readonly ConcurrentDictionary<string, DateTime> _gone = new(StringComparer.OrdinalIgnoreCase);
}
