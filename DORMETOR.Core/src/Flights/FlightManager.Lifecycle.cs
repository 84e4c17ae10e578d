using System.Collections.Concurrent;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;
using Microsoft.Extensions.Logging;
using DORMETOR.Core.Settings;

namespace DORMETOR.Core.Flights;

/// <summary>
/// Owns every flight known to the server and runs them. One flight is one session once
/// connected, and there can be several connected at the same time (one per pilot): the app
/// streams whichever one is selected and routes commands and responses by flight id.
///
/// Flights that are not tied to a specific session (X-Plane appears by itself) have a null
/// <see cref="OwnerSession"/> and are visible to every connected client.
/// </summary>
public sealed partial class FlightManager : IAsyncDisposable
{
    private void SweepRooms(DateTime now)
    {
        // The snapshot lets CloseRoom run during the loop. The main room is never swept, so it
        // never expires.
        foreach (var room in _rooms.Values.Where(r => !r.IsDefault).ToList())
        {
            var roomSessions = SessionsIn(room.Id);
            // Any connected session clears the empty timer. ??= keeps the first empty instant
            // instead of moving it on every sweep.
            if (roomSessions.Any(s => s.Connected)) room.EmptySinceUtc = null;
            else room.EmptySinceUtc ??= now;
            if (roomSessions.Any(s => s.Connected && s.Role == "atc")) room.LastControllerSeenUtc = now;
            var ends = RoomEndsUtc(room);
            room.EndsUtc  = ends;
            // EndingWarned limits the 10-minute notice to one per room.
            if (ends is { } endsUtc && !room.EndingWarned && endsUtc - now <= TimeSpan.FromMinutes(10))
            {
                room.EndingWarned = true;
                _log.LogInformation("room {Code} ends in 10 min (time limit)", room.CodeText);
            }
            if (RoomEnd(room) is { } e && now >= e.At)
            {
                var reason = e.Reason == RoomLimitReasonShort ? RoomLimitReason : e.Reason;
                CloseRoom(room, reason);
                if (room.Permanent)
                {
                    // A failing handler is logged and swallowed, so the other rooms and the code
                    // purge are still swept.
                    try { RoomExpired?.Invoke(room); }
                    catch (Exception ex) { _log.LogWarning(ex, "room expired handler failed"); }
                }
            }
        }
        // A closed room's code stays reserved for CodeReuseAfter. After that it is dropped and may
        // be drawn again.
        foreach (var (code, closed) in _recentCodes.ToList())
            if (now - closed > CodeReuseAfter) _recentCodes.TryRemove(code, out _);
    }

    private string NewRoomId()
    {
        string id;
        // "r" plus 8 hex digits. The loop redraws on a clash with a live room id.
        do { id = "r" + Guid.NewGuid().ToString("N")[..8]; } while (_rooms.ContainsKey(id));
        return id;
    }

    /// <summary>True when the code is neither used by a room nor reserved while the previous room is
    /// still listed; lets the client check before creating one.</summary>
    public bool IsRoomCodeAvailable(string code) =>
        !_rooms.Values.Any(r => r.Code == code)
        && !(_recentCodes.TryGetValue(code, out var closed) && Clock() - closed < CodeReuseAfter);

    /// <summary>
    /// Nine-digit room code, unique among live rooms and codes that have just been retired
    /// (a finished room keeps its code for a while).
    /// </summary>
    private string NewRoomCode(DateTime now)
        // Crypto RNG.
        { string code; do { code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(); } while (!IsRoomCodeAvailable(code)); return code; }

    /// <summary>Look-ahead horizon now, from the setting
    /// (<see cref="Core.Settings.TunableSettings.MapLookAhead"/>). Computed at call time, so a
    /// change in the settings page is used at once.</summary>
    public Quantity LookAheadHorizon => TunableSettings.MapLookAhead(Tunables);

    /// <summary>The look-ahead horizon as the situation computation expects it: seconds and a
    /// distance cap in NM.</summary>
    public (double fullSec, double distanceNm) LookAheadArgs =>
        TunableSettings.MonitorArgs(TunableSettings.MapLookAhead(Tunables),
                                    TunableSettings.MapLookAheadMaxNm(Tunables));

