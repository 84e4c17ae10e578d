using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using static DORMETOR.Core.Exams.RecordingTools;

namespace DORMETOR.Core.Exams;

/// <summary>
/// One render at a time, in the background, for the finished exams.
/// </summary>
/// <remarks>
/// <para>When an exam ends, the render is queued: each one is observable (state, percent, log).
/// The queue is in memory; on a restart the renders that were in progress are marked failed
/// and can be queued again.</para>
/// </remarks>
public sealed class RenderQueue : IDisposable
{
    /// <summary>
    /// Participants with this label are never rendered as students.
    /// </summary>
    public const string ExaminerLabel = "EXAMINER";

    private readonly ExamManager _exams;
    private readonly IAudioMixer _mixer;
    private readonly IExamRenderer _renderer;
    private readonly Func<ToolStatus> _tools;
    private readonly Func<RenderOptions> _options;
    private readonly Func<DateTime> _clock;
    private readonly TimeSpan _settle;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ILogger _log;

    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();

    private string? _runningId;
    private Task? _task;
    private bool _disposed;

    public RenderQueue(ExamManager exams, IAudioMixer mixer, IExamRenderer renderer,
                       Func<ToolStatus> tools, Func<RenderOptions> options,
                       ILogger? log = null, Func<DateTime>? clock = null,
                       bool autoStart = true, TimeSpan? settle = null,
                       Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _exams = exams;
        _mixer = mixer;
        _renderer = renderer;
        _tools = tools;
        _options = options;
        _clock = clock ?? (() => DateTime.UtcNow);
        _settle = settle ?? AudioStore.LateGrace;
        _delay = delay ?? Task.Delay;
        _log = log ?? NullLogger.Instance;

        if (autoStart)
            _exams.Ended += OnEnded;

        // The queue lives in memory, so any stored record still in a busy state cannot be running
        // in this process.
        MarkInterrupted();
    }

    /// <summary>The exam being rendered (null if none is running).</summary>
    public string? RunningId
    {
        get { lock (_gate) return _runningId; }
    }

    public bool IsRunning => RunningId != null;

    /// <summary>The task of the last started render: null if none.</summary>
    public Task? CurrentTask
    {
        get { lock (_gate) return _task; }
    }

    /// <summary>The state of an exam render: null if the exam is unknown.</summary>
    public ExamRender? StatusOf(string id) => _exams.Get(id)?.Render;

    private void MarkInterrupted()
    {
        try
        {
            foreach (var s in _exams.List().Where(s => Busy.Contains(s.RenderState)))
            {
                _exams.UpdateRender(s.Id, r =>
                {
                    r.State = "failed";
                    r.Error = "interrupted by a restart of DORMETOR: use RENDER AGAIN";
                    r.EndedUtc = _clock();
                });
            }
        }
        catch (Exception e) { _log.LogWarning(e, "render queue: interrupted renders not marked"); }
    }

    /// <summary>Automatic queueing at the close of an exam.</summary>
    private void OnEnded(Exam exam)
    {
        var (queued, message) = Enqueue(exam.Id, force: false);
        if (!queued)
            _log.LogWarning("exam {Id}: render not queued: {Message}", exam.Id, message);
    }

    /// <summary>
    /// Queues the render of an exam. `force` regenerates even the videos already done:
    /// otherwise the ones already in place are kept. False + message if there is one running, no such exam,
    /// the exam is still running or the tools are missing.
    /// The tools are checked HERE, at queueing, not at the start of the render.
    /// </summary>
    public (bool Queued, string Message) Enqueue(string id, bool force = false)
    {
        var exam = _exams.Get(id);
        if (exam == null)
            return (false, "no such exam");
        if (exam.EndUtc == null)
            return (false, "the exam is still running: end it first");

        // The tools are checked before the lock, and a failure is written to the exam's render
        // record even though nothing is queued.
        var tools = _tools();
        if (!tools.Ready)
        {
            _exams.UpdateRender(id, r =>
            {
                r.State = "failed";
                r.Step = "checking the tools";
                r.Error = tools.Missing;
                r.EndedUtc = _clock();
            });
            return (false, tools.Missing);
        }

        lock (_gate)
        {
            if (_disposed)
                return (false, "DORMETOR is stopping");
            if (_runningId != null)
                return (false, $"a render is running (exam {_runningId}); wait for it");

            // _runningId is claimed inside the lock, before the task exists, so a second Enqueue
            // racing this one sees it and is refused. It is cleared only in RunAsync's finally.
            _runningId = id;
            _exams.UpdateRender(id, r =>
            {
                r.State = "queued";
                r.Step = "waiting";
                r.Participant = null;
                r.Percent = 0;
                r.Error = null;
                r.StartedUtc = _clock();
                r.EndedUtc = null;
                r.Log.Clear();
                // With force the recorded outputs are dropped, so the skip check in RunAsync finds
                // nothing and every video is rendered again.
                if (force)
                    r.Outputs.Clear();
            });
            // CancellationToken.None makes sure the task always starts. If a cancelled token
            // stopped it before it ran, RunAsync's finally would never clear _runningId, and every
            // later Enqueue would be refused.
            _task = Task.Run(() => RunAsync(id, force, _cts.Token), CancellationToken.None);
        }

        _log.LogInformation("exam {Id}: render queued{Force}", id, force ? " (forced)" : "");
        return (true, "queued");
    }

