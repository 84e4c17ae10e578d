using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Exams;

/// <summary>
/// Stores the microphone audio the participants' browsers upload during an exam.
///
/// <para>Each participant records in segments (one per recorder start); a segment arrives as numbered chunks that are
/// appended to <c>audio/&lt;participant&gt;/&lt;segment&gt;.&lt;ext&gt;</c>, with one line per chunk in
/// <c>audio/&lt;participant&gt;/index.jsonl</c>: <c>{"t":epochMs,"segment":n,"seq":s,"offset":o,"bytes":b,"t0":ms|null}</c>.
/// The segment and its totals are kept in the exam's manifest (<see cref="Exam.Segments"/>), which is what
/// <see cref="AudioMixer"/> reads.</para>
///
/// <para>New segments need the running exam. Chunks of known segments are still taken for <see cref="LateGrace"/>
/// after the exam ended, since the last ones are in flight when the examiner ends it; chunks sent while the exam is
/// paused are refused with <see cref="ExamPausedException"/>. A repeated chunk number is acknowledged, not written
/// twice.</para>
/// </summary>
public sealed class AudioStore
{
    public const string IndexFileName = "index.jsonl";

    /// <summary>How long after the end of an exam its last chunks are still taken; the render waits as long.</summary>
    public static readonly TimeSpan LateGrace = TimeSpan.FromSeconds(20);

    /// <summary>A recording microphone that sent nothing for this long reads as stalled.</summary>
    public static readonly TimeSpan StallAfter = AudioTiming.ChunkInterval * 3;

    /// <summary>A participant's microphone as the panels show it: state (recording, stalled, stopped), the segment, its
    /// chunks and bytes, and when the last chunk came.</summary>
    public sealed record MicView(string State, int Segment, int Chunks, long Bytes, DateTime? LastChunkUtc);

    /// <summary>What a stored chunk left: the segment, the chunk number and the segment's totals.</summary>
    public sealed record Appended(int Segment, int Seq, long Bytes, int Chunks);

    private sealed class Mic
    {
        public required string ExamId;
        /// <summary>The latest segment opened.</summary>
        public int Segment;
        /// <summary>Per segment: the next chunk number expected and the totals so far.</summary>
        public readonly Dictionary<int, (int NextSeq, int Chunks, long Bytes)> Segments = new();
        public DateTime? LastUtc;
        public bool Stopped;
    }

    private readonly ExamManager _exams;
    private readonly Func<DateTime> _clock;
    private readonly ILogger _log;
    private readonly object _gate = new();
    private readonly Dictionary<string, Mic> _mics = new(StringComparer.Ordinal);