    /// <summary>True when a situation computed over the whole configured horizon already covers this
    /// threshold, so arming and immediate speaking need no fresh computation: the limits are inside
    /// the configured time and distance.</summary>
    public bool SituationCovers(Flight f, Quantity q, double marginSec = 0, double marginNm = 0)
    {
        // With no state the ground speed is 0, so reach is 0 and only a threshold with a 0 NM
        // limit counts as covered.
        var gs = f.State?.GroundSpeedKt ?? 0;
        var (horizonSec, horizonNm) = LookAheadArgs;
        // Reach is what the configured window can see. Example: 120 kt over 600 s is 20 NM, under
        // a 30 NM cap, so reach is 20 NM.
        double reachNm = Math.Min(gs * horizonSec / 3600.0, horizonNm);
        // A time threshold is in minutes and is turned into distance at the current speed.
        // Example: 5 min plus 30 s margin at 120 kt is 120 × 330 / 3600 = 11 NM, within the 20 NM
        // reach.
        double limitNm = q.IsDistance
            ? q.Value + marginNm
            : gs * (q.Value * 60 + marginSec) / 3600.0;
        // The 1e-6 NM tolerance lets a limit that equals the reach count as covered despite
        // rounding.
        return reachNm + 1e-6 >= limitNm;
    }

    /// <summary>The established crossings within a threshold, the calculation running again with a wider
    /// window when the configured horizon does not reach far enough (short horizon, long
    /// notice). The result is not cached.</summary>
    public IReadOnlyList<AirspaceHit> AheadWithin(Flight f, Quantity q,
        double marginSec = 0, double marginNm = 0)
    {
        var hits = f.Situation.Ahead;
        // Without a state the existing situation is used as it is; the filter at the end still
        // applies the threshold.
        if (!SituationCovers(f, q, marginSec, marginNm) && f.State is { } st)
        {
            double wideSec, wideNm;
            if (q.IsDistance)
            {
                // A crossing at a distance: a 6 h window, capped by that distance.
                wideSec = 6.0 * 3600;
                // The extra 0.5 NM keeps a crossing right at the threshold distance inside the
                // window.
                wideNm = q.Value + marginNm + 0.5;
            }
            else
            {
                var extraSec = q.Value * 60 + marginSec + 30;
                wideSec = extraSec;
                // Example: 5 min at 120 kt gives 330 s and 11 NM. The 2 NM floor keeps a slow or
                // stopped aircraft from getting an empty window.
                wideNm = Math.Max(2, st.GroundSpeedKt * extraSec / 3600.0);
            }
            hits = LookAhead(f, wideSec, wideNm).Ahead;
        }
        return hits.Where(h => q.Covers(h.EtaSec, h.DistanceNm, marginSec, marginNm)).ToList();
    }

    /// <summary>
    /// This token is used by every flight start, terrain fetch and source start.
    /// </summary>
    public void Start(CancellationToken ct) => _ct = ct;

    /// <summary>The live scenario cards of the main room, by unit key.</summary>
    public ConcurrentDictionary<string, ScenarioCard> Scenarios => DefaultRoom.Scenarios;

    /// <summary>The scenario cards of a room (its unit slots): the room's own, or the main room's when
    /// the room is not found.</summary>
    public ConcurrentDictionary<string, ScenarioCard> ScenariosOf(string? roomId)
        => (FindRoom(roomId) ?? DefaultRoom).Scenarios;

    public void SetScenario(string unitKey, ScenarioCard card, string? roomId = null)
    {
        // The unit key and the time stamp replace whatever the card carried.
        ScenariosOf(roomId)[unitKey] = card with { Unit = unitKey, Utc = DateTime.UtcNow };
        _log.LogInformation("scenario {Unit}: RWY {Rwy} ATIS {Atis} QNH {Qnh} wind {Wind}",
            unitKey, card.Runway, card.Atis, card.QnhHpa, card.Wind);
    }

    /// <summary>
    /// Ordered by creation so the listing stays stable between calls.
    /// </summary>
    public IReadOnlyList<Flight> Flights =>
        _flights.Values.OrderBy(f => f.CreatedUtc).ToList();

    public IReadOnlyList<Session> Sessions => _sessions.Values.ToList();

    public Flight? Find(string? id) =>
        id is not null && _flights.TryGetValue(id, out var f) ? f : null;

    public Session? GetSession(string? id) =>
        id is not null && _sessions.TryGetValue(id, out var s) ? s : null;

    /// <summary>The session of one simulated pilot by its VoiceId, used by the ATC
    /// voice line to hear the pilot's readbacks.</summary>
    public Session? SessionByVoiceId(string? voiceId) =>
        string.IsNullOrEmpty(voiceId) ? null
                                      : _sessions.Values.FirstOrDefault(s => s.VoiceId == voiceId);

