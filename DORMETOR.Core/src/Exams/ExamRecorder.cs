using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Exams;

/// <summary>
/// Writes each participant's realtime messages into the exam's data folder.
///
/// <para>One file per (participant, stream) under <c>data/&lt;participant&gt;/</c>:</para>
/// <list type="bullet">
///   <item><c>state.jsonl</c> — sampled state messages of the participant, and the examiner's own
///         state under the fixed name <c>examiner</c>.</item>
///   <item><c>ui.jsonl</c> — UI messages of the participant, written whenever they arrive.</item>
/// </list>
/// <para>Each entry is <c>{"t": &lt;epoch ms&gt;, "m": &lt;message&gt;}</c> terminated by <c>\n</c>;
/// within one file the stamps never go backwards.</para>
///
/// <para>Files are opened lazily on the first write of each exam; nothing is written between exams
/// or while the exam is paused. A new exam closes the previous exam's files. Everything the recorder
/// does is non-critical: a write or flush failure is logged, that stream's file is closed, and no
/// live traffic or connection is affected.</para>
/// </summary>
public sealed class ExamRecorder : IDisposable
{
    public const string DataFolderName = "data";
    public const string ExaminerFolderName = "examiner";
    public const string StateFileName = "state.jsonl";
    public const string UiFileName = "ui.jsonl";

    private sealed class Entry
    {
        public StreamWriter? Writer;
        public bool Failed;
        public long Bytes;
        public int Lines;
        /// Most recent epoch-ms stamp written to this entry; lets a backwards wall clock
        /// rise to the stream's current level instead of going below it. Zero before the first entry.
        public long LastMs;
    }

    /// <summary>Per-stream line and byte counts so far.</summary>
    public sealed record Counts(
        long StateBytes,
        long UiBytes,
        int StateLines,
        int UiLines);

    /// Top-level member names carried by continuous state streams: they refresh on a cadence and
    /// are left out of the change key.
    public static readonly string[] ContinuousMembers =
    {
        "state", "traffic", "nearby", "points", "airspace", "serverTime", "clients", "flights",
        "exam", "examinerMic"
    };

    /// <summary>Canonical form of one message for change detection: every top-level property except
    /// the continuous members, as <c>name=raw value;</c> pairs. JSON that is not an object or does
    /// not parse compares raw.</summary>
    public static string ChangeKey(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                // Arrays and scalars have no members to filter, so any difference in them is a
                // change.
                return json;
            }

            var result = new StringBuilder(json.Length);
            foreach (var member in document.RootElement.EnumerateObject())
            {
                // Key order and whitespace are kept as written. The same properties reordered or
                // reformatted therefore give a different key and count as a change. For example,
                // {"state":1,"mode":"A"} gives mode="A";.
                if (Array.IndexOf(ContinuousMembers, member.Name) >= 0)
                {
                    continue;
                }

                result.Append(member.Name).Append('=').Append(member.Value.GetRawText()).Append(';');
            }

