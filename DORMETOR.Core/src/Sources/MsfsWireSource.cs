/*
 * Provides the same aircraft data and radio commands as MsfsSimConnectSource, but speaks
 * SimConnect over a stream through SimConnectWireClient instead of loading SimConnect.dll.
 * RunAsync connects, tries the protocol layouts on fresh connections until one answers OPEN,
 * registers the shared Variables, system events and client events, and records each request's send
 * id in _sent. It then publishes the client in _client and runs ReceiveAsync until the link ends,
 * decoding packets with MsfsSimConnectSource.ToState and naming exceptions from _sent. Radio calls
 * transmit at once on the caller's thread through _client.
 */
using System.Collections.Concurrent;
using DORMETOR.Core.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Sources;

/// <summary>
/// Microsoft Flight Simulator through the built-in SimConnect client (SimConnectWireClient): the
/// simulator's own named pipe or its port, speaking the protocol directly, without
/// SimConnect.dll. An address given to the constructor points at a remote simulator.
/// </summary>
public sealed class MsfsWireSource : AircraftSourceBase, IRadioControl
{
    /// <summary>
    /// Appears in status texts and the link description.
    /// </summary>
    public const string LinkName = "built-in SimConnect client";

    /// <summary>SimConnect client event ids (TransmitClientEvent), same as MsfsSimConnectSource.</summary>
    private const uint EvXpndrSet = 10, EvComSetHz = 11, EvComStbySetHz = 12, EvComSwap = 13;

    private readonly string? _address;
    private readonly ILogger _log;
    /// <summary>
    /// Set by RunAsync and read by callers' threads in SendAsync; non-null only from registration's
    /// end until the session's finally.
    /// </summary>
    private volatile SimConnectWireClient? _client;
    /// <summary>
    /// The last failure logged at Information; cleared after a successful handshake.
    /// </summary>
    private string? _lastFailure;
    /// <summary>
    /// Send id to description, so exception packets can name what failed; locked because SendAsync
    /// writes from callers' threads while the session reads it.
    /// </summary>
    private readonly Dictionary<uint, string> _sent = new();

    public MsfsWireSource(string? address = null, ILogger? log = null)
    {
        _address = string.IsNullOrWhiteSpace(address) ? null : address;
        _log = log ?? NullLogger.Instance;
    }

    public override string Id => "msfs-wire";
    public override string DisplayName => "MSFS 2024 (SimConnect, built-in SimConnect client)";

    // ---------- Transponder and COM1, through SimConnect client events ----------

    public async Task<bool> SetTransponderAsync(int code, CancellationToken ct = default) =>
        await SendAsync(EvXpndrSet, MsfsSimConnectSource.EncodeBco16(code), $"squawk {code:D4}", ct).ConfigureAwait(false);

    /// <summary>
    /// Unlike the DLL source, each event is awaited before the next, in the order swap, standby,
    /// active; true if any was transmitted.
    /// </summary>
    public async Task<bool> SetCom1Async(double? activeMhz, double? standbyMhz, bool swap, CancellationToken ct = default)
    {
        bool sent = false;
        if (swap) sent |= await SendAsync(EvComSwap, 0, "COM1 swap", ct).ConfigureAwait(false);
        if (standbyMhz is { } standby) sent |= await SendAsync(EvComStbySetHz, (uint)Math.Round(standby * 1_000_000), $"COM1 standby {standby:F3}", ct).ConfigureAwait(false);
        if (activeMhz is { } active) sent |= await SendAsync(EvComSetHz, (uint)Math.Round(active * 1_000_000), $"COM1 {active:F3}", ct).ConfigureAwait(false);
        return sent;
    }

    private async Task<bool> SendAsync(uint ev, uint data, string what, CancellationToken ct)
    {
        var client = _client;
        // Both the published client and the connected status are required, so a session still
        // registering or showing no flight refuses commands.
        if (client is null || !IsConnected) return false; // when the simulator is down there is nothing to transmit to
        try
        {
            // The returned send id is recorded so a later exception packet names this command.
            uint id = await client.TransmitClientEventAsync(0, ev, data, 1 /* Main event group */, 16 /* id is a priority */, ct).ConfigureAwait(false);
            lock (_sent) _sent[id] = what;
            _log.LogInformation("MSFS: {What}", what);
            return true;
        }
        catch (Exception ex)
        {
            // A failed send is only logged; the session keeps running.
            _log.LogWarning(ex, "MSFS: {What} not sent", what);
            return false;
        }
    }

