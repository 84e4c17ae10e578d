using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Keeps a record of what the AI decided, in files of its own.
/// </summary>
/// <remarks>
/// The service's own log records the process. The AI's decisions go into one
/// file per room per day, as JSON lines, so that they can be read back later
/// and counted: which template was used, which answer was thrown away, what
/// was refused and why, how long it took.
/// <para>
/// The latest entries are also kept in memory, up to <see cref="Keep"/>.
/// Files past <see cref="Retention"/>, or above <see cref="MaxBytes"/> in
/// total, are removed by <see cref="Sweep"/>. A room without a code writes to
/// a file of its own.
/// </para>
/// </remarks>
public sealed class AiLog
{
    /// <summary>How many entries the in-memory list keeps.</summary>
    public const int Keep = 400;

    /// <summary>The ceiling for the whole folder, in bytes.</summary>
    public const long MaxBytes = 1_073_741_824L;

    readonly AiLogWriter.Sink _sink;
    readonly object _gate = new();
    readonly List<AiLogEntry> _recent = new();

    /// <summary>The time stamped on each entry.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    public AiLog(string folder, ILogger logger = null)
    {
        // A blank folder leaves Folder null, and entries then stay in memory only.
        Folder = string.IsNullOrWhiteSpace(folder) ? default : folder;
        _sink = new AiLogWriter.Sink(logger);
    }

    /// <summary>Where they are, or nothing when there is nowhere to put them.</summary>
    public string Folder { get; }

    /// <summary>The entries written since this process started, up to
    /// <see cref="Keep"/> — for status reports and the tests.</summary>
    public IReadOnlyList<AiLogEntry> Recent
    {
        get
        {
            // This returns a copy, so callers can enumerate it while other threads keep writing.
            lock (_gate) return _recent.ToList();
        }
    }

    /// <summary>The recent entries of one kind.</summary>
    public IReadOnlyList<AiLogEntry> Of(string kind) =>
        Recent.Where(e => e.Kind == kind).ToList();

    /// <summary>Writes one entry into the recent list and, with a folder,
    /// into the room's file for its day.</summary>
    public void Write(string roomCode, string kind, string flightId = null,
        string callsign = null, string unit = null, string state = null,
        string template = null, string text = null, string spoken = null, string intent = null,
        string action = null, IReadOnlyList<string> problems = null, string feedback = null,
        double? ms = null, string note = null, AiLlmLog llm = null)
    {
        var e = new AiLogEntry(Clock(), roomCode, kind, flightId, callsign, unit, state,
            template, text, spoken, intent, action, problems is { Count: > 0 } ? problems : null,
            feedback, ms, note, llm);
        lock (_gate)
        {
            _recent.Add(e);
            // Only the newest Keep entries are kept: when the 401st arrives, the oldest goes.
            if (_recent.Count > Keep) _recent.RemoveRange(0, _recent.Count - Keep);
        }

        if (Folder is null) return;
        try
        {
            var folder = Folder;
            // The day comes from the entry's own stamp, not from when the line reaches disk. An
            // empty room code writes to LOCAL-<day>.jsonl.
            var file = Path.Combine(folder, $"{(string.IsNullOrEmpty(roomCode) ? "LOCAL" : roomCode)}-{e.Utc:yyyy-MM-dd}.jsonl");
            // Serialising runs on the caller's thread; only the disk write is queued. A line lost
            // here still stays in Recent.
            AiLogWriter.Shared.Enqueue(file, JsonSerializer.Serialize(e, Json), _sink);
        }
        catch
        {
            // A record not written is no reason to stop the simulation.
        }
    }

    /// <summary>Waits until every line written before now is in the file — for
    /// the tests and for exit. Returns false when the writer does not catch up
    /// in time.</summary>
    public bool Flush(TimeSpan? timeout = default) =>
        AiLogWriter.Flush(_sink, timeout ?? TimeSpan.FromSeconds(5));

    /// <summary>Where the shared writer stands, for status reports.</summary>
    public static string WriterStatus => AiLogWriter.Shared.Status();

    /// <summary>Lines this instance was told to write and did not, for any
    /// reason.</summary>
    public long Dropped => Interlocked.Read(in _sink.Dropped);

    /// <summary>Deletes the files past their keeping, and then the oldest ones
    /// left over while the folder is still above its ceiling.</summary>
    /// <remarks>
    /// Today's files are not deleted to meet the ceiling: they are what is
    /// being written. A file is one day for one room.
    /// </remarks>
    public static int Sweep(string folder, DateTime now,
        TimeSpan? retention = null, long? maxBytes = null)
    {
        if (folder is null || !Directory.Exists(folder)) return 0;
        var deleted = 0;
        try
        {
            var cutoff = now - (retention ?? Retention);
            // Files are sorted oldest first by last write, so the ceiling loop removes the oldest
            // first.
            var files = new DirectoryInfo(folder).GetFiles("*.jsonl")
                .OrderBy(f => f.LastWriteTimeUtc).ToList();
            // Out past the keeping first, so the ceiling only has to count
            // what is left.
            foreach (var f in files.Where(f => f.LastWriteTimeUtc < cutoff).ToList())
                try { f.Delete(); deleted++; files.Remove(f); } catch { }

            var ceiling = maxBytes ?? MaxBytes;
            var total = files.Sum(f => f.Length);
            // Today is taken from the now argument, in the same form as the date in file names.
            var today = $"-{now:yyyy-MM-dd}.jsonl";
            foreach (var f in files.ToList())
            {
                // The loop can end still above the ceiling when only today's files are left.
                if (total <= ceiling) break;
                // The file being written is not emptied under it.
                if (f.Name.EndsWith(today, StringComparison.Ordinal)) continue;
                try { var size = f.Length; f.Delete(); total -= size; deleted++; } catch { }
            }
        }
        catch
        {
            // Tidying up is no reason to be stopped; the next start has
            // another go.
        }
        return deleted;
    }

    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>How long a day's file is kept.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(90);
}