            return result.ToString();
        }
        catch (JsonException)
        {
            return json;
        }
    }

    private readonly ExamManager _exams;
    private readonly Func<DateTime> _clock;
    private readonly ILogger _log;
    private readonly Timer? _flushTimer;
    private readonly Dictionary<string, Entry> _files = new(StringComparer.Ordinal);
    // Change-detection memory per entry: when the last sampled value was written and its canonical
    // form. A sampled stream is written only on change or once a StateInterval.
    private readonly Dictionary<string, (long Ms, string Key)> _lastState = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>Period of regular rewrites of a sampled stream whose canonical value has not
    /// changed.</summary>
    public TimeSpan StateInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <param name="flushEvery">How often all open streams are flushed to disk, and also how often
    /// the exam's end is noticed. Zero or less disables the background timer; <c>null</c> means one
    /// second.</param>
    public ExamRecorder(ExamManager exams, ILogger? log = null, Func<DateTime>? clock = null,
        TimeSpan? flushEvery = null)
    {
        _exams = exams;
        _clock = clock ?? (() => DateTime.UtcNow);
        _log = log ?? NullLogger.Instance;
        var period = flushEvery ?? TimeSpan.FromSeconds(1);
        if (period > TimeSpan.Zero)
        {
            // The first flush comes one period after construction, and the callback runs on a pool
            // thread.
            _flushTimer = new Timer(_ => Tick(), null, period, period);
        }

        _exams.Ended += OnExamEnded;
    }

    /// <summary>The id of the exam being recorded, or null between exams.</summary>
    public string? RecordingExamId
    {
        get { lock (_gate) { return _examId; } }
    }

    public void RecordState(string participantSession, string json) => Append(participantSession, StateFileName, json, sampled: true);

    /// <summary>Examiner's own state, recorded under the fixed name <c>examiner</c>.</summary>
    public void RecordAtc(string json) => Append(ExaminerFolderName, StateFileName, json, sampled: true);

    public void RecordUi(string participantSession, string json) => Append(participantSession, UiFileName, json, sampled: false);

    /// <summary>Flush every open stream to disk.</summary>
    public void Flush()
    {
        lock (_gate)
        {
            FlushLocked();
        }
    }

    /// <summary>Flush and close every open stream — the exam's end. Called automatically by the
    /// timer tick and on event, so explicit calls serve tests and disposal.</summary>
    public void Close()
    {
        lock (_gate)
        {
            CloseLocked();
        }
    }

    /// <summary>Current counts for one participant's two files. Safe to call concurrently
    /// with writes; reports zeros before the first line.</summary>
    public Counts CountsFor(string participantSession)
    {
        lock (_gate)
        {
            return CountsForLocked(participantSession);
        }
    }

    /// <summary>Counts for every participant currently recorded, keyed by participant session.</summary>
    public IReadOnlyDictionary<string, Counts> AllCounts()
    {
        lock (_gate)
        {
            // Only streams opened in the current exam are listed, so this is empty between exams.
            var result = new Dictionary<string, Counts>(StringComparer.Ordinal);
            foreach (var key in _files.Keys)
            {
                // Sessions may themselves contain '/', so only the last one separates the file
                // name. These keys are raw sessions, while the folders on disk use the Safe form.
                var session = key[..key.LastIndexOf('/')];
                if (!result.ContainsKey(session))
                {
                    result[session] = CountsForLocked(session);
                }
            }

            return result;
        }
    }

    /// <summary>Sizes in bytes of every participant's two recording files under an exam folder,
    /// keyed by participant folder name. A missing file counts as 0; line counts are reported as 0.</summary>
    public static IReadOnlyDictionary<string, Counts> CountsIn(string examFolder)
    {
        var result = new Dictionary<string, Counts>(StringComparer.Ordinal);
        try
        {
            // If an IO error occurs partway, the result holds whatever folders were read before
            // it.
            var data = Path.Combine(examFolder, DataFolderName);
            if (!Directory.Exists(data))
            {
                return result;
            }

            foreach (var directory in Directory.EnumerateDirectories(data))
            {
                long Size(string name)
                {
                    var path = Path.Combine(directory, name);
                    return File.Exists(path) ? new FileInfo(path).Length : 0;
                }

                // Keys here are folder names in Safe form, which can differ from the session keys
                // used by AllCounts.
                result[Path.GetFileName(directory)] = new Counts(Size(StateFileName), Size(UiFileName), 0, 0);
            }
        }
        catch (Exception)
        {
        }

        return result;
    }

    private static string Key(string participant, string file) => participant + "/" + file;

    private Counts CountsForLocked(string participant)
    {
        _files.TryGetValue(Key(participant, StateFileName), out var state);
        _files.TryGetValue(Key(participant, UiFileName), out var ui);
        return new Counts(state?.Bytes ?? 0, ui?.Bytes ?? 0, state?.Lines ?? 0, ui?.Lines ?? 0);
    }

    private void Append(string participant, string file, string json, bool sampled)
    {
        // Lines with an empty participant or an empty message are dropped silently.
        if (string.IsNullOrEmpty(participant) || string.IsNullOrEmpty(json))
        {
            return;
        }

        try
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                var exam = _exams.Current;
                if (exam is null)
                {
                    // No exam, nothing written. An exam that ended while we still thought one was
                    // running is closed here rather than waiting for a timer tick.
                    if (_examId is not null)
                    {
                        CloseLocked();
                    }

                    return;
                }

                // The old exam's files are closed before the id switches, so its close log carries
                // its own id. CloseLocked also resets _examId, which is then set to the new one.
                if (_examId != exam.Id)
                {
                    CloseLocked();
                    _examId = exam.Id;
                }

                // This is checked after the exam switch, so a paused new exam still closes the
                // previous exam's files.
                if (_exams.IsPaused)
                {
                    return;
                }

                // A clock returning a DateTime of Utc kind gives offset zero. Local or Unspecified
                // kinds are read as local time.
                var now = new DateTimeOffset(_clock()).ToUnixTimeMilliseconds();
                var key = Key(participant, file);
                if (!_files.TryGetValue(key, out var entry))
                {
                    _files[key] = entry = new Entry();
                }

                // A failed entry stays in _files, so this stream drops lines until CloseLocked
                // clears the map at the next exam or close.
                if (entry.Failed)
                {
                    return;
                }

                // Sampled streams skip an unchanged value until the interval is nearly over; the
                // threshold absorbs a sample that arrives just before the interval ends.
                var key2 = sampled ? ChangeKey(json) : "";
                // Because the elapsed time must be at or above zero, a wall clock set backwards
                // always lets the line through. With the default 2 s interval the threshold is
                // 1900 ms: an unchanged sample last written at 10000 is skipped at 11899 and
                // written at 11900.
                if (sampled && _lastState.TryGetValue(key, out var last)
                            && now - last.Ms is var elapsed && elapsed >= 0
                            && elapsed < StateInterval.TotalMilliseconds * 0.95 && last.Key == key2)
                {
                    return;
                }

                // Stamps never go below the stream's last one, so a wall clock set backwards
                // keeps each file's stamps rising.
                var stamp = Math.Max(now, entry.LastMs);
                entry.Writer ??= Open(exam.Id, participant, file, entry);
                if (entry.Writer is null)
                {
                    return; // opening failed and is logged
                }

                // The message is embedded raw, so it must already be JSON. For example, "{}" at
                // stamp 5 gives {"t":5,"m":{}} and a newline, which is 15 bytes.
                var line = "{\"t\":" + stamp + ",\"m\":" + json + "}\n";
                entry.Writer.Write(line);
                entry.Bytes += Encoding.UTF8.GetByteCount(line);
                entry.Lines++;
                entry.LastMs = stamp;
                if (sampled)
                {
                    // This stores the raw clock reading, not the raised stamp, so the interval is
                    // measured on the wall clock.
                    _lastState[key] = (now, key2);
                }
            }
        }
        catch (Exception ex)
        {
            // Non-critical: disk trouble must not touch live traffic. The stream's file is
            // closed and lines are dropped until the next exam.
            _log.LogWarning(ex, "exam recording: {Participant}/{File} not written", participant, file);
            lock (_gate)
            {
                // The entry may not exist if the failure came before it was created; then there is
                // nothing to close.
                if (_files.TryGetValue(Key(participant, file), out var entry))
                {
                    Fail(entry);
                }
            }
        }
    }

    private StreamWriter? Open(string examId, string participant, string file, Entry entry)
    {
        var folder = Path.Combine(_exams.ExamFolder(examId), DataFolderName, Safe(participant));
        var path = Path.Combine(folder, file);
        try
        {
            Directory.CreateDirectory(folder);
            // FileShare.Read lets readers such as CountsIn open the file while it is being
            // written.
            var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 1 << 16);
            if (stream.Length > 0)
            {
                // Appending to a file left from an earlier open of the same exam starts Bytes at
                // the file's size. Lines still counts only lines written since this open.
                entry.Bytes = stream.Length;
            }

            // Without a BOM, an append to an existing file adds no marker mid-file, and the UTF-8
            // byte count kept in Append matches the bytes on disk.
            var writer = new StreamWriter(stream, new UTF8Encoding(false), 1 << 16)
            {
                AutoFlush = false,
                NewLine = "\n"
            };
            _log.LogInformation("exam {Id}: recording {Participant}/{File}", examId, participant, file);
            return writer;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "exam {Id}: cannot open {Path}; this file is not recorded", examId, path);
            // Marking the entry failed stops repeated open attempts for every later line of this
            // exam.
            Fail(entry);
            return null;
        }
    }

    private static void Fail(Entry entry)
    {
        entry.Failed = true;
        try
        {
            // Dispose flushes buffered text and can fail the same way again, so errors are ignored
            // here.
            entry.Writer?.Dispose();
        }
        catch
        {
        }

        entry.Writer = null;
    }

    /// <summary>A callsign as a single safe path segment — letters, digits, <c>-</c> and
    /// <c>_</c> kept, everything else (slashes, dots, <c>..</c>, colons…) replaced.</summary>
    private static string Safe(string participant)
    {
        var builder = new StringBuilder(participant.Length);
        foreach (var ch in participant)
        {
            builder.Append((char.IsLetterOrDigit(ch) || ch is '-' or '_') ? ch : '_');
        }

        // Only an empty input gives an empty result. The "_" keeps the path one level below the
        // data folder.
        return builder.Length == 0 ? "_" : builder.ToString();
    }

    private void FlushLocked()
    {
        foreach (var (key, entry) in _files)
        {
            if (entry.Writer is null || entry.Failed)
            {
                continue;
            }

            try
            {
                entry.Writer.Flush();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "exam recording: {Key} flush failed; this file is not recorded further", key);
                Fail(entry);
            }
        }
    }

    private void CloseLocked()
    {
        // Flushing first logs each failing stream by key before everything is disposed.
        FlushLocked();
        foreach (var entry in _files.Values)
        {
            try
            {
                entry.Writer?.Dispose();
            }
            catch
            {
            }

            entry.Writer = null;
        }

        if (_examId is not null)
        {
            _log.LogInformation("exam {Id}: recording closed ({Files} files, {Bytes} bytes)",
                _examId, _files.Count, _files.Values.Sum(x => x.Bytes));
        }

        _files.Clear();
        // Clearing the change memory makes each stream's first sample in the next exam always
        // written.
        _lastState.Clear();
        _examId = null;
    }

    private string? _examId;
    private bool _disposed;

    /// <summary>Periodic flush from the timer thread; also notices that the exam is no longer
    /// current and closes its files.</summary>
    private void Tick()
    {
        try
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                var current = _exams.Current?.Id;
                // A changed or missing exam closes the files, and closing flushes them. The next
                // exam's files open lazily on its first line.
                if (_examId is not null && current != _examId)
                {
                    CloseLocked();
                    return;
                }

                FlushLocked();
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "exam recording: flush tick failed");
        }
    }

    private void OnExamEnded(Exam exam)
    {
        try
        {
            lock (_gate)
            {
                // An Ended event for an exam other than the one being recorded is ignored.
                if (_examId == exam.Id)
                {
                    CloseLocked();
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "exam recording: close failed");
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before closing, so a queued tick or a late Append that gets the lock
            // afterwards returns without reopening files.
            _disposed = true;
            try
            {
                CloseLocked();
            }
            catch
            {
            }
        }

        _exams.Ended -= OnExamEnded;
        _flushTimer?.Dispose();
    }
}
