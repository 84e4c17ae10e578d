using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;

namespace DORMETOR.App.Hosting;

/// <summary>
/// Small fixed-window rate limiter + bad-login lockout, all in memory. Everything is bounded and
/// pruned — an unbounded map is itself a denial of service.
///
/// The client address is the connection's remote address; <see cref="AddressOf"/> can opt into
/// <c>X-Forwarded-For</c> for deployments behind something that sets it.
/// </summary>
public sealed class RateLimiter
{
    /// <summary>
    /// The lockout window. <see cref="MaxFailures"/> wrong codes within this span and the address
    /// (or the session) is shut out for this long.
    /// </summary>
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(5);

    private readonly ConcurrentDictionary<string, Window> _windows = new();
    private readonly ConcurrentDictionary<string, Failures> _failures = new();

    // Open /ws/live sockets per address.
    private readonly ConcurrentDictionary<string, int> _open = new();

    /// <summary>
    /// Every window and lockout reads time through this, so replacing it shifts all of them
    /// together.
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>Bound on retained entries — above it, the next call prunes expired ones.</summary>
    public const int MaxEntries = 20_000;

    /// <summary>Attempts per key per minute at a code gate.</summary>
    public const int AttemptsPerMinute = 10;

    /// <summary>Bucket for session code checks.</summary>
    public const string CodeBucket = "code";

    /// <summary>Bucket for room creation.</summary>
    public const string RoomBucket = "room";

    /// <summary>Rooms one address may hold.</summary>
    public const int MaxRoomsPerAddress = 10;

    /// <summary>Wrong codes before a lockout.</summary>
    public const int MaxFailures = 5;

    /// <summary>New sessions per address per minute.</summary>
    public const int SessionsPerMinute = 30;

    /// <summary>Socket opens per address per minute.</summary>
    public const int SocketsPerMinute = 60;

    /// <summary>Sockets one address may hold open at once.</summary>
    public const int MaxOpenSocketsPerAddress = 60;

    private sealed class Window
    {
        public DateTime Start;
        public int Count;
    }

    private sealed class Failures
    {
        public int Count;
        public DateTime Last;
        public DateTime? LockedUntil;
    }

    /// <summary>Record a request against <paramref name="key"/>'s window; false once it is over <paramref name="max"/>.</summary>
    public bool Allow(string key, int max, TimeSpan window)
    {
        var now = Clock();
        // Pruning is triggered by the entry count, not by a timer. It sweeps both maps and uses
        // this call's window as the expiry for window entries.
        if (_windows.Count > MaxEntries)
            Prune(now, window);

        // The lock on the stored Window instance serializes reset and count for one key.
        var w = _windows.GetOrAdd(key, _ => new Window { Start = now });
        lock (w)
        {
            // Fixed window: with max 10 per minute, ten calls between 0:00 and 0:59 pass and the
            // eleventh is refused. The first call at 1:00 or later starts a fresh count.
            if (now - w.Start >= window)
            {
                w.Start = now;
                w.Count = 0;
            }

            // A refused call is not counted, so Count never exceeds max.
            if (w.Count >= max)
                return false;
            w.Count++;
            return true;
        }
    }

    /// <summary>Seconds until <paramref name="key"/> is out of lockout, or 0 if it is not locked out.</summary>
    public double LockedFor(string key)
    {
        if (!_failures.TryGetValue(key, out var f))
            return 0;
        // Rounded up, so 2.1 seconds left reports as 3.
        lock (f)
            return f.LockedUntil is { } until && until > Clock()
                ? Math.Ceiling((until - Clock()).TotalSeconds)
                : 0;
    }

    /// <summary>
    /// Record a wrong code against <paramref name="key"/>. True when that failure tipped it into
    /// lockout (<paramref name="maxFailures"/> wrong codes within <paramref name="lockout"/>).
    /// </summary>
    public bool RecordFailure(string key, int maxFailures = MaxFailures, TimeSpan? lockout = null)
    {
        var now = Clock();
        // This span does two jobs: it is the largest gap between failures that keeps the count
        // going, and it is the length of the lockout.
        var lockout_ = lockout ?? Lockout;
        // Failure entries are always pruned against the default Lockout, whatever lockout the
        // caller passed.
        if (_failures.Count > MaxEntries)
            Prune(now, Lockout);

        var f = _failures.GetOrAdd(key, _ => new Failures());
        lock (f)
        {
            // An expired lockout is cleared here, on the next failure, not when it runs out.
            if (f.LockedUntil is { } until && until <= now)
            {
                f.LockedUntil = null;
                f.Count = 0;
            }

            // The count resets only when the gap since the previous failure exceeds the span. Five
            // failures four minutes apart still lock out.
            if (now - f.Last > lockout_)
                f.Count = 0;
            f.Count++;
            f.Last = now;
            if (f.Count < maxFailures)
                return false;
            // The count restarts at zero, so after the lockout lifts the key gets a full
            // maxFailures again. Failures recorded while still locked can lock it again and push
            // LockedUntil out.
            f.LockedUntil = now + lockout_;
            f.Count = 0;
            return true;
        }
    }

