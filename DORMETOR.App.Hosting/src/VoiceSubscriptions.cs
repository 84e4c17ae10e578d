using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Hosting;

/// <summary>
/// Makes LiveKit carry to each listener only the voices the range/group rule lets her hear: the
/// hub says at every pass who a participant should hear (<see cref="Desired"/>), and this
/// subscribes her to those participants' audio tracks and unsubscribes her from the rest. A
/// change is applied at once; an unchanged list again after <see cref="Refresh"/>, so tracks
/// published since are picked up. One update per listener runs at a time.
/// </summary>
public sealed class VoiceSubscriptions
{
    private readonly LiveKitAdmin _livekit;
    private readonly ILogger _log;
    private readonly ConcurrentDictionary<(string Room, string Identity), (string Hear, DateTime Utc)> _applied = new();
    private readonly ConcurrentDictionary<(string Room, string Identity), byte> _busy = new();

    public VoiceSubscriptions(LiveKitAdmin livekit, ILogger log) { _livekit = livekit; _log = log; }

    public TimeSpan Refresh { get; set; } = TimeSpan.FromSeconds(5);
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>The identities <paramref name="identity"/> should hear in the LiveKit room <paramref name="roomId"/>.</summary>
    public void Desired(string roomId, string identity, IReadOnlyList<string> hear)
    {
        var key = (roomId, identity);
        var want = string.Join('\n', hear.Order(StringComparer.Ordinal));
        if (_applied.TryGetValue(key, out var had) && had.Hear == want && Clock() - had.Utc < Refresh) return;
        if (!_busy.TryAdd(key, 0)) return;
        _ = ApplyAsync(key, hear.ToHashSet(StringComparer.Ordinal), want);
    }

    private async Task ApplyAsync((string Room, string Identity) key, HashSet<string> hear, string want)
    {
        try
        {
            // An unreachable LiveKit leaves the entry unapplied, so the next pass tries again.
            var parts = await _livekit.ListParticipantsAsync(key.Room);
            if (parts is null) return;
            var others = parts.Where(p => p.Identity != key.Identity).ToList();
            var on = others.Where(p => hear.Contains(p.Identity)).SelectMany(p => p.AudioTrackSids).ToList();
            var off = others.Where(p => !hear.Contains(p.Identity)).SelectMany(p => p.AudioTrackSids).ToList();
            var ok = (on.Count == 0 || await _livekit.UpdateSubscriptionsAsync(key.Room, key.Identity, on, true))
                     && (off.Count == 0 || await _livekit.UpdateSubscriptionsAsync(key.Room, key.Identity, off, false));
            if (ok) _applied[key] = (want, Clock());
        }
        catch (Exception e) { _log.LogWarning(e, "voice subscriptions of {Identity} in {Room} failed", key.Identity, key.Room); }
        finally { _busy.TryRemove(key, out _); }
    }

    /// <summary>A closed room's listeners are forgotten.</summary>
    public void ClearRoom(string roomId)
    {
        foreach (var key in _applied.Keys.Where(k => k.Room == roomId).ToList()) _applied.TryRemove(key, out _);
    }
}