    /// <summary>
    /// The renderable students of the exam: everyone with a flight, except the examiner's label
    /// and the examiner's session.
    /// </summary>
    public static IReadOnlyList<ExamParticipant> StudentsOf(Exam exam) => exam.Participants
        .Where(p => p.FlightId != null && p.Label != ExaminerLabel && p.Session != exam.ExaminerSession)
        .ToList();

    /// <summary>
    /// The names of the output files of the students, session by session. Normally the label;
    /// with a suffix (the beginning of the session) when two students share the same label.
    /// </summary>
    public static IReadOnlyDictionary<string, string> OutputNames(IReadOnlyList<ExamParticipant> students)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var group in students.GroupBy(p => AudioMixer.SafeFileName(p.Label)))
        {
            // A collision is judged on the sanitised label, so two different labels can still
            // collide. Colliding students get "-" plus up to 6 characters of their sanitised
            // session. Example: key PILOT, session a1b2c3d4 gives PILOT-a1b2c3.mp4.
            bool collide = group.Count() > 1;
            foreach (var p in group)
                map[p.Session] = (collide
                    ? $"{group.Key}-{AudioStore.SafeName(p.Session)[..Math.Min(6, AudioStore.SafeName(p.Session).Length)]}"
                    : group.Key) + ".mp4";
        }
        return map;
    }

    private async Task RunAsync(string id, bool force, CancellationToken ct)
    {
        var sink = new ProgressSink(this, id);
        try
        {
            var exam = _exams.Get(id)!;
            var folder = _exams.ExamFolder(id);
            var options = _options();

            // The last audio chunks of the exam can still be on their way.
            var remaining = exam.EndUtc is { } end ? (end + _settle) - _clock() : TimeSpan.Zero;
            if (remaining > TimeSpan.Zero)
            {
                sink.State("queued", $"waiting {Math.Ceiling(remaining.TotalSeconds):F0} s for the last audio chunks", null, 0);
                await _delay(remaining, ct);
                // The exam is fetched again after the wait, because the one read before it may no
                // longer be the stored record.
                exam = _exams.Get(id)!; // a reload can have moved the records
            }

            // The session audio (up to 10 %).
            sink.Scale(0, 10);
            sink.State("mixing", "mixing the audio", null, 0);
            var mix = await _mixer.MixAsync(exam, folder, options.SessionAudio, sink, ct);
            sink.AddOutputs(mix.Outputs);

            // One video per student (the examiner is not rendered).
            var students = StudentsOf(exam);
            var names = OutputNames(students);
            if (students.Count == 0)
                sink.Log("no student with a flight: nothing to render");

            for (int i = 0; i < students.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var p = students[i];
                var output = Path.Combine(folder, names[p.Session]);
                // Integer division. With 3 students, span is 30 and the bases are 10, 40 and 70.
                // With 7, span is 12 and the last base is 87, so the run peaks at 99 until "done"
                // sets 100.
                int span = 90 / Math.Max(1, students.Count);
                int basePercent = 10 + i * 90 / Math.Max(1, students.Count);

                // Already rendered (and still there): kept, unless forced.
                if (!force && File.Exists(output) &&
                    exam.Render.Outputs.Any(o => o.Kind == "video" && o.Participant == p.Session && o.Path == output))
                {
                    sink.Log($"{p.Label}: video already there, kept ({output})");
                    continue;
                }

                sink.Scale(basePercent, span);
                sink.State("rendering", $"rendering {p.Label} ({i + 1} of {students.Count})", p.Label, basePercent);
                var job = new RenderJob(exam, folder, p, mix.SessionPath, output, options.VideoHeight);
                var record = await _renderer.RenderAsync(job, sink, ct);
                sink.AddOutputs([record]);
            }

            sink.State("done", students.Count == 0 ? "no video to render" : "done", null, 100, ended: true);
            _log.LogInformation("exam {Id}: render done", id);
        }
        catch (OperationCanceledException)
        {
            // _cts is cancelled by Dispose, so a cancellation is reported as a shutdown and the
            // exam is left failed.
            sink.Fail("stopped: DORMETOR is shutting down; use RENDER AGAIN");
        }
        catch (Exception e)
        {
            _log.LogError(e, "exam {Id}: render failed", id);
            sink.Fail(e.Message);
        }
        finally
        {
            lock (_gate)
                _runningId = null;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
        }
        // Unsubscribing first stops exams that end during shutdown from being queued
        // automatically. The _disposed flag above refuses manual Enqueue calls.
        _exams.Ended -= OnEnded;
        _cts.Cancel();
        // Waits at most 5 s for the running render. Wait rethrows a cancelled or faulted task, so
        // that exception is swallowed.
        try { CurrentTask?.Wait(TimeSpan.FromSeconds(5)); } catch { /* cancelled */ }
        _cts.Dispose();
    }

    /// <summary>
    /// These are the states counted as in progress. Only these are marked failed on construction.
    /// </summary>
    private static readonly string[] Busy = { "queued", "mixing", "rendering" };

    /// <summary>What drives an exam render: the video height and the session audio source.</summary>
    public sealed record RenderOptions(int VideoHeight, string SessionAudio);

    /// <summary>
    /// Progress sink of a render: each report updates the record of the exam (state,
    /// progress, log) which is persisted with a two-second throttle.
    /// </summary>
    private sealed class ProgressSink : IProgress<RenderNote>
    {
        private readonly RenderQueue _q;
        private readonly string _id;
        private readonly object _lock = new();
        private readonly List<string> _log = new();
        private string? _step;
        private int _percent;
        private int _base;
        /// <summary>
        /// 90 is the window used before any Scale call.
        /// </summary>
        private int _span = 90;
        /// <summary>
        /// MinValue makes the first report always flush.
        /// </summary>
        private DateTime _lastFlush = DateTime.MinValue;

        public ProgressSink(RenderQueue q, string id)
        {
            _q = q;
            _id = id;
        }

        /// <summary>Progress window of the current step (global progress = base + percent × span/100).</summary>
        public void Scale(int basePercent, int span)
        {
            lock (_lock)
            {
                _base = basePercent;
                _span = span;
            }
        }

        public void Report(RenderNote n)
        {
            lock (_lock)
            {
                if (n.LogLine is { Length: > 0 })
                    Log(n.LogLine);
                if (n.Step.Length > 0)
                {
                    _step = n.Step;
                    // Maps the step's own 0-100 onto its window. Example: base 40, span 30, note
                    // at 50 % gives 40 + 50 × 30 / 100 = 55.
                    _percent = _base + (n.Percent * _span / 100);
                }
                // Within two seconds of the last flush, a report only updates the in-memory step,
                // percent and log. The next report after the window, or the next State, Fail or
                // AddOutputs, persists them.
                if (_q._clock() - _lastFlush < TimeSpan.FromSeconds(2))
                    return;
            }
            Flush();
        }

        public void Log(string line)
        {
            lock (_lock)
            {
                // The log is bounded: lines are cut to 300 characters and only the newest 40 are
                // kept.
                _log.Add(line.Length > 300 ? line[..300] : line);
                while (_log.Count > 40)
                    _log.RemoveAt(0);
            }
        }

        public void State(string state, string step, string? participant, int percent, bool ended = false)
        {
            lock (_lock)
            {
                _step = step;
                _percent = percent;
            }
            Flush(r =>
            {
                r.State = state;
                r.Participant = participant;
                r.Error = null;
                if (ended)
                    r.EndedUtc = _q._clock();
            });
        }

        public void Fail(string error) => Flush(r =>
        {
            r.State = "failed";
            r.Error = error;
            r.EndedUtc = _q._clock();
        });

        public void AddOutputs(IReadOnlyList<RenderOutput> outputs)
        {
            if (outputs.Count == 0)
                return;
            Flush(r =>
            {
                foreach (var o in outputs)
                {
                    // Outputs are keyed by path, so a re-rendered file replaces its record instead
                    // of adding a duplicate.
                    int i = r.Outputs.FindIndex(x => x.Path == o.Path);
                    if (i >= 0)
                        r.Outputs[i] = o;
                    else
                        r.Outputs.Add(o);
                }
            });
        }

        /// <summary>Persistence with the last known step / percent / log.</summary>
        private void Flush(Action<ExamRender>? change = null)
        {
            string? step;
            int percent;
            List<string> log;
            lock (_lock)
            {
                step = _step;
                percent = _percent;
                // A copy is handed to UpdateRender, so the stored record never shares the sink's
                // live list.
                log = _log.ToList();
                _lastFlush = _q._clock();
            }
            // This runs outside the sink lock, so persisting never holds it.
            _q._exams.UpdateRender(_id, r =>
            {
                change?.Invoke(r);
                if (step != null)
                    r.Step = step;
                r.Percent = Math.Clamp(percent, 0, 100);
                r.Log = log;
            });
        }
    }
}

