using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Exams;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Settings;
using Flights = DORMETOR.Core.Flights;

namespace DORMETOR.App.Hosting;

public sealed partial class StateHub
{
    /// <summary>What is on at AI tower in a room — the one voice line of the lobby. The solo
    /// switch is wanted only when it really is on AND the installed voices can carry it.</summary>
    public AiOptions AiOptionsNow() => new(_flights.AiEnabled, _flights.AiSoloAvailable);

    /// <summary>
    /// In exam mode no room has an AI tower, so every AI block built from this reads as absent.
    /// </summary>
    private AiController? AiIn(string roomId) => _flights.ExamMode ? null : _flights.AiOf(_flights.FindRoom(roomId));

    /// <summary>A room's traffic-manager state for the controller. The unit list is the
    /// controller's FULL picture — the pilots-only privacy rule of AiOptionsNow is not about
    /// this: a tower side that hid a taxiing departure or a flight's command from its own
    /// controller would be the one nobody built.</summary>
    private AiRoomView? AiRoomBlock(string roomId)
    {
        var room = _flights.FindRoom(roomId);
        var ai = AiIn(roomId);
        return room == null || ai == null ? null : new AiRoomView(true, room.Ai.Level, ai.Voice, ai.StatusLine(), ai.Units(),
            _flights.AiPausedIn(roomId), room.Ai.Training, ai.Ears, ai.LlmView(), Coverage.NormalizeMode(room.Ai.Coverage));
    }

    /// <summary>The pilot's own side of the run — one flight of it. The unit list and status
    /// line are taken once per pass, so every pilot of a room sees the same ones.</summary>
    private AiOptions AiPilotBlock(string roomId, Flight? f)
    {
        var o = AiOptionsNow();
        var room = _flights.FindRoom(roomId);
        var ai = AiIn(roomId);
        // With no room or no AI tower the pilot gets only the server-wide switches.
        if (room == null || ai == null) return o;
        // With no flight the view is null, so every flight field stays null and the flags read
        // false.
        var v = f == null ? null : ai.ViewOf(f);
        // Units and status are taken once per room per pass, so every pilot of the room gets the
        // same pair; outside a pass they are read live for each call.
        var (units, status) = Cache is { } c ? c.Ai.GetOrAdd(roomId, _ => (ai.Units(), ai.StatusLine())) : (ai.Units(), ai.StatusLine());
        return o with
        {
            Room = true, Level = room.Ai.Level, Voice = ai.Voice, Status = status, Units = units,
            State = v?.State, Expected = v?.Expected, Feedback = v?.Feedback, Last = v?.Last,
            Readback = v?.Readback ?? false, SayAgain = v?.SayAgain ?? false, Human = v?.Human ?? false,
            UnitOnCom1 = v?.UnitOnCom1Name, Paused = _flights.AiPausedIn(roomId), Ears = ai.Ears, Training = room.Ai.Training,
            Heard = v?.Heard, Signal = v?.Signal, Coverage = Coverage.NormalizeMode(room.Ai.Coverage),
            Light = v?.Light, Special = v?.Special, OnFinal = v?.OnFinal ?? false, Debrief = v?.Debrief ?? false,
            Unreadable = v?.Last?.Unreadable ?? false
        };
    }

    /// <summary>The web client's URL base — the startup URL — so /host can print a clean link a
    /// headless host can share (":17790/j/CODE").</summary>
    public Func<string>? JoinUrlBase { get; set; }

    /// <summary>The shareable link to a room's join — for its controller, or any pilot.</summary>
    public string JoinUrlOf(Flights.Room room) => (JoinUrlBase?.Invoke() ?? "/").TrimEnd('/') + "/j/" + room.Code;

    /// <summary>A room's public shape. The controller code is handed out only to its
    /// controller — it is the room, so a pilot must not see it.</summary>
    public RoomView RoomViewOf(Flights.Room room, bool forController) => new(room.Id, room.Code, room.CodeText,
        forController ? room.ControllerCode : null, forController ? room.ControllerCodeText : null, JoinUrlOf(room),
        room.Private, _flights.FlightsIn(room.Id).Count, _settings.MaxFlightsPerRoom,
        _flights.PilotsOnlineIn(room.Id), _flights.ControllersOnlineIn(room.Id), room.CreatedUtc,
        _flights.RoomEndsUtc(room), room.Permanent, room.Public, room.Label,
        room.Manuals, room.RfLevel, room.PartyLine, room.KindText,
        room.Ai.Enabled, room.Ai.Enabled ? Coverage.NormalizeMode(room.Ai.Coverage) : null,
        AiSettings.NormalizeGroundMode(room.Ai.GroundMode));

