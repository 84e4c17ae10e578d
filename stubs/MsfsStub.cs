// Stand-in for Microsoft Flight Simulator's SimConnect server on its TCP port, not MSFS: answers OPEN,
// keeps the data definitions, sends the user aircraft's data at the asked frame interval, the system
// events "Sim" and "1sec", and applies the client events XPNDR_SET, COM_RADIO_SET_HZ,
// COM_STBY_RADIO_SET_HZ and COM_STBY_RADIO_SWAP, whose values then come back in the data. The aircraft
// flies itself on a circle around Grenchen (SimTrack). Written from the caller: SimConnectWireClient and
// MsfsWireSource in DORMETOR.Core/src/Sources (requests: 16-byte header of size, version,
// 0xF0000000|id, send id; answers: 12-byte header of size, version, receive id).
// Start: dotnet run --project stubs -- msfs [--port 2048]
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DORMETOR.Stubs;

public sealed class MsfsStub : IAsyncDisposable
{
    const double FramesPerSecond = 30;
    readonly TcpListener _listener;
    readonly CancellationTokenSource _stop = new();
    readonly Task _accept;
    // the radios: transponder as BCO16, COM in Hz
    uint _squawkBco16 = 0x7000, _comHz = 120_100_000, _stbyHz = 121_500_000;

    MsfsStub(TcpListener listener)
    {
        _listener = listener;
        _accept = AcceptAsync(_stop.Token);
    }

    /// <summary>The transponder code last set (7000 at start), decoded from BCO16.</summary>
    public int TransponderCode => (int)(((_squawkBco16 >> 12) & 0xF) * 1000 + ((_squawkBco16 >> 8) & 0xF) * 100 + ((_squawkBco16 >> 4) & 0xF) * 10 + (_squawkBco16 & 0xF));

    public static async Task RunAsync(string[] args, CancellationToken ct)
    {
        int port = SimTrack.Option(args, "--port", 2048);
        await using var stub = Start(port);
        Console.WriteLine($"MSFS stand-in: SimConnect on 127.0.0.1:{port} (DORMETOR setting msfsAddress \"127.0.0.1:{port}\")");
        await SimTrack.UntilCancelledAsync(ct);
    }

