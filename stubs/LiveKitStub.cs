// Stand-in for the LiveKit server's Twirp RoomService as LiveKitAdmin calls it (POST /twirp/livekit.RoomService/
// GetParticipant, MutePublishedTrack, ListParticipants, UpdateSubscriptions, RemoveParticipant, DeleteRoom; GET / for
// health), with rooms and participants kept in memory. Admin calls carry a token signed with the API key and secret
// (HS256, roomAdmin for the room), checked when a secret is given. A participant joins with POST /participants
// {"token": "<a participant token DORMETOR issued>"} (or {"room","identity"}), and publishes one microphone track.
// Start: dotnet run --project stubs -- livekit [--port 7880] [--key devkey --secret <secret>]
// DORMETOR: LiveKitApiUrl=http://127.0.0.1:7880, LiveKitApiKey/LiveKitApiSecret = the same key and secret
// (DORMETOR_LIVEKITAPIURL, DORMETOR_LIVEKITAPIKEY, DORMETOR_LIVEKITAPISECRET)
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Stubs;

/// <summary>
/// Keeps rooms and their participants in one in-memory dictionary, locked around each read and
/// change. The /participants route adds participants to it, and the Twirp RoomService routes read
/// and change it after Claims finds a roomAdmin grant for the named room.
/// </summary>
public static class LiveKitStub
{
    public const int DefaultPort = 7880;

    public sealed record Track(string Sid, string Name, string Type = "AUDIO")
    {
        public bool Muted { get; set; }
    }

    public sealed record Participant(string Sid, string Identity, string Name, List<Track> Tracks)
    {
        /// <summary>Track sids of other participants this one is subscribed to; null until set (auto-subscribe).</summary>
        public HashSet<string>? Subscribed { get; set; }
    }

