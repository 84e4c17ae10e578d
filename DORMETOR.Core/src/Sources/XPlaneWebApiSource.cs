using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using DORMETOR.Core.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Sources;

/// <summary>
/// Connection to X-Plane 12's embedded Web API: look up the dataref ids (`GET /api/v1/datarefs`),
/// then subscribe to them over a websocket with `dataref_subscribe_values` and apply every
/// `dataref_update_values` message. The ids are looked up again on every connection.
///
/// The COM1 radio and the transponder can also be written, through `PATCH /api/v1/datarefs/{id}/value`.
/// </summary>
/// <remarks>
/// Neither the HTTP requests nor the websocket send an authorization header.
/// </remarks>
public sealed class XPlaneWebApiSource : AircraftSourceBase, IRadioControl
{
    /// <summary>
    /// Replaced as a whole on each connection and read once into a local by WriteAsync, so a write
    /// never mixes ids from two connections.
    /// </summary>
    private volatile Dictionary<long, string>? _ids;
    private readonly string _host;
    private readonly int _port;
    private readonly ILogger _log;
    /// <summary>
    /// The 5 s timeout covers the id lookup and every PATCH. A timeout surfaces as a cancellation
    /// that is not the caller's, so RunAsync reports it through its general message.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly ConcurrentDictionary<string, double> _values = new();

