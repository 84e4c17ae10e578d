/*
 * Runs the shared simulation state: rooms (multi-user sessions), the client sessions in them and
 * the flights they run, and the per-room AI controllers. Every session and flight carries a
 * nullable room id, where null means the always-present default room, and two RoomIndex partitions
 * follow those ids through RoomChanged callbacks installed by Track. Create, join, leave and close
 * change membership under _gate, and only after that are flights ended and events raised. Pilot
 * actions such as readback, go-around, keying and say-again reach the room's AiController through
 * AiOf, except in exam mode.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Sources;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Flights;

public sealed partial class FlightManager : IAsyncDisposable
{
    public const string XPlaneFlightId = "XP";
    public const string MsfsFlightId = "MS";
    public const string CondorFlightId = "CD";
    public const string SimulatorXPlane = "xplane";
    public const string SimulatorMsfs = "msfs";
    public const string SimulatorCondor = "condor";
    public const string DefaultRoomId = "default";
    public const string RoomClosedReason = "session ended";
    public const string RoomRequiredReason = "create a session or join one with the controller id";
    public const string AtcRefusedReason = "controller id required during an exam";
    public const string ExamPausedReason = "the exam is paused: wait for the examiner";
    public const string RoomPausedReason = "paused by the instructor: wait for the resume";
    public const int MaxNameLength = 24;
    public const string OnGroundReason = "on the ground: taxi by the chart";
    public const int MaxCallText = 200;
    public const string RoleObserver = "observer";
    public const string RoomLimitReason = "session time limit reached";
    public const string RoomLimitReasonShort = "time limit";

    private readonly AppSettings _settings;
    private readonly AerodromeIndex _aerodromes;
    private readonly UnitResolver _units;
    private readonly Func<string, IAircraftSource> _xplaneFactory;
    private readonly AirspaceMonitor _monitor;
    private readonly TerrainService? _terrain;
    private readonly ILogger _log;
    private CancellationToken _ct;
    private bool _examMode;
    private DateTime? _weatherFrozenAt;
    private long _refreshes;
    private AutoRouteBuilder? _autoBuilder;
    private (ProcedureStore procedures, GroundChart charts) _autoBuilderKey;
    /// <summary>
    /// Flight ids are matched without regard to case, so "xp" and "XP" find the same flight;
    /// session ids in _sessions use the default ordinal comparer and are case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, Flight> _flights = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    /// <summary>Every session by the room id it sits in, a session in no room under
    /// <see cref="DefaultRoomId"/>.</summary>
    private readonly RoomIndex<Session> _sessionsByRoom = new(s => s.Id);
    /// <summary>Every running flight by the room it sits in, the same shape as <see cref="_sessionsByRoom"/>.</summary>
    private readonly RoomIndex<Flight> _flightsByRoom = new(f => f.Id, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Also holds the default room under DefaultRoomId, which is why live-room counts elsewhere
    /// subtract one.
    /// </summary>
    private readonly ConcurrentDictionary<string, Room> _rooms = new();
    /// <summary>Codes of recently closed rooms, kept long enough that a code cannot be reissued
    /// and so mislead a client that still believes the room is in use.</summary>
    private readonly ConcurrentDictionary<string, DateTime> _recentCodes = new();
    /// <summary>
    /// Serialises room membership changes: creating, joining, leaving and detaching sessions when a
    /// room closes.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _evalGate = new();
    /// <summary>The units whose airspace entries the monitor drops at evaluation: the default
    /// room's <see cref="Room.InactiveUnits"/>.</summary>
    private ConcurrentDictionary<string, bool> _evalInactive = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One AiController per room id, built lazily by AiOf and dropped when the room closes, is
    /// replaced or has its AI switched off.
    /// </summary>
    private readonly ConcurrentDictionary<string, AiController> _ai = new();
    private DateTime _lastAiTickUtc = DateTime.MinValue;
    private readonly ConcurrentDictionary<string, (string Key, IReadOnlyList<TaxiRoute> Routes)> _chartRoutes = new();

    public FlightManager(AppSettings settings, AerodromeIndex aerodromes, Func<string, IAircraftSource> xplaneFactory, AirspaceMonitor monitor, ILogger? log = null, TerrainService? terrain = null)
    {
        _settings = settings;
        _aerodromes = aerodromes;
        _units = new UnitResolver(aerodromes);
        _xplaneFactory = xplaneFactory;
        _monitor = monitor;
        _terrain = terrain;
        Terrain = terrain;
        _log = log ?? NullLogger.Instance;
        // The predicate reads the _evalInactive field on every call, so a later reassignment of
        // that field reaches the monitor without rewiring it.
        _monitor.IsActive = a => !_evalInactive.ContainsKey(a.UnitKey);
        // Without a terrain service the monitor gets no ground elevation function.
        if (_terrain != null) _monitor.GroundFt = (lat, lon) => _terrain.ElevationFt(lat, lon);
        // The default room's code is empty, and FindRoomByCode only compares nine-character codes,
        // so no join by code can reach it.
        DefaultRoom = new Room { Id = DefaultRoomId, Code = "", ControllerCode = "", CreatedUtc = DateTime.UtcNow, LastControllerSeenUtc = DateTime.UtcNow };
        _rooms[DefaultRoomId] = DefaultRoom;
        // Swapped in after the default room exists, so its inactive units are the set the
        // monitor's IsActive predicate consults.
        _evalInactive = DefaultRoom.InactiveUnits;
    }

    public Room DefaultRoom { get; }

    /// <summary>
    /// Rooms are used only in web mode; otherwise every session and flight stays in the default
    /// room.
    /// </summary>
    public bool RoomsEnabled => _settings.IsWeb;

    /// <summary>The single place a session enters the room index. Keeps its room's partition in
    /// step for as long as the session lives through the room change event.</summary>
    private Session Track(Session s)
    {
        // A tracked session already has its callback, so a repeat call adds no second index entry.
        if (s.RoomChanged != null) return s;
        s.RoomChanged = (x, from, to) =>
        {
            // Ignores the event when the object is no longer the instance registered under its id,
            // so a replaced or removed session cannot move index entries.
            if (!_sessions.TryGetValue(x.Id, out var tracked) || !ReferenceEquals(tracked, x)) return;
            // Null room ids on either side map to the default partition, matching RoomIdOf.
            _sessionsByRoom.Move(from ?? DefaultRoomId, to ?? DefaultRoomId, x);
        };
        _sessionsByRoom.Add(RoomIdOf(s), s);
        return s;
    }

    /// <summary>Drops a session from the room index.</summary>
    private void Untrack(Session s) { _sessionsByRoom.Remove(RoomIdOf(s), s); }

    /// <summary>As <see cref="Track(Session)"/>, for the flight listing.</summary>
    private Flight Track(Flight f)
    {
        // Same scheme as the session overload, checked against _flights so stale flight objects
        // are ignored.
        if (f.RoomChanged != null) return f;
        f.RoomChanged = (x, from, to) =>
        {
            if (!_flights.TryGetValue(x.Id, out var tracked) || !ReferenceEquals(tracked, x)) return;
            _flightsByRoom.Move(from ?? DefaultRoomId, to ?? DefaultRoomId, x);
        };
        _flightsByRoom.Add(RoomIdOf(f), f);
        return f;
    }

    /// <summary>
    /// Every room timestamp here (creation, empty-since, close, recent codes, activity events) is
    /// read from this function.
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    public TimeSpan CodeReuseAfter { get; set; } = TimeSpan.FromHours(24);

    /// <summary>An empty room is closed only after staying empty this long.</summary>
    public TimeSpan OrphanGrace { get; set; } = TimeSpan.FromSeconds(120);

    public SettingsRegistry Tunables { get; set; } = new(null, null, null, null);
    public double AlertCpaSec { get; set; } = 120;
    public double AlertCpaNm { get; set; } = 1;
    public double AlertCpaFt { get; set; } = 500;
    public double InfoNm { get; set; } = 5;
    public double InfoFt { get; set; } = 1500;
    public TimeSpan AckGrace { get; set; } = TimeSpan.FromSeconds(120);
    public DebriefStore Debriefs { get; } = new();
    public TimeSpan AutoAnswerDelay { get; set; } = TimeSpan.FromSeconds(4);
    public TimeSpan AiTickInterval { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan AutoReplanInterval { get; set; } = TimeSpan.FromSeconds(5);

    public TimeSpan ControllerRoomGrace { get; set; }

    public TimeSpan PrivateRoomGrace { get; set; }

    /// <summary>Raised when a room closes, with the sessions it detached.</summary>
    public event Action<Room, IReadOnlyList<Session>>? RoomClosed;
    /// <summary>An existing room's settings changed.</summary>
    public event Action<Room>? RoomSettingsChanged;
    public event Action<ActivityEvent>? Activity;
    public event Action<Session, Room>? SessionLeftRoom;

    public Func<DateTime>? SimClock { get; set; }

    public Func<DateTime>? AiClock { get; set; }

    public AiServices? AiServices { get; set; }

    public ITerrain? Terrain { get; set; }

    /// <summary>
    /// Returns at once when nobody listens; a throwing listener is logged and swallowed so the room
    /// or flight operation that called it still completes.
    /// </summary>
    private void Note(string kind, Room? room, Session? s, string? role = null, Flight? f = null, string? reason = null)
    {
        if (Activity == null) return;
        try
        {
            // Default-room activity is reported without room id, code or label; a flight event
            // there gets the room kind "local" instead.
            var shown = room == null || room.IsDefault ? null : room;
            // The handler is copied to a local before the call, so an unsubscribe after the null
            // check cannot leave it null.
            var handler = Activity;
            handler.Invoke(new ActivityEvent
            {
                Utc = Clock(),
                Kind = kind,
                Session = s?.Id,
                Role = role ?? s?.Role,
                Device = s?.Device,
                Room = shown?.Id,
                Code = shown?.Code,
                RoomKind = shown != null ? ActivityEvent.KindOf(shown) : kind == "flight" ? "local" : null,
                Label = shown?.Label,
                Ai = shown?.Ai.Enabled,
                Flight = f?.Id,
                Callsign = f?.Callsign,
                Type = f?.AircraftType,
                From = f?.Departure,
                To = f?.Destination,
                Reason = reason,
            });
        }
        catch (Exception ex) { _log.LogWarning(ex, "activity handler failed"); }
    }

    /// <summary>
    /// Returns false only for an unknown room; an unchanged level still returns true but raises no
    /// settings event.
    /// </summary>
    public bool SetRoomRf(string? roomId, int level)
    {
        var room = FindRoom(roomId); if (room == null) return false;
        // Out-of-range levels are clamped rather than refused: 5 becomes 3 and -1 becomes 0.
        var value = Math.Clamp(level, 0, 3);
        if (room.RfLevel != value)
        {
            room.RfLevel = value;
            _log.LogInformation("room {Code}: RF disturbance {Level}", room.IsDefault ? "LOCAL" : room.CodeText, value);
            try { RoomSettingsChanged?.Invoke(room); } catch (Exception ex) { _log.LogWarning(ex, "room settings handler failed"); }
        }
        return true;
    }

    public bool SetRoomCoverage(string? roomId, string? mode)
    {
        var room = FindRoom(roomId);
        // The mode is checked trimmed and lower-cased against Coverage.Modes, while the stored
        // value comes from NormalizeMode on the raw input.
        if (room == null || mode == null || !Coverage.Modes.Contains(mode.Trim().ToLowerInvariant())) return false;
        var value = Coverage.NormalizeMode(mode);
        if (room.Ai.Coverage != value)
        {
            room.Ai.Coverage = value;
            _log.LogInformation("room {Code}: radio coverage {Mode}", room.IsDefault ? "LOCAL" : room.CodeText, value);
            try { RoomSettingsChanged?.Invoke(room); } catch (Exception ex) { _log.LogWarning(ex, "room settings handler failed"); }
        }
        return true;
    }

    /// <summary>
    /// Like the other room setters: false for an unknown room, and a settings event only when the
    /// value changes.
    /// </summary>
    public bool SetRoomPartyLine(string? roomId, bool partyLine)
    {
        var room = FindRoom(roomId); if (room == null) return false;
        if (room.PartyLine != partyLine)
        {
            room.PartyLine = partyLine;
            _log.LogInformation("room {Code}: voice {Mode}", room.IsDefault ? "LOCAL" : room.CodeText, partyLine ? "party line" : "by frequency");
            try { RoomSettingsChanged?.Invoke(room); } catch (Exception ex) { _log.LogWarning(ex, "room settings handler failed"); }
        }
        return true;
    }

    /// <summary>
    /// A snapshot without the default room, oldest first.
    /// </summary>
    public IReadOnlyList<Room> Rooms => _rooms.Values.Where(r => !r.IsDefault).OrderBy(r => r.CreatedUtc).ToList();

    public Room? FindRoom(string? roomId) => roomId != null && _rooms.TryGetValue(roomId, out var room) ? room : null;

    public Room? FindRoomByCode(string? code)
    {
        var digits = Room.Digits(code);
        // Room.Digits reduces the input first, and only a nine-character result is compared
        // against the stored codes.
        if (digits.Length != 9) return null;
        return _rooms.Values.FirstOrDefault(r => r.Code == digits);
    }

    /// <summary>
    /// A null session and a session with no room id both belong to the default room.
    /// </summary>
    public static string RoomIdOf(Session? s) => s?.RoomId ?? DefaultRoomId;

    public static string RoomIdOf(Flight f) => f.RoomId ?? DefaultRoomId;

    /// <summary>
    /// An unknown session or a room id no longer in _rooms falls back to the default room.
    /// </summary>
    public Room RoomOf(string sessionId) => FindRoom(GetSession(sessionId)?.RoomId) ?? DefaultRoom;

    public Room RoomOf(Flight f) => FindRoom(f.RoomId) ?? DefaultRoom;

    public IReadOnlyList<Flight> FlightsIn(string? roomId)
    {
        var id = roomId ?? DefaultRoomId;
        // Each entry's current room id is checked again, so an entry whose id has changed but
        // which the index has not yet moved is left out.
        return _flightsByRoom.In(id).Where(f => RoomIdOf(f) == id).OrderBy(f => f.CreatedUtc).ToList();
    }

    public IReadOnlyList<Session> SessionsIn(string? roomId)
    {
        var id = roomId ?? DefaultRoomId;
        // Same re-check as FlightsIn, without ordering.
        return _sessionsByRoom.In(id).Where(s => RoomIdOf(s) == id).ToList();
    }

    public bool SameRoom(string sessionId, Flight f) => RoomIdOf(GetSession(sessionId)) == RoomIdOf(f);

    public Flight? FindFor(string sessionId, string flightId)
    {
        var f = Find(flightId);
        if (f == null || !SameRoom(sessionId, f)) return null;
        return f;
    }

    /// <summary>
    /// Control needs controller rights and the same room as the flight.
    /// </summary>
    public bool MayControl(string sessionId, Flight f) => IsController(sessionId) && RoomIdOf(GetSession(sessionId)) == RoomIdOf(f);

    public bool IsController(string sessionId)
    {
        var s = GetSession(sessionId);
        // Observers never get controller rights, even with the atc role.
        if (s == null || s.Role != "atc" || s.Observer) return false;
        // Without rooms, rights depend only on the AtcGated switch and the session's
        // authorisation.
        if (!RoomsEnabled) return !AtcGated || s.AtcAuthorised;
        // With rooms, a session whose RoomId is null (the default room) is never a controller, and
        // a closed room has left _rooms, so its controllers lose their rights.
        return s.AtcAuthorised && s.RoomId != null && _rooms.ContainsKey(s.RoomId);
    }

    public bool MaySeeController(string sessionId) => IsController(sessionId) || GetSession(sessionId) is { Observer: true };

    public Flight? FindReadable(string sessionId, string flightId)
    {
        var f = FindFor(sessionId, flightId);
        // Returns null unless the flight is in the session's room and the session may either
        // command that flight or see the controller view.
        if (f == null || !MayCommand(sessionId, f.Id) && !MaySeeController(sessionId)) return null;
        return f;
    }

    public int PilotsOnlineIn(string? roomId) => SessionsIn(roomId).Count(s => s.Connected && s.Role == "pilot");

    public int ControllersOnlineIn(string? roomId) => SessionsIn(roomId).Count(s => s.Connected && s.Role == "atc");

    /// <summary>
    /// Returns null, and drops any cached controller, when the room is closed, is no longer the
    /// instance registered under its id, or has AI disabled.
    /// </summary>
    public AiController? AiOf(Room? room)
    {
        if (room == null || AiServices is null) return null;
        if (room.ClosedUtc != null || !_rooms.TryGetValue(room.Id, out var live) || !ReferenceEquals(live, room) || !room.Ai.Enabled)
        {
            _ai.TryRemove(room.Id, out _);
            return null;
        }
        // The controller's clock defers to the current Clock on each call, so a later change of
        // Clock still reaches it.
        return _ai.GetOrAdd(room.Id, _ => new AiController(this, room, AiServices, _aerodromes, _log) { Clock = () => Clock() });
    }

    public AiController? AiOf(Flight f) => AiOf(RoomOf(f));

    public IReadOnlyList<AiController> AiControllers => _ai.Values.ToList();

    public bool Readback(string flightId)
    {
        var f = Find(flightId);
        if (f == null) return false;
        // The readback is logged on the flight even in exam mode; only the AI reply is suppressed
        // there.
        f.AddEvent("CALL", "readback", null);
        if (ExamMode) return false;
        var ai = AiOf(f);
        return ai != null && ai.OnReadback(f);
    }

    /// <summary>
    /// fromAi marks a go-around the AI ordered, which is logged as instructed and is not reported
    /// back to the AI.
    /// </summary>
    public bool GoAround(string flightId, out string? reason, bool fromAi = false)
    {
        reason = null;
        var f = Find(flightId);
        var model = f?.Model;
        if (f == null || model == null) { reason = "not a simulated flight"; return false; }
        // The flight model decides whether a go-around is possible; a refusal is reported as not
        // on final.
        if (!model.GoAround()) { reason = "not on final"; return false; }
        f.AddEvent("GOAROUND", fromAi ? "go around (instructed by the Tower)" : "going around", null);
        _log.LogInformation("{Id} ({Callsign}): go-around{By}", f.Id, f.Callsign, fromAi ? " instructed by the AI Tower" : "");
        if (!fromAi && !ExamMode)
        {
            // A pilot-initiated go-around outside exam mode is passed to the room AI, and its
            // failure is logged without undoing the go-around.
            try { AiOf(f)?.OnGoAround(f, true); }
            catch (Exception ex) { _log.LogWarning(ex, "AI go-around failed for {Callsign}", f.Callsign); }
        }
        return true;
    }

    /// <summary>
    /// False only when the flight is unknown or has no model; a null speed is passed to the model
    /// unchanged.
    /// </summary>
    public bool SetSpeed(string flightId, double? speedKt)
    {
        var model = Find(flightId)?.Model;
        if (model == null) return false;
        model.SetSpeed(speedKt);
        return true;
    }

    /// <summary>
    /// Keying is ignored in exam mode or when the room has no AI, and AI failures are logged, not
    /// thrown.
    /// </summary>
    public void OnPilotKeyed(Flight f, double? freqMhz)
    {
        if (ExamMode) return;
        var ai = AiOf(f);
        if (ai == null) return;
        try { ai.OnKeyed(f, freqMhz); }
        catch (Exception ex) { _log.LogWarning(ex, "AI keyed check failed for {Callsign}", f.Callsign); }
    }

    public bool SayAgain(string flightId)
    {
        var f = Find(flightId);
        if (f == null) return false;
        if (ExamMode) return false;
        var ai = AiOf(f);
        return ai != null && ai.OnSayAgain(f);
    }

    /// <summary>
    /// The key must contain a '|' and is reduced by UnitResolver.UnitOf; false for an unknown room
    /// or a bad key.
    /// </summary>
    public bool SetUnitHuman(string? roomId, string? unitKey, bool human)
    {
        var room = FindRoom(roomId);
        if (room == null || string.IsNullOrWhiteSpace(unitKey) || !unitKey.Contains('|')) return false;
        var key = UnitResolver.UnitOf(unitKey.Trim(), null);
        var units = room.Ai.UnitsHuman;
        // The list is locked because several callers may toggle units of the same room; entries
        // are compared without regard to case.
        lock (units)
        {
            bool present = units.Contains(key, StringComparer.OrdinalIgnoreCase);
            if (human && !present) units.Add(key);
            else if (!human && present) units.RemoveAll(u => u.Equals(key, StringComparison.OrdinalIgnoreCase));
            else return true;
        }
        _log.LogInformation("room {Code}: unit {Unit} {Who}", room.IsDefault ? "LOCAL" : room.CodeText, key, human ? "taken over by a human controller" : "back to the AI");
        // The AI and settings listeners are called after the lock is released, each guarded so one
        // failure does not stop the other.
        try { AiOf(room)?.OnUnitHuman(key, human); }
        catch (Exception ex) { _log.LogWarning(ex, "AI takeover record failed"); }
        try { RoomSettingsChanged?.Invoke(room); }
        catch (Exception ex) { _log.LogWarning(ex, "room settings handler failed"); }
        return true;
    }

    public Room CreateRoom(string sessionId, bool isPrivate = false, bool ai = false)
    {
        // Without rooms every caller is placed in the default room and nothing is created.
        if (!RoomsEnabled) return DefaultRoom;
        lock (_gate)
        {
            // The default room is not counted, and a MaxRooms of zero or less still allows one
            // room: with MaxRooms 3 and three live rooms, _rooms.Count is 4, 4 - 1 >= 3, and the
            // call fails with 429.
            if (_rooms.Count - 1 >= Math.Max(1, _settings.MaxRooms))
                throw new RoomException(429, $"the server is full: {_settings.MaxRooms} sessions are running, try again later");
            var now = Clock();
            var room = new Room
            {
                Id = NewRoomId(),
                Code = NewRoomCode(now),
                ControllerCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(),
                CreatedUtc = now,
                LastControllerSeenUtc = now,
                Private = isPrivate,
                WeatherFrozenAtUtc = _weatherFrozenAt,
            };
            room.Ai.Enabled = ai;
            // AI rooms start with voice by frequency rather than a party line.
            if (ai) room.PartyLine = false;
            _rooms[room.Id] = room;
            // A private room's creator joins as a pilot without controller rights; a public room's
            // creator joins as an authorised controller.
            var s = Touch(sessionId, isPrivate ? "pilot" : "atc", null);
            // The session leaves its previous room first, which also ends a flight it had there.
            if (s.RoomId != null && s.RoomId != room.Id) LeaveRoomCore(s, now);
            s.RoomId = room.Id;
            s.AtcAuthorised = !isPrivate;
            // A creator not connected yet leaves the new room empty from now, so empty-room timing
            // starts at once.
            if (!s.Connected) room.EmptySinceUtc = now;
            _log.LogInformation("room {Code} {Kind} by {Session} ({Count} live)", room.CodeText, isPrivate ? ai ? "created (solo, AI controller)" : "created (private)" : "opened", sessionId, _rooms.Count - 1);
            Note("open", room, s, isPrivate ? "pilot" : "atc");
            return room;
        }
    }

    public Room JoinRoom(string sessionId, string? code, string? controllerCode = null)
    {
        if (!RoomsEnabled) return DefaultRoom;
        var room = FindRoomByCode(code) ?? throw new RoomException(404, "no session with this code");
        bool asController = !string.IsNullOrWhiteSpace(controllerCode);
        // A private room without a controller id answers as if no room had that code.
        if (room.Private && !asController) throw new RoomException(404, "no session with this code");
        if (asController && Room.Digits(controllerCode) != room.ControllerCode) throw new RoomException(403, "wrong controller id");
        lock (_gate)
        {
            var s = Touch(sessionId, asController ? "atc" : "pilot", null);
            if (s.RoomId != null && s.RoomId != room.Id) LeaveRoomCore(s, Clock());
            s.RoomId = room.Id;
            s.AtcAuthorised = asController;
            // A connected joiner clears the empty mark; a disconnected one keeps any earlier empty
            // time or starts one now.
            if (s.Connected) room.EmptySinceUtc = null;
            else room.EmptySinceUtc ??= Clock();
            _log.LogInformation("session {Session} joined room {Code} as {Role}", sessionId, room.CodeText, asController ? "controller" : "pilot");
            Note("join", room, s, asController ? "atc" : "pilot");
            return room;
        }
    }

    public async Task LeaveRoomAsync(string sessionId, string reason = "left")
    {
        var s = GetSession(sessionId);
        if (s?.RoomId == null) return;
        // The session's flight is ended and awaited before membership changes under the lock.
        await EndFlightOfSessionAsync(sessionId, reason);
        Room? toClose = null;
        lock (_gate)
        {
            var room = FindRoom(s.RoomId);
            LeaveRoomCore(s, Clock());
            // A private room closes once no session at all remains in it, whether connected or
            // not.
            if (room != null && room.Private && !SessionsIn(room.Id).Any()) toClose = room;
        }
        // CloseRoom runs after _gate is released.
        if (toClose != null) CloseRoom(toClose, "left");
    }

    /// <summary>
    /// All callers shown here hold _gate; listeners are told before RoomId is cleared, so they
    /// still see the room the session left.
    /// </summary>
    private void LeaveRoomCore(Session s, DateTime now)
    {
        var room = FindRoom(s.RoomId);
        if (room != null)
        {
            try { SessionLeftRoom?.Invoke(s, room); }
            catch (Exception ex) { _log.LogWarning(ex, "room leave handler failed"); }
            Note("leave", room, s);
        }
        s.RoomId = null;
        s.AtcAuthorised = false;
        var flightId = s.FlightId;
        // Only a flight in the room being left is ended; a flight the session has elsewhere is
        // kept.
        if (flightId != null && Find(flightId) is { } f && f.RoomId == room?.Id)
        {
            s.FlightId = null;
            EndFlightAsync(flightId, "left");
        }
        // The room counts as empty only when no connected session remains, and an earlier empty
        // time is kept.
        if (room != null && !SessionsIn(room.Id).Any(o => o.Connected)) room.EmptySinceUtc ??= now;
    }

    public void CloseRoom(Room room, string reason)
    {
        // The default room is never closed, and TryRemove lets only the first of two concurrent
        // closes go on.
        if (room.IsDefault || !_rooms.TryRemove(room.Id, out _)) return;
        var now = Clock();
        room.ClosedUtc = now;
        room.ClosedReason = reason;
        // The code is recorded with its close time so it is not handed out again while clients may
        // still hold it.
        _recentCodes[room.Code] = now;
        var detached = new List<Session>();
        lock (_gate)
        {
            // Sessions lose room, flight and controller rights under the lock, then their flights
            // are ended from a snapshot list.
            foreach (var session in _sessions.Values.Where(x => x.RoomId == room.Id))
            {
                session.RoomId = null;
                session.FlightId = null;
                session.AtcAuthorised = false;
                detached.Add(session);
            }
        }
        foreach (var flight in _flights.Values.Where(x => x.RoomId == room.Id).ToList()) EndFlightAsync(flight.Id, "room");
        _ai.TryRemove(room.Id, out _);
        _log.LogInformation("room {Code} closed ({Reason}): {Sessions} tab(s) detached, {Count} live", room.CodeText, reason, detached.Count, _rooms.Count - 1);
        Note("close", room, null, reason: reason);
        // Listeners get the detached sessions last, after flights and the AI controller are gone.
        try { RoomClosed?.Invoke(room, detached); }
        catch (Exception ex) { _log.LogWarning(ex, "room closed handler failed"); }
    }
}
