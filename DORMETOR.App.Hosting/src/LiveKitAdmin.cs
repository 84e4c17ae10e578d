using DORMETOR.Core.Security;
using DORMETOR.Core.Settings;

namespace DORMETOR.App.Hosting;

/// <summary>
/// The LiveKit media server's Twirp Room Service API, driven by the same API key/secret the
/// backend signs participant tokens with. No LiveKit server SDK exists for .NET, and Room
/// Service is plain HTTP + JSON, so it's spoken directly. Every call is a POST of a small
/// admin token (see <see cref="LiveKitToken.ForRoomAdmin"/>).
/// </summary>
public sealed class LiveKitAdmin
{
    private readonly AppSettings _settings;
    private readonly Microsoft.Extensions.Logging.ILogger _log;

    /// <summary>
    /// HttpClient rejects a Timeout change once it has sent its first request, so set this before
    /// any call is made.
    /// </summary>
    public TimeSpan Timeout
    {
        get => _http.Timeout;
        set => _http.Timeout = value;
    }

    /// <summary>
    /// Only logs when the throttle allows this kind, so a server that stays down does not repeat
    /// the same warning on every call.
    /// </summary>
    private void Warn(string kind, string message, params object[] args)
    {
        if (_throttle.Allow(kind)) _log.LogWarning(message, args);
    }

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly LogThrottle _throttle = new();

