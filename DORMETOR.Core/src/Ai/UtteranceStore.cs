using System.Text.Json;
using System.Text.Json.Serialization;
#nullable enable annotations

namespace DORMETOR.Core.Ai;

/// <summary>
/// The learning record (§15 C.2): every response leaves an audio file per room,
/// optionally with a JSON sidecar describing it.
///
/// Retention: <see cref="Sweep"/> removes files older than <see cref="Retention"/>
/// and trims each room folder to <see cref="MaxBytesPerRoom"/>, oldest first;
/// <see cref="EnforceQuota"/> keeps a room under <see cref="RoomQuotaBytes"/> on every save.
/// </summary>
public sealed class UtteranceStore
{
    /// <summary>The voice recognizer's "no usable recording" threshold (client.js MIN_MS).</summary>
    public const double MinDurationMs = 600;
    /// <summary>Hard ceiling per file: disk-fill protection against a hostile uploader.</summary>
    public const int MaxBytes = 1_048_576;

    /// <summary>How long saved files are kept before <see cref="Sweep"/> removes them.</summary>
    public TimeSpan Retention { get; set; } = TimeSpan.FromDays(30);
    /// <summary>Size ceiling per room: <see cref="Sweep"/> deletes oldest first until the folder fits (D.7).</summary>
    public long MaxBytesPerRoom { get; set; } = 500L * 1024 * 1024;
    /// <summary>How often the background sweeper enforces retention.</summary>
    public TimeSpan SweepEvery { get; set; } = TimeSpan.FromHours(1);
    /// <summary>Injection point for tests.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>The admin can change the per-room quota at runtime; <see cref="EnforceQuota"/> reads the live value.</summary>
    public long RoomQuotaBytes { get; set; } = 200L * 1024 * 1024;

    private readonly object _gate = new();
    /// <summary>
    /// Keys are "room|flightId", compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, int> _counters = new(StringComparer.OrdinalIgnoreCase);

    public UtteranceStore(string? folder) => Folder = string.IsNullOrWhiteSpace(folder) ? null : folder;

    /// <summary>Where the files live. Null = memory only (tests).</summary>
    public string? Folder { get; }

    public string? LogFolder { get; set; }

    /// <summary>File extension for an upload's content type; unknown types get "bin".</summary>
    public static string ExtOf(string? contentType)
    {
        var ct = (contentType ?? "").ToLowerInvariant();
        // Order matters: "audio/webm;codecs=opus" contains both "webm" and "opus" and must map to
        // webm, not ogg.
        if (ct.Contains("webm")) return "webm";
        if (ct.Contains("mp4") || ct.Contains("m4a") || ct.Contains("aac")) return "m4a";
        if (ct.Contains("ogg") || ct.Contains("opus")) return "ogg";
        if (ct.Contains("wav")) return "wav";
        if (ct.Contains("mpeg") || ct.Contains("mp3")) return "mp3";
        return "bin";
    }