    /// <param name="host">X-Plane's host — usually the local machine.</param>
    /// <param name="port">The Web API port; 8086 is the default.</param>
    public XPlaneWebApiSource(string host = "127.0.0.1", int port = 8086, ILogger? log = null)
    {
        _host = host;
        _port = port;
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>Stable identifier.</summary>
    public override string Id => "xplane-web";

    /// <summary>Name shown in the UI.</summary>
    public override string DisplayName => "X-Plane (Web API)";

    /// <summary>Background loop: connect, discover, stream; on failure say so and try again in 3 s.</summary>
    protected override async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                SetStatus(false, $"connecting to X-Plane at {_host}:{_port}");
                var ids = await ResolveIdsAsync(ct).ConfigureAwait(false);
                // An empty list goes through the retry path instead of opening a websocket
                // subscribed to nothing.
                if (ids.Count == 0)
                    throw new InvalidOperationException("X-Plane returned no datarefs");
                // Set before streaming so WriteAsync can resolve ids as soon as the status turns
                // connected.
                _ids = ids;
                await StreamAsync(ids, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Transport failures get the "nothing answers" text. Anything else, including an
                // HTTP timeout or bad JSON, shows its own message cut to 80 characters.
                SetStatus(false, ex is HttpRequestException or System.Net.Sockets.SocketException
                    ? $"waiting for X-Plane: nothing answers at {_host}:{_port} (X-Plane 12.1.1+ running with the Web API?)"
                    : "waiting for X-Plane (" + Short(ex.Message) + ")");
                _log.LogDebug(ex, "X-Plane web api not reachable");
            }
            // Runs after every pass, also after a normal close, so reconnects are at least 3 s
            // apart.
            await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
        }
    }

    private static string Short(string s) => s.Length <= 80 ? s : s[..80] + "…";

    /// <summary>GET /api/v1/datarefs?filter[name]=a&amp;filter[name]=b… → (dataref id → name).</summary>
    private async Task<Dictionary<long, string>> ResolveIdsAsync(CancellationToken ct)
    {
        // There is one filter[name] per dataref, and EscapeDataString turns each '/' into %2F.
        string filter = string.Join("&", XPlaneDatarefs.All.Select(n => "filter[name]=" + Uri.EscapeDataString(n)));
        string url = $"http://{_host}:{_port}/api/v1/datarefs?{filter}";
        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        return ParseDatarefList(doc.RootElement);
    }

    /// <summary>Decodes the JSON <c>/datarefs?filter[name]=…</c> listing into (dataref id → name).</summary>
    public static Dictionary<long, string> ParseDatarefList(JsonElement root)
    {
        var names = new Dictionary<long, string>();
        // A missing or non-array data yields an empty map, which RunAsync treats as a failure.
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            return names;
        foreach (var item in data.EnumerateArray())
        {
            // Entries without a string name are skipped, and a duplicate id keeps the last name.
            // Datarefs X-Plane does not list get no id, so they are never subscribed and ToState
            // uses its defaults for them.
            if (item.TryGetProperty("id", out var id) && item.TryGetProperty("name", out var name)
                && name.ValueKind == JsonValueKind.String)
                names[id.GetInt64()] = name.GetString()!;
        }
        return names;
    }

    /// <summary>Opens the websocket, subscribes to the ids and applies every update until the socket closes.</summary>
    private async Task StreamAsync(Dictionary<long, string> ids, CancellationToken ct)
    {
        using var ws = new ClientWebSocket();
        // no authorization header is sent.
        await ws.ConnectAsync(new Uri($"ws://{_host}:{_port}/api/v1"), ct).ConfigureAwait(false);

        // @params serializes as "params", which is a C# keyword. req_id stays constant; updates
        // are recognised by their type.
        var req = JsonSerializer.Serialize(new
        {
            req_id = 1,
            type = "dataref_subscribe_values",
            @params = new { datarefs = ids.Keys.Select(id => new { id }).ToArray() },
        });
        await ws.SendAsync(Encoding.UTF8.GetBytes(req), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        // Connected is reported once the subscribe request is sent, before the first update
        // arrives.
        SetStatus(true, $"connected to X-Plane at {_host}:{_port}");

        // Messages larger than 64 KiB arrive over several receives and are joined in sb.
        var buffer = new byte[65536];
        var sb = new StringBuilder();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            sb.Clear();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                // A close frame ends the stream; RunAsync then waits 3 s, looks up the ids again
                // and reconnects.
                if (r.MessageType == WebSocketMessageType.Close) return;
                sb.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
            } while (!r.EndOfMessage);

            // Other message types, such as the reply to the subscribe request, return false and
            // publish nothing.
            if (ApplyMessage(sb.ToString(), ids, _values))
                Publish(XPlaneDatarefs.ToState(_values));
        }
    }

    /// <summary>
    /// Applies a <c>dataref_update_values</c> message to the cache. <c>data</c> maps each id to a
    /// number, a boolean or an array (its first element is used).
    /// </summary>
    public static bool ApplyMessage(string json, Dictionary<long, string> ids, ConcurrentDictionary<string, double> values)
    {
        // Invalid JSON throws, which ends the stream and goes through RunAsync's retry.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("type", out var type) || type.GetString() != "dataref_update_values")
            return false;
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            return false;
        bool any = false;
        foreach (var p in data.EnumerateObject())
        {
            // JSON property names are strings, so the id is parsed. Ids not requested on this
            // connection are ignored.
            if (!long.TryParse(p.Name, out var id) || !ids.TryGetValue(id, out var name))
                continue;
            // Booleans become 1 and 0 so ToState's OnGround test works; an array gives its first
            // number.
            double? value = p.Value.ValueKind switch
            {
                JsonValueKind.Number => p.Value.GetDouble(),
                JsonValueKind.True => 1d,
                JsonValueKind.False => 0d,
                JsonValueKind.Array when p.Value.GetArrayLength() > 0 && p.Value[0].ValueKind == JsonValueKind.Number => p.Value[0].GetDouble(),
                _ => null,
            };
            if (value is double v)
            {
                values[name] = v;
                any = true;
            }
        }
        return any;
    }

    /// <summary>
    /// Runs <see cref="AircraftSourceBase.DisposeAsync"/> and then frees the HttpClient — closing the websocket belongs
    /// to the loop itself.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        // The base disposal runs first, so the HttpClient is freed only after it completes.
        await base.DisposeAsync().ConfigureAwait(false);
        _http.Dispose();
    }

    /// <summary>PATCH /datarefs/{id}/value — writes one value to X-Plane; false when it didn't take (refused, not connected, unknown id).</summary>
    private async Task<bool> WriteAsync(string dataref, int value, CancellationToken ct)
    {
        var ids = _ids;  // ids of the current connection
        if (!IsConnected || ids == null)
            return false;
        // A dataref missing from the current listing cannot be written.
        long id = ids.FirstOrDefault(kv => kv.Value == dataref).Key;
        if (id == 0)   // not found: FirstOrDefault yields key 0
            return false;
        try
        {
            // The body is {"data": value} with an integer value.
            using var content = new StringContent(JsonSerializer.Serialize(new { data = value }), Encoding.UTF8, "application/json");
            using var resp = await _http.PatchAsync($"http://{_host}:{_port}/api/v1/datarefs/{id}/value", content, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("X-Plane refused writing {Dataref}={Value}: {Status}", dataref, value, resp.StatusCode);
                return false;
            }
            _values[dataref] = value;   // confirmed by X-Plane — also reflected in the display before the next websocket update arrives
            _log.LogInformation("X-Plane: {Dataref} = {Value}", dataref, value);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "X-Plane write failed");
            return false;
        }
    }

    /// <inheritdoc />
    public Task<bool> SetTransponderAsync(int code, CancellationToken ct = default)
        => WriteAsync(XPlaneDatarefs.TransponderCode, code, ct);

    /// <summary><inheritdoc /> — <c>swap</c> exchanges the active and standby frequencies first, like the COM swap-button.</summary>
    public async Task<bool> SetCom1Async(double? activeMhz, double? standbyMhz, bool swap, CancellationToken ct = default)
    {
        bool ok = false;
        if (swap)
        {
            // The swap uses the cached kHz values; a missing or zero value counts as unknown.
            double active = _values.TryGetValue(XPlaneDatarefs.Com1ActiveHz833, out var a) ? a : 0;
            double standby = _values.TryGetValue(XPlaneDatarefs.Com1StandbyHz833, out var s) ? s : 0;
            if (active > 0 && standby > 0)   // swap only when both frequencies are known
            {
                // These are two separate requests. When the second fails, ok is false but the
                // first write stays applied.
                bool w1 = await WriteAsync(XPlaneDatarefs.Com1ActiveHz833, (int)standby, ct).ConfigureAwait(false);
                bool w2 = await WriteAsync(XPlaneDatarefs.Com1StandbyHz833, (int)active, ct).ConfigureAwait(false);
                ok = w1 && w2;
            }
        }
        // Standby is written before active, so with swap the explicit values replace the swapped
        // ones; 121.5 MHz is sent as 121500. With |= the result is true when any write succeeds,
        // even if another failed.
        if (standbyMhz is double sb)
            ok |= await WriteAsync(XPlaneDatarefs.Com1StandbyHz833, (int)Math.Round(sb * 1000), ct).ConfigureAwait(false);
        // Active is written last, so it wins over the swap as well.
        if (activeMhz is double act)
            ok |= await WriteAsync(XPlaneDatarefs.Com1ActiveHz833, (int)Math.Round(act * 1000), ct).ConfigureAwait(false);
        return ok;
    }
}