    public AudioStore(ExamManager exams, ILogger? log = null, Func<DateTime>? clock = null)
    {
        _exams = exams;
        _log = log ?? NullLogger.Instance;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>A participant as a single safe path segment: letters, digits, <c>-</c> and <c>_</c> kept, everything
    /// else replaced with <c>_</c>; empty gives <c>_</c> (the rule of the exam's data folders).</summary>
    public static string SafeName(string participant)
    {
        var builder = new StringBuilder(participant.Length);
        foreach (var ch in participant)
            builder.Append(char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_');
        return builder.Length == 0 ? "_" : builder.ToString();
    }

    /// <summary>The exam that takes audio under this id: the running one, or one ended less than
    /// <see cref="LateGrace"/> ago; null otherwise.</summary>
    public Exam? Accepting(string id)
    {
        if (_exams.Current is { } current && current.Id == id)
            return current;
        return _exams.Get(id) is { EndUtc: { } end } ended && _clock() - end <= LateGrace ? ended : null;
    }

    /// <summary>Opens the participant's next segment in the running exam and returns its number (from 1).</summary>
    /// <exception cref="InvalidOperationException">No exam is running.</exception>
    public int NextSegment(string participant)
    {
        var exam = _exams.Current ?? throw new InvalidOperationException("no exam is running");
        lock (_gate)
        {
            var last = _exams.SegmentsOf(exam).Where(s => s.Participant == participant).Select(s => s.Segment).DefaultIfEmpty(0).Max();
            // The mic of this exam is kept, so late chunks of the earlier segments still find their state.
            if (!_mics.TryGetValue(participant, out var mic) || mic.ExamId != exam.Id)
                _mics[participant] = mic = new Mic { ExamId = exam.Id };
            last = Math.Max(last, mic.Segment);
            mic.Segment = last + 1;
            mic.Stopped = false;
            _log.LogInformation("exam {Id}: {Participant} records segment {Segment}", exam.Id, participant, last + 1);
            return last + 1;
        }
    }

    /// <summary>
    /// Appends one chunk to a segment. <paramref name="typeOrExt"/> is the upload's content type or extension (webm, m4a,
    /// ogg, wav; anything else is stored as bin); <paramref name="t0"/> the browser's recorder start in epoch ms.
    /// </summary>
    /// <exception cref="ExamPausedException">The exam is paused.</exception>
    /// <exception cref="InvalidOperationException">The exam takes no audio, or the segment was never opened.</exception>
    /// <exception cref="IOException">The recordings folder cannot be written.</exception>
    public Appended Append(string participant, int segment, int seq, string? typeOrExt, double? t0, byte[] chunk, string examId)
    {
        var exam = Accepting(examId) ?? throw new InvalidOperationException("not the running exam");
        if (exam.EndUtc == null && exam.Paused)
            throw new ExamPausedException();
        lock (_gate)
        {
            var known = _exams.SegmentsOf(exam).FirstOrDefault(s => s.Participant == participant && s.Segment == segment);
            _mics.TryGetValue(participant, out var mic);
            if (mic == null || mic.ExamId != examId)
            {
                // After a restart only the segments in the manifest are known.
                if (known == null)
                    throw new InvalidOperationException($"segment {segment} was not opened: ask for a new one");
                mic = new Mic { ExamId = examId, Segment = segment };
                _mics[participant] = mic;
            }
            else if (known == null && segment > mic.Segment)
                throw new InvalidOperationException($"segment {segment} was not opened: ask for a new one");
            // A segment met again after a restart counts on from the manifest.
            if (!mic.Segments.TryGetValue(segment, out var st))
                st = known == null ? (0, 0, 0) : (seq, known.Chunks, known.Bytes);
            if (seq < st.NextSeq)
                return new Appended(segment, seq, st.Bytes, st.Chunks);

            var now = _clock();
            var ext = known?.Extension ?? ExtensionOf(typeOrExt);
            var dir = Path.Combine(_exams.ExamFolder(examId), AudioMixer.AudioFolderName, SafeName(participant));
            Directory.CreateDirectory(dir);
            long offset;
            using (var file = new FileStream(Path.Combine(dir, $"{segment}.{ext}"), FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                offset = file.Position;
                file.Write(chunk);
            }
            File.AppendAllText(Path.Combine(dir, IndexFileName),
                $"{{\"t\":{new DateTimeOffset(now).ToUnixTimeMilliseconds()},\"segment\":{segment},\"seq\":{seq},\"offset\":{offset},\"bytes\":{chunk.Length},\"t0\":{(t0 is double v ? v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "null")}}}\n");

            var (chunks, bytes) = (st.Chunks + 1, st.Bytes + chunk.Length);
            mic.Segments[segment] = (seq + 1, chunks, bytes);
            mic.LastUtc = now;
            mic.Stopped = false;
            _exams.Update(examId, e =>
            {
                var i = e.Segments.FindIndex(s => s.Participant == participant && s.Segment == segment);
                if (i < 0)
                    e.Segments.Add(new ExamSegment(participant, segment, now, ext, bytes, chunks, AudioTiming.FromEpochMs(t0)));
                else
                    e.Segments[i] = e.Segments[i] with { Bytes = bytes, Chunks = chunks };
            });
            return new Appended(segment, seq, bytes, chunks);
        }
    }

    /// <summary>The participant's browser stopped recording.</summary>
    public void SetStopped(string participant)
    {
        lock (_gate)
            if (_mics.TryGetValue(participant, out var mic))
                mic.Stopped = true;
    }

    /// <summary>"recording", "stalled" (no chunk for <see cref="StallAfter"/>), "stopped", or "none" when the participant
    /// never recorded in the running exam.</summary>
    public string StateOf(string participant) => MicOf(participant)?.State ?? "none";

    /// <summary>The participant's microphone in the running exam; null when it never recorded there.</summary>
    public MicView? MicOf(string? participant)
    {
        if (participant == null)
            return null;
        var examId = _exams.Current?.Id;
        lock (_gate)
        {
            if (!_mics.TryGetValue(participant, out var mic) || mic.ExamId != examId)
                return null;
            var state = mic.Stopped ? "stopped"
                : _clock() - (mic.LastUtc ?? _clock()) > StallAfter ? "stalled"
                : "recording";
            var (_, chunks, bytes) = mic.Segments.GetValueOrDefault(mic.Segment);
            return new MicView(state, mic.Segment, chunks, bytes, mic.LastUtc);
        }
    }

    /// <summary>The file extension for an upload's content type or extension.</summary>
    public static string ExtensionOf(string? typeOrExt)
    {
        var t = (typeOrExt ?? "").Split(';')[0].Trim().TrimStart('.').ToLowerInvariant();
        return t switch
        {
            "webm" or "audio/webm" or "video/webm" => "webm",
            "m4a" or "mp4" or "audio/mp4" or "audio/m4a" or "audio/x-m4a" or "audio/aac" => "m4a",
            "ogg" or "oga" or "audio/ogg" => "ogg",
            "wav" or "audio/wav" or "audio/wave" or "audio/x-wav" => "wav",
            _ => "bin",
        };
    }
}

/// <summary>An audio chunk sent while the exam is paused: nothing is recorded during a pause.</summary>
public sealed class ExamPausedException() : InvalidOperationException("the exam is paused");