    public Flight? FlightOf(string? sessionId) => Find(GetSession(sessionId)?.FlightId);

    public int PilotsOnline => _sessions.Values.Count(s => s.Connected && s.Role == "pilot");
    public int ControllersOnline => _sessions.Values.Count(s => s.Connected && s.Role == "atc");

    /// <summary>The main room's inactive units.</summary>
    public IReadOnlyCollection<string> InactiveUnits => DefaultRoom.InactiveUnits.Keys.ToList();

    /// <summary>The room's inactive units; falls back to the main room like
    /// <see cref="ScenariosOf"/>.</summary>
    public IReadOnlyCollection<string> InactiveUnitsOf(string? roomId)
        => (FindRoom(roomId) ?? DefaultRoom).InactiveUnits.Keys.ToList();

    /// <summary>True while an exam is being run. A standalone server (native app) uses the writable
    /// mirror; under the web edition the live launch state (<see cref="ExamSource"/>) wins, which is
    /// why the getter reads that instead of always the mirror.</summary>
    public bool ExamMode { get => ExamSource?.Invoke() ?? _examMode; set => _examMode = value; }

    /// <summary>Web hosting: the live exam flag of this room, so the ATC gate, the exam marks and
    /// the board always follow the launch state even if the mirror got stuck. Set once at start-up.</summary>
    public Func<bool>? ExamSource { get; set; }

    /// <summary>Web hosting: the global pause (examiner/dispatcher) of this room, as
    /// <see cref="ExamPaused"/> reads it.</summary>
    public Func<bool>? ExamPausedSource { get; set; }

    /// <summary>True while the examiner has paused the exam: every simulated aircraft stands
    /// still for pilots and controllers alike.</summary>
    public bool ExamPaused => ExamPausedSource?.Invoke() ?? false;

    /// <summary>Freezes (or releases) the weather: while frozen, every room keeps the instant
    /// <paramref name="atUtc"/>, so the same field gives the same weather and runway across a
    /// pause/resume. <c>null</c> lets the weather run live again.</summary>
    public void FreezeWeather(DateTime? atUtc)
    {
        // The lock makes the frozen instant and every room's copy change together.
        lock (_gate)
        {
            _weatherFrozenAt = atUtc;
            // Every room freezes with the exam.
            foreach (var room in _rooms.Values) room.WeatherFrozenAtUtc = atUtc;
        }
    }

    /// <summary>The instant every weather fetch and ATIS runway answer is frozen at, during
    /// an exam; <c>null</c> while the weather is live.</summary>
    public DateTime? WeatherFrozenAtUtc => _weatherFrozenAt;

    /// <summary>True while an exam is open: ATC is gated against it - nobody may take ATC for
    /// himself without authorisation. Follows <see cref="ExamMode"/>: the examiner launch
    /// (<see cref="ExamSource"/>) under the web edition, the mirror on a standalone server.
    /// Outside an exam ATC stays free for everyone.</summary>
    public bool AtcGated => ExamMode;

    /// <summary>True when the session may take ATC now: under the native server every session while
    /// no exam gates it, otherwise only authorised ones; under the web edition an authorised or
    /// observing session in an existing room.</summary>
    public bool MayTakeAtc(string? sessionId)
    {
        // Native server: ATC is open to all unless an exam gates it, then only to authorised
        // sessions.
        if (!RoomsEnabled) return !AtcGated || GetSession(sessionId)?.AtcAuthorised == true;
        var s = GetSession(sessionId);
        // Web edition: the session's room must still exist; an observer may take ATC without
        // authorisation.
        return s?.RoomId is not null
               && (s.AtcAuthorised || s.Observer)
               && _rooms.ContainsKey(s.RoomId);
    }

    /// <summary>Grants live ATC to every controller session connected or seen within the last
    /// minute - called when an exam opens. The examiner's own session, when given, is registered
    /// as a controller and authorised too.</summary>
    public void AuthoriseConnectedControllers(string? examinerSession = null)
    {
        // The one-minute grace keeps authorisation for a controller caught between reconnects when
        // the exam opens.
        var freshAfter = DateTime.UtcNow.AddMinutes(-1);
        foreach (var s in _sessions.Values)
            if (s.Role == "atc" && (s.Connected || s.LastSeenUtc >= freshAfter))
                s.AtcAuthorised = true;
        // Touch with "atc" also registers an unknown examiner session, but leaves an observer's
        // role as it is.
        if (examinerSession is not null)
            Touch(examinerSession, "atc", null).AtcAuthorised = true;
    }