    protected override async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            SimConnectWireClient? client = null;
            try
            {
                SetStatus(false, _address is null
                    ? "waiting for Microsoft Flight Simulator (built-in SimConnect client: looking for its named pipe or port)"
                    : $"connecting to Microsoft Flight Simulator at {_address} ({LinkName})");

                Stream stream;
                SimConnectEndpoint endpoint;
                // With no address the client searches locally; the endpoint is kept for the
                // reconnects below.
                try { (stream, endpoint) = await SimConnectWireClient.ConnectAsync(_address, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // Without an address any failure is reported as the simulator not running; an
                    // explicit address shows the error text.
                    string reason = _address is null ? "not running (no SimConnect pipe or port answers)" : Short(ex.Message);
                    SetStatus(false, $"waiting for Microsoft Flight Simulator: {reason} ({LinkName})");
                    LogFailureOnce("MSFS not reachable: " + ex.Message);
                    await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
                    continue;
                }

                // Each protocol layout is tried in turn on a fresh connection until one answers OPEN.
                string appName = "";
                // The index selects the protocol layout; the loop stops at the first client that
                // opens.
                for (int i = 0; i < SimConnectWireClient.Protocols.Length && client is null; i++)
                {
                    // The first attempt reuses the stream from the initial connect; later ones
                    // reconnect to the same endpoint.
                    if (i > 0) stream = await SimConnectWireClient.ConnectAsync(endpoint, ct).ConfigureAwait(false);
                    (client, appName) = await SimConnectWireClient.OpenAsync(stream, i, "DORMETOR", SimConnectWireClient.OpenTimeout, ct).ConfigureAwait(false);
                    if (client is null)
                    {
                        // Errors while disposing a stream that is being abandoned are ignored.
                        try { stream.Dispose(); } catch { }
                        _log.LogDebug("SimConnect: no OPEN answer for the {Protocol} handshake on {Endpoint}", SimConnectWireClient.Protocols[i].Name, endpoint.Describe());
                    }
                }
                if (client is null)
                {
                    // Waits 5 s before the next attempt, longer than other failures.
                    SetStatus(false, "Microsoft Flight Simulator at " + endpoint.Describe() + " did not answer the SimConnect handshake (unknown version?)");
                    LogFailureOnce("MSFS at " + endpoint.Describe() + " did not answer the SimConnect handshake (MSFS 2024 nor 2020)");
                    await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                    continue;
                }
                // The next failure is logged at Information again.
                _lastFailure = null;
                string link = LinkName + " over " + endpoint.Describe();
                _log.LogInformation("SimConnect open ({Protocol} handshake): {App}, {Link}, found via {Origin}", client.ProtocolName, appName, link, endpoint.Origin);

                // Ids from an earlier session must not name this session's exceptions.
                lock (_sent) _sent.Clear();
                foreach (var (name, unit) in MsfsSimConnectSource.Variables)
                {
                    uint id = await client.AddToDataDefinitionAsync(DefineId, name, unit, 4 /* FLOAT64 */, ct).ConfigureAwait(false);
                    lock (_sent) _sent[id] = $"variable {name} ({unit})";
                }
                // Asks for the user aircraft's data on every simulation frame, under the
                // definition built above.
                uint sendId = await client.RequestDataOnSimObjectAsync(DefineId, RequestId, 0 /* user aircraft */, 3 /* every sim frame */, 0, 0, 4, 0, ct).ConfigureAwait(false);
                Remember(sendId, "data request");
                sendId = await client.SubscribeToSystemEventAsync(EventSim, "Sim", ct).ConfigureAwait(false);
                Remember(sendId, "system event Sim");
                sendId = await client.SubscribeToSystemEventAsync(EventSecond, "1sec", ct).ConfigureAwait(false);
                Remember(sendId, "system event 1sec");
                foreach (var (id, name) in Events)
                {
                    sendId = await client.MapClientEventToSimEventAsync(id, name, ct).ConfigureAwait(false);
                    Remember(sendId, "client event " + name);
                }

                // The client is published only after every registration, so SendAsync never
                // transmits before the client events are mapped.
                _client = client;
                string appLabel = appName.Length > 0 ? appName : client.ProtocolName;
                SetStatus(true, $"connected to {appLabel} ({link})");

                await ReceiveAsync(client, appLabel, link, ct).ConfigureAwait(false);

                stream = null!;
                endpoint = null!;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                SetStatus(false, $"waiting for Microsoft Flight Simulator ({Short(ex.Message)}; {LinkName})");
                _log.LogInformation("SimConnect session ended: {Why}", ex.Message);
                _log.LogDebug(ex, "SimConnect wire session ended");
            }
            finally
            {
                // Cleared before disposal so later sends see null and return false.
                _client = null;
                client?.Dispose();
            }
            // Three seconds between sessions; the delay throws on cancellation, ending RunAsync.
            await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
            client = null;
        }
    }

    private void Remember(uint sendId, string what)
    {
        lock (_sent) _sent[sendId] = what;
    }

    /// <summary>
    /// The same warning every three seconds fills a log: print a reason once, then drop to debug
    /// until it changes.
    /// </summary>
    private void LogFailureOnce(string message)
    {
        // A repeated message goes to debug only; a different one is logged once and remembered.
        if (message == _lastFailure) { _log.LogDebug("{Message}", message); return; }
        _lastFailure = message;
        _log.LogInformation("{Message} (retrying every few seconds, logged once)", message);
    }

    private async Task ReceiveAsync(SimConnectWireClient client, string appName, string link, CancellationToken ct)
    {
        double[] values = new double[MsfsSimConnectSource.Variables.Length];
        while (!ct.IsCancellationRequested)
        {
            // A new linked source per packet restarts the 30 s limit after each packet that
            // arrives.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(30)); // no answer for 30 s over a live link: treat it as gone
            (int Id, byte[] Data)? packet;
            try { packet = await client.ReadAsync(cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new InvalidOperationException("no answer from SimConnect for 30 s"); }
            // A null packet means the stream ended; breaking returns to RunAsync, which
            // reconnects.
            if (packet is null) { SetStatus(false, $"the simulator closed the connection; waiting for it to come back ({LinkName})"); _log.LogInformation("SimConnect: the simulator closed the connection"); break; }
            var (id, data) = packet.Value;

            switch (id)
            {
                case 3: // QUIT
                    SetStatus(false, $"the simulator was closed; waiting for it to come back ({LinkName})");
                    _log.LogInformation("SimConnect: QUIT received, the simulator was closed");
                    return;

                case 1: // EXCEPTION
                    {
                        // The payload here starts after the header: exception code, send id and
                        // parameter index at offsets 0, 4 and 8.
                        uint exception = SimConnectWireClient.U32At(data, 0), sendId = SimConnectWireClient.U32At(data, 4), index = SimConnectWireClient.U32At(data, 8);
                        string what;
                        lock (_sent) what = _sent.TryGetValue(sendId, out var w) ? w : "packet " + sendId;
                        _log.LogWarning("SimConnect exception {Name} ({Code}) on {What}, parameter {Index}", SimConnectWireClient.ExceptionName(exception), exception, what, index);
                        break;
                    }

                case 4: // EVENT
                    {
                        // Event id at offset 4, flags at 8; only the Sim event changes the status.
                        uint eventId = SimConnectWireClient.U32At(data, 4), flags = SimConnectWireClient.U32At(data, 8);
                        if (eventId == EventSim)
                        {
                            bool running = flags != 0;
                            SetStatus(running, running
                                ? $"connected to {appName} ({link})"
                                : $"connected to {appName} ({link}): no flight running (main menu or loading)");
                        }
                        break;
                    }

                case 8: // SIMOBJECT_DATA
                    // The first field must equal DefineId (1); a packet ReadSimObjectData rejects
                    // is skipped.
                    if (SimConnectWireClient.U32At(data, 0) == DefineId && SimConnectWireClient.ReadSimObjectData(data, values))
                    {
                        if (!IsConnected) SetStatus(true, $"connected to {appName} ({link})");
                        Publish(MsfsSimConnectSource.ToState(values));
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Caps status texts at 90 characters plus an ellipsis.
    /// </summary>
    private static string Short(string s) => s.Length <= 90 ? s : s[..90] + "…";

    // Data definition, data request and system event ids.
    private const uint DefineId = 1, RequestId = 1, EventSim = 1, EventSecond = 2;

    /// <summary>
    /// The same ids SendAsync transmits, so mapping and transmission agree.
    /// </summary>
    private static readonly (uint Id, string Name)[] Events =
    {
        (EvXpndrSet, "XPNDR_SET"),
        (EvComSetHz, "COM_RADIO_SET_HZ"),
        (EvComStbySetHz, "COM_STBY_RADIO_SET_HZ"),
        (EvComSwap, "COM_STBY_RADIO_SWAP"),
    };
}
