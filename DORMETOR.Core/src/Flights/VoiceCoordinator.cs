using System.Collections.Concurrent;

namespace DORMETOR.Core.Flights;

/// <summary>
/// Voice floor coordination: transmitters per channel per room, a hard
/// transmit time cut, and controller mute/hold. The server never relies on the
/// client's release arriving; <see cref="Sweep"/> cuts stuck transmitters.
/// </summary>
/// <remarks>
/// The floor is tuned: a new key on a channel where another transmitter is
/// already keyed marks both as stepped on instead of refusing the key.
/// Channels are compared on the 5 kHz raster of <see cref="ChannelStepMhz"/>.
/// Controller cuts (MUTE, HOLD) and disconnects end a single session's
/// transmission; <see cref="ClearRoom"/> drops all state of a room.
/// </remarks>
public sealed class VoiceCoordinator
{
    public const string ReasonLimit = "limit";
    public const string ReasonController = "controller";
    public const string ReasonHeld = "held";
    public const string ReasonRelease = "release";
    public const string ReasonDisconnect = "disconnect";

    /// <summary>5 kHz channel raster used to snap and compare frequencies.</summary>
    public const double ChannelStepMhz = 0.005;

    /// <summary>
    /// Sweep takes its time as a parameter and does not read this clock.
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    public TimeSpan MaxTransmit { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Recent carrier ends per room (the last 16).</summary>
    private readonly ConcurrentDictionary<string, List<CarrierEnd>> _ends = new();
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by session, so a session holds at most one transmission.
    /// </summary>
    private readonly ConcurrentDictionary<string, Transmission> _tx = new();
    /// <summary>
    /// Each held session records a single room and the time it was held.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Room, DateTime Since)> _held = new();

    /// <summary>A transmitter keyed on a channel in a room.</summary>
    public sealed class Transmission
    {
        public required string SessionId { get; init; }
        public required string RoomId { get; init; }
        public required string Label { get; init; }
        public Flight? Flight { get; init; }
        public DateTime StartedUtc { get; init; }

        /// <summary>Channel this key is on (MHz), or null when unknown.</summary>
        public double? Freq { get; init; }

        /// <summary>Set when another transmitter keyed on the same channel
        /// while this one was transmitting.</summary>
        public bool SteppedOn { get; set; }
    }

    public sealed record TxView(
        string Session,
        string? FlightId,
        string Label,
        double Seconds,
        bool SteppedOn,
        double? Freq = null,
        string? Identity = null,
        int? Rf = null);

    /// <summary>A cut pushed to the affected participant: the reason code,
    /// the text to show, and who was cut.</summary>
    public sealed record VoiceCut(string RoomId, string SessionId, string Reason, string Text, string Label, Flight? Flight);

    /// <summary>A carrier starting or ending on a channel in a room.</summary>
    public sealed record CarrierChange(string RoomId, string SessionId, double? Freq, bool On, string? FlightId);

    /// <summary>Raised outside the lock.</summary>
    public event Action<VoiceCut>? Cut;
    public event Action<CarrierChange>? Carrier;

    public sealed record CarrierEnd(DateTime EndUtc, string? FlightId, string SessionId, double? Freq);

    /// <summary>The latest recorded carrier end on a channel in the room, or
    /// null if there is none.</summary>
    public CarrierEnd? LastEndIn(string roomId, double? freqMhz)
    {
        // A null frequency matches any recorded end, so the latest end in the room is returned.
        var freq = Channel(freqMhz);
        if (!_ends.TryGetValue(roomId, out var list)) return null;
        // The list is locked on its own because readers here do not take _gate.
        lock (list)
            for (var i = list.Count - 1; i >= 0; i--)
                if (SameChannel(list[i].Freq, freq)) return list[i];
        return null;
    }

    /// <summary>The current transmission of a session, or null.</summary>
    public Transmission? TransmissionOf(string sessionId) => _tx.TryGetValue(sessionId, out var t) ? t : null;

    /// <summary>Everyone on air in the room, on any channel.</summary>
    public IReadOnlyList<TxView> TransmissionsIn(string roomId) => TransmissionsIn(roomId, null);

    public IReadOnlyList<TxView> TransmissionsIn(string roomId, double? freqMhz)
    {
        // Seconds are rounded to one decimal, e.g. 12.34 s on air shows as 12.3.
        var now = Clock();
        var freq = Channel(freqMhz);
        // A transmission with no known frequency appears in every channel's list.
        return _tx.Values.Where(t => t.RoomId == roomId && SameChannel(t.Freq, freq))
            .OrderBy(t => t.StartedUtc)
            .Select(t => new TxView(t.SessionId, t.Flight?.Id, t.Label, Math.Round((now - t.StartedUtc).TotalSeconds, 1), t.SteppedOn, t.Freq))
            .ToList();
    }

    public IReadOnlyList<string> HeldIn(string roomId) =>
        _held.Where(kv => kv.Value.Room == roomId).Select(kv => kv.Key).ToList();

    /// <summary>A voice participant: stable identity, display label, tuned
    /// frequency and whether it is a controller.</summary>
    public sealed record VoiceParticipant(string Identity, string Label, double? Freq, bool Controller);

    /// <summary>Snaps a frequency to the channel raster; null for a missing,
    /// non-positive or non-finite value.</summary>
    public static double? Channel(double? freqMhz)
        => freqMhz is > 0 and var f && double.IsFinite(f)
            ? Math.Round(Math.Round(f / ChannelStepMhz) * ChannelStepMhz, 3)
            : null;

    /// <summary>True on the same channel; an unknown frequency matches any.</summary>
    public static bool SameChannel(double? a, double? b)
        => a is null || b is null || Math.Abs(a.Value - b.Value) < 0.0025;

    /// <summary>Identities used for bot transmissions: one per unit, one per
    /// ATIS feed.</summary>
    public static string AiUnitIdentity(string unitKey) => "ai:unit:" + unitKey;
    public static string AiAtisIdentity(string icao) => "ai:atis:" + icao.ToUpperInvariant();

    /// <summary>Who this caller hears. A controller hears every participant,
    /// or, given a list of tuned frequencies, those on one of them or with no
    /// known frequency. A flyer hears participants on its own channel, or the
    /// whole room with party line. The given AI identities are always added.</summary>
    public static IReadOnlyList<string> Hear(
        IEnumerable<VoiceParticipant> participants,
        string me,
        double? myFreq,
        bool controller,
        bool partyLine,
        IReadOnlyCollection<double>? listen = null,
        IEnumerable<string>? ai = null)
    {
        // A flyer with no valid frequency gets null here, and SameChannel then matches everyone in
        // the room.
        var r = Channel(myFreq);
        // Tuned frequencies that do not snap to a channel are dropped.
        var tuned = listen is { Count: > 0 }
            ? listen.Select(f => Channel(f)).OfType<double>().ToList() : null;
        var ids = new List<string>();
        foreach (var p in participants)
        {
            // Identities are deduplicated and the caller is skipped.
            if (p.Identity == me || ids.Contains(p.Identity)) continue;
            if (controller)
            {
                // Participants with no known frequency pass this filter and stay audible. If no
                // listen entry snaps to a channel, tuned is empty, so only those participants are
                // heard.
                if (tuned is not null && p.Freq is { } cf
                    && !tuned.Any(f => SameChannel(f, cf))) continue;
                ids.Add(p.Identity);
            }
            else if (partyLine || SameChannel(p.Freq, r)) ids.Add(p.Identity);
        }
        // AI identities are added whatever their channel, without duplicates.
        if (ai is not null)
            foreach (var k in ai) if (!ids.Contains(k)) ids.Add(k);
        return ids;
    }

    /// <summary>Who is on each channel, keyed by the snapped frequency of
    /// <see cref="VoiceCoordinator.Channel"/>.</summary>
    public sealed record ChannelView(double Freq, IReadOnlyList<string> Callsigns, string? Unit = null);

    public static IReadOnlyList<ChannelView> Channels(
        IEnumerable<VoiceParticipant> participants, Func<double, string?>? unitOf = null)
    {
        // Sorting by key gives channels in ascending frequency.
        var sorted = new SortedDictionary<double, List<string>>();
        foreach (var p in participants)
        {
            // Participants without a valid frequency are not listed on any channel.
            if (Channel(p.Freq) is not { } freq) continue;
            if (!sorted.TryGetValue(freq, out var list)) sorted[freq] = list = new();
            // Duplicates are checked case-sensitively, but the final order is case-insensitive.
            if (!list.Contains(p.Label)) list.Add(p.Label);
        }
        return sorted.Select(kv => new ChannelView(kv.Key,
            kv.Value.OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList(),
            unitOf?.Invoke(kv.Key))).ToList();
    }

    /// <summary>Begin a transmission with no known channel.</summary>
    public bool TxStart(string roomId, string sessionId, string label, Flight? flight)
        => TxStart(roomId, null, sessionId, label, flight);

    public bool TxStart(string roomId, double? freqMhz, string sessionId, string label, Flight? flight)
    {
        var now = Clock();
        var freq = Channel(freqMhz);
        VoiceCut? cancelled = null;
        lock (_gate)
        {
            // Held off the air: no key-up grant.
            if (_held.TryGetValue(sessionId, out var hold) && hold.Room == roomId)
            {
                // A hold only blocks keys in the room where it was placed.
                cancelled = new VoiceCut(roomId, sessionId, ReasonHeld, "you are held off the air by the controller", label, flight);
            }
            else
            {
                // A second key from the same session replaces its running transmission, which ends
                // as a release (TX event, carrier off) before the new carrier on. Removing it
                // first also keeps the session from stepping on itself.
                if (_tx.TryRemove(sessionId, out var prev)) FinishLocked(prev, now, ReasonRelease);
                var keyed = new Transmission { SessionId = sessionId, RoomId = roomId, Label = label, Flight = flight, StartedUtc = now, Freq = freq };
                // A key on another channel is its own conversation; a key on
                // the same channel marks both sides as stepped on.
                foreach (var a in _tx.Values.Where(t => t.RoomId == roomId && SameChannel(t.Freq, freq)))
                {
                    // The victim's event is logged only on its first step-on. The new key logs one
                    // event per transmitter it overlaps. A key with no known channel steps on
                    // every transmitter in the room.
                    if (!a.SteppedOn) a.Flight?.AddEvent("STEPPED ON", $"stepped on by {label} while transmitting");
                    a.SteppedOn = true;
                    keyed.SteppedOn = true;
                    flight?.AddEvent("STEPPED ON", $"keyed while {a.Label} was transmitting");
                }
                _tx[sessionId] = keyed;
                // Carrier changes are raised while _gate is held, unlike cuts, so handlers run
                // serialised with state changes.
                RaiseCarrier(new CarrierChange(roomId, sessionId, freq, true, flight?.Id));
            }
        }
        // The cut is raised after the lock is released.
        if (cancelled is not null) { Raise(cancelled); return false; }
        return true;
    }

    /// <summary>End a transmission. Returns the duration, or null if there
    /// was nothing to end.</summary>
    public TimeSpan? TxStop(string sessionId, string reason = ReasonRelease)
    {
        lock (_gate)
        {
            if (!_tx.TryRemove(sessionId, out var tx)) return null;
            return FinishLocked(tx, Clock(), reason);
        }
    }

    /// <summary>Cut every transmission, in any room, that has been on the
    /// air longer than <see cref="MaxTransmit"/>, and record it on the flight.</summary>
    public IReadOnlyList<VoiceCut> Sweep(DateTime now)
    {
        var cut = new List<VoiceCut>();
        lock (_gate)
        {
            // The snapshot allows removal while iterating. The test is strict, so a transmission
            // at exactly MaxTransmit survives this sweep.
            foreach (var tx in _tx.Values.Where(t => now - t.StartedUtc > MaxTransmit).ToList())
            {
                _tx.TryRemove(tx.SessionId, out _);
                // Limit cuts log STUCK MIC below instead of a TX event.
                FinishLocked(tx, now, ReasonLimit);
                var secs = (now - tx.StartedUtc).TotalSeconds;
                tx.Flight?.AddEvent("STUCK MIC", $"transmission cut by the server after {secs:0} s (limit {MaxSeconds} s)");
                cut.Add(new VoiceCut(tx.RoomId, tx.SessionId, ReasonLimit,
                    $"transmission cut after {MaxSeconds} s: release the PTT between calls", tx.Label, tx.Flight));
            }
        }
        foreach (var c in cut) Raise(c);
        return cut;
    }

    /// <summary>
    /// This is rounded to whole seconds, e.g. 29.6 s gives 30.
    /// </summary>
    public int MaxSeconds => (int)Math.Round(MaxTransmit.TotalSeconds);

    /// <summary>MUTE (hold=null) cuts the session's current transmission; HOLD
    /// (hold=true) also blocks new ones until RELEASE (hold=false). Returns the
    /// cut pushed to the session: always for HOLD, for MUTE only when it was
    /// transmitting, never for RELEASE.</summary>
    public VoiceCut? Mute(string roomId, string sessionId, bool? hold, string? label, Flight? flight)
    {
        VoiceCut? cut = null;
        lock (_gate)
        {
            var now = Clock();
            // Removal is by session alone, regardless of roomId.
            var was = _tx.TryRemove(sessionId, out var prev);
            if (was) FinishLocked(prev!, now, ReasonController);
            if (hold == true)
            {
                // TryAdd keeps the first hold's room and time, and logs only once. The cut is
                // still pushed on every HOLD.
                if (_held.TryAdd(sessionId, (roomId, now))) flight?.AddEvent("MUTED", "held off the air by the controller");
                cut = new VoiceCut(roomId, sessionId, ReasonController, "the controller holds you off the air (HOLD MUTE)",
                    prev?.Label ?? label!, flight ?? prev?.Flight);
            }
            else if (hold == false)
            {
                // RELEASE lifts the hold whatever room it was placed in.
                if (_held.TryRemove(sessionId, out _)) flight?.AddEvent("UNMUTED", "released by the controller");
            }
            else if (was)
            {
                flight?.AddEvent("MUTED", $"transmission cut by the controller after {(now - prev!.StartedUtc).TotalSeconds:0} s");
                cut = new VoiceCut(roomId, sessionId, ReasonController, "transmission cut by the controller",
                    prev!.Label, flight ?? prev.Flight);
            }
        }
        if (cut is not null) Raise(cut);
        return cut;
    }

    /// <summary>
    /// A null roomId matches a hold in any room.
    /// </summary>
    public bool IsHeld(string sessionId, string? roomId = null) => _held.TryGetValue(sessionId, out var h) && (roomId is null || h.Room == roomId);
    public bool IsTransmitting(string sessionId) => _tx.ContainsKey(sessionId);

    /// <summary>
    /// A disconnect ends the transmission but leaves any hold in place.
    /// </summary>
    public void Disconnected(string sessionId) => TxStop(sessionId, ReasonDisconnect);

    public void ClearRoom(string roomId)
    {
        lock (_gate)
        {
            // Entries are dropped without FinishLocked, so no TX events, carrier-off events or
            // carrier ends are produced for them.
            foreach (var tx in _tx.Values.Where(t => t.RoomId == roomId).ToList()) _tx.TryRemove(tx.SessionId, out _);
            foreach (var kv in _held.Where(kv => kv.Value.Room == roomId).ToList()) _held.TryRemove(kv.Key, out _);
            _ends.TryRemove(roomId, out _);
        }
    }

    /// <summary>
    /// Callers hold _gate and have already removed tx from _tx.
    /// </summary>
    private TimeSpan FinishLocked(Transmission tx, DateTime now, string reason)
    {
        var dur = now - tx.StartedUtc;
        // This clamps a negative duration when the clock moves backwards.
        if (dur < TimeSpan.Zero) dur = TimeSpan.Zero;
        // Only release and disconnect log a TX event. Controller and limit cuts log their own
        // MUTED or STUCK MIC events instead.
        if (reason is ReasonRelease or ReasonDisconnect)
            tx.Flight?.AddEvent("TX", $"transmitted {dur.TotalSeconds:0.#} s{(tx.SteppedOn ? " (stepped on)" : "")}{(reason == ReasonDisconnect ? " (tab disconnected)" : "")}");
        // Only the last 16 ends per room are kept, so LastEndIn looks no further back.
        var list = _ends.GetOrAdd(tx.RoomId, _ => new());
        // Keep the last 16 carrier ends per room for LastEndIn.
        lock (list) { list.Add(new CarrierEnd(now, tx.Flight?.Id, tx.SessionId, tx.Freq)); if (list.Count > 16) list.RemoveAt(0); }
        RaiseCarrier(new CarrierChange(tx.RoomId, tx.SessionId, tx.Freq, false, tx.Flight?.Id));
        return dur;
    }

    /// <summary>
    /// Handler exceptions are swallowed so a failing subscriber cannot abort a state change under
    /// the lock.
    /// </summary>
    private void RaiseCarrier(CarrierChange c) { try { Carrier?.Invoke(c); } catch { } }

    private void Raise(VoiceCut cut) { try { Cut?.Invoke(cut); } catch { } }
}