    private RoomView? RoomBlock(Session? session, bool forController)
    {
        // With rooms off there is no room block.
        if (!_flights.RoomsEnabled) return null;
        // A null session finds no room, so the block is null.
        var room = _flights.FindRoom(session?.RoomId);
        return room == null ? null : RoomViewOf(room, forController);
    }

    /// <summary>The running edition, stamped on the envelope so the one client can adapt.</summary>
    private string Edition => _flights.RoomsEnabled ? "web" : "desktop";

    /// <summary>One pass's head-count for a room — the lobby reads them all, so a pass counts
    /// the hall once instead of once per room.</summary>
    private int ClientsIn(string roomId)
    {
        if (Cache is { } c)
        {
            // Built on the first call of a pass by walking every client once; later rooms of the
            // same pass only look up the dictionary.
            c.Clients ??= _clients.Values.GroupBy(cl => FlightManager.RoomIdOf(_flights.GetSession(cl.SessionId)))
                                         .ToDictionary(g => g.Key, g => g.Count());
            // A room with no connected client counts 0.
            return c.Clients.TryGetValue(roomId, out var n) ? n : 0;
        }
        // Outside a pass every call walks every client.
        return _clients.Values.Count(c => FlightManager.RoomIdOf(_flights.GetSession(c.SessionId)) == roomId);
    }

    /// <summary>The cache of the current pass; null outside a pass, so callers then read the live state.</summary>
    private PushCache? Cache => _pushCache.Value;
    public ExamManager? Exams { get; set; }
    public VoiceCoordinator? Voice { get; set; }
    public VoiceSubscriptions? Subscriptions { get; set; }
    /// <summary>The channels a controller asked to be heard on, by session — set from her page, read back so
    /// the page can echo what the server is actually doing.</summary>
    public IReadOnlyList<double>? ListenOf(string sessionId) =>
        _listen.TryGetValue(sessionId, out var l) ? l : null;

    /// <summary>A controller asks for extra channels, given in megahertz. Each is snapped to its channel,
    /// duplicates are dropped and the list is sorted; an empty or missing list clears the request.</summary>
    public void SetListen(string sessionId, IEnumerable<double>? freqs)
    {
        // Channel numbers that Channel gives back as null are dropped by OfType, then duplicates
        // and order are settled after snapping.
        var list = freqs?.Select(f => VoiceCoordinator.Channel(f)).OfType<double>().Distinct().OrderBy(f => f).ToList();
        // An empty result removes the entry, so ListenOf gives null, never an empty list.
        if (list is { Count: > 0 }) _listen[sessionId] = list;
        else _listen.TryRemove(sessionId, out _);
    }

    /// <summary>The voice roster of a room — every channel transmitter: pilots joined on voice, controllers
    /// connected (only if authorised; we have no way to tell, for a human controller, whether she also holds
    /// a flight, so she is heard always). Observers are left out.</summary>
    private List<VoiceCoordinator.VoiceParticipant> VoiceParticipantsIn(string roomId)
    {
        if (Cache is { } c) return c.Participants.GetOrAdd(roomId, VoiceParticipantsOf);
        return VoiceParticipantsOf(roomId);
    }

    /// <summary>The voice roster of a room — what Hear and ChannelsOf read, cached once per pass.</summary>
    private List<VoiceCoordinator.VoiceParticipant> VoiceParticipantsOf(string roomId)
    {
        var list = new List<VoiceCoordinator.VoiceParticipant>();
        foreach (var s in _flights.SessionsIn(roomId))
        {
            if (s.Observer) continue;
            // An unauthorised controller is left off the roster, and a controller is never looked
            // up as a flight.
            if (s.Role == "atc") { if (s.AtcAuthorised) list.Add(new(s.VoiceId, "CONTROLLER", null, true)); continue; }
            var f = _flights.FlightOf(s.Id);
            // A COM1 of zero or below is sent as no frequency.
            if (f != null) list.Add(new(s.VoiceId, f.Callsign, f.Com1Mhz > 0 ? f.Com1Mhz : null, false));
        }
        return list;
    }