    /// <summary>A correct code clears the counter.</summary>
    public void RecordSuccess(string key) => _failures.TryRemove(key, out _);

    /// <summary>Reserve a socket for <paramref name="address"/>. False when that address already holds <paramref name="max"/>.</summary>
    public bool OpenSocket(string address, int max = MaxOpenSocketsPerAddress)
    {
        var ok = true;
        // A new address is added at 1 without consulting max.
        _open.AddOrUpdate(address, 1, (_, n) =>
        {
            if (n >= max)
            {
                ok = false;
                return n;
            }

            return n + 1;
        });
        return ok;
    }

    /// <summary>Settle a socket reserved by <see cref="OpenSocket"/>.</summary>
    public void CloseSocket(string address)
    {
        // A close with no matching open floors at 0 instead of going negative.
        _open.AddOrUpdate(address, 0, (_, n) => Math.Max(0, n - 1));
        // This removes the entry only if it still holds 0, so an OpenSocket landing between the
        // two steps keeps its count.
        if (_open.TryGetValue(address, out var n) && n <= 0)
            _open.TryRemove(new KeyValuePair<string, int>(address, 0));
    }

    /// <summary>Open sockets held by an address — what <see cref="OpenSocket"/> limits.</summary>
    public int OpenSockets(string address) => _open.TryGetValue(address, out var n) ? n : 0;

    private void Prune(DateTime now, TimeSpan window)
    {
        foreach (var (k, w) in _windows)
            if (now - w.Start >= window)
                _windows.TryRemove(k, out _);
        // Failure entries are kept while locked, or while the last failure is within Lockout.
        foreach (var (k, f) in _failures)
            if (f.LockedUntil is not { } until || until <= now)
                if (now - f.Last > Lockout)
                    _failures.TryRemove(k, out _);
    }

    /// <summary>The client's address — raw remote address, or the proxy's <c>X-Forwarded-For</c> when trusted.</summary>
    public static string AddressOf(HttpContext ctx, bool trustForwarded)
    {
        // The rightmost X-Forwarded-For entry, the one appended by the trusted proxy, is taken as
        // the client, and only when trustForwarded is set.
        if (trustForwarded &&
            ctx.Request.Headers["X-Forwarded-For"].ToString() is { } xff &&
            !string.IsNullOrWhiteSpace(xff))
            return xff.Split(',')[^1].Trim();

        // Requests with no remote address all share the "?" key and its limits.
        return ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
    }

    /// <summary>429 answer; once locked out, carries the seconds until the lockout lifts.</summary>
    public static IResult TooMany(double retryAfterSec, string what = "too many attempts") =>
        Results.Json(
            new
            {
                error = retryAfterSec > 0
                    ? $"{what}: try again in {Math.Ceiling(retryAfterSec / 60):0} min"
                    : $"{what}: slow down",
                retryAfterSec = Math.Ceiling(retryAfterSec),
            },
            statusCode: StatusCodes.Status429TooManyRequests);

    /// <summary>
    /// Front half of a controller code gate: a 429 when <paramref name="bucket"/> is out of attempts
    /// or <paramref name="address"/> is locked out of it. A session past its own limit still counts
    /// the attempt against its address, so retries under a fresh session cannot dodge the address limit.
    /// </summary>
    public IResult? Attempt(string bucket, string address, string? session)
    {
        // Lockout is checked on every key before any rate count is taken, so a locked-out request
        // uses up no attempts.
        foreach (var k in Keys(bucket, address, session))
        {
            var wait = LockedFor(k);
            if (wait > 0)
                return TooMany(wait, "too many wrong codes");
        }

        // The address key is counted first. If it passes and the session is refused, the address
        // attempt stays counted. If the address is refused, the session is not counted.
        foreach (var k in Keys(bucket, address, session))
            if (!Allow(RateTag + k, AttemptsPerMinute, TimeSpan.FromMinutes(1)))
                return TooMany(0);

        return null;
    }

    /// <summary>Count a wrong code against the session and against its address.</summary>
    public void Failed(string bucket, string address, string? session)
    {
        foreach (var k in Keys(bucket, address, session))
            RecordFailure(k);
    }

    /// <summary>A valid code clears the count on both keys.</summary>
    public void Succeeded(string bucket, string address, string? session)
    {
        foreach (var k in Keys(bucket, address, session))
            RecordSuccess(k);
    }

    /// <summary>
    /// Keeps code-gate windows apart from other Allow callers that use the plain bucket key.
    /// </summary>
    private const string RateTag = "rate|";

    private static IEnumerable<string> Keys(string bucket, string address, string? session)
    {
        // The a: and s: tags keep an address and a session with the same text apart. A null or
        // empty session yields the address key only.
        yield return bucket + "|a:" + address;
        if (!string.IsNullOrEmpty(session))
            yield return bucket + "|s:" + session;
    }
}