    public static MsfsStub Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return new MsfsStub(listener);
    }

    async Task AcceptAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(ct);
                _ = Task.Run(() => ServeAsync(client, ct), ct);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    /// <summary>The value of one simulation variable now, in the units DORMETOR asks for.</summary>
    double Variable(string name)
    {
        var (lat, lon, hdg) = SimTrack.Now(SimTrack.CruiseKt);
        return name switch
        {
            "PLANE LATITUDE" => lat, "PLANE LONGITUDE" => lon,
            "PLANE ALTITUDE" or "INDICATED ALTITUDE" => SimTrack.AltitudeFt, "PLANE ALT ABOVE GROUND" => SimTrack.AltitudeFt - SimTrack.GroundFt,
            "PLANE HEADING DEGREES TRUE" or "GPS GROUND TRUE TRACK" => hdg, "PLANE HEADING DEGREES MAGNETIC" => (hdg - 3 + 360) % 360,
            "GROUND VELOCITY" => SimTrack.CruiseKt, "AIRSPEED INDICATED" => SimTrack.CruiseKt - 5,
            "KOHLSMAN SETTING MB:1" => 1013.25, "COM ACTIVE FREQUENCY:1" => _comHz / 1e6, "COM STANDBY FREQUENCY:1" => _stbyHz / 1e6,
            "TRANSPONDER CODE:1" => _squawkBco16, "ZULU TIME" => DateTime.UtcNow.TimeOfDay.TotalSeconds,
            _ => 0, // VERTICAL SPEED, SIM ON GROUND, and what this stand-in does not know
        };
    }

    /// <summary>One SimConnect client: reads requests, and sends its data requests every frame they ask for.</summary>
    async Task ServeAsync(TcpClient tcp, CancellationToken stop)
    {
        using var _ = tcp;
        using var session = CancellationTokenSource.CreateLinkedTokenSource(stop);
        var ct = session.Token;
        var stream = tcp.GetStream();
        var write = new SemaphoreSlim(1, 1);
        uint version = 0;
        var definitions = new Dictionary<uint, List<string>>();
        var requests = new List<(uint Request, uint Define, uint Interval)>();
        var events = new Dictionary<uint, string>();
        var system = new List<(uint Event, string Name)>();

        async Task Send(uint id, Action<BinaryWriter> payload)
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true)) { w.Write(0u); w.Write(version); w.Write(id); payload(w); }
            var packet = ms.ToArray();
            BinaryPrimitives.WriteUInt32LittleEndian(packet, (uint)packet.Length);
            await write.WaitAsync(ct);
            try { await stream.WriteAsync(packet, ct); } finally { write.Release(); }
        }

        var frames = Task.Run(async () =>
        {
            for (long frame = 0; !ct.IsCancellationRequested; frame++)
            {
                await Task.Delay(TimeSpan.FromSeconds(1 / FramesPerSecond), ct);
                (uint Request, uint Define, uint Interval)[] due;
                lock (requests) due = requests.Where(r => frame % (r.Interval + 1) == 0).ToArray();
                foreach (var r in due)
                {
                    List<string> vars;
                    lock (definitions) vars = definitions.GetValueOrDefault(r.Define, []).ToList();
                    // SIMOBJECT_DATA: request, object, define, flags, entry, out of, count, then the FLOAT64 values
                    await Send(8, w => { foreach (var x in new[] { r.Request, 1u, r.Define, 0u, 1u, 1u, (uint)vars.Count }) w.Write(x); foreach (var v in vars) w.Write(Variable(v)); });
                }
                if (frame % (long)FramesPerSecond == 0)
                    foreach (var (ev, name) in Locked(system).Where(s => s.Name.Equals("1sec", StringComparison.OrdinalIgnoreCase)))
                        await Send(4, w => { w.Write(uint.MaxValue); w.Write(ev); w.Write(0u); });
            }
        }, ct);

        try
        {
            var header = new byte[16];
            while (!ct.IsCancellationRequested)
            {
                await stream.ReadExactlyAsync(header, ct);
                int size = BinaryPrimitives.ReadInt32LittleEndian(header);
                var body = new byte[Math.Max(0, size - 16)];
                await stream.ReadExactlyAsync(body, ct);
                version = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
                uint request = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)) & 0x0FFFFFFF, sendId = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
                uint U(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(offset));
                string Name(int offset) { int n = Array.IndexOf(body, (byte)0, offset, 256); return Encoding.ASCII.GetString(body, offset, (n < 0 ? offset + 256 : n) - offset); }
                switch (request)
                {
                    case 0x01: // OPEN: application name, its version, the SimConnect version
                        await Send(2, w => { var name = new byte[256]; Encoding.ASCII.GetBytes("SimConnect stand-in", name); w.Write(name); foreach (var x in new uint[] { 1, 0, 0, 0, 12, 0, 0, 0, 0, 0 }) w.Write(x); });
                        break;
                    case 0x0C: // ADD_TO_DATA_DEFINITION: define, datum, units, type, epsilon, datum id
                        lock (definitions) (definitions.TryGetValue(U(0), out var l) ? l : definitions[U(0)] = []).Add(Name(4));
                        break;
                    case 0x0E: // REQUEST_DATA_ON_SIM_OBJECT: request, define, object, period, flags, origin, interval, limit
                        lock (requests) { requests.RemoveAll(r => r.Request == U(0)); if (U(12) != 0) requests.Add((U(0), U(4), U(24))); }
                        break;
                    case 0x17: // SUBSCRIBE_TO_SYSTEM_EVENT: event, name; a flight is running
                        lock (system) system.Add((U(0), Name(4)));
                        if (Name(4).Equals("Sim", StringComparison.OrdinalIgnoreCase)) await Send(4, w => { w.Write(uint.MaxValue); w.Write(U(0)); w.Write(1u); });
                        break;
                    case 0x04: // MAP_CLIENT_EVENT_TO_SIM_EVENT: event, name
                        events[U(0)] = Name(4);
                        break;
                    case 0x05 when events.TryGetValue(U(4), out var ev): // TRANSMIT_CLIENT_EVENT: object, event, data, group, flags
                        switch (ev)
                        {
                            case "XPNDR_SET": _squawkBco16 = U(8); break;
                            case "COM_RADIO_SET_HZ": _comHz = U(8); break;
                            case "COM_STBY_RADIO_SET_HZ": _stbyHz = U(8); break;
                            case "COM_STBY_RADIO_SWAP": (_comHz, _stbyHz) = (_stbyHz, _comHz); break;
                        }
                        break;
                    default: // EXCEPTION: UNRECOGNIZED_ID for a request or an event this stand-in does not know
                        await Send(1, w => { w.Write(3u); w.Write(sendId); w.Write(request == 0x05 ? 2u : 0u); });
                        break;
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or EndOfStreamException or SocketException) { }
        session.Cancel();
        try { await frames; } catch { }
    }

    static T[] Locked<T>(List<T> list) { lock (list) return list.ToArray(); }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        try { await _accept; } catch { }
    }
}