    /// <summary>Grants one session ATC (the examiner's browser while an exam is open, or a controller
    /// invited by name); returns it.</summary>
    public Session AuthoriseAtc(string sessionId)
    {
        var session = Touch(sessionId, role: null, name: null);
        session.AtcAuthorised = true;
        return session;
    }

    /// <summary>Exam pause: stop every simulated aircraft's scenario. The timefactor is set to
    /// zero and remembered per flight; resuming puts the remembered factor back. Simulator
    /// flights are not simulation and keep running.</summary>
    public void PauseAllSimulated()
    {
        int n = 0;
        foreach (var f in _flights.Values)
        {
            if (f.Source is not SimulatedSource sim) continue;
            // TimeFactorBeforePause marks an exam-paused flight. Skipping it on a second pause
            // keeps the real factor from being overwritten with 0.
            if (f.TimeFactorBeforePause is not null) continue;     // already paused
            // A flight already at 0 (arrived, or held by its room's pause, whose factor sits in
            // TimeFactorBeforeRoomPause) is not recorded, so the exam resume leaves it alone.
            if (sim.Plan.TimeFactor == 0) continue;                   // already standing still
            f.TimeFactorBeforePause = f.TimeFactor;
            sim.Plan.TimeFactor = 0;
            f.TimeFactor = 0;
            f.AddEvent("TIME", "paused by the examiner");
            n++;
        }
        _log.LogInformation("exam pause: {Count} simulated flight(s) stopped", n);
    }

    /// <summary>
    /// Exam resume: simulated aircraft continue from the factor remembered at pause (or the room's
    /// override). A flight whose room is paused by the instructor stays standing and keeps the
    /// factor for that room's own resume.
    /// </summary>
    public void ResumeAllSimulated()
    {
        int n = 0;
        foreach (var f in _flights.Values)
        {
            if (f.Source is not SimulatedSource sim) continue;
            if (f.TimeFactorBeforePause is not { } factor) continue;
            // The room's override wins over the remembered factor, and the remembered factor is
            // clamped to 0.5..20: a remembered 40 resumes at 20.
            double resume = TimeFactorOverrideOf(f.RoomId) ?? Math.Clamp(factor, 0.5, 20);
            f.TimeFactorBeforePause = null;
            // The exam pause is lifted, but the instructor's pause still holds. The factor moves
            // to the room slot and the flight stays at 0 until SetRoomPaused resumes it.
            if (RoomPaused(f.RoomId))
            {
                f.TimeFactorBeforeRoomPause = factor;
                f.AddEvent("TIME", "exam resumed, the room stays paused by the instructor");
                continue;
            }
            sim.Plan.TimeFactor = resume;
            f.TimeFactor = resume;
            f.AddEvent("TIME", $"resumed by the examiner, time ×{resume:0.#}");
            n++;
        }
        _log.LogInformation("exam resume: {Count} simulated flight(s) continue", n);
    }

    /// <summary>True while a room is paused by the instructor; an unknown room reads the main
    /// room.</summary>
    public bool RoomPaused(string? roomId) => (FindRoom(roomId) ?? DefaultRoom).Paused;

    /// <summary>True while the room's simulated traffic stands still for any reason: the room's own
    /// instructor pause, or the global examiner pause that covers every room.</summary>
    public bool AiPausedIn(string? roomId) => ExamPaused || RoomPaused(roomId);

