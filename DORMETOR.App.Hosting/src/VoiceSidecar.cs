using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using DORMETOR.Core.Ai;
using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Hosting;

/// <summary>
/// HTTP client of the voice sidecar, the program that renders the AI's transmissions (Deepgram
/// Aura-2, or Piper) and publishes them into the LiveKit room as <c>ai:unit:*</c> and
/// <c>ai:atis:*</c>. Every call is a POST of camelCase JSON to <c>{BaseUrl}/{path}</c>: <c>say</c>,
/// <c>prepare</c>, <c>unprepare</c>, <c>cancel</c>, <c>carrier</c>, <c>atis</c>, <c>atis/stop</c>,
/// <c>room/drop</c>, <c>reset</c>; <c>GET health</c>. A sidecar that cannot be reached, or answers
/// with an error, gives null / false / 0: the voice is lost, never the call that wanted it.
/// </summary>
public sealed class VoiceSidecar
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly ILogger _log;
    private readonly LogThrottle _throttle = new();

    /// <summary>A blank URL switches the voice off.</summary>
    public VoiceSidecar(string? baseUrl, ILogger log, HttpClient? http = null)
    {
        BaseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        _log = log;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public string BaseUrl { get; }
    public bool Enabled => BaseUrl.Length > 0;

    /// <summary>The engine a room asks for ("aura" or "piper") and its voice assembly.</summary>
    public sealed record VoiceOptions(string Engine, string Assembly);

    /// <summary>One rendered transmission: its clip id and timings, what the engine billed and whether
    /// it fell back (e.g. Aura-2 unavailable → Piper).</summary>
    public sealed record SayResult
    {
        public string Id { get; init; } = "";
        public int DurationMs { get; init; }
        public int? RenderMs { get; init; }
        public int PlayedMs { get; init; }
        public bool Prepared { get; init; }
        public bool Cached { get; init; }
        public string Engine { get; init; } = "piper";
        public long Chars { get; init; }
        public int SegmentsRendered { get; init; }
        public int SegmentsCached { get; init; }
        public string? Fallback { get; init; }
    }

    /// <summary>The sidecar's state: its boot id (a new one means it restarted) and its segment cache.</summary>
    public sealed record Health
    {
        public bool Ok { get; init; }
        public string? BootId { get; init; }
        public int SegmentFiles { get; init; }
        public long SegmentHits { get; init; }
        public long SegmentMisses { get; init; }
        public double SegmentHitRate { get; init; }
    }

    public async Task<Health?> HealthAsync(CancellationToken ct = default)
    {
        if (!Enabled) return null;
        try { return await _http.GetFromJsonAsync<Health>(BaseUrl + "/health", Json, ct); }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { Warn("health", e); return null; }
    }

    public Task<SayResult?> SayAsync(string roomId, string unitKey, string text, VoicePersona persona, SpokenSpeed speed,
        VoiceOptions? options = null, CancellationToken ct = default, int? rf = null, string? id = null, double? freq = null,
        string? prepared = null)
        => PostAsync<SayResult>("say", new
        {
            room = roomId, unit = unitKey, text, persona, speed = Spoken.SpeedName(speed),
            engine = options?.Engine, assembly = options?.Assembly, rf, id, freq = Mhz(freq), prepared,
        }, ct);

    public Task PrepareAsync(string roomId, string unitKey, string prepareId, string text, VoicePersona persona,
        SpokenSpeed speed, VoiceOptions? options, CancellationToken ct = default)
        => PostAsync<JsonElement>("prepare", new
        {
            room = roomId, unit = unitKey, id = prepareId, text, persona, speed = Spoken.SpeedName(speed),
            engine = options?.Engine, assembly = options?.Assembly,
        }, ct);

    /// <summary>Drops a prepared transmission; the characters it had rendered, or 0.</summary>
    public async Task<int> UnprepareAsync(string roomId, string prepareId, CancellationToken ct = default)
        => await PostAsync<JsonElement>("unprepare", new { room = roomId, id = prepareId }, ct) is { ValueKind: JsonValueKind.Object } r
           && r.TryGetProperty("chars", out var chars) && chars.TryGetInt32(out var n) ? n : 0;

    public async Task<bool> CancelAsync(string roomId, string unitKey, string id, CancellationToken ct = default)
        => await OkAsync("cancel", new { room = roomId, unit = unitKey, id }, ct);

    /// <summary>A pilot's carrier on or off; a null frequency is heard by the whole room (party line).</summary>
    public async Task<bool> CarrierAsync(string roomId, string stationKey, double? freq, bool on, CancellationToken ct = default)
        => await OkAsync("carrier", new { room = roomId, station = stationKey, freq = Mhz(freq), on }, ct);

    /// <summary>Starts or replaces an aerodrome's ATIS loop.</summary>
    public Task<SayResult?> AtisSpeakAsync(string roomId, string icao, string text, VoicePersona persona, string? version,
        VoiceOptions? options, CancellationToken ct = default)
        => PostAsync<SayResult>("atis", new
        {
            room = roomId, icao, text, persona, version, engine = options?.Engine, assembly = options?.Assembly,
        }, ct);

    public Task StopAtisAsync(string roomId, string icao, CancellationToken ct = default)
        => OkAsync("atis/stop", new { room = roomId, icao }, ct);

    /// <summary>Forgets every loop and participant of a previous app process.</summary>
    public Task<bool> ResetAsync(CancellationToken ct = default) => OkAsync("reset", new { }, ct);

    public Task DropRoomAsync(string roomId) => OkAsync("room/drop", new { room = roomId }, default);

    /// <summary>Frequencies go as text with three decimals, the way the rooms name them ("118.100").</summary>
    private static string? Mhz(double? freq) => freq?.ToString("0.000", CultureInfo.InvariantCulture);

    private async Task<bool> OkAsync(string path, object body, CancellationToken ct)
    {
        using var r = await SendAsync(path, body, ct);
        return r is { IsSuccessStatusCode: true };
    }

    private async Task<T?> PostAsync<T>(string path, object body, CancellationToken ct)
    {
        using var r = await SendAsync(path, body, ct);
        if (r is not { IsSuccessStatusCode: true }) return default;
        try { return await r.Content.ReadFromJsonAsync<T>(Json, ct); }
        catch (JsonException e) { Warn(path, e); return default; }
    }

    private async Task<HttpResponseMessage?> SendAsync(string path, object body, CancellationToken ct)
    {
        if (!Enabled) return null;
        try
        {
            var r = await _http.PostAsJsonAsync(BaseUrl + "/" + path, body, Json, ct);
            if (!r.IsSuccessStatusCode && _throttle.Allow(path))
                _log.LogWarning("voice sidecar {Path}: HTTP {Status}", path, (int)r.StatusCode);
            return r;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { Warn(path, e); return null; }
    }

    private void Warn(string path, Exception e)
    {
        if (_throttle.Allow(path)) _log.LogWarning("voice sidecar {Path} failed: {Error}", path, e.Message);
    }
}
