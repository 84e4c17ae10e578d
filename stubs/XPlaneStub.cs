// Stand-in for X-Plane 12, not X-Plane: the web API (dataref lookup, the /api/v1 WebSocket with
// dataref_subscribe_values -> dataref_update_values, PATCH of a dataref value) and the UDP RREF
// subscriptions, serving the datarefs DORMETOR's X-Plane sources read for one aircraft it flies
// itself on a circle around Grenchen (SimTrack). Written from the callers: XPlaneWebApiSource,
// XPlaneUdpSource and XPlaneDatarefs in DORMETOR.Core/src/Sources.
// Start: dotnet run --project stubs -- xplane [--port 8086] [--udp-port 49000]
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DORMETOR.Stubs;

public sealed class XPlaneStub : IAsyncDisposable
{
    const string Transponder = "sim/cockpit/radios/transponder_code";
    const string Com1 = "sim/cockpit2/radios/actuators/com1_frequency_hz_833";
    const string Com1Standby = "sim/cockpit2/radios/actuators/com1_standby_frequency_hz_833";

    /// <summary>The datarefs this X-Plane knows; the id of each is 1000 + its index.</summary>
    static readonly string[] Names =
    [
        "sim/flightmodel/position/latitude", "sim/flightmodel/position/longitude", "sim/flightmodel/position/elevation",
        "sim/flightmodel/position/y_agl", "sim/flightmodel/position/true_psi", "sim/flightmodel/position/mag_psi",
        "sim/flightmodel/position/hpath", "sim/flightmodel/position/groundspeed", "sim/flightmodel/position/indicated_airspeed",
        "sim/flightmodel/position/vh_ind_fpm", "sim/cockpit2/gauges/indicators/altitude_ft_pilot", "sim/cockpit/misc/barometer_setting",
        Com1, Com1Standby, Transponder, "sim/time/zulu_time_sec", "sim/flightmodel/failures/onground_any",
    ];

    /// <summary>The radios, as set through PATCH (kHz and the four-digit code).</summary>
    readonly ConcurrentDictionary<string, double> _radios = new() { [Com1] = 120100, [Com1Standby] = 121500, [Transponder] = 7000 };
    readonly CancellationTokenSource _stop = new();
    readonly WebApplication _web;
    readonly UdpClient _udp;
    readonly Task _udpLoop;

    XPlaneStub(WebApplication web, UdpClient udp)
    {
        _web = web;
        _udp = udp;
        _udpLoop = ServeUdpAsync(_stop.Token);
    }

    /// <summary>The transponder code last set (7000 at start).</summary>
    public int TransponderCode => (int)_radios[Transponder];

    public static async Task RunAsync(string[] args, CancellationToken ct)
    {
        int port = SimTrack.Option(args, "--port", 8086), udpPort = SimTrack.Option(args, "--udp-port", 49000);
        await using var stub = await StartAsync(port, udpPort, ct);
        Console.WriteLine($"X-Plane stand-in: web API http://127.0.0.1:{port}/api/v1, UDP RREF on 127.0.0.1:{udpPort}");
        await stub._web.WaitForShutdownAsync(ct);   // Ctrl+C or SIGTERM, as the other stand-ins
    }