    /// <summary>Pauses or resumes one room, as the instructor's pause button does. Pausing zeroes
    /// every simulated aircraft of the room; resuming puts each remembered factor back (or the
    /// room's speed override). The examiner's global pause wins over a resume and keeps the
    /// per-flight remembered factor until its own resume.
    /// Returns true when the state changed.</summary>
    public bool SetRoomPaused(string? roomId, bool paused)
    {
        var room = FindRoom(roomId) ?? DefaultRoom;
        int n = 0;
        // The lock on the room serialises concurrent pause and resume presses. The early return on
        // an unchanged state keeps a double press from recording 0 as the remembered factor.
        lock (room)
        {
            if (room.Paused == paused) return false;
            room.Paused = paused;
            room.PausedSinceUtc = paused ? Clock() : null;
            foreach (var f in FlightsIn(room.Id))
            {
                if (f.Source is not SimulatedSource sim) continue;
                if (paused)
                {
                    // An exam-paused flight also reads 0 here, so its factor stays in the exam
                    // slot. The exam resume then sees the room pause and moves it across.
                    if (sim.Plan.TimeFactor == 0) continue;          // arrived, nothing standing still
                    if (f.TimeFactorBeforeRoomPause is not null) continue;
                    f.TimeFactorBeforeRoomPause = f.TimeFactor;
                    sim.Plan.TimeFactor = 0;
                    f.TimeFactor = 0;
                    f.AddEvent("TIME", "paused by the instructor");
                    n++;
                }
                else if (f.TimeFactorBeforeRoomPause is { } factor)
                {
                    f.TimeFactorBeforeRoomPause = null;
                    // The global pause outlasts the room's resume. The factor moves to the exam
                    // slot, so ResumeAllSimulated restores it later.
                    if (ExamPaused)
                    {
                        // Stays standing with the global pause; the examiner's own resume restores it.
                        f.TimeFactorBeforePause = factor;
                        continue;
                    }
                    double resume = TimeFactorOverrideOf(room.Id) ?? Math.Clamp(factor, 0.5, 20);
                    sim.Plan.TimeFactor = resume;
                    f.TimeFactor = resume;
                    f.AddEvent("TIME", $"resumed by the instructor, time ×{resume:0.#}");
                    n++;
                }
            }
        }
        _log.LogInformation("room {Code}: {What} by the instructor, {Count} simulated flight(s)",
                            room.IsDefault ? DefaultRoomId : room.CodeText,
                            paused ? "paused" : "resumed", n);
        return true;
    }

    /// <summary>The main room's override.</summary>
    public double? TimeFactorOverride => TimeFactorOverrideOf(DefaultRoomId);

    /// <summary>A room's global simulation speed; falls back to the main room, else no override.</summary>
    public double? TimeFactorOverrideOf(string? roomId)
    {
        // 0 in TimeFactorOverrideRaw means no override. The field is written without a lock, hence
        // the volatile read and write.
        var v = Volatile.Read(in (FindRoom(roomId) ?? DefaultRoom).TimeFactorOverrideRaw);
        return v > 0 ? v : null;
    }

    /// <summary>A room's global simulation speed ("make everything go faster"). Applied to every simulated
    /// flight of the room now; <c>null</c> lets each pilot keep his own.
    /// Flights standing still at 0 x are not speeded up.</summary>
    public void SetGlobalTimeFactor(double? factor, string? roomId = null)
    {
        var room = FindRoom(roomId) ?? DefaultRoom;
        // Only null clears the override and is stored as 0. Any number is clamped: 0 or 0.1
        // becomes 0.5 and 50 becomes 20.
        Volatile.Write(ref room.TimeFactorOverrideRaw, factor is { } f ? Math.Clamp(f, 0.5, 20) : 0);
        // Clearing the override leaves every flight at its current factor; nothing is restored.
        if (TimeFactorOverrideOf(room.Id) is not { } ovr) return;
        foreach (var flight in _flights.Values)
        {
            if (RoomIdOf(flight) != room.Id) continue;                 // another room keeps its speed
            // Flights at 0 (paused or arrived) keep standing. On resume they take the override
            // anyway, because TimeFactorOverrideOf comes first there.
            if (flight.Source is SimulatedSource sim && sim.Plan.TimeFactor != 0)
            {
                sim.Plan.TimeFactor = ovr;
                flight.TimeFactor = ovr;
            }
        }
        _log.LogInformation("simulation speed for everyone: ×{Factor}", ovr);
    }
    // Connection = one live HTTP exchange (open answering socket, streaming download) or an open
    // WebSocket command line. The pollers and the browser's map tiles come and go while the
    // pilot is simply looking at the map; those are not logouts.
    public Session Connect(string sessionId, string role, string? name)
    {
        var session = Touch(sessionId, role, name);
        lock (_gate) session.Connections++;
        // Logging is focused on connecting and starting flights: activity exchanges are noise on a busy server.
        Note("connect", FindRoom(session.RoomId), session, null, null, null);
        return session;
    }