/// <summary>
/// The stored replay data and audio chunks of an exam, resolved to files.
/// A file is only resolved if its owner is a participant of the exam.
/// </summary>
public static partial class ReplayData
{
    private static readonly string[] AudioExtensions = { "webm", "m4a", "ogg", "wav", "bin" };

    /// <summary>The stitched session audio.</summary>
    public const string SessionMixName = "session.m4a";

    public const string NdjsonContentType = "application/x-ndjson";

    /// <summary>
    /// One audio chunk: the segment number (1-4 digits) with an optional extension
    /// ("1.m4a", "12.webm", "3").
    /// </summary>
    [GeneratedRegex(@"^(\d{1,4})(?:\.([a-z0-9]{1,4}))?$")]
    private static partial Regex SegmentPattern();

    /// <summary>
    /// Folder of a participant (its session, sanitised), or null if the identifier is not a participant
    /// of the exam. <paramref name="allowExaminerLog"/>: the examiner's folder is accepted as well.
    /// </summary>
    public static string? FolderOf(Exam exam, string participant, bool allowExaminerLog = true)
    {
        // Blank identifiers and ones over 40 characters are rejected before any lookup.
        if (string.IsNullOrWhiteSpace(participant) || participant.Length > 40)
            return null;
        // The literal "examiner" folder is accepted only for data files. AudioFile passes false.
        if (allowExaminerLog && participant == "examiner")
            return participant;
        // Only an exact session match resolves. The folder name is the sanitised session.
        return exam.Participants.Any(p => p.Session == participant) ? AudioStore.SafeName(participant) : null;
    }