    public static async Task<XPlaneStub> StartAsync(int port, int udpPort, CancellationToken ct = default)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var web = builder.Build();
        var stub = new XPlaneStub(web, new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort)));
        web.UseWebSockets();
        web.MapGet("/api/v1/datarefs", (HttpContext ctx) => Results.Json(new
        {
            data = ctx.Request.Query["filter[name]"].Select(n => Array.IndexOf(Names, n)).Where(i => i >= 0)
                .Select(i => new { id = 1000 + i, name = Names[i], is_writable = Names[i] is Com1 or Com1Standby or Transponder }),
        }));
        web.MapMethods("/api/v1/datarefs/{id:long}/value", ["PATCH"], async (long id, HttpContext ctx) =>
        {
            var body = await JsonNode.ParseAsync(ctx.Request.Body);
            if (NameOf(id) is not (Com1 or Com1Standby or Transponder) || body?["data"]?.GetValue<double>() is not double v)
                return Results.BadRequest(new { error_message = "not a writable dataref or no numeric data" });
            stub._radios[NameOf(id)!] = v;
            return Results.Ok(new { });
        });
        web.Map("/api/v1", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await stub.StreamAsync(ws, ctx.RequestAborted);
        });
        await web.StartAsync(ct);
        return stub;
    }

    static string? NameOf(long id) => id >= 1000 && id < 1000 + Names.Length ? Names[id - 1000] : null;

    /// <summary>Every dataref's value now: the aircraft on its track, the radios as set.</summary>
    Dictionary<string, double> Values()
    {
        var (lat, lon, hdg) = SimTrack.Now(SimTrack.CruiseKt);
        const double mps = SimTrack.CruiseKt * 1852 / 3600, altFt = SimTrack.AltitudeFt;
        // Several values are fixed here: vertical speed is 0, the altimeter setting is 29.92,
        // on-ground is 0, indicated airspeed is the cruise speed less 5, and magnetic heading is
        // the true heading less 3. X-Plane reports each of these from the flight it simulates.
        double[] v =
        [
            lat, lon, altFt * 0.3048, (altFt - SimTrack.GroundFt) * 0.3048, hdg, (hdg - 3 + 360) % 360, hdg, mps,
            SimTrack.CruiseKt - 5, 0, altFt, 29.92, _radios[Com1], _radios[Com1Standby], _radios[Transponder],
            DateTime.UtcNow.TimeOfDay.TotalSeconds, 0,
        ];
        return Names.Zip(v).ToDictionary(p => p.First, p => p.Second);
    }

    /// <summary>One WebSocket client: answers each subscribe, then sends the subscribed values 10 times a second.</summary>
    async Task StreamAsync(WebSocket ws, CancellationToken ct)
    {
        var ids = new ConcurrentDictionary<long, bool>();
        var send = Task.Run(async () =>
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var v = Values();
                var data = ids.Keys.Where(id => NameOf(id) is not null).ToDictionary(id => id.ToString(), id => v[NameOf(id)!]);
                if (data.Count > 0) await SendAsync(ws, new { type = "dataref_update_values", data }, ct);
                await Task.Delay(100, ct);
            }
        }, ct);
        var buffer = new byte[65536];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close) break;
                var m = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count));
                // Any other request type, such as an unsubscribe, gets no reply and has no effect
                // here, whereas X-Plane answers each request with a result message.
                if (m?["type"]?.GetValue<string>() != "dataref_subscribe_values") continue;
                foreach (var d in m["params"]?["datarefs"]?.AsArray() ?? []) ids[d!["id"]!.GetValue<long>()] = true;
                await SendAsync(ws, new { req_id = m["req_id"]?.GetValue<long>(), type = "result", success = true }, ct);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException) { }
        try { await send; } catch { }
    }

    readonly SemaphoreSlim _wsWrite = new(1, 1);
    async Task SendAsync(WebSocket ws, object message, CancellationToken ct)
    {
        await _wsWrite.WaitAsync(ct);
        try { await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, ct); }
        finally { _wsWrite.Release(); }
    }

    /// <summary>RREF: each sender's subscriptions (index -> dataref) at its asked rate; rate 0 ends one.</summary>
    async Task ServeUdpAsync(CancellationToken ct)
    {
        var subs = new ConcurrentDictionary<IPEndPoint, (ConcurrentDictionary<int, string> Refs, int Hz, DateTime Next)>();
        var sender = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(20, ct);
                var v = Values();
                foreach (var (to, s) in subs)
                {
                    if (s.Hz <= 0 || DateTime.UtcNow < s.Next) continue;
                    subs[to] = s with { Next = DateTime.UtcNow.AddSeconds(1.0 / s.Hz) };
                    var refs = s.Refs.ToArray();
                    var packet = new byte[5 + 8 * refs.Length];
                    Encoding.ASCII.GetBytes("RREF,", packet);
                    for (int i = 0; i < refs.Length; i++)
                    {
                        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(5 + 8 * i), refs[i].Key);
                        BinaryPrimitives.WriteSingleLittleEndian(packet.AsSpan(9 + 8 * i), (float)v.GetValueOrDefault(refs[i].Value, double.NaN));
                    }
                    await _udp.SendAsync(packet, to, ct);
                }
            }
        }, ct);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var r = await _udp.ReceiveAsync(ct);
                var b = r.Buffer;
                if (b.Length < 14 || Encoding.ASCII.GetString(b, 0, 4) != "RREF") continue;
                int hz = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(5)), index = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(9));
                int end = Array.IndexOf(b, (byte)0, 13);
                var name = Encoding.ASCII.GetString(b, 13, (end < 0 ? b.Length : end) - 13);
                var s = subs.GetOrAdd(r.RemoteEndPoint, _ => (new(), hz, DateTime.UtcNow));
                if (hz <= 0) s.Refs.TryRemove(index, out _); else s.Refs[index] = name;
                subs[r.RemoteEndPoint] = s with { Hz = hz > 0 ? hz : s.Hz };
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
        try { await sender; } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _udp.Dispose();
        try { await _udpLoop; } catch { }
        await _web.StopAsync();
        await _web.DisposeAsync();
    }
}

/// <summary>The track the simulator stand-ins fly: a clockwise circle of 3 NM around Grenchen (LSZG).</summary>
public static class SimTrack
{
    public const double CenterLat = 47.1816, CenterLon = 7.4172, RadiusNm = 3, AltitudeFt = 3500, GroundFt = 1411, CruiseKt = 100;

    /// <summary>Position and true heading at this moment, at <paramref name="speedKt"/> along the circle.</summary>
    public static (double Lat, double Lon, double HeadingDeg) Now(double speedKt)
    {
        double angle = speedKt * (DateTime.UtcNow - DateTime.UnixEpoch).TotalHours / RadiusNm % (2 * Math.PI);
        double lat = CenterLat + RadiusNm / 60 * Math.Cos(angle);
        double lon = CenterLon + RadiusNm / 60 * Math.Sin(angle) / Math.Cos(CenterLat * Math.PI / 180);
        return (lat, lon, (angle * 180 / Math.PI + 90) % 360);
    }

    /// <summary>The integer after <paramref name="name"/> in the arguments, else the default.</summary>
    public static int Option(string[] args, string name, int fallback)
    {
        int i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var v) ? v : fallback;
    }

    public static async Task UntilCancelledAsync(CancellationToken ct)
    {
        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
    }
}
