using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Exams;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Sources;
using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Hosting;

/// <summary>
/// The socket side of the hub: one tab's connection of <c>GET /ws</c>, and the broadcast that
/// sends every tab its snapshot at <see cref="DORMETOR.Core.Settings.AppSettings.PushRateHz"/>.
/// Inbound messages are small JSON objects: <c>{"type":"ping"}</c> keeps the session alive,
/// <c>{"type":"ptt","on":true,"freq":118.1}</c> keys or releases the microphone and
/// <c>{"type":"listen","freqs":[…]}</c> sets the controller's listen list.
/// </summary>
public sealed partial class StateHub
{
    /// <summary>camelCase like the HTTP API, enums by name, NaN sent as a string rather than failing.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>One open tab.</summary>
    private sealed class Client(WebSocket socket, string sessionId, string role)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public WebSocket Socket { get; } = socket;
        public string SessionId { get; } = sessionId;
        public string Role { get; } = role;
        public int Sent;
        public int ConsecutiveTimeouts;
        private readonly ConcurrentQueue<byte[]> _events = new();

        /// <summary>Queues an event; the next broadcast sends it ahead of the frame, so no two sends
        /// overlap on the socket.</summary>
        public void PostEvent(byte[] bytes) => _events.Enqueue(bytes);

        public List<byte[]> TakeEvents()
        {
            var list = new List<byte[]>();
            while (_events.TryDequeue(out var e)) list.Add(e);
            return list;
        }
    }

    /// <summary>What one broadcast pass computes once and every client of it reads.</summary>
    private sealed class PushCache
    {
        public ConcurrentDictionary<string, (IReadOnlyList<AiUnitInfo>, string)> Ai { get; } = new();
        public Dictionary<string, int>? Clients { get; set; }
        public ConcurrentDictionary<string, List<VoiceCoordinator.VoiceParticipant>> Participants { get; } = new();
        public ConcurrentDictionary<(string, bool), IReadOnlyList<string>> Hear { get; } = new();
    }

    /// <summary>
    /// Serves one tab until it closes: the session is connected, told its id, sent a first
    /// snapshot, then kept by the broadcast. A controller tab the session may not hold is closed
    /// with <see cref="AtcRefusedCloseCode"/>, or <see cref="RoomRequiredCloseCode"/> in the web
    /// edition when it has no room.
    /// </summary>
    public async Task HandleAsync(WebSocket ws, string sessionId, string role, string? name, CancellationToken ct, bool issued)
    {
        role = role == "atc" ? "atc" : "pilot";
        var session = _flights.Connect(sessionId, role, name);
        var c = new Client(ws, sessionId, role);
        try
        {
            if (role == "atc" && !_flights.MaySeeController(sessionId) && !_flights.MayTakeAtc(sessionId))
            {
                var roomless = _flights.RoomsEnabled && _flights.FindRoom(session.RoomId) is null;
                await CloseClientAsync(c, (WebSocketCloseStatus)(roomless ? RoomRequiredCloseCode : AtcRefusedCloseCode),
                    roomless ? "room required" : "controller seat refused");
                return;
            }
            await SendToClientAsync(c, Encoding.UTF8.GetBytes(ToJson(new { type = "session", id = sessionId, issued, role })), ct);
            await SendToClientAsync(c, Encoding.UTF8.GetBytes(Frame(c)), ct);
            _clients[c.Id] = c;
            var buffer = new byte[4096];
            using var message = new MemoryStream();
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                // A message over the limit closes the tab: no page sends anything that large.
                if (message.Length > MaxClientMessage)
                {
                    await CloseClientAsync(c, WebSocketCloseStatus.MessageTooBig, "message too large");
                    break;
                }
                if (!r.EndOfMessage) continue;
                if (r.MessageType == WebSocketMessageType.Text) OnMessage(c, message.ToArray());
                message.SetLength(0);
            }
            if (ws.State == WebSocketState.CloseReceived)
                await CloseClientAsync(c, WebSocketCloseStatus.NormalClosure, "bye");
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException) { }
        finally
        {
            _clients.TryRemove(c.Id, out _);
            // A tab that leaves while keyed ends its transmission.
            Voice?.Disconnected(sessionId);
            _flights.Disconnect(sessionId);
        }
    }

    /// <summary>One inbound message; anything unreadable is ignored.</summary>
    private void OnMessage(Client c, byte[] bytes)
    {
        _flights.TouchSession(c.SessionId);
        JsonDocument doc;
        try { doc = JsonDocument.Parse(bytes); }
        catch (JsonException) { return; }
        using var _ = doc;
        var m = doc.RootElement;
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("type", out var type)) return;
        switch (type.GetString())
        {
            case "ptt":
                Ptt(c, m.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True,
                    m.TryGetProperty("freq", out var freq) && freq.TryGetDouble(out var mhz) ? mhz : null);
                break;
            case "ui" when ParticipantOfSession(c.SessionId) is { } participant:
                Recorder?.RecordUi(participant, Encoding.UTF8.GetString(bytes));
                break;
            case "listen" when c.Role == "atc" && _flights.MaySeeController(c.SessionId):
                SetListen(c.SessionId, m.TryGetProperty("freqs", out var list) && list.ValueKind == JsonValueKind.Array
                    ? list.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetDouble()).ToList()
                    : null);
                break;
        }
    }

    /// <summary>The microphone keyed or released: the voice channel's transmission, and the AI's
    /// keyed check for a pilot's flight.</summary>
    private void Ptt(Client c, bool on, double? freq)
    {
        var session = _flights.GetSession(c.SessionId);
        if (session is null) return;
        if (!on) { Voice?.TxStop(c.SessionId); return; }
        var f = c.Role == "atc" ? null : _flights.FlightOf(session.Id);
        Voice?.TxStart(FlightManager.RoomIdOf(session), freq ?? f?.Com1Mhz, c.SessionId,
            f?.Callsign ?? (c.Role == "atc" ? "CONTROLLER" : session.Name ?? "pilot"), f);
        if (f is not null) _flights.OnPilotKeyed(f, freq ?? f.Com1Mhz);
    }

    /// <summary>A running exam records what each participant's tab was sent, and the examiner's.</summary>
    private void Record(Client c, string frame)
    {
        if (Recorder is null || Exams?.Current is not { } exam) return;
        if (ExamManager.ParticipantKey(c.SessionId) == exam.ExaminerSession) Recorder.RecordAtc(frame);
        else if (ParticipantOfSession(c.SessionId) is { } participant) Recorder.RecordState(participant, frame);
    }

    /// <summary>A tab's snapshot, with the message type its role reads.</summary>
    private string Frame(Client c) => SnapshotJson(c.SessionId, c.Role);

    /// <summary>
    /// One broadcast: every client's frame is built under one <see cref="PushCache"/>, then the
    /// sends run (in parallel unless <see cref="ParallelPush"/> is off).
    /// </summary>
    public async Task BroadcastAsync(CancellationToken ct)
    {
        if (_clients.IsEmpty) return;
        _pushCache.Value = new PushCache();
        var frames = new List<(Client, List<byte[]>)>();
        try
        {
            foreach (var c in _clients.Values)
            {
                if (c.Socket.State != WebSocketState.Open) { DropClient(c); continue; }
                EnforceHear(c);
                var list = c.TakeEvents();
                var frame = Frame(c);
                Record(c, frame);
                list.Add(Encoding.UTF8.GetBytes(frame));
                frames.Add((c, list));
            }
        }
        finally { _pushCache.Value = null; }

        async Task Push(Client c, List<byte[]> list)
        {
            foreach (var bytes in list)
                if (!await SendToClientAsync(c, bytes, ct)) return;
        }
        if (ParallelPush) await Task.WhenAll(frames.Select(x => Push(x.Item1, x.Item2)));
        else foreach (var (c, list) in frames) await Push(c, list);
    }

    /// <summary>The push loop: the flights' refresh, then a broadcast, at PushRateHz (1..50).</summary>
    public Task RunAsync(CancellationToken ct) =>
        BackgroundLoop.RunAsync("state push", TimeSpan.FromSeconds(1.0 / Math.Clamp(_settings.PushRateHz, 1, 50)),
            async token => { _flights.Refresh(); await BroadcastAsync(token); }, _log, ct);

    /// <summary>The room is gone: the tabs of its sessions are closed with <see cref="RoomClosedCloseCode"/>.</summary>
    public void OnRoomClosed(Room room, IReadOnlyList<Session> sessions)
    {
        var ids = sessions.Select(s => s.Id).ToHashSet();
        foreach (var c in _clients.Values.Where(c => ids.Contains(c.SessionId)).ToList())
            _ = CloseClientAsync(c, (WebSocketCloseStatus)RoomClosedCloseCode, FlightManager.RoomClosedReason);
    }

    /// <summary>The chart taps of a ground model, newest last; with a chart, each at its node's position.</summary>
    private static IReadOnlyList<GroundClickView> ClicksOf(GroundModel g, GroundChartAerodrome? chart)
    {
        lock (g.Clicks)
            return g.Clicks.Select(k => k.Node is { } id && chart?.Node(id) is { } n
                    ? new GroundClickView(T(k.Utc), k.Node, k.Name, k.Accepted, k.Note, Math.Round(n.Lat, 7), Math.Round(n.Lon, 7))
                    : new GroundClickView(T(k.Utc), k.Node, k.Name, k.Accepted, k.Note))
                .ToList();
    }

    /// <summary>"climb" or "descend" beyond 200 ft/min, else "level".</summary>
    private static string ClimbTrend(Flight f) => f.State?.VerticalSpeedFpm switch
    {
        > 200 => "climb",
        < -200 => "descend",
        _ => "level",
    };

    /// <summary>The airspace unit an aircraft is in, as the controller names it; null outside any.</summary>
    private static string? Frame(AirspaceSituation s) =>
        s.Inside.FirstOrDefault() is { } hit ? FlightManager.UnitLabel(hit) : null;

    /// <summary>The aerodrome of an ICAO code, or null for none or an unknown one.</summary>
    private Aerodrome? AerodromeOf(string? icao) => string.IsNullOrWhiteSpace(icao) ? null : _aerodromes.Find(icao.Trim());
}
