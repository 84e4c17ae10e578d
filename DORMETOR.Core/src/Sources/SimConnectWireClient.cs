using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;

namespace DORMETOR.Core.Sources;

/// <summary>
/// The SimConnect protocol spoken directly over the simulator's named pipe or TCP port, without
/// SimConnect.dll. Everything is little-endian.
///
/// A request is a 16-byte header (size of the whole packet, protocol version,
/// 0xF0000000 | request id, send id) followed by its fields; strings are fixed 256-byte,
/// nul-padded ANSI fields. Every request gets the next send id, which an EXCEPTION names.
/// An answer is a 12-byte header (size, protocol version, receive id) followed by its payload:
/// 1 EXCEPTION, 2 OPEN, 3 QUIT, 4 EVENT, 8 SIMOBJECT_DATA.
/// </summary>
public sealed class SimConnectWireClient : IDisposable
{
    /// <summary>A handshake layout: the protocol version in every header and the version OPEN announces.</summary>
    public sealed record Protocol(string Name, uint Version, string Alias, uint Major, uint Minor, uint BuildMajor, uint BuildMinor);

    /// <summary>The handshakes tried in turn, newest simulator first.</summary>
    public static readonly Protocol[] Protocols =
    [
        new("MSFS 2024", 6, "MSFS", 12, 0, 0, 0),
        new("MSFS 2020", 5, "HK", 11, 0, 62651, 3),
    ];

    /// <summary>How long OPEN may take to be answered.</summary>
    public static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(5);

    private const uint RequestOpen = 0x01, RequestMapClientEvent = 0x04, RequestTransmitClientEvent = 0x05,
        RequestAddToDataDefinition = 0x0C, RequestDataOnSimObject = 0x0E, RequestSubscribeToSystemEvent = 0x17;
    private const int NameBytes = 256, ReceiveHeaderBytes = 12;
    /// <summary>Bytes of a SIMOBJECT_DATA payload in front of its values (request, object, define, flags, entry, out of, count).</summary>
    private const int SimObjectDataHeaderBytes = 28;

    private readonly Stream _stream;
    private readonly Protocol _protocol;
    /// <summary>Sends come from the receive loop's owner and from caller threads (radio writes).</summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private uint _sendId;

    private SimConnectWireClient(Stream stream, Protocol protocol)
    {
        _stream = stream;
        _protocol = protocol;
    }

    public string ProtocolName => _protocol.Name;