    public static async Task RunAsync(string[] args, CancellationToken ct)
    {
        string? Opt(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var app = await StartAsync(int.Parse(Opt("--port") ?? DefaultPort.ToString()), Opt("--key"), Opt("--secret"));
        Console.WriteLine($"livekit stand-in: {app.Urls.First()}/twirp/livekit.RoomService/…");
        await app.WaitForShutdownAsync(ct);
    }

    /// <summary>The rooms of the stand-in on 127.0.0.1:<paramref name="port"/>; tokens are checked against
    /// <paramref name="key"/> and <paramref name="secret"/> when a secret is given.</summary>
    public static async Task<WebApplication> StartAsync(int port, string? key = null, string? secret = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var rooms = new Dictionary<string, Dictionary<string, Participant>>();
        string Sid(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];
        IResult Twirp(int status, string code, string msg) => Results.Json(new { code, msg }, statusCode: status);
        object View(Participant p) => new
        {
            sid = p.Sid, identity = p.Identity, name = p.Name, state = "ACTIVE",
            tracks = p.Tracks.Select(t => new { sid = t.Sid, type = t.Type, name = t.Name, muted = t.Muted, source = "MICROPHONE" }),
        };

        app.MapGet("/", () => "OK");
        // This join route exists only in the stub; a real LiveKit server admits participants
        // through its WebRTC signalling connection, not a JSON POST.
        app.MapPost("/participants", async (HttpRequest r) =>
        {
            var body = await JsonNode.ParseAsync(r.Body);
            string? room = body?["room"]?.GetValue<string>(), identity = body?["identity"]?.GetValue<string>(), name = body?["name"]?.GetValue<string>();
            if (body?["token"]?.GetValue<string>() is { } token)
            {
                var claims = Claims(token, key, secret);
                if (claims?["video"]?["roomJoin"]?.GetValue<bool>() != true) return Twirp(401, "unauthenticated", "invalid token");
                (room, identity, name) = (claims["video"]?["room"]?.GetValue<string>(), claims["sub"]?.GetValue<string>(), claims["name"]?.GetValue<string>());
            }
            if (string.IsNullOrEmpty(room) || string.IsNullOrEmpty(identity)) return Twirp(400, "invalid_argument", "room and identity are required");
            var p = new Participant(Sid("PA_"), identity, name ?? identity, [new Track(Sid("TR_"), "microphone")]);
            lock (rooms)
            {
                if (!rooms.TryGetValue(room, out var members)) rooms[room] = members = new();
                members[identity] = p;
            }
            return Results.Json(new { room, participant = View(p) });
        });
        app.MapPost("/twirp/livekit.RoomService/{method}", async (HttpRequest r, string method) =>
        {
            var body = await JsonNode.ParseAsync(r.Body) ?? new JsonObject();
            var room = body["room"]?.GetValue<string>() ?? "";
            var identity = body["identity"]?.GetValue<string>() ?? "";
            var auth = r.Headers.Authorization.ToString();
            var claims = auth.StartsWith("Bearer ") ? Claims(auth[7..], key, secret) : null;
            if (claims?["video"]?["roomAdmin"]?.GetValue<bool>() != true || claims["video"]?["room"]?.GetValue<string>() is { } granted && granted != room)
                return Twirp(401, "unauthenticated", "no roomAdmin grant for this room");
            lock (rooms)
            {
                rooms.TryGetValue(room, out var members);
                Participant? p = null;
                if (method is "GetParticipant" or "MutePublishedTrack" or "UpdateSubscriptions" or "RemoveParticipant"
                    && (members is null || !members.TryGetValue(identity, out p)))
                    return Twirp(404, "not_found", "participant not found");
                switch (method)
                {
                    case "GetParticipant": return Results.Json(View(p!));
                    case "ListParticipants":
                        return members is null ? Twirp(404, "not_found", "room not found")
                            : Results.Json(new { participants = members.Values.Select(View) });
                    case "MutePublishedTrack":
                        var track = p!.Tracks.FirstOrDefault(t => t.Sid == body["track_sid"]?.GetValue<string>());
                        if (track is null) return Twirp(404, "not_found", "track not found");
                        track.Muted = body["muted"]?.GetValue<bool>() == true;
                        return Results.Json(new { track = new { sid = track.Sid, type = track.Type, name = track.Name, muted = track.Muted } });
                    case "UpdateSubscriptions":
                        var sids = (body["track_sids"] as JsonArray ?? []).Select(s => s!.GetValue<string>());
                        p!.Subscribed ??= members!.Values.Where(o => o != p).SelectMany(o => o.Tracks.Select(t => t.Sid)).ToHashSet();
                        if (body["subscribe"]?.GetValue<bool>() == true) p.Subscribed.UnionWith(sids);
                        else p.Subscribed.ExceptWith(sids);
                        return Results.Json(new { });
                    case "RemoveParticipant":
                        members!.Remove(identity);
                        return Results.Json(new { });
                    case "DeleteRoom":
                        return rooms.Remove(room) ? Results.Json(new { }) : Twirp(404, "not_found", "room not found");
                    default: return Twirp(404, "bad_route", "no handler for " + method);
                }
            }
        });
        await app.StartAsync();
        return app;
    }

    /// <summary>The claims of an HS256 token: checked for issuer, signature and expiry when a secret is given, else only read.</summary>
    static JsonNode? Claims(string token, string? key, string? secret)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        static byte[] Base64Url(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight((s.Length + 3) / 4 * 4, '='));
        try
        {
            var claims = JsonNode.Parse(Base64Url(parts[1]));
            // With no secret the claims are read unverified, so any well-formed token passes in
            // this stub, unlike a LiveKit server, which always checks the signature against its
            // API secret.
            if (secret is null) return claims;
            var sig = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            var fresh = claims?["exp"]?.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return CryptographicOperations.FixedTimeEquals(sig, Base64Url(parts[2])) && fresh
                && (key is null || claims?["iss"]?.GetValue<string>() == key) ? claims : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException) { return null; }
    }
}