    public LiveKitAdmin(AppSettings settings, Microsoft.Extensions.Logging.ILogger log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>The LiveKit URL sent to clients: the configured <c>LiveKitUrl</c> when set,
    /// otherwise the given public URL - minus any trailing slash or <c>/rtc</c> suffix.</summary>
    public static string ClientUrl(AppSettings s, string publicUrl)
    {
        var url = string.IsNullOrWhiteSpace(s.LiveKitUrl) ? publicUrl : s.LiveKitUrl;
        url = url.Trim().TrimEnd('/');
        if (url.EndsWith("/rtc", StringComparison.OrdinalIgnoreCase)) url = url[..^"/rtc".Length];
        return url;
    }

    /// <summary>
    /// Trailing slash removed so joining it with "/twirp/..." or "/" gives a single slash.
    /// </summary>
    private string ApiUrl => _settings.LiveKitApiUrl.Trim().TrimEnd('/');

    // -------------------- operations --------------------

    /// <summary>Mute a participant's unmuted audio track(s) without removing them from the room.
    /// Returns the number of tracks muted.</summary>
    public async Task<int> MuteAsync(string room, string identity, CancellationToken ct = default)
    {
        try
        {
            // One 5-minute token for this room covers GetParticipant and every MutePublishedTrack
            // call in the loop.
            var token = LiveKitToken.ForRoomAdmin(_settings.LiveKitApiKey, _settings.LiveKitApiSecret, room, TimeSpan.FromMinutes(5));
            using var got = await PostAsync("GetParticipant", new { room, identity }, token, ct);
            // Checked before EnsureSuccessStatusCode so an absent participant counts as 0 muted
            // instead of being treated as a failure.
            if (got.StatusCode == System.Net.HttpStatusCode.NotFound) return 0;   // not in the room
            got.EnsureSuccessStatusCode();
            using var doc = System.Text.Json.JsonDocument.Parse(await got.Content.ReadAsStringAsync(ct));
            int n = 0;
            if (doc.RootElement.TryGetProperty("tracks", out var tracks) && tracks.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var t in tracks.EnumerateArray())
                {
                    // ToString rather than GetString because the enum may arrive as a JSON number,
                    // which GetString would reject.
                    var type = t.TryGetProperty("type", out var ty) ? ty.ToString() : "";
                    var sid = t.TryGetProperty("sid", out var si) ? si.GetString() : null;
                    var muted = t.TryGetProperty("muted", out var mu) && mu.ValueKind == System.Text.Json.JsonValueKind.True;
                    // Tracks already muted are skipped, so the count holds only tracks this call
                    // muted.
                    if (sid is null || muted) continue;
                    if (type is "AUDIO" or "0")
                    {
                        using var res = await PostAsync("MutePublishedTrack",
                            new { room, identity, track_sid = sid, muted = true }, token, ct);
                        // A failed track is logged and left out of the count, and the loop
                        // continues with the other tracks.
                        if (res.IsSuccessStatusCode) n++;
                        else _log.LogWarning("LiveKit mute of {Identity}/{Track} in {Room}: HTTP {Status}", identity, sid, room, (int)res.StatusCode);
                    }
                }
            return n;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Warn("mute", "LiveKit mute of {Identity} in {Room} failed: {Error}", identity, room, ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Each current participant in a room and the SIDs of their published AUDIO tracks.
    /// <c>null</c> when the LiveKit API can't be reached - distinct from <see cref="Array.Empty{T}"/>
    /// ("room doesn't exist / nobody in it"), so callers can tell a transient outage from a
    /// genuinely empty room.
    /// </summary>
    public async Task<IReadOnlyList<ParticipantTracks>?> ListParticipantsAsync(string room, CancellationToken ct = default)
    {
        try
        {
            var token = LiveKitToken.ForRoomAdmin(_settings.LiveKitApiKey, _settings.LiveKitApiSecret, room, TimeSpan.FromMinutes(5));
            using var res = await PostAsync("ListParticipants", new { room }, token, ct);
            // A missing room gives an empty list, never null. Null is kept for "could not tell".
            if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return Array.Empty<ParticipantTracks>();  // room gone
            res.EnsureSuccessStatusCode();
            using var doc = System.Text.Json.JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            var list = new List<ParticipantTracks>();
            if (doc.RootElement.TryGetProperty("participants", out var parts) && parts.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var p in parts.EnumerateArray())
                {
                    var identity = p.TryGetProperty("identity", out var id) ? id.GetString() : null;
                    // Participants without an identity are dropped, since they could not be
                    // addressed by later calls.
                    if (string.IsNullOrEmpty(identity)) continue;
                    list.Add(new ParticipantTracks(identity, AudioTrackSids(p)));
                }
            return list;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Warn("list", "LiveKit ListParticipants of {Room} failed: {Error}", room, ex.Message);
            return null;  // unknown - see above
        }
    }

    /// <summary>One participant's published AUDIO track SIDs, from a <c>participant</c> object
    /// (the <c>type</c> enum arrives by name, e.g. <c>"AUDIO"</c>, or by number).</summary>
    private static IReadOnlyList<string> AudioTrackSids(System.Text.Json.JsonElement participant)
    {
        var list = new List<string>();
        // Muted tracks are included here, unlike in MuteAsync, so the list holds every published
        // audio track.
        if (participant.TryGetProperty("tracks", out var tracks) && tracks.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var t in tracks.EnumerateArray())
            {
                var type = t.TryGetProperty("type", out var ty) ? ty.ToString() : "";
                var sid = t.TryGetProperty("sid", out var si) ? si.GetString() : null;
                if (sid is not null && (type == "AUDIO" || type == "0")) list.Add(sid);
            }
        return list;
    }

    /// <summary>One LiveKit participant in a room and the SIDs of their published AUDIO tracks.</summary>
    public sealed record ParticipantTracks(string Identity, IReadOnlyList<string> AudioTrackSids);

    /// <summary>Bulk-subscribe/unsubscribe a participant to the given tracks of other participants
    /// (LiveKit's selective subscription). Failures are logged, not thrown.</summary>
    public async Task<bool> UpdateSubscriptionsAsync(string room, string identity, IReadOnlyList<string> trackSids, bool subscribe, CancellationToken ct = default)
    {
        // An empty set is treated as success and sends no request.
        if (trackSids.Count == 0) return true;
        try
        {
            var token = LiveKitToken.ForRoomAdmin(_settings.LiveKitApiKey, _settings.LiveKitApiSecret, room, TimeSpan.FromMinutes(5));
            using var res = await PostAsync("UpdateSubscriptions",
                new { room, identity, track_sids = trackSids, subscribe }, token, ct);
            if (res.IsSuccessStatusCode)
            {
                _log.LogDebug("LiveKit UpdateSubscriptions {Identity} in {Room}: {Action} {Tracks}",
                    identity, room, subscribe ? "subscribe" : "unsubscribe", string.Join(',', trackSids));
                return true;
            }
            _log.LogWarning("LiveKit UpdateSubscriptions {Identity} in {Room} ({Action} {Count} tracks): HTTP {Status}",
                identity, room, subscribe ? "subscribe" : "unsubscribe", trackSids.Count, (int)res.StatusCode);
            return false;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Warn("subs", "LiveKit UpdateSubscriptions {Identity} in {Room} failed: {Error}", identity, room, ex.Message);
            return false;
        }
    }

    /// <summary>Remove a participant from a room (kick). Idempotent (404 = already absent).</summary>
    public async Task<bool> RemoveParticipantAsync(string room, string identity, CancellationToken ct = default)
    {
        try
        {
            var token = LiveKitToken.ForRoomAdmin(_settings.LiveKitApiKey, _settings.LiveKitApiSecret, room, TimeSpan.FromMinutes(5));
            using var res = await PostAsync("RemoveParticipant", new { room, identity }, token, ct);
            if (res.IsSuccessStatusCode || res.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _log.LogInformation("LiveKit: {Identity} removed from {Room}", identity, room);
                return true;
            }
            _log.LogWarning("LiveKit RemoveParticipant {Identity} in {Room}: HTTP {Status}", identity, room, (int)res.StatusCode);
            return false;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning("LiveKit RemoveParticipant {Identity} in {Room} failed: {Error}", identity, room, ex.Message);
            return false;
        }
    }

    /// <summary>Delete a room, dropping its remaining participants. Idempotent.</summary>
    public async Task<bool> DeleteRoomAsync(string room, CancellationToken ct = default)
    {
        try
        {
            // DeleteRoom is the only call here whose token is made with roomCreate: true.
            var token = LiveKitToken.ForRoomAdmin(_settings.LiveKitApiKey, _settings.LiveKitApiSecret, room, TimeSpan.FromMinutes(5), roomCreate: true);
            using var res = await PostAsync("DeleteRoom", new { room }, token, ct);
            // 404 counts as success, so deleting an already deleted room returns true.
            if (res.IsSuccessStatusCode || res.StatusCode == System.Net.HttpStatusCode.NotFound) return true;
            _log.LogWarning("LiveKit DeleteRoom {Room}: HTTP {Status}", room, (int)res.StatusCode);
            return false;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning("LiveKit DeleteRoom {Room} failed: {Error}", room, ex.Message);
            return false;
        }
    }

    /// <summary>Liveness of the LiveKit API endpoint: the body it returned when reachable and
    /// successful, "HTTP &lt;status&gt;" otherwise, or <c>null</c> when it can't be reached.</summary>
    public async Task<string?> HealthAsync(CancellationToken ct = default)
    {
        try
        {
            // A plain GET of the API root, with no admin token and no Twirp path.
            using var res = await _http.GetAsync(ApiUrl + "/", ct);
            // Example: a 503 gives "HTTP 503". Null is kept for a server that could not be reached
            // at all.
            return res.IsSuccessStatusCode ? (await res.Content.ReadAsStringAsync(ct)).Trim() : "HTTP " + (int)res.StatusCode;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogDebug("LiveKit health: {Error}", ex.Message);
            return null;
        }
    }

    // -------------------- protocol --------------------

    private Task<HttpResponseMessage> PostAsync(string method, object body, string token, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, ApiUrl + "/twirp/livekit.RoomService/" + method)
        {
            Content = System.Net.Http.Json.JsonContent.Create(body)
        };
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // The caller owns the returned response and disposes it.
        return _http.SendAsync(req, ct);
    }
}