    /// <summary>
    /// Null or whitespace maps to LOCAL. Otherwise only letters and digits survive, so separators
    /// and dots never reach the folder name.
    /// </summary>
    private static string RoomFolderName(string? roomCode)
        => string.IsNullOrWhiteSpace(roomCode)
            ? "LOCAL"
            : new string(roomCode.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Saves a response; returns its id <c>{flightId}-{n}</c> (never null) and the audio path, if written.</summary>
    public (string Id, string? AudioPath) Save(string? roomCode, string flightId, byte[] audio, string? contentType)
    {
        // Numbers only ever rise, and they're namespaced per room so "the reference for flight 3" is unambiguous.
        var room = RoomFolderName(roomCode);
        int n;
        // The counter read, increment and store happen under one lock, so concurrent saves for the
        // same flight get distinct numbers.
        lock (_gate)
        {
            var key = $"{room}|{flightId}";
            // Resume from disk only when flightId has no directory part, so the search pattern
            // stays inside the room folder. The number after the last dash wins, and a non-numeric
            // tail counts as 0. Files "F3-1.webm" and "F3-4.json" give 4, so the next id is F3-5.
            if (!_counters.TryGetValue(key, out n) && Folder is { } folder && flightId == Path.GetFileName(flightId))
            {
                // First use after a server restart — resume past what's already on disk, never overwrite a reference.
                var roomDir = Path.Combine(folder, room);
                try
                {
                    n = Directory.Exists(roomDir)
                        ? Directory.EnumerateFiles(roomDir, flightId + "-*.*")
                            .Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f).Split('-').Last(), out var v) ? v : 0)
                            .DefaultIfEmpty(0).Max()
                        : 0;
                }
                catch { n = 0; }
            }
            // A fresh key starts at 1.
            n++;
            _counters[key] = n;
        }
        var id = $"{flightId}-{n}";
        // Memory-only stores still hand out rising ids.
        if (Folder is null) return (id, null);
        try
        {
            var dir = Path.Combine(Folder, room);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"{id}.{ExtOf(contentType)}");
            // The file must land directly in the room folder. If flightId carries separators and
            // resolves elsewhere, the id is still returned but no audio is written.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)),
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)), StringComparison.Ordinal))
                return (id, null);
            File.WriteAllBytes(path, audio);
            EnforceQuota(dir, path);
            return (id, path);
        }
        catch { return (id, null); }
    }

    /// <summary>A room folder that outgrows its quota loses its OWN oldest files — never the sibling's, never the one just saved.</summary>
    public int EnforceQuota(string roomDir, string? keep = null)
    {
        int removed = 0;
        try
        {
            var files = new DirectoryInfo(roomDir).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ToList();
            long total = files.Sum(f => f.Length);
            // At or under the quota nothing is deleted.
            if (total <= RoomQuotaBytes) return 0;
            // Trimming stops at 80% of the quota, so the saves that follow don't each trigger
            // deletions. A 200 MiB quota trims down to 160 MiB.
            long target = RoomQuotaBytes * 8 / 10; // hysteresis — stop well under the ceiling
            foreach (var f in files)
            {
                if (total <= target) break;
                // The file just saved is never deleted, even if the room stays over target because
                // of it.
                if (keep is not null && string.Equals(f.FullName, Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase)) continue;
                try { var len = f.Length; f.Delete(); total -= len; removed++; }
                catch { }
            }
        }
        catch { }
        return removed;
    }

    /// <summary>Sidecar for the audit: <c>{id}.json</c> beside the audio. Best-effort.</summary>
    public void SaveMeta(string? audioPath, UtteranceMeta meta)
    {
        if (audioPath is null) return;
        try { File.WriteAllText(Path.ChangeExtension(audioPath, ".json"), JsonSerializer.Serialize(meta, Json)); }
        catch { }
    }

    /// <summary>
    /// Enforces retention: sweeps the log folder, then in every room folder deletes files older than
    /// <see cref="Retention"/>, trims the rest to <see cref="MaxBytesPerRoom"/> oldest first and removes
    /// folders left empty. Returns the number of files deleted.
    /// </summary>
    public int Sweep(DateTime now)
    {
        var removed = AiLog.Sweep(LogFolder, now);
        if (Folder is null || !Directory.Exists(Folder)) return removed;
        // With the default 30-day retention, files last written more than 30 days before now are
        // expired.
        var cutoff = now - Retention;
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(Folder))
            {
                // Age and per-folder byte cap in one pass: live files only, oldest sacrificed first.
                var live = new List<FileInfo>();
                foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
                {
                    // Expired files are deleted first, so only live files count against the byte
                    // cap.
                    try { if (f.LastWriteTimeUtc < cutoff) { f.Delete(); removed++; } else live.Add(f); }
                    catch { }
                }
                var total = live.Sum(f => f.Length);
                foreach (var f in live.OrderBy(f => f.LastWriteTimeUtc))
                {
                    if (total <= MaxBytesPerRoom) break;
                    try { var len = f.Length; f.Delete(); total -= len; removed++; }
                    catch { }
                }
                // Only an empty folder is removed. Save recreates it on the next upload.
                try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); } catch { }
            }
        }
        catch { }
        return removed;
    }

    /// <summary>Background sweeper, started once at server boot.</summary>
    public async Task RunSweeperAsync(System.Threading.CancellationToken ct)
    {
        try
        {
            // Sweep once at start instead of waiting a full period.
            Sweep(Clock());
            using var timer = new PeriodicTimer(SweepEvery);
            while (await timer.WaitForNextTickAsync(ct)) Sweep(Clock());
        }
        catch (OperationCanceledException) { }
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };
}

