using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>
/// A player's correction of a controller - rejecting an utterance or a move, speaking the right
/// one or the right move, or adding a note. One record per event, kept in a folder next to the
/// utterances; without a folder the records are held in memory only.
/// </summary>
public sealed class Correction
{
    public const string Spoken = "spoken";
    public const string Typed = "typed";

    public const string KindAccept = "accept";
    public const string KindSay = "say";

    /// <summary>The trainer asks for the cue to be repeated.</summary>
    public const string KindRepeat = "repeat";

    /// <summary>A word aimed at our own team rather than at the controller.</summary>
    public const string KindNote = "note";
    public const string Takeover = "takeover";

    public const string Open = "open";
    public const string Applied = "applied";
    public const string Rejected = "rejected";

    public required string Id { get; init; }
    public DateTime Utc { get; init; }
    /// <summary>
    /// The default is the same string as Spoken.
    /// </summary>
    public string Kind { get; set; } = "spoken";

    public required string Room { get; init; }
    public string? RoomId { get; init; }
    public string? Label { get; init; }
    public string? Session { get; init; }

    public string? Unit { get; init; }
    public string? UnitName { get; init; }
    public string? FlightId { get; init; }
    public string? Callsign { get; init; }
    public string? State { get; init; }

    /// <summary>Which template drew the last cue, its kind, what it said and when.</summary>
    public string? LastTemplate { get; init; }
    public string? LastKind { get; init; }
    public string? LastSpoken { get; init; }
    public DateTime? LastSpokenUtc { get; init; }

    public string? PilotTranscript { get; init; }
    public string? PilotCall { get; init; }

    public string? Text { get; set; }
    public double? Confidence { get; set; }
    public string? Engine { get; set; }
    public string? Audio { get; set; }

    public string Status { get; set; } = Open;

    /// <summary>What the controller did about it after the record: the move groups that were
    /// queued and those that were awaited.</summary>
    public List<string>? Queued { get; set; }
    public List<string>? Awaited { get; set; }

    /// <summary>Whether any group left the composer after the correction. Stored under the
    /// name "applied".</summary>
    [JsonPropertyName("applied")] public bool? Acted { get; set; }
    public List<string>? HumanSaid { get; set; }
    public string? Note { get; set; }
    public DateTime? ReviewedUtc { get; set; }

    /// <summary>The trainer's verbs - the same strings as the Kind constants above.</summary>
    public static readonly string[] TrainerKinds = { KindAccept, KindSay, KindRepeat, KindNote };
}

/// <summary>
/// Storage for corrections, one JSON file per record; when a folder is given, the correction's
/// audio goes beside it, and the retention sweep removes the pair together. Without a folder
/// nothing is persisted.
/// </summary>
public sealed class CorrectionStore
{
    /// <summary>
    /// Names are written in camelCase and read case-insensitively, and null members are left out of
    /// the file.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>How long a correction and its audio are kept before the sweep removes them.</summary>
    public TimeSpan Retention { get; set; } = TimeSpan.FromDays(90);

    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>The files are loaded from the folder the first time the store is touched
    /// rather than at construction.</summary>
    private bool _loaded;
    private readonly object _gate = new();
    /// <summary>
    /// Ids compare ignoring case, so "ab-1" and "AB-1" are one record.
    /// </summary>
    private readonly Dictionary<string, Correction> _byId = new(StringComparer.OrdinalIgnoreCase);

    public CorrectionStore(string? folder) => Folder = string.IsNullOrWhiteSpace(folder) ? null : folder;

    public string? Folder { get; }

    private static string RoomPart(string? roomCode)
    {
        if (string.IsNullOrWhiteSpace(roomCode)) return "LOCAL";
        // Everything but letters and digits is dropped, and a blank room becomes "LOCAL", giving
        // ids such as "LOCAL-3".
        return new string(roomCode.Where(char.IsLetterOrDigit).ToArray());
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // Set before reading, so a failing folder is not retried on every call.
        _loaded = true;
        if (Folder == null || !Directory.Exists(Folder)) return;
        foreach (var file in Directory.EnumerateFiles(Folder, "*.json"))
            try
            {
                var c = JsonSerializer.Deserialize<Correction>(File.ReadAllText(file), Json);
                // When two files carry the same id, the one read last wins.
                if (c != null) _byId[c.Id] = c;
            }
            catch { /* one unreadable file is not a reason to lose the others */ }
    }