    public void Disconnect(string sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out var session)) return;
        lock (_gate)
        {
            // The floor at 0 keeps an extra disconnect from driving the count negative.
            session.Connections = Math.Max(0, session.Connections - 1);
            session.LastSeenUtc = DateTime.UtcNow;
            // Logging is focused on connecting and starting flights: activity exchanges are noise on a busy server.
            Note("disconnect", FindRoom(session.RoomId), session, null, null, null);
            var room = FindRoom(session.RoomId);
            // The empty timer starts at the last disconnect; ??= keeps an earlier start.
            if (room is not null && !SessionsIn(room.Id).Any(s => s.Connected))
                room.EmptySinceUtc ??= Clock();
        }
    }

    /// <summary>
    /// Opens a render channel for the native editions: the very same session model as a
    /// controller - Touch, ATC authorised -, distinguished only by the "render-" prefix.
    /// </summary>
    public string OpenRenderSession()
    {
        // CloseRenderSession removes only ids with this prefix.
        var id = "render-" + Guid.NewGuid().ToString("N");
        Touch(id, role: "atc", name: "renderer").AtcAuthorised = true;
        return id;
    }

    /// <summary>A fresh random session token (pilot or controller).</summary>
    public static string NewSessionId() =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
               .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Hands a caller an id on first contact, or accepts the one it already has, so tokenless
    /// requests do not each mint a session. A known id is only refreshed.
    /// </summary>
    public Session IssueSession(string? current, out bool issued)
    {
        issued = false;
        if (GetSession(current) is { } known) { known.LastSeenUtc = DateTime.UtcNow; return known; }
        issued = true;
        string id;
        Session session;
        // TryAdd fails on an id clash, and the loop then draws a new token.
        do { id = NewSessionId(); session = new Session { Id = id }; } while (!_sessions.TryAdd(id, session));
        return session;
    }

    public bool IsKnownSession(string? sessionId) => GetSession(sessionId) is not null;

    /// <summary>A display name reduced to letters, digits, spaces and hyphens, single-spaced and
    /// capped at <see cref="MaxNameLength"/>; null when nothing is left.</summary>
    public static string? CleanName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Example: " Ann  -- B! " becomes "Ann  -- B", then "Ann -- B" after the spaces are
        // collapsed.
        var clean = new string(name.Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-').ToArray()).Trim();
        while (clean.Contains("  ", StringComparison.Ordinal)) clean = clean.Replace("  ", " ", StringComparison.Ordinal);
        // TrimEnd drops a space left at the cut.
        if (clean.Length > MaxNameLength) clean = clean[..MaxNameLength].TrimEnd();
        // A name made only of dropped characters gives null.
        return clean.Length > 0 ? clean : null;
    }

    /// <summary>Keeps a session alive on its own (sim-fed flights do not talk over the WebSocket).</summary>
    public void TouchSession(string sessionId)
    {
        if (_sessions.TryGetValue(sessionId, out var session)) session.LastSeenUtc = DateTime.UtcNow;
    }

    /// <summary>Closes a render channel: removed when the connection drops.</summary>
    public void CloseRenderSession(string sessionId)
    {
        if (sessionId.StartsWith("render-", StringComparison.Ordinal) && _sessions.TryRemove(sessionId, out var ended))
            Untrack(ended);
    }

    private Session Touch(string sessionId, string? role = null, string? name = null)
    {
        var session = Track(_sessions.GetOrAdd(sessionId, id => new Session { Id = id }));
        // Only "pilot" and "atc" set the role; null leaves it, and an observer keeps his role.
        if ((role == "pilot" || role == "atc") && !session.Observer) session.Role = role;
        // A name is replaced only when something survives cleaning.
        if (CleanName(name) is { } named) session.Name = named;
        session.LastSeenUtc = DateTime.UtcNow;
        return session;
    }