/// <summary>A synthetic controller voice: voice id, pitch, speed, style, region and sex.</summary>
public sealed record VoicePersona(string VoiceId, double Pitch, double Speed, string Style, string Region, string Sex)
{
    /// <summary>Cache key for rendered audio: voice, pitch and speed, culture-invariant.</summary>
    public string CacheKey => FormattableString.Invariant($"{VoiceId}|{Pitch:0.000}|{Speed:0.000}");
}

/// <summary>
/// The phonological regions (§15 E.6): one per language area — LS (swiss-german),
/// LSG (romand), LSZA/LSZL (Ticino → ticinese), anything else neutral.
/// </summary>
public static class Regions
{
    public const string SwissGerman = "swiss-german";
    public const string Romand = "romand";
    public const string Ticinese = "ticinese";
    public const string Neutral = "neutral"; // FIS / non-Swiss: no accent leads

    /// <summary>Airport ICAO → region (§15 E.6.1); non-LS → neutral.</summary>
    public static string Of(string? icao)
    {
        // Anything that isn't four characters is neutral.
        if (icao is null || icao.Length != 4) return Neutral;
        var u = icao.ToUpperInvariant();
        // Ticino airports are checked before the LS prefix, which would otherwise make them
        // swiss-german.
        if (u is "LSZA" or "LSZL") return Ticinese;
        // LSG must be tested before LS for the same reason.
        if (u.StartsWith("LSG", StringComparison.Ordinal)) return Romand;
        if (u.StartsWith("LS", StringComparison.Ordinal)) return SwissGerman;
        return Neutral;
    }

    /// <summary>
    /// Unit key (unit|airport) → region. FIS, FIR, ALPS, CTA and ALPSRADAR are neutral;
    /// every other unit takes the region of its airport.
    /// </summary>
    public static string OfUnit(string? unitKey)
    {
        var (unit, airport) = Split(unitKey);
        // "TWR|LSGG" is romand, while "FIS|LSGG" is neutral whatever the airport.
        return unit is "FIS" or "FIR" or "ALPS" or "CTA" or "ALPSRADAR" ? Neutral : Of(airport);
    }

    /// <summary>Altimeter regions (client.js altimeterRegion): romand → Geneva, ticinese → Ticino, else Zurich.</summary>
    public static string AltimeterRegion(string? icao) => Of(icao) switch
    {
        Romand => "Geneva",
        Ticinese => "Ticino",
        _ => "Zurich",
    };

    /// <summary>unitKey → (unit, airport): split at the first pipe, both upper-cased; without a pipe the whole key is the airport.</summary>
    public static (string Unit, string Airport) Split(string? unitKey)
    {
        // Split at the first pipe: "twr|lszh" gives ("TWR", "LSZH"), and "lszh" alone gives ("",
        // "LSZH").
        if (unitKey is null) return ("", "");
        var i = unitKey.IndexOf('|');
        return i < 0 ? ("", unitKey.ToUpperInvariant()) : (unitKey[..i].ToUpperInvariant(), unitKey[(i + 1)..].ToUpperInvariant());
    }

    public static readonly string[] All = [SwissGerman, Romand, Ticinese, Neutral];
}