    /// <summary>
    /// Opens the link: "IP:port" when an address is given, else the first endpoint of
    /// <see cref="SimConnectEndpoints.Discover"/> that accepts a connection.
    /// </summary>
    public static async Task<(Stream Stream, SimConnectEndpoint Endpoint)> ConnectAsync(string? address, CancellationToken ct)
    {
        if (address is not null)
        {
            var endpoint = SimConnectEndpoints.FromAddress(address);
            return (await ConnectAsync(endpoint, ct).ConfigureAwait(false), endpoint);
        }
        Exception? last = null;
        foreach (var endpoint in SimConnectEndpoints.Discover(SimConnectEndpoints.ReadMachine()))
        {
            try { return (await ConnectAsync(endpoint, ct).ConfigureAwait(false), endpoint); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { last = ex; }
        }
        throw new IOException("no SimConnect pipe or port answers", last);
    }

    /// <summary>Connects to one endpoint: the named pipe within 1 s, the TCP port within 3 s.</summary>
    public static async Task<Stream> ConnectAsync(SimConnectEndpoint endpoint, CancellationToken ct)
    {
        if (endpoint.IsPipe)
        {
            var pipe = new NamedPipeClientStream(".", endpoint.Address, PipeDirection.InOut, PipeOptions.Asynchronous);
            try { await pipe.ConnectAsync(1000, ct).ConfigureAwait(false); }
            catch { pipe.Dispose(); throw; }
            return pipe;
        }
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try { await socket.ConnectAsync(endpoint.Address, endpoint.Port, timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { socket.Dispose(); throw new TimeoutException($"no answer from {endpoint.Describe()}"); }
        catch { socket.Dispose(); throw; }
        return new NetworkStream(socket, ownsSocket: true);
    }

    /// <summary>
    /// Sends OPEN in the layout of <see cref="Protocols"/>[<paramref name="protocol"/>] and waits for the
    /// OPEN answer. A client and the simulator's application name when answered; (null, "") on an
    /// EXCEPTION, a closed stream or the timeout. The stream is left to the caller when it fails.
    /// </summary>
    public static async Task<(SimConnectWireClient? Client, string AppName)> OpenAsync(Stream stream, int protocol, string appName,
        TimeSpan timeout, CancellationToken ct)
    {
        var p = Protocols[protocol];
        var client = new SimConnectWireClient(stream, p);
        var alias = new byte[4];
        Encoding.ASCII.GetBytes(p.Alias, 0, Math.Min(4, p.Alias.Length), alias, 0);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(timeout);
        try
        {
            await client.SendAsync(RequestOpen, w =>
            {
                w.Write(Name(appName));
                w.Write(0u);
                w.Write(alias);
                w.Write(p.Major); w.Write(p.Minor); w.Write(p.BuildMajor); w.Write(p.BuildMinor);
            }, wait.Token).ConfigureAwait(false);
            while (await client.ReadAsync(wait.Token).ConfigureAwait(false) is { } packet)
            {
                if (packet.Id == 2) return (client, ReadName(packet.Data, 0));
                if (packet.Id is 1 or 3) break;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        catch (IOException) { }
        return (null, "");
    }

    public Task<uint> AddToDataDefinitionAsync(uint defineId, string datumName, string unitsName, uint datumType, CancellationToken ct) =>
        SendAsync(RequestAddToDataDefinition, w =>
        {
            w.Write(defineId); w.Write(Name(datumName)); w.Write(Name(unitsName));
            w.Write(datumType); w.Write(0f /* epsilon */); w.Write(uint.MaxValue /* datum id unused */);
        }, ct);

    public Task<uint> RequestDataOnSimObjectAsync(uint defineId, uint requestId, uint objectId, uint period, uint flags,
        uint origin, uint interval, uint limit, CancellationToken ct) =>
        SendAsync(RequestDataOnSimObject, w =>
        {
            w.Write(requestId); w.Write(defineId); w.Write(objectId); w.Write(period);
            w.Write(flags); w.Write(origin); w.Write(interval); w.Write(limit);
        }, ct);

    public Task<uint> SubscribeToSystemEventAsync(uint eventId, string systemEventName, CancellationToken ct) =>
        SendAsync(RequestSubscribeToSystemEvent, w => { w.Write(eventId); w.Write(Name(systemEventName)); }, ct);

    public Task<uint> MapClientEventToSimEventAsync(uint eventId, string eventName, CancellationToken ct) =>
        SendAsync(RequestMapClientEvent, w => { w.Write(eventId); w.Write(Name(eventName)); }, ct);

    public Task<uint> TransmitClientEventAsync(uint objectId, uint eventId, uint data, uint groupId, uint flags, CancellationToken ct) =>
        SendAsync(RequestTransmitClientEvent, w =>
        {
            w.Write(objectId); w.Write(eventId); w.Write(data); w.Write(groupId); w.Write(flags);
        }, ct);

    /// <summary>The next answer as (receive id, payload after the header); null when the stream has ended.</summary>
    public async Task<(int Id, byte[] Data)?> ReadAsync(CancellationToken ct)
    {
        var header = new byte[ReceiveHeaderBytes];
        try
        {
            await _stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
            int size = (int)U32At(header, 0);
            if (size < ReceiveHeaderBytes || size > 1 << 20) throw new InvalidDataException($"SimConnect packet of {size} bytes");
            var data = new byte[size - ReceiveHeaderBytes];
            await _stream.ReadExactlyAsync(data, ct).ConfigureAwait(false);
            return ((int)U32At(header, 8), data);
        }
        catch (EndOfStreamException) { return null; }
    }

    /// <summary>Copies the FLOAT64 values of a SIMOBJECT_DATA payload; false when it is too short.</summary>
    public static bool ReadSimObjectData(byte[] data, double[] values)
    {
        if (data.Length < SimObjectDataHeaderBytes + 8 * values.Length) return false;
        for (int i = 0; i < values.Length; i++)
            values[i] = BinaryPrimitives.ReadDoubleLittleEndian(data.AsSpan(SimObjectDataHeaderBytes + 8 * i));
        return true;
    }

    public static uint U32At(byte[] data, int offset) =>
        offset + 4 <= data.Length ? BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset)) : 0;

    /// <summary>SIMCONNECT_EXCEPTION names, by code.</summary>
    public static string ExceptionName(uint code) => code < ExceptionNames.Length ? ExceptionNames[code] : "UNKNOWN";

    private static readonly string[] ExceptionNames =
    [
        "NONE", "ERROR", "SIZE_MISMATCH", "UNRECOGNIZED_ID", "UNOPENED", "VERSION_MISMATCH", "TOO_MANY_GROUPS",
        "NAME_UNRECOGNIZED", "TOO_MANY_EVENT_NAMES", "EVENT_ID_DUPLICATE", "TOO_MANY_MAPS", "TOO_MANY_OBJECTS",
        "TOO_MANY_REQUESTS", "WEATHER_INVALID_PORT", "WEATHER_INVALID_METAR", "WEATHER_UNABLE_TO_GET_OBSERVATION",
        "WEATHER_UNABLE_TO_CREATE_STATION", "WEATHER_UNABLE_TO_REMOVE_STATION", "INVALID_DATA_TYPE", "INVALID_DATA_SIZE",
        "DATA_ERROR", "INVALID_ARRAY", "CREATE_OBJECT_FAILED", "LOAD_FLIGHTPLAN_FAILED", "OPERATION_INVALID_FOR_OBJECT_TYPE",
        "ILLEGAL_OPERATION", "ALREADY_SUBSCRIBED", "INVALID_ENUM", "DEFINITION_ERROR", "DUPLICATE_ID", "DATUM_ID",
        "OUT_OF_BOUNDS",
    ];

    /// <summary>Writes one request and returns its send id.</summary>
    private async Task<uint> SendAsync(uint request, Action<BinaryWriter> fields, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            uint sendId = ++_sendId;
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true))
            {
                w.Write(0u); w.Write(_protocol.Version); w.Write(0xF0000000 | request); w.Write(sendId);
                fields(w);
            }
            var packet = ms.ToArray();
            BinaryPrimitives.WriteUInt32LittleEndian(packet, (uint)packet.Length);
            await _stream.WriteAsync(packet, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
            return sendId;
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>A fixed 256-byte, nul-padded ANSI field (cut to 255 characters).</summary>
    private static byte[] Name(string s)
    {
        var b = new byte[NameBytes];
        Encoding.ASCII.GetBytes(s, 0, Math.Min(s.Length, NameBytes - 1), b, 0);
        return b;
    }

    private static string ReadName(byte[] data, int offset)
    {
        int len = Math.Max(0, Math.Min(NameBytes, data.Length - offset));
        int n = Array.IndexOf(data, (byte)0, offset, len);
        return Encoding.ASCII.GetString(data, offset, (n < 0 ? offset + len : n) - offset).Trim();
    }

    public void Dispose()
    {
        try { _stream.Dispose(); } catch { }
        _writeLock.Dispose();
    }
}