    /// <summary>Who a session hears — the range/group rule, after its VoiceMuted and PartyLine.</summary>
    public IReadOnlyList<string> HearOf(Session session, Flights.Room room, bool forController)
    {
        // One resolution per pass per ear; the key separates the two ears.
        if (Cache is { } c) return c.Hear.GetOrAdd((session.Id, forController), _ => HearOfNow(session, room, forController));
        return HearOfNow(session, room, forController);
    }

    /// <summary>Who a session hears — the range/group rule, after its VoiceMuted and PartyLine.</summary>
    private IReadOnlyList<string> HearOfNow(Session session, Flights.Room room, bool forController)
    {
        var parts = VoiceParticipantsIn(room.Id);
        // The controller's ear has no voice id of its own and no tuned frequency; her listen list
        // chooses what the AI adds.
        if (forController) return VoiceCoordinator.Hear(parts, "", null, true, room.PartyLine, ListenOf(session.Id), Ai?.IdentitiesForController(room, ListenOf(session.Id)));
        var f = _flights.FlightOf(session.Id);
        var ai = f != null && Ai != null ? Ai.IdentitiesFor(room, f, true) : null;
        return VoiceCoordinator.Hear(parts, session.VoiceId, f is { Com1Mhz: > 0 } ? f.Com1Mhz : null, false, room.PartyLine, null, ai);
    }
    public AiVoice? Ai { get; set; }
    /// <summary>What is on a room's voice channels right now — a tuner of the side's radio, each pilot with
    /// the channel she is on (of the five she can see), and a tower controller transmitting there.</summary>
    public IReadOnlyList<VoiceCoordinator.ChannelView> ChannelsOf(Flights.Room room)
    {
        var flights = _flights.FlightsIn(room.Id);
        return VoiceCoordinator.Channels(VoiceParticipantsIn(room.Id), f =>
        {
            // The first flight whose COM1 snaps to this channel decides which unit is on it.
            var fl = flights.FirstOrDefault(x => VoiceCoordinator.SameChannel(VoiceCoordinator.Channel(x.Com1Mhz), f));
            return fl == null ? null : _flights.UnitOnFrequency(fl);
        });
    }

    private VoiceBlock? VoiceBlockOf(Session? session, bool forController)
    {
        if (Voice == null || session == null || !_flights.RoomsEnabled) return null;
        var roomId = FlightManager.RoomIdOf(session); var room = _flights.FindRoom(roomId);
        // The pilot sees what can reach her on her own frequency; the controller hears all.
        double? tuned = !forController && room?.PartyLine == false ? _flights.FlightOf(session.Id)?.Com1Mhz : null;
        // A tuned value of zero or below also lists the whole room.
        IReadOnlyList<VoiceCoordinator.TxView> tx = Voice.TransmissionsIn(roomId, tuned > 0 ? tuned : null)
                      .Select(t => t with { Identity = _flights.GetSession(t.Session)?.VoiceId }).ToList();
        var hear = room == null || room.IsDefault ? null : HearOf(session, room, forController);
        // This must run before the session ids are blanked below: it matches transmissions to the
        // listener and to their start time by session id.
        var rf = room == null || room.IsDefault ? null : RfLevelsFor(session, room, forController, ref tx, hear);
        // The pilot's own transmission is picked out before it is removed from the list.
        var own = forController ? null : tx.FirstOrDefault(t => t.Session == session.Id);
        // Session ids never go to a page; a pilot also loses every flight id and her own entry.
        tx = tx.Where(t => forController || t.Session != session.Id)
               .Select(t => forController ? t with { Session = "" } : t with { Session = "", FlightId = null }).ToList();
        // Only a controller sees who holds the floor.
        var held = forController ? Voice.HeldIn(roomId).Select(id => _flights.GetSession(id)?.VoiceId).OfType<string>().ToList() : new List<string>();
        // Only a controller in a room that is not the default one gets the channel list.
        var cs = room == null || room.IsDefault || !forController ? null : ChannelsOf(room);
        return new VoiceBlock(true, Voice.MaxSeconds, own, Voice.IsHeld(session.Id, roomId), tx, held, hear, cs,
            forController ? ListenOf(session.Id) : null, rf);
    }

