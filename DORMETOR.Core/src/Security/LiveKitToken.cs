/*
 * Builds and checks HS256 JWT access tokens from an API key, a secret and a grant record.
 * ForParticipant and ForRoomAdmin fill in a VideoGrant and pass it to Create. Create serializes a
 * Payload with the shared Json options, base64url-encodes the fixed header and the payload, and
 * signs "header.payload" with HMAC-SHA256 keyed by the UTF-8 secret. Verify recomputes that
 * signature, and Decode reads the payload segment without checking the signature or the times.
 */
namespace DORMETOR.Core.Security;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Mints LiveKit access tokens (HS256 JWT) with a hand-rolled signer. Claim shape per LiveKit spec:
/// <c>video</c> grant on the JWT root, <c>roomJoin</c>, nbf/exp/jti ids. Verification is a
/// local fixed-time HMAC compare.
/// </summary>
public static class LiveKitToken
{
    /// <summary>
    /// Grant fields left null are dropped from the JSON rather than written as null, so only the
    /// flags a caller sets appear in the token.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>A participant token for the in-call client (voice only).</summary>
    public static string ForParticipant(string apiKey, string apiSecret, string room,
        string identity, string name, TimeSpan ttl, DateTime? nowUtc = null,
        bool canPublish = true, bool canSubscribe = true) =>
        Create(apiKey, apiSecret, identity, name,
            new VideoGrant(Room: room, RoomJoin: true, CanPublish: canPublish,
                CanSubscribe: canSubscribe, CanPublishData: false,
                CanPublishSources: canPublish ? MicrophoneOnly : null),
            ttl, nowUtc);

    /// <summary>A server-admin token.</summary>
    public static string ForRoomAdmin(string apiKey, string apiSecret, string room,
        TimeSpan ttl, DateTime? nowUtc = null, bool roomCreate = false) =>
        Create(apiKey, apiSecret, "dormetor-server", null,
            new VideoGrant(Room: room, RoomAdmin: true, RoomCreate: roomCreate ? true : null),
            ttl, nowUtc);

    /// <summary>Microphone only — never camera.</summary>
    public static readonly IReadOnlyList<string> MicrophoneOnly = ["microphone"];

    public static string Create(string apiKey, string apiSecret, string identity, string? name,
        VideoGrant grant, TimeSpan ttl, DateTime? nowUtc = null)
    {
        // Rejects a key or secret that is null, empty or all whitespace before any encoding is
        // done.
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecret))
        {
            throw new InvalidOperationException("LiveKit API key and secret are required");
        }
        // nbf is this Unix second, and exp adds the TTL in whole seconds with a floor of 1. A TTL
        // of 90.7 s gives exp = nbf + 90, and a zero or negative TTL gives exp = nbf + 1.
        var now = new DateTimeOffset(nowUtc ?? DateTime.UtcNow).ToUnixTimeSeconds();
        var header = Base64Url(System.Text.Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        // jti is the first 16 of the 32 hex digits of a fresh GUID, so each call yields a
        // different token even with identical inputs.
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(
            new Payload(apiKey, identity, now, now + (long)Math.Max(1, ttl.TotalSeconds),
                Guid.NewGuid().ToString("N")[..16], name, grant), Json));
        var signingInput = header + "." + payload;
        // The signing input is made only of base64url characters and a dot, so its ASCII bytes
        // match its UTF-8 bytes.
        var sig = Base64Url(System.Security.Cryptography.HMACSHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(apiSecret),
            System.Text.Encoding.ASCII.GetBytes(signingInput)));
        return signingInput + "." + sig;
    }

    /// <summary>
    /// Verify a token's signature (expiry is not checked here).
    /// </summary>
    public static bool Verify(string token, string apiSecret)
    {
        var parts = token.Split('.');
        // A token without exactly two dots fails here instead of throwing on a missing segment.
        if (parts.Length != 3)
        {
            return false;
        }
        var expected = Base64Url(System.Security.Cryptography.HMACSHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(apiSecret),
            System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
        // Compares the encoded signature strings. FixedTimeEquals returns false when their lengths
        // differ.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(expected),
            System.Text.Encoding.ASCII.GetBytes(parts[2]));
    }

    /// <summary>Parse a token's claims (room name and identity live here).</summary>
    public static JsonDocument Decode(string token) =>
        JsonDocument.Parse(FromBase64Url(token.Split('.')[1]));

    /// <summary>
    /// Turns standard Base64 into the URL-safe form by dropping padding and swapping characters:
    /// bytes FB FF encode as "+/8=", which becomes "-_8".
    /// </summary>
    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that Base64Url stripped. A length of 6 gets (4 - 2) % 4 = 2 '='
        // characters, and a length of 8 gets none.
        return Convert.FromBase64String(t.PadRight(t.Length + (4 - t.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Maps to the "video" claim. A member set to false, such as CanPublishData in participant
    /// tokens, is still written, unlike one left null.
    /// </summary>
    public sealed record VideoGrant(
        [property: JsonPropertyName("room")] string Room,
        [property: JsonPropertyName("roomJoin")] bool? RoomJoin = null,
        [property: JsonPropertyName("canPublish")] bool? CanPublish = null,
        [property: JsonPropertyName("canSubscribe")] bool? CanSubscribe = null,
        [property: JsonPropertyName("canPublishData")] bool? CanPublishData = null,
        [property: JsonPropertyName("roomAdmin")] bool? RoomAdmin = null,
        [property: JsonPropertyName("canPublishSources")] IReadOnlyList<string>? CanPublishSources = null,
        [property: JsonPropertyName("roomCreate")] bool? RoomCreate = null);

    /// <summary>
    /// iss carries the API key and sub the identity. A null name is omitted from the JSON.
    /// </summary>
    private sealed record Payload(
        [property: JsonPropertyName("iss")] string Iss,
        [property: JsonPropertyName("sub")] string? Sub,
        [property: JsonPropertyName("nbf")] long Nbf,
        [property: JsonPropertyName("exp")] long Exp,
        [property: JsonPropertyName("jti")] string Jti,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("video")] VideoGrant Video);
}