// ── pilot-driven flights ──────────────────────────────────────────────

    public async Task<Flight> StartSimFlightAsync(string sessionId, SimStartRequest req)
    {
        var session = Touch(sessionId, role: "pilot", name: null);

        // The AI controller exists only with rooms; on the native server the request is ignored.
        bool wantsAi = req.Ai == true && RoomsEnabled;
        if (wantsAi && !AiSoloAvailable)
            throw new RoomException(403, "the AI controller is not enabled for solo pilots on this server");

        // The standalone server seats nobody.
        if (RoomsEnabled && (session.RoomId is null || !_rooms.ContainsKey(session.RoomId)))
            CreateRoom(sessionId, true, wantsAi);
        // A pilot asking for the AI controller gets it in his own solo room.
        else if (wantsAi && FindRoom(session.RoomId) is { Private: true, Kind: RoomKind.Solo } soloRoom)
            soloRoom.Ai.Enabled = true;

        // The web edition joins the room the session already holds; a pilot still outside any
        // room uses the main room.
        var roomId = session.RoomId;
        // Only flights of other sessions count toward the limit, so a pilot restarting his own
        // aircraft is never refused. Math.Max keeps the limit at least 1: a setting of 0 or below
        // still admits a flight while the room holds none from others.
        if (RoomsEnabled && FlightsIn(roomId).Count(m => m.OwnerSession != sessionId)
                            >= Math.Max(1, _settings.MaxFlightsPerRoom))
            throw new RoomException(409,
                $"the session is full: {_settings.MaxFlightsPerRoom} aircraft are flying already");

        // The room override wins over the pilot's requested factor, which is clamped to 0.5..20
        // and defaults to 1.
        double timeFactor = TimeFactorOverrideOf(roomId) ?? Math.Clamp(req.TimeFactor ?? 1.0, 0.5, 20.0);
        Func<string, string>? runway = null;
        // && binds before ||: runways come from the ATIS when the room has AI with services, or
        // has weather of its own.
        if (FindRoom(roomId) is { } wxRoom && (wxRoom.Ai.Enabled && AiServices is not null || wxRoom.Weather is not null))
        {
            runway = icao => Atis.RunwayInUse(wxRoom, icao, AiServices?.Procedures ?? Procedures, _aerodromes, Clock()).Runway;
            // The field's real wind: a manual start takes the ATIS runway, straight crosswind included.
            if (!string.IsNullOrWhiteSpace(req.From) && _aerodromes.Find(req.From) is { } windField)
            {
                var w = Atis.RunwayInUse(wxRoom, windField.Icao, AiServices?.Procedures ?? Procedures, _aerodromes, Clock()).Weather;
                // The ATIS wind replaces any wind in the request.
                req = req with { WindDirDeg = w.WindDirDeg, WindKt = w.WindKt };
            }
        }
        var plan = BuildPlan(req, timeFactor, out var departure, out var destination, runway);
        var sim = new SimulatedSource(plan, clock: SimClock);
        var id = NewId();

        // The old flight ends only after BuildPlan has succeeded, so a start request that throws
        // leaves the pilot's current aircraft flying.
        await EndFlightOfSessionAsync(sessionId, reason: "replaced");

        var flight = new Flight
        {
            Id = id,
            Kind = "sim",
            Source = sim,
            RoomId = roomId,
            Callsign = UniqueCallsign(CleanCallsign(req.Callsign) ?? "SIM-" + id, roomId),
            AircraftType = CleanCallsign(req.Type) ?? "PA28",
            Departure = departure,
            Destination = destination,
            TimeFactor = timeFactor,
            OwnerSession = sessionId,
            Code = NewCode(),
            AutoRoutes = AutoRouteBuilder.Effective(req.AutoRoutes, ExamMode)
        };
        _flights[id] = flight;
        Track(flight);
        session.FlightId = id;

        // Terrain around the start, or the route layer's first minutes find nothing yet.
        if (_terrain is not null) { try { await _terrain.PrefetchAsync(plan.DepartureLat, plan.DepartureLon, _ct); } catch { } }
        // The cruise altitude may be raised for terrain only when the pilot gave none.
        await RaiseForTerrainAsync(plan, autoCruise: !(req.CruiseAltFt is > 0), _ct);
        // The exam pause takes precedence over the room pause. Both record the chosen factor in
        // their own slot and start the flight at 0 from its first second.
        if (ExamPaused)
        {
            flight.TimeFactorBeforePause = timeFactor;
            plan.TimeFactor = 0;
            flight.TimeFactor = 0;
        }
        else if (RoomPaused(roomId))
        {
            // A flight that arrives in a paused room stands still from its first second.
            flight.TimeFactorBeforeRoomPause = timeFactor;
            plan.TimeFactor = 0;
            flight.TimeFactor = 0;
            flight.AddEvent("TIME", "paused by the instructor");
        }
        // The source starts only after the pause state is applied, so a paused room never sees the
        // aircraft move.
        await sim.StartAsync(_ct);
        flight.AddEvent("START", $"{departure} → {destination ?? "loop"}, {plan.Route.Count} waypoints, ×{timeFactor}, QNH {plan.QnhHpa:0}, wind {plan.WindDirDeg:000}/{plan.WindKt:0}");
        if (plan.Auto is { } autoRoute) flight.AddEvent("AUTO", AutoText(autoRoute));
        _log.LogInformation("flight {Callsign} ({Id}) started by {Session}: {Dep} -> {Dest}, {Wps} waypoints, x{Factor}",
                            flight.Callsign, id, sessionId, departure, destination ?? "loop", plan.Route.Count, timeFactor);
        Note("flight", FindRoom(roomId), session, "pilot", flight, null);
        return flight;
    }

    // ── flights from the simulator (sim daemon) ──────────────────────────────

    /// <summary>
    /// A flight whose aircraft state comes from a simulator through the sim daemon: the sim pushes
    /// the state, everything downstream of the feed is the same as for a simulated pilot. The
    /// simulator field names the seat: X-Plane, MSFS or Condor (anything else flies X-Plane). The
    /// seat's flight gets a configurable default callsign.
    /// </summary>
    public async Task<Flight> AttachXPlaneAsync(string sessionId, string? callsign, string simulator = SimulatorXPlane)
    {
        // A null or unknown simulator falls to X-Plane. Each seat has a fixed flight id, so there
        // is one flight per seat.
        var (sim, id, name, defaultCallsign) = (simulator ?? "").Trim().ToLowerInvariant() switch
        {
            SimulatorMsfs   => (SimulatorMsfs, MsfsFlightId, "MSFS 2024", _settings.MsfsCallsign),
            SimulatorCondor => (SimulatorCondor, CondorFlightId, "Condor", _settings.CondorCallsign),
            _               => (SimulatorXPlane, XPlaneFlightId, "X-Plane", _settings.XPlaneCallsign),
        };
        var session = Touch(sessionId, role: "pilot", name: null);
        // The web edition has no simulator seats.
        if (RoomsEnabled) throw new RoomException(404, "simulator seats are not available in the web edition");
        if (session.FlightId is { } flight && flight != id)
            await EndFlightOfSessionAsync(sessionId, reason: "replaced"); // one session, one aircraft

        bool created = false;
        var f = _flights.GetOrAdd(id, _ =>
        {
            created = true;
            return new Flight { Id = id, Kind = SimulatorXPlane, Simulator = name, RoomId = session.RoomId,
                                Source = _xplaneFactory(sim), Callsign = defaultCallsign, OwnerSession = sessionId };
        });
        Track(f);
        // A seat flight that already exists is reused; only a newly made one has its source
        // started.
        if (created)
        {
            await f.Source.StartAsync(_ct);
            _log.LogInformation("{Simulator} flight created by {Session} ({Source})", f.Simulator, sessionId, f.Source.DisplayName);
        }
        if (CleanCallsign(callsign) is { } clean) f.Callsign = clean;
        // ??= keeps the first owner when another session attaches to the seat.
        f.OwnerSession ??= sessionId;
        session.FlightId = id;
        return f;
    }