    public string NextId(string? roomCode)
    {
        lock (_gate)
        {
            EnsureLoaded();
            var prefix = RoomPart(roomCode) + "-";
            // Only ids with this room's prefix count, and a suffix that is not a number counts as
            // 0. Worked: "AB-1" and "AB-7" give "AB-8". An id the sweep removed can be handed out
            // again.
            var max = _byId.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(k => int.TryParse(k[prefix.Length..], out var n) ? n : 0).DefaultIfEmpty(0).Max();
            return prefix + (max + 1);
        }
    }

    public Correction Add(Correction c, byte[]? audio = null, string? contentType = null)
    {
        lock (_gate)
        {
            EnsureLoaded();
            if (audio is { Length: > 0 } && Folder != null)
                try
                {
                    Directory.CreateDirectory(Folder);
                    // The clip is named by the record's id, so the sweep can delete it by the
                    // stored name.
                    var name = c.Id + "." + UtteranceStore.ExtOf(contentType);
                    File.WriteAllBytes(Path.Combine(Folder, name), audio);
                    // Audio is set only after the write succeeded, so a failed write leaves no
                    // name pointing at a missing file.
                    c.Audio = name;
                }
                catch { /* the statement without the clip still says what was wrong */ }
            // The record stays in memory even when writing it to disk fails, because Persist
            // swallows the error.
            _byId[c.Id] = c;
            Persist(c);
            return c;
        }
    }

    public void Update(Correction c)
    {
        lock (_gate)
        {
            _byId[c.Id] = c;
            Persist(c);
        }
    }

    /// <summary>
    /// Callers hold the gate. Failures are ignored, so memory stays the record of truth for this
    /// process.
    /// </summary>
    void Persist(Correction c)
    {
        if (Folder == null) return;
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, c.Id + ".json"), JsonSerializer.Serialize(c, Json));
        }
        catch { }
    }

    public Correction? Get(string id)
    {
        lock (_gate) { EnsureLoaded(); return _byId.TryGetValue(id, out var c) ? c : null; }
    }

    public IReadOnlyList<Correction> List(string? status = null)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // Status compares ignoring case, and the newest records come first.
            return _byId.Values.Where(c => status == null || c.Status.Equals(status, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(c => c.Utc).ToList();
        }
    }

    public bool Mark(string id, string status, string? note)
    {
        // The reports filter on these three strings; anything else would strand the record in
        // no bucket at all.
        if (status != Correction.Open && status != Correction.Applied && status != Correction.Rejected) return false;
        lock (_gate)
        {
            EnsureLoaded();
            if (!_byId.TryGetValue(id, out var c)) return false;
            c.Status = status;
            c.Note = note;
            // ReviewedUtc means "a human looked at this"; a record moved back to "open" loses it.
            c.ReviewedUtc = status == Correction.Open ? null : Clock();
            Persist(c);
            return true;
        }
    }

    public int Sweep(DateTime now)
    {
        var removed = 0;
        lock (_gate)
        {
            EnsureLoaded();
            // The snapshot lets entries be removed while iterating. Only records strictly older
            // than Retention go.
            foreach (var c in _byId.Values.Where(c => now - c.Utc > Retention).ToList())
            {
                _byId.Remove(c.Id);
                removed++;
                if (Folder == null) continue;
                try { File.Delete(Path.Combine(Folder, c.Id + ".json")); } catch { }
                // The JSON is found by id and the clip by its stored name, so either is removed
                // even if the other is already gone.
                var a = c.Audio;
                if (a is { Length: > 0 })
                    try { File.Delete(Path.Combine(Folder, a)); } catch { }
            }
        }
        return removed;
    }

    public string? AudioPath(string id)
    {
        // Get takes the lock; whether the file exists is checked outside it.
        var c = Get(id);
        if (c?.Audio is not { Length: > 0 } || Folder == null) return null;
        var path = Path.Combine(Folder, c.Audio);
        return File.Exists(path) ? path : null;
    }

    /// <summary>The newest takeover on a unit within ten minutes, or null.</summary>
    public Correction? LatestTakeover(string? roomCode, string? unitKey, DateTime now)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // Room must match exactly, case and null included, while Unit ignores case. The window
            // is strictly under ten minutes.
            return _byId.Values.Where(c => c.Kind == Correction.Takeover &&
                                           c.Room == roomCode && string.Equals(c.Unit, unitKey, StringComparison.OrdinalIgnoreCase) &&
                                           now - c.Utc < TimeSpan.FromMinutes(10))
                .OrderByDescending(c => c.Utc).FirstOrDefault();
        }
    }
}
