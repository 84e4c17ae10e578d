/*
 * Runs the AI voice of rooms on a voice sidecar. It decides which AI station identities a pilot or
 * controller hears, lists a room's stations, keeps one ATIS loop per room and aerodrome, relays
 * carrier on/off changes, and speaks transmissions while booking their cost. Tuning an ATIS on
 * COM1 creates or refreshes an AtisState; PassAsync, run every second by RunAsync, rebuilds
 * bulletins, sends changed ones, stops idle loops and drops those of closed rooms. A periodic
 * health probe feeds NoteBoot, which marks every loop for resending after a sidecar restart.
 * Carrier changes queue in a single-reader channel that RunCarriersAsync or SendCarriersAsync
 * drains.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Flights;

namespace DORMETOR.App.Hosting;

/// <summary>
/// Holds per-room ATIS state and the carrier queue in memory; nothing here survives a process
/// restart, which is why ResetSidecarAsync clears the sidecar at start-up.
/// </summary>
public sealed class AiVoice : IAiSpeaker
{
    private readonly FlightManager _flights;
    private readonly ProcedureStore _procedures;
    private readonly AerodromeIndex _aerodromes;
    private readonly VoiceSidecar _sidecar;
    private readonly ILogger _log;

    // The ATIS loops — one per (room, aerodrome).
    private readonly ConcurrentDictionary<string, AtisState> _atis = new(StringComparer.OrdinalIgnoreCase);

    // Aerodromes without a known runway are warned about once (otherwise every ATIS refresh would log).
    private readonly HashSet<string> _warned = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every timestamp here reads this: ATIS timing, the first bulletin letter, budget checks and
    /// usage records. Replacing it lets time be driven from outside.
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// A playing loop is stopped once nobody has tuned it for longer than this.
    /// </summary>
    public TimeSpan AtisIdle { get; set; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The minimum gap between two bulletin rebuilds of one loop.
    /// </summary>
    public TimeSpan AtisRefresh { get; set; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The gap between sidecar health probes, which is how restarts are noticed.
    /// </summary>
    public TimeSpan HealthEvery { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Starts at MinValue so the first pass with the sidecar enabled probes health at once.
    /// </summary>
    private DateTime _nextHealthUtc = DateTime.MinValue;

    // Carrier on and off, in commit order.
    private readonly Channel<VoiceCoordinator.CarrierChange> _carriers = Channel.CreateUnbounded<VoiceCoordinator.CarrierChange>(new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// Keys are "flightId|unitKey"; an entry means the "kept in the hear list" line was already
    /// logged for that unit, so it is logged once per keep rather than on every call.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _keptLogged = new(StringComparer.Ordinal);

    public AiVoice(FlightManager flights, ProcedureStore procedures, AerodromeIndex aerodromes, VoiceSidecar sidecar, ILogger log)
    {
        _flights = flights;
        _procedures = procedures;
        _aerodromes = aerodromes;
        _sidecar = sidecar;
        _log = log;
    }

    public CostLedger? Costs { get; set; }

    /// <summary>
    /// The boot id of the last healthy probe; null until one has been seen.
    /// </summary>
    public string? SidecarBootId { get; private set; }

    /// <summary>
    /// Counts boot id changes, not probes.
    /// </summary>
    public int SidecarRestarts { get; private set; }

    public VoiceSidecar Sidecar => _sidecar;
    /// <summary>
    /// A snapshot copy, so callers can enumerate it while passes add or remove loops.
    /// </summary>
    public IReadOnlyList<AtisState> States => [.. _atis.Values];
    public AtisState? StateOf(string roomId, string icao)
        => _atis.TryGetValue(Key(roomId, icao), out var s) ? s : null;

    /// <summary>
    /// Only the ICAO is upper-cased; the map's case-insensitive comparer covers the room id.
    /// Example: room "r1" and "eddm" give "r1|EDDM".
    /// </summary>
    private static string Key(string roomId, string icao) => roomId + "|" + icao.ToUpperInvariant();

    // The aerodromes the room serves: the explicit list from its settings — otherwise every
    // aerodrome its procedure store holds.
    public IReadOnlyList<string> ActiveAerodromes(Room room)
        => room.Ai.Aerodromes.Count > 0
            ? room.Ai.Aerodromes.Select(a => a.ToUpperInvariant()).ToList()
            : _procedures.All.Keys.Select(k => k.ToUpperInvariant()).OrderBy(k => k).ToList();

    /// <summary>
    /// A null ICAO is never active; the comparison is case-insensitive because both sides are
    /// upper-cased.
    /// </summary>
    public bool IsActive(Room room, string icao) => icao is not null && ActiveAerodromes(room).Contains(icao.ToUpperInvariant());

    // A line can only be claimed for an ATIS if the room really has one: in its procedure
    // file or in the aerodrome's frequency table.
    public bool HasAtis(Room room, string icao)
    {
        // An aerodrome outside the room's active list never has an ATIS here, whatever its data
        // says.
        if (!IsActive(room, icao))
        {
            return false;
        }
        var upper = icao.ToUpperInvariant();
        // A non-empty ATIS frequency in the procedure file is enough; otherwise the aerodrome's
        // frequency table must have an "ATIS" entry.
        var freq = _procedures.For(upper)?.Atis?.Freq;
        return (freq is { Length: > 0 }) || _aerodromes.FrequencyTable(upper).ContainsKey("ATIS");
    }

    // FIS/FIR and control positions are area-bound (everybody is tunable); an aerodrome
    // position only if it is one of the room's active aerodromes.
    public bool Serves(Room room, ResolvedUnit unit)
    {
        // Regions.Split yields the role part of the unit key.
        var (role, _) = Regions.Split(unit.Key);
        // Aerodrome entries are never served as a station.
        if (role is "AD")
        {
            return false;
        }
        // Area and control roles are served at any aerodrome, active or not.
        if (role is "CTR" or "CTA" or "TMA" or "FIZ" or "FIS" or "FIR" or "TWR" or "APP" or "ALPS")
        {
            return true;
        }
        // Any other role is served when it has no ICAO or its aerodrome is active; a "GND" unit at
        // an inactive aerodrome is not.
        return unit.Icao is null || IsActive(room, unit.Icao);
    }

    // ------------------------------------------------------------- the IAiSpeaker port

    bool IAiSpeaker.Available => _sidecar.Enabled;

    /// <summary>
    /// Only the played duration in milliseconds goes back; null when the sidecar returned no
    /// result.
    /// </summary>
    async Task<int?> IAiSpeaker.SayAsync(Room room, string unitKey, string text, SpokenSpeed speed, CancellationToken ct)
        => (await SayAsync(room, unitKey, text, speed, ct)).Result?.DurationMs;

    async Task<int?> IAiSpeaker.SayAsync(Room room, string unitKey, string text, SpokenSpeed speed, int? rf, CancellationToken ct)
        => (await SayAsync(room, unitKey, text, speed, ct, rf: rf)).Result?.DurationMs;

    /// <summary>
    /// Maps the sidecar's result onto AiSpoken; null when the sidecar returned none.
    /// </summary>
    async Task<AiSpoken?> IAiSpeaker.SpeakAsync(Room room, string unitKey, string text, SpokenSpeed speed, int? rf, string? id, double? freqMhz, CancellationToken ct)
    {
        var (r, _, _) = await SayAsync(room, unitKey, text, speed, ct, rf: rf, id: id, freqMhz: freqMhz);
        return r is null ? null : new AiSpoken(r.DurationMs, r.RenderMs, r.PlayedMs, r.Prepared);
    }

    async Task<AiSpoken?> IAiSpeaker.SpeakAsync(Room room, string unitKey, string text, SpokenSpeed speed, int? rf, string? id, double? freqMhz, string? prepared, CancellationToken ct)
    {
        var (r, _, _) = await SayAsync(room, unitKey, text, speed, ct, rf: rf, id: id, freqMhz: freqMhz, prepared: prepared);
        return r is null ? null : new AiSpoken(r.DurationMs, r.RenderMs, r.PlayedMs, r.Prepared);
    }

    /// <summary>
    /// Passed straight to the sidecar, keyed by room, unit and transmission id.
    /// </summary>
    Task<bool> IAiSpeaker.CancelAsync(Room room, string unitKey, string id, CancellationToken ct)
        => _sidecar.CancelAsync(room.Id, unitKey, id, ct);

    // Renders a transmission ahead of time with the persona the station would have,
    // without speaking it.
    async Task IAiSpeaker.PrepareAsync(Room room, string unitKey, string text, SpokenSpeed speed, string prepareId, CancellationToken ct)
    {
        // With the sidecar off, preparing is a no-op.
        if (!_sidecar.Enabled)
        {
            return;
        }
        // Same casting and spoken options as SayAsync, so a prepared render matches what speaking
        // it later would produce.
        var persona = VoiceCasting.Cast(room, unitKey);
        await _sidecar.PrepareAsync(room.Id, unitKey, prepareId, Spoken.Text(text, new SpokenOptions(false, speed)), persona, speed, OptionsFor(room), ct);
    }

    // A dropped preparation still books the characters it had rendered.
    async Task IAiSpeaker.UnprepareAsync(Room room, string prepareId, CancellationToken ct)
    {
        if (!_sidecar.Enabled)
        {
            return;
        }
        // The sidecar returns how many characters the dropped preparation had rendered; zero or
        // less books nothing.
        var dropped = await _sidecar.UnprepareAsync(room.Id, prepareId, ct);
        if (dropped <= 0)
        {
            return;
        }
        var ledger = Costs;
        // Binds the room's usage to the current ledger first, so the booking reaches it.
        if (ledger is not null && !ReferenceEquals(room.VoiceUsage.Ledger, ledger))
        {
            room.VoiceUsage.Bind(ledger, room.Code, room.Label);
        }
        // Booked as Aura with one rendered segment, no cached part and no duration.
        room.VoiceUsage.Record("aura", dropped, 1, 0, null, Clock(), 0L, 0d, false);
        _log.LogInformation("AI voice in room {Code}: a dropped transmission had rendered {Chars} characters with Aura-2 (booked)", room.CodeText, dropped);
    }

    /// <summary>
    /// While the sidecar is off, changes are dropped rather than queued.
    /// </summary>
    public void OnCarrier(VoiceCoordinator.CarrierChange c)
    {
        if (_sidecar.Enabled)
        {
            _carriers.Writer.TryWrite(c);
        }
    }

    // A stable, one-way station key per pilot session.
    public static string StationKey(string sessionId)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("carrier|" + sessionId))).Substring(0, 16).ToLowerInvariant();

    /// <summary>
    /// Drains only what is queued now, without waiting. Counts only changes the sidecar accepted;
    /// an exception from one send ends the drain and leaves the rest queued.
    /// </summary>
    public async Task<int> SendCarriersAsync(CancellationToken ct = default)
    {
        var sent = 0;
        while (_carriers.Reader.TryRead(out var c))
        {
            if (await SendCarrierAsync(c, ct))
            {
                sent++;
            }
        }
        return sent;
    }

    private async Task<bool> SendCarrierAsync(VoiceCoordinator.CarrierChange c, CancellationToken ct)
    {
        // Changes for a room that is gone or has AI off are dropped and count as not sent.
        var room = _flights.FindRoom(c.RoomId);
        if (room is null || !room.Ai.Enabled)
        {
            return false;
        }
        // party line: the carrier goes out for everybody — it stands for the whole room.
        return await _sidecar.CarrierAsync(c.RoomId, StationKey(c.SessionId), room.PartyLine ? null : c.Freq, c.On, ct);
    }

    // The sending side of OnCarrier, as a task of its own.
    public async Task RunCarriersAsync(CancellationToken ct)
    {
        try
        {
            // The channel is created single-reader, so this loop and SendCarriersAsync must not
            // read it at the same time.
            await foreach (var c in _carriers.Reader.ReadAllAsync(ct))
            {
                // Each send has its own catch, so one failed carrier does not end the loop;
                // cancellation ends it quietly.
                try { await SendCarrierAsync(c, ct); }
                catch (Exception ex) when (!ct.IsCancellationRequested) { _log.LogWarning(ex, "AI voice: carrier not sent"); }
            }
        }
        catch (OperationCanceledException) { }
    }

    // ----------------------------------------------------------- what the pilot hears

    // What a pilot hears now: the unit on COM1, plus every AI unit whose transmission the
    // pilot still hears after tuning away. Every caller gets its own list.
    public IReadOnlyList<string> IdentitiesFor(Room room, Flight flight, bool touch = true)
    {
        // Touching is passed on, so only calls with touch set keep ATIS loops alive.
        var onCom1 = IdentitiesOnCom1(room, flight, touch);
        // With AI off, or no AI for the room, the pilot hears only the COM1 unit.
        if (!room.Ai.Enabled || _flights.AiOf(room) is not { } ai)
        {
            return onCom1;
        }
        List<string>? kept = null;
        // AudibleUnits lists units whose transmission this flight still hears.
        foreach (var unitKey in ai.AudibleUnits(flight.Id))
        {
            var identity = VoiceCoordinator.AiUnitIdentity(unitKey);
            // Skips identities already in the list, so each appears once.
            if (onCom1.Contains(identity) || kept?.Contains(identity) == true)
            {
                continue;
            }
            // The COM1 list is copied only when a first extra identity turns up; without one it is
            // returned as is.
            kept ??= onCom1.ToList();
            kept.Add(identity);
            // Logs once per flight and unit until the keep ends.
            if (touch && _keptLogged.TryAdd(flight.Id + "|" + unitKey, Clock()))
            {
                _log.LogInformation("AI voice in room {Code}: {Unit} kept in the hear list of {Callsign} until its transmission is over (COM1 {Com1:0.000} no longer resolves to it)", room.CodeText, unitKey, flight.Callsign, flight.Com1Mhz);
            }
        }
        // Nothing kept: the flight's log marks are cleared, so a later keep of the same unit is
        // logged again. Example: with "F1|TWR|EDDM" marked, a call keeping nothing for F1 removes
        // it.
        if (kept is null)
        {
            foreach (var k in _keptLogged.Keys.Where(k => k.StartsWith(flight.Id + "|", StringComparison.Ordinal)).ToList())
            {
                _keptLogged.TryRemove(k, out _);
            }
        }
        return kept ?? onCom1;
    }

    // The unit the pilot's COM1 resolves to; tuning an ATIS keeps its loop alive.
    private IReadOnlyList<string> IdentitiesOnCom1(Room room, Flight flight, bool touch)
    {
        // A COM1 of zero or below counts as not tuned.
        if (!room.Ai.Enabled || flight.Com1Mhz <= 0d)
        {
            return [];
        }
        var unit = _flights.ResolveOnFrequency(flight);
        if (unit is null)
        {
            return [];
        }
        // Null when the unit is not one the room's AI speaks for.
        var identity = IdentityOf(room, unit);
        if (identity is null)
        {
            return [];
        }
        // An ATIS only reaches this point when the room has one, since IdentityOf returns null
        // otherwise.
        var (role, icao) = Regions.Split(unit.Key);
        if (role == "ATIS" && touch)
        {
            // Creates the loop on first tuning and stamps it; PassAsync starts, keeps or stops
            // loops by this stamp alone.
            _atis.GetOrAdd(Key(room.Id, icao), _ => new AtisState { RoomId = room.Id, Icao = icao }).LastTunedUtc = Clock();
        }
        return [identity];
    }

    public string? IdentityOf(Room room, ResolvedUnit unit)
    {
        if (!room.Ai.Enabled)
        {
            return null;
        }
        var (role, icao) = Regions.Split(unit.Key);
        // ATIS identities are keyed by aerodrome only, not by frequency.
        if (role == "ATIS")
        {
            return HasAtis(room, icao) ? VoiceCoordinator.AiAtisIdentity(icao) : null;
        }
        if (!Serves(room, unit))
        {
            return null;
        }
        // Other units are identified by the unit resolved with their tuned frequency.
        return VoiceCoordinator.AiUnitIdentity(UnitResolver.UnitOf(unit.Key, unit.Frequency));
    }

    // ------------------------------------------------------- the listener's own station

    // The AI identities a controller on the given channels hears: what the room's pilots on
    // those channels hear — every pilot's when no channel is given.
    public IReadOnlyList<string> IdentitiesForController(Room room, IReadOnlyCollection<double> listen)
    {
        if (!room.Ai.Enabled)
        {
            return [];
        }
        // Listened frequencies are snapped to channels and ones that do not snap are dropped; with
        // nothing given, freqs stays null and every pilot counts. A non-empty list where none snap
        // matches no pilot.
        var freqs = listen is { Count: > 0 } ? listen.Select(f => VoiceCoordinator.Channel(f)).OfType<double>().ToList() : null;
        var heard = new List<string>();
        foreach (var f in _flights.FlightsIn(room.Id))
        {
            if (freqs is null || freqs.Any(c => VoiceCoordinator.SameChannel(c, VoiceCoordinator.Channel(f.Com1Mhz))))
            {
                // Queried without touch: a controller listening neither keeps ATIS loops alive nor
                // writes keep logs.
                foreach (var identity in IdentitiesFor(room, f, false))
                {
                    // Deduplicates while keeping first-seen order.
                    if (!heard.Contains(identity))
                    {
                        heard.Add(identity);
                    }
                }
            }
        }
        return heard;
    }

    // -----------------------------------------------------------------------------------
    // The listener's station panel: the stations of a room as a whole.
    // -----------------------------------------------------------------------------------

    public IReadOnlyList<AiUnitView> UnitsOf(Room room)
    {
        if (!room.Ai.Enabled)
        {
            return [];
        }
        var views = new List<AiUnitView>();
        foreach (var airport in ActiveAerodromes(room))
        {
            var procedures = _procedures.For(airport);
            var aerodrome = _aerodromes.Find(airport);
            // Spoken name from the aerodrome index when known, else the procedure file's name,
            // else the bare ICAO.
            var airportName = aerodrome is null ? procedures?.Name ?? airport : UnitResolver.SpokenName(aerodrome, _aerodromes.UnitHint(airport));
            var roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var units = procedures?.Units;
            if (units is not null)
            {
                foreach (var (role, spec) in units)
                {
                    // Units without a frequency, aerodrome entries and ATIS are skipped here; the
                    // ATIS is added once at the end.
                    if (spec.Freq is not { Length: > 0 } || role.Equals("AD", StringComparison.OrdinalIgnoreCase) || role.Equals("ATIS", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    roles.Add(role);
                    var key = role.ToUpperInvariant() + "|" + airport;
                    // A callsign in the procedure file wins over the built name.
                    var name = spec.Callsign ?? airportName + " " + role;
                    // Procedure frequencies plus the aerodrome's alternates, without duplicates;
                    // each well-formed one gives its own view, so one role can appear several
                    // times.
                    foreach (var freq in spec.AllFreqs().Concat(_aerodromes.AlternateFrequencies(airport, role)).Distinct())
                    {
                        if (ProcedureStore.FrequencyPattern.IsMatch(freq))
                        {
                            views.Add(new AiUnitView(key, name, freq, airport, false));
                        }
                    }
                }
            }
            foreach (var (role, freq) in _aerodromes.FrequencyTable(airport))
            {
                // Roles already taken from the procedure file, keys starting with '_', aerodrome
                // entries and ATIS are not added again from the table.
                var known = roles.Contains(role) || role.StartsWith('_')
                    || role is "AD" or "ATIS";
                var wanted = !known
                    && ProcedureStore.FrequencyPattern.IsMatch(freq)
                    && (role is "TWR" or "GND" or "DEL" or "APP" or "APRON" or "AFIS" or "INFO" or "TERMINAL");
                if (wanted)
                {
                    roles.Add(role);
                    foreach (var alt in new[] { freq }.Concat(_aerodromes.AlternateFrequencies(airport, role)).Distinct())
                    {
                        if (ProcedureStore.FrequencyPattern.IsMatch(alt))
                        {
                            // The name uses RoleWord; "GND" at an aerodrome spoken as X becomes "X
                            // Ground".
                            views.Add(new AiUnitView(role + "|" + airport, airportName + " " + RoleWord(role), alt, airport, false));
                        }
                    }
                }
            }
            var atisFreq = procedures?.Atis?.Freq;
            // The procedure file's ATIS frequency wins whenever it is non-null; only a null one
            // falls back to the table. An empty result gives no ATIS view.
            if ((atisFreq ?? (_aerodromes.FrequencyTable(airport).TryGetValue("ATIS", out var atis) ? atis : null)) is { Length: > 0 } af)
            {
                views.Add(new AiUnitView(VoiceCasting.AtisKey(airport), airportName + " ATIS", af, airport, true));
            }
        }
        return views;
    }

    /// <summary>
    /// Roles without a word here are spoken as written.
    /// </summary>
    private static string RoleWord(string role) => role switch
    {
        "TWR" => "Tower", "GND" => "Ground", "DEL" => "Delivery", "APRON" => "Apron",
        "APP" => "Approach", "AFIS" or "INFO" => "Information", "TERMINAL" => "Terminal",
        _ => role,
    };

    // ----------------------------------------------------------------- the ATIS loops

    // The current bulletin of an aerodrome; the letter moves on when its content changes.
    public AtisBulletin? Bulletin(Room room, string icao)
    {
        var upper = icao.ToUpperInvariant();
        var now = Clock();
        var procedures = _procedures.For(upper);
        // RunwayInUse gives the runway, the weather and an optional card, which may carry a letter
        // and local remarks.
        var (runway, weather, card) = Atis.RunwayInUse(room, upper, _procedures, _aerodromes, now);
        if (runway is null)
        {
            // The lock guards the plain HashSet; the warning fires once per ICAO for the whole
            // process, not per room.
            lock (_warned)
            {
                if (_warned.Add(upper))
                {
                    _log.LogWarning("ATIS {Icao}: no runway known (no procedure file, no runway in aerodromes-extra, no card): no bulletin", upper);
                }
            }
            return null;
        }
        var aerodrome = _aerodromes.Find(upper);
        var airportName = aerodrome is null ? procedures?.Name ?? upper : UnitResolver.SpokenName(aerodrome, _aerodromes.UnitHint(upper));
        // Rebuilding a bulletin creates the loop state if needed, even without tuning.
        var st = _atis.GetOrAdd(Key(room.Id, upper), _ => new AtisState { RoomId = room.Id, Icao = upper });
        var contentKey = Atis.ContentKey(upper, runway, weather, procedures?.Atis, card?.Locals);
        // A letter from the card always wins. Otherwise the first bulletin takes its letter from
        // the hour, so at 14:xx it is 'A' + 14 = 'O'; later ones keep the letter while the content
        // key is unchanged and move to the next letter when it changes.
        var letter = Atis.NormalizeLetter(card?.Atis)
            ?? (st.Letter is null ? ((char)('A' + now.Hour % 26)).ToString()
                : st.ContentKey == contentKey ? st.Letter : Atis.NextLetter(st.Letter));
        // Letter and content key are stored together, so the next call compares against this
        // bulletin.
        st.Letter = letter;
        st.ContentKey = contentKey;
        var bulletin = Atis.Build(upper, airportName, letter, runway, weather, procedures?.Atis, card?.Locals);
        st.Bulletin = bulletin;
        return bulletin;
    }

    // One pass of the loops: loops of closed rooms and idle aerodromes stop, a changed
    // bulletin is sent again; an unchanged one is a no-op.
    public async Task<int> PassAsync(CancellationToken ct = default)
    {
        var now = Clock();
        var calls = 0;
        // Probes at most once per HealthEvery; only a healthy answer with a non-empty boot id
        // reaches NoteBoot.
        if (_sidecar.Enabled && now >= _nextHealthUtc)
        {
            _nextHealthUtc = now + HealthEvery;
            if (await _sidecar.HealthAsync(ct) is { Ok: true, BootId: { Length: > 0 } boot })
            {
                NoteBoot(boot);
            }
        }

        // The concurrent map allows the removals inside this loop.
        foreach (var (key, st) in _atis)
        {
            var room = _flights.FindRoom(st.RoomId);
            // Closed or vanished rooms: a playing loop is stopped, then the state is removed for
            // good.
            if (room is null || room.ClosedUtc is not null)
            {
                if (st.Playing)
                {
                    await _sidecar.StopAtisAsync(st.RoomId, st.Icao, ct);
                    calls++;
                }
                _atis.TryRemove(key, out _);
                continue;
            }
            // Example: with AtisIdle at 60 s and the last tuning at 10:00:00, the loop stops on
            // the first pass after 10:01:00. The state stays, so tuning in again restarts it.
            if (now - st.LastTunedUtc > AtisIdle)
            {
                if (st.Playing)
                {
                    await _sidecar.StopAtisAsync(st.RoomId, st.Icao, ct);
                    calls++;
                    st.Playing = false;
                    st.Version = null; // the next tuning-in brings the loop back
                    _log.LogInformation("ATIS {Icao} in room {Code}: nobody tuned for {S:0} s, loop stopped",
                        st.Icao, room.CodeText, AtisIdle.TotalSeconds);
                }
                continue;
            }
            // Between checks the loop is left alone, so bulletins are rebuilt at most every
            // AtisRefresh.
            if (now < st.NextCheckUtc)
            {
                continue;
            }
            st.NextCheckUtc = now + AtisRefresh;

            // Runs even with the sidecar off, so letters still advance with content changes.
            var bulletin = Bulletin(room, st.Icao);
            if (bulletin is null || !_sidecar.Enabled)
            {
                continue;
            }
            // Same version while playing needs no call.
            if (st.Playing && st.Version == bulletin.Version)
            {
                continue;
            }
            var persona = VoiceCasting.CastAtis(room, st.Icao);
            // Counts each speak attempt, whether or not the sidecar answers.
            calls++;
            var options = OptionsFor(room);
            var atisText = Spoken.Text(bulletin.Text);
            var r = await _sidecar.AtisSpeakAsync(room.Id, st.Icao, atisText, persona, bulletin.Version, options, ct);
            // With no answer, the state keeps its old version, so the next check tries again.
            if (r is null)
            {
                continue;
            }
            // Decides whether the log says started or replaced.
            var first = !st.Playing;
            st.Playing = true;
            st.Version = bulletin.Version;
            Account(room, options, r, atisText);
            _log.LogInformation("ATIS {Icao} in room {Code}: information {Letter} ({Version}) {Action} with voice {Voice} ({Engine})",
                st.Icao, room.CodeText, bulletin.Letter, bulletin.Version, first ? "started" : "replaced", persona.VoiceId, r.Engine);
        }
        // The count covers stops and speak attempts; health probes are not included.
        return calls;
    }

    // A new boot id means the sidecar restarted: every ATIS loop is sent again.
    public void NoteBoot(string bootId)
    {
        var previous = SidecarBootId;
        // The first boot id seen is only recorded; a restart needs an earlier, different one.
        if (previous is not null && previous != bootId)
        {
            SidecarRestarts++;
            var ended = 0;
            foreach (var st in _atis.Values)
            {
                if (st.Playing)
                {
                    ended++;
                }
                // Every loop, playing or not, gets a null version and an expired check time, so
                // the next pass sends each one still tuned at once.
                st.Playing = false;
                st.Version = null; // the next pass plays the loops again
                st.NextCheckUtc = DateTime.MinValue;
            }
            _log.LogWarning("voice sidecar restarted (boot {Old} -> {New}): {N} ATIS loops are sent again", previous, bootId, ended);
        }
        SidecarBootId = bootId;
    }

    // Start with the app: the sidecar forgets everything a previous app left behind.
    public async Task ResetSidecarAsync(CancellationToken ct = default)
    {
        // Meant for start-up, before passes begin, so no loop left by an earlier process keeps
        // playing.
        if (_sidecar.Enabled && await _sidecar.ResetAsync(ct))
        {
            _log.LogInformation("voice sidecar reset: the loops and participants of a previous app process are gone");
        }
    }

    /// <summary>
    /// Calls PassAsync in a background loop with a one-second period.
    /// </summary>
    public Task RunAsync(CancellationToken ct)
        => BackgroundLoop.RunAsync("AI voice", TimeSpan.FromSeconds(1), PassAsync, _log, ct);

    // The room clears still in flight.
    public Task Clearing { get; private set; } = Task.CompletedTask;

    // Chains a room's clear onto those still running, so Clearing covers them all.
    public void ClearRoom(string roomId)
    {
        var mine = ClearRoomAsync(roomId);
        // A finished Clearing is replaced; otherwise the new clear is joined to it, so awaiting
        // Clearing waits for every clear started so far.
        Clearing = Clearing.IsCompleted ? mine : Task.WhenAll(Clearing, mine);
    }

    // When a room is closed, its ATIS loops end. A caller that stops the sidecar next
    // must await this first.
    public async Task ClearRoomAsync(string roomId)
    {
        var pending = new List<Task>();
        // Drops the room's participants and loops on the sidecar, but only for this room.
        if (_sidecar.Enabled)
        {
            // Per room: a global drop would wipe every other room's loops.
            pending.Add(_sidecar.DropRoomAsync(roomId));
        }
        // Snapshotted first because entries are removed inside the loop. The code up to the first
        // await runs synchronously, so the states are gone from the map before ClearRoom returns.
        foreach (var (key, st) in _atis.Where(kv => kv.Value.RoomId == roomId).ToList())
        {
            if (st.Playing)
            {
                // Stops are sent without a cancellation token, so a shutting-down caller cannot
                // abandon them.
                pending.Add(_sidecar.StopAtisAsync(st.RoomId, st.Icao));
            }
            _atis.TryRemove(key, out _);
        }
        // Nothing to stop or drop: returns without awaiting.
        if (pending.Count == 0)
        {
            return;
        }
        try
        {
            // All calls run side by side: one hanging on a dead socket does not hold
            // back the stops of the other aerodromes.
            await Task.WhenAll(pending);
        }
        catch (Exception ex)
        {
            // One warning covers all failed calls; the removed states stay removed.
            _log.LogWarning(ex, "ATIS stop on room close failed");
        }
    }

    // ------------------------------------------------------------------ speaking

    // Voice selection and sending a transmission.
    public async Task<(VoiceSidecar.SayResult? Result, string Spoken, VoicePersona Persona)> SayAsync(
        Room room, string unitKey, string text, SpokenSpeed speed = SpokenSpeed.Normal, CancellationToken ct = default,
        int? rf = null, string? id = null, double? freqMhz = null, string? prepared = null)
    {
        // Persona and spoken text are returned as well, so callers see exactly what was sent and
        // with which voice.
        var persona = VoiceCasting.Cast(room, unitKey);
        var spoken = Spoken.Text(text, new SpokenOptions(IcaoDigits: false, Speed: speed));
        var options = OptionsFor(room);
        var result = await _sidecar.SayAsync(room.Id, unitKey, spoken, persona, speed, options: options, ct: ct,
            rf: rf, id: id, freq: room.PartyLine ? null : freqMhz, prepared: prepared);
        // Only a transmission the sidecar answered is booked.
        if (result is not null)
        {
            Account(room, options, result, spoken);
        }
        return (result, spoken, persona);
    }

    // The voice options of a room: Aura-2 falls back to Piper once the room's budget is spent.
    public VoiceSidecar.VoiceOptions OptionsFor(Room room)
    {
        var engine = AiSettings.NormalizeEngine(room.Ai.VoiceEngine);
        // Aura falls back to Piper once the room's budget no longer allows it at this moment.
        if (engine == "aura" && !room.VoiceUsage.AuraAllowed(room.Ai.Budget, Clock()))
        {
            engine = "piper";
        }
        return new VoiceSidecar.VoiceOptions(engine, AiSettings.NormalizeAssembly(room.Ai.VoiceAssembly));
    }

    private void Account(Room room, VoiceSidecar.VoiceOptions asked, VoiceSidecar.SayResult r, string spokenText)
    {
        var fallback = r.Fallback;
        // If the sidecar reported no fallback of its own but the room asks for Aura and Piper was
        // sent, the downgrade came from OptionsFor and is booked as "budget".
        if (fallback is null && room.Ai.VoiceEngine == "aura" && asked.Engine == "piper")
        {
            fallback = "budget"; // downgraded by the room budget
        }
        var ledger = Costs;
        // Binds the room's usage to the current ledger before recording, as in UnunprepareAsync.
        if (ledger is not null && !ReferenceEquals(room.VoiceUsage.Ledger, ledger))
        {
            room.VoiceUsage.Bind(ledger, room.Code, room.Label);
        }
        // Aura bills only what it actually renders: a fully cached message, and the
        // cached part of one, cost nothing.
        var cachedChars = r.Engine != "aura" ? 0L
            : r.Cached ? spokenText.Length
            : r.SegmentsCached > 0 ? Math.Max(0, spokenText.Length - r.Chars) : 0L;
        room.VoiceUsage.Record(r.Engine, r.Chars, r.SegmentsRendered, r.SegmentsCached, fallback, Clock(),
            cachedChars, r.DurationMs / 1000d, r.Cached);
        if (fallback is not null)
        {
            _log.LogInformation("AI voice in room {Code}: Piper instead of Aura-2 ({Reason})",
                room.CodeText, fallback);
        }
    }

    /// <summary>
    /// One view per station frequency; Atis marks the aerodrome's ATIS entry.
    /// </summary>
    public sealed record AiUnitView(string Key, string Name, string Freq, string Icao, bool Atis);

    // One ATIS loop: the current version plus the time that tuners last registered on it.
    public sealed class AtisState
    {
        public required string RoomId { get; init; }
        public required string Icao { get; init; }
        /// <summary>
        /// The letter of the last bulletin built for this loop.
        /// </summary>
        public string? Letter { get; set; }
        /// <summary>
        /// Compared with the next bulletin's key to decide whether the letter moves on.
        /// </summary>
        public string? ContentKey { get; set; }
        /// <summary>
        /// The bulletin version the sidecar is playing; null means the next check must send it
        /// again.
        /// </summary>
        public string? Version { get; set; }
        public AtisBulletin? Bulletin { get; set; }

        /// <summary>
        /// Stamped only by a touching COM1 lookup; the idle stop compares against it.
        /// </summary>
        public DateTime LastTunedUtc { get; set; }
        /// <summary>
        /// Before this time PassAsync skips the loop; MinValue forces a check on the next pass.
        /// </summary>
        public DateTime NextCheckUtc { get; set; }
        /// <summary>
        /// Whether the sidecar is believed to be playing this loop; stops are only sent when it is
        /// set.
        /// </summary>
        public bool Playing { get; set; }
    }
}