// ── shared ─────────────────────────────────────────────────

    public async Task EndFlightAsync(string flightId, string reason = "controller")
    {
        // Remember the ending for every session that was attached to it, so the pilot sees the
        // reason once instead of a bare point; read before the removal.
        if (Find(flightId) is { } ended)
        {
            // The flight is read before removal so its callsign is still known. A session that
            // owns it but has already dropped FlightId gets the notice too.
            var last = new EndedFlight(ended.Id, ended.Callsign, reason, Clock());
            foreach (var s in _sessions.Values)
                if (s.FlightId == ended.Id || (s.FlightId is null && s.Id == ended.OwnerSession))
                    s.LastEnded = last;
        }
        // A second call for the same flight stops here.
        if (!_flights.TryRemove(flightId, out var f)) return;
        _flightsByRoom.Remove(RoomIdOf(f), f);
        foreach (var s in _sessions.Values) if (s.FlightId == f.Id) s.FlightId = null;
        if (_ai.TryGetValue(RoomIdOf(f), out var ai)) ai.Forget(f.Id);
        // A failing source is logged, and the ending still completes.
        try { await f.Source.DisposeAsync(); }
        catch (Exception ex) { _log.LogWarning(ex, "source of {Id} did not stop cleanly", f.Id); }
        _log.LogInformation("flight {Callsign} ({Id}) ended", f.Callsign, f.Id);
        Note("end", FindRoom(f.RoomId), null, null, f, reason);
    }
}