    /// <summary>The RF level between this session and every unit it hears (radio-coverage). Sets `rf` on the
    /// transmissions handed back in `tx` and gives every unit its level by its identity (the page's own map).
    /// Null unless the room's AI has coverage on.</summary>
    public IReadOnlyDictionary<string, int>? RfLevelsFor(Session session, Flights.Room room, bool forController,
        ref IReadOnlyList<VoiceCoordinator.TxView> tx, IReadOnlyList<string>? hear)
    {
        var ai = AiIn(room.Id);
        // Coverage off, or no AI tower or voice, means no levels at all.
        if (ai == null || ai.CoverageNow.Mode == "off" || Voice == null) return null;
        var c = ai.CoverageNow;
        var mine = forController ? null : _flights.FlightOf(session.Id);
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        var list = new List<VoiceCoordinator.TxView>(tx.Count);
        foreach (var t in tx)
        {
            // The listener's own transmission keeps no level.
            if (t.Session == session.Id) { list.Add(t); continue; }     // your own RF
            var other = t.FlightId is { } fid ? _flights.Find(fid) : null;       // a human pilot
            // A transmission already gone seeds its draw with the earliest time.
            var start = Voice.TransmissionOf(t.Session)?.StartedUtc ?? DateTime.MinValue;
            var rng = Coverage.TransmissionRng(t.Session, session.Id, start.Ticks);
            int lvl;
            // No flight behind a transmission means the tower or the ATIS, heard at the room's
            // level; a pilot without a flight also hears everyone at that level.
            if (other == null) lvl = room.RfLevel;                              // the tower, the ATIS
            else if (forController) { var u = ai.AgentOnCom1(other); lvl = u != null ? ai.RfLevelOf(other, u.Key, rng) : room.RfLevel; }
            else if (mine != null) lvl = Coverage.LevelFor(ai.CoverageModel.Between(mine, other, c, rng).Quality, room.RfLevel, c);
            else lvl = room.RfLevel;
            list.Add(t with { Rf = lvl });
            // Transmissions without an identity get a level but no map entry; a later one of the
            // same identity overwrites the earlier.
            if (t.Identity is { Length: > 0 } id) map[id] = lvl;
        }
        tx = list;
        // AI units and ATIS get levels only for a pilot who holds a flight.
        if (mine != null)
            foreach (var id in hear ?? Array.Empty<string>())
            {
                string? key = null; DateTime? start = null;
                // Both prefixes are eight characters long, so the key is what follows them.
                if (id.StartsWith("ai:unit:", StringComparison.Ordinal)) { key = id[8..]; start = ai.AgentOf(key)?.LastStartUtc; }
                else if (id.StartsWith("ai:atis:", StringComparison.Ordinal)) { key = "ATIS|" + id[8..]; start = new DateTime((DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute) * TimeSpan.TicksPerMinute); }
                // An unknown agent has no start and draws with the earliest time.
                if (key != null) map[id] = ai.RfLevelOf(mine, key, Coverage.TransmissionRng(key, session.Id, (start ?? DateTime.MinValue).Ticks));
            }
        return map;
    }

    /// <summary>Tells the voice subscriptions what this client's session should hear, when voice is
    /// allowed in its room.</summary>
    private void EnforceHear(Client c)
    {
        if (Subscriptions == null || Voice == null) return;
        var session = _flights.GetSession(c.SessionId); var room = _flights.FindRoom(session?.RoomId);
        if (session == null || room == null || room.IsDefault || !VoiceEndpoints.VoiceAllowedIn(room)) return;
        var atc = c.Role == "atc";
        // For a pilot without a flight Desired is not called at all.
        if (!atc && _flights.FlightOf(session.Id) == null) return;    // a pilot without a flight hears nothing
        // The role picks which ear is resolved, the same key HearOf caches under.
        Subscriptions!.Desired(room.Id, session.VoiceId, HearOf(session, room, atc));
    }

    /// <summary>What a pilot's panel needs about her own microphone.</summary>
    private VoiceFlightView? VoiceOf(Flight f)
    {
        if (Voice == null || !_flights.RoomsEnabled) return null;
        var sid = f.OwnerSession;
        var tx = sid == null ? null : Voice.TransmissionOf(sid);
        var owner = sid == null ? null : _flights.GetSession(sid);
        // Seconds on air are rounded to a tenth, 3.46 showing as 3.5.
        return new(owner?.VoiceId, tx is { } ? Math.Round((Voice.Clock() - tx.StartedUtc).TotalSeconds, 1) : null,
            tx?.SteppedOn ?? false, sid != null && Voice.IsHeld(sid, FlightManager.RoomIdOf(f)), tx?.Freq);
    }