    /// <summary>The file of a stored NDJSON stream, or null if not allowed or of an unknown kind.</summary>
    public static string? DataFile(string examFolder, Exam exam, string participant, string kind)
    {
        var folder = FolderOf(exam, participant);
        if (folder == null)
            return null;
        string? name = kind switch
        {
            "state" => "state.jsonl",
            "ui" => "ui.jsonl",
            _ => null
        };
        return name == null ? null : Path.Combine(examFolder, "data", folder, name);
    }

    /// <summary>
    /// File + content type of an audio chunk. <paramref name="segment"/>: N or N.ext, or "index"
    /// or "index.jsonl" (the index of the store). Null if not allowed or not found. An extension
    /// given is checked against a whitelist; without one, the one of the recorded segment, then
    /// the first existing one of the store.
    /// </summary>
    public static (string Path, string ContentType)? AudioFile(string examFolder, Exam exam,
                                                              string participant, string segment)
    {
        var folder = FolderOf(exam, participant, allowExaminerLog: false);
        if (folder == null || string.IsNullOrWhiteSpace(segment))
            return null;
        var dir = Path.Combine(examFolder, "audio", folder);

        // The index path is returned without checking that the file exists.
        if (segment is "index" or "index.jsonl")
            return (Path.Combine(dir, "index.jsonl"), NdjsonContentType);

        // The anchored pattern allows only 1-4 digits and an optional extension of 1-4 lowercase
        // letters or digits, so no separator or ".." can reach the path.
        var match = SegmentPattern().Match(segment);
        if (!match.Success)
            return null;
        // At most 4 digits, so the parse cannot overflow. Leading zeros collapse: "007" reads as
        // 7.
        int number = int.Parse(match.Groups[1].Value);
        string? ext = match.Groups[2].Success ? match.Groups[2].Value : null;
        if (ext != null && !AudioExtensions.Contains(ext))
            return null;
        // The fallback order is the extension recorded for this participant and segment, then the
        // first whitelisted extension whose file exists. If neither is found, the result is null.
        ext ??= exam.Segments.FirstOrDefault(s => s.Participant == participant && s.Segment == number)?.Extension
                ?? AudioExtensions.FirstOrDefault(e => File.Exists(Path.Combine(dir, $"{number}.{e}")));
        return ext == null
            ? null
            : (Path.Combine(dir, $"{number}.{ext}"), ContentTypeOf(ext));
    }

    /// <summary>The path of the session audio of an exam (may not exist: not rendered).</summary>
    public static string SessionMixFile(string examFolder) => Path.Combine(examFolder, SessionMixName);

    public static string ContentTypeOf(string ext) => ext.ToLowerInvariant() switch
    {
        "webm" => "audio/webm",
        "m4a" or "mp4" => "audio/mp4",
        "ogg" or "oga" => "audio/ogg",
        "wav" => "audio/wav",
        "jsonl" => NdjsonContentType,
        _ => "application/octet-stream"
    };

    /// <summary>Opens a file for reading, shared: writers may keep writing or deleting it.</summary>
    public static FileStream? OpenShared(string path) => File.Exists(path)
        ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.Asynchronous)
        : null;
}