    /// <summary>The cut is the one event no sender's state tells, so it is sent as one.</summary>
    public void OnVoiceCut(VoiceCoordinator.VoiceCut cut)
    {
        _log.LogInformation("voice: {Label} ({Session}) cut: {Reason}", cut.Label, cut.SessionId, cut.Reason);
        // The cut goes only to that session's own sockets.
        SendToSession(cut.SessionId, ToJson(new { type = "voice", evt = "cut", reason = cut.Reason, text = cut.Text }));
    }

    public void SendToSession(string sessionId, string json)
    {
        // Encoded once for every socket of the session.
        var bytes = Encoding.UTF8.GetBytes(json);
        foreach (var c in _clients.Values)
            if (c.SessionId == sessionId && c.Socket.State == WebSocketState.Open)
                c.PostEvent(bytes);
    }
    public ExamKit? Kit { get; set; }
    /// <summary>Whether the exam kit is on this server — the kit's own switch. Null = no kit
    /// wired (a test rig), which reads as whether an exam manager is there.</summary>
    public bool ExamKitEnabled => Kit?.Enabled ?? Exams != null;
    public ExamRecorder? Recorder { get; set; }
    public AudioStore? Audio { get; set; }

    /// <summary>
    /// The participant is found by the owner session's key and the flight id.
    /// </summary>
    private string? ParticipantOfFlight(Flight f) => Exams?.ParticipantOf(ExamManager.ParticipantKeyOf(f.OwnerSession), f.Id);
    public string? ParticipantOfSession(string sessionId) => Exams?.ParticipantOf(ExamManager.ParticipantKeyOf(sessionId), _flights.GetSession(sessionId)?.FlightId);

    public ExamView? ExamBlock()
    {
        // No manager or the kit switched off means no exam block.
        if (Exams == null || !ExamKitEnabled) return null;
        var open = Exams.OpenExam;
        var o = open == null ? null : new ExamOpenView(open.Id, open.Code, open.StartUtc);
        var e = Exams.Current;
        // With no exam running, only the open one is shown, or no block at all when none is open.
        if (e == null) return o == null ? null : new ExamView(null, null, null, 0, Array.Empty<ExamParticipantView>(), o);
        return new ExamView(e.Id, e.Code, e.StartUtc, Math.Round(Exams.ElapsedSec(e)), ParticipantViews(e), o, Exams.IsPaused, Math.Round(Exams.ActiveSec(e)), e.ControllerCode);
    }

    /// <summary>One exam's participants, mic times while it runs.</summary>
    public IReadOnlyList<ExamParticipantView> ParticipantViews(Exam e)
    {
        // Mic times are given only for the exam that is running now.
        var running = Exams?.Current?.Id == e.Id;
        // Exams is assumed set here; this is reached only with a manager wired.
        return Exams!.ParticipantsOf(e).Select(p => new ExamParticipantView(p.Session, p.Label, p.JoinedUtc, p.FlightId, running ? Audio?.MicOf(p.Session) : null)).ToList();
    }

    /// <summary>
    /// 24-hour UTC time of day, so 14:05:09.
    /// </summary>
    private static string Now() => DateTime.UtcNow.ToString("HH:mm:ss");
    private static string T(DateTime utc) => utc.ToString("HH:mm:ss");

    /// <summary>Pilot online (any connected pilot session with this FlightId) — for the board.</summary>
    private bool PilotOnline(Flight f) => _flights.Sessions.Any(s => s.Connected && s.Role == "pilot" && string.Equals(s.FlightId, f.Id, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The keys are copied out while the lock on the dictionary is held, so the caller gets its own
    /// list.
    /// </summary>
    private static IReadOnlyList<string> Acked(Flight f) { lock (f.Acknowledged) return f.Acknowledged.Keys.ToList(); }
    /// <summary>
    /// The clearances are copied into views while the lock on the dictionary is held.
    /// </summary>
    private IReadOnlyList<ClearanceView> Clearances(Flight f) { lock (f.Clearances) return f.Clearances.Values.Select(c => new ClearanceView(c.Unit, _flights.UnitName(c.Unit), c.Kind, c.Text, T(c.Utc), c.Via, c.AltFt, c.Report, c.Path)).ToList(); }
}
