using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Exams;

/// <summary>
/// Exam recording mixing: converts each participant's recorded segments into one
/// participant's track (AAC in M4A, 48 kHz, mono, "96k") laid on the exam timeline, then
/// builds the session soundtrack from the tracks (gated, mixed and limited) or copies one
/// participant's track in its place. Segment heads that lie before the exam start or
/// inside a pause are trimmed, offsets are exam time with the pauses removed, and each
/// input is cut at the next pause start. Everything is built with ffmpeg.
/// </summary>
public sealed class AudioMixer : IAudioMixer
{
    /// <summary>Output sample rate (48 kHz).</summary>
    public const int SampleRate = 48000;

    /// <summary>AAC bitrate of the mixed tracks.</summary>
    public const string Bitrate = "96k";

    /// <summary>Soundtrack file name inside the exam folder.</summary>
    public const string SessionFileName = "session.m4a";

    /// <summary>Audio subfolder of the exam folder.</summary>
    public const string AudioFolderName = "audio";

    /// <summary>Noise gate applied to each participant's track before the session mix.</summary>
    public const string GateFilter = "agate=threshold=0.02:ratio=4:attack=10:release=200";

    /// <summary>
    /// Mix-bus protection: the summed tracks can exceed full scale, so the session mix is
    /// limited.
    /// </summary>
    public const string LimiterFilter = "alimiter=limit=0.95";

    readonly RecordingTools _tools;
    readonly ILogger _log;

    /// <summary>Creates a session mixer over the recording tools (ffmpeg).</summary>
    public AudioMixer(RecordingTools tools, ILogger? log = null)
    {
        _tools = tools;
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>
    /// The exam's active (non-paused) time in seconds, at least 1. With no end time the end
    /// is the latest segment end (its start plus 5 s per chunk).
    /// </summary>
    public static double DurationSec(Exam exam)
    {
        // With no end time, a segment ends 5 s per chunk after its start, so 12 chunks from
        // 10:00:00 end at 10:01:00. DefaultIfEmpty falls back to the exam start, so Max does not
        // throw when there are no segments.
        var end = exam.EndUtc ?? exam.Segments
            .Select(s => s.StartUtc.AddSeconds(5.0 * s.Chunks))
            .DefaultIfEmpty(exam.StartUtc).Max();
        // The floor of 1 s keeps the ffmpeg -t value above zero. For example, 90500 active ms
        // gives 90.5 s.
        return Math.Max(1, ExamClock.ActiveDurationMs(exam, end) / 1000.0);
    }

    /// <summary>
    /// Participant label in file names: letters, digits, '-', '.', '_' kept, the rest
    /// replaced with '_'; at most 48 characters; empty becomes "participant".
    /// </summary>
    public static string SafeFileName(string label)
    {
        // Take(48) runs before the trim, so a label can end up shorter than 48 characters. For
        // example, "Ann B." becomes "Ann_B". A label made only of replaced characters trims to
        // empty and falls to the default.
        string s = new string(label.Trim()
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_')
            .Take(48).ToArray()).Trim('.', '_');
        return s.Length > 0 ? s : "participant";
    }

    /// <summary>Path of one segment's file inside the exam folder (folder audio/&lt;participant&gt;/).</summary>
    public static string SegmentPath(string examFolder, ExamSegment s) =>
        Path.Combine(examFolder, AudioFolderName, AudioStore.SafeName(s.Participant), $"{s.Segment}.{s.Extension}");

    /// <summary>
    /// Track file of one participant inside the exam folder, named after the participant's
    /// session rather than the label.
    /// </summary>
    public static string TrackPath(string examFolder, string participant) =>
        Path.Combine(examFolder, AudioFolderName, AudioStore.SafeName(participant) + ".m4a");

    /// <summary>
    /// One input of a participant's track: the segment file, its offset on the exam
    /// timeline, the head trimmed from it and its maximum length.
    /// </summary>
    public sealed record TrackInput(string Path, double OffsetSec, double TrimSec = 0, double? MaxSec = null);

    /// <summary>Layout of one participant's mixed track: its inputs and ffmpeg arguments.</summary>
    public sealed record TrackPlan(
        string Participant, string Label, string OutputPath,
        IReadOnlyList<TrackInput> Inputs, IReadOnlyList<string> Args);

    /// <summary>Layout of the combined session file: the mixed tracks and ffmpeg arguments (or a copy).</summary>
    public sealed record SessionPlan(string OutputPath, string? CopyFrom, IReadOnlyList<string>? Args);

    /// <summary>The whole mix plan: duration, per-participant tracks, the session file, and the notes.</summary>
    public sealed record MixPlan(
        double DurationSec, IReadOnlyList<TrackPlan> Tracks, SessionPlan? Session, IReadOnlyList<string> Notes);

    /// <summary>Paths of the finished session and track files (with their outputs).</summary>
    public sealed record MixResult(string? SessionPath, IReadOnlyList<RenderOutput> Outputs);

    /// <summary>
    /// Computes the timeline of the exam audio per participant: included segments, offsets and
    /// ffmpeg arguments (and, at the end, the session file's). Notes explain what was
    /// skipped. <paramref name="sessionAudio"/>: "mix" (or empty) for the mix of all
    /// tracks, or a participant's session or label, whose track is copied as the session
    /// file.
    /// </summary>
    public static MixPlan Plan(
        Exam exam, string examFolder, string sessionAudio, Func<string, bool>? fileExists = null)
    {
        // fileExists defaults to File.Exists; a caller can pass its own check.
        fileExists ??= File.Exists;
        double duration = DurationSec(exam);
        var notes = new List<string>();
        var tracks = new List<TrackPlan>();
        // A pause is a hole in the exam time: offsets and trims are computed against
        // the merged pause timeline rather than the calendar.
        var pauses = ExamClock.Merged(exam.StartUtc, exam.Pauses, exam.EndUtc ?? exam.StartUtc.AddYears(100));

        foreach (var p in exam.Participants)
        {
            var inputs = new List<TrackInput>();
            // Segments belong to a participant by an ordinal match on the session, and are placed
            // in segment-number order.
            foreach (var seg in exam.Segments.Where(s => s.Participant == p.Session).OrderBy(s => s.Segment))
            {
                string file = SegmentPath(examFolder, seg);
                // A missing or zero-byte segment is skipped with a note; the other segments of
                // that participant are still placed.
                if (seg.Bytes <= 0 || !fileExists(file))
                {
                    notes.Add($"{p.Label}: segment {seg.Segment} missing or empty, skipped");
                    continue;
                }
                // Audio before the exam start is trimmed, audio is never negative.
                DateTime audioStart = seg.EffectiveAudioStartUtc;
                double chunkTrim = 0;
                if (audioStart < exam.StartUtc)
                {
                    // The lead becomes head trim. For example, audio starting at 09:59:57.5 for a
                    // 10:00:00 exam is trimmed by 2.5 s and starts at the exam start.
                    double lead = (exam.StartUtc - audioStart).TotalSeconds;
                    chunkTrim = lead;
                    audioStart = exam.StartUtc;
                    notes.Add($"{p.Label}: segment {seg.Segment} starts {lead:F1} s before the exam, its head is trimmed");
                }
                // audioStart moves forward inside this loop, so the trims add up with the lead
                // trim above.
                foreach (var (startUtc, endUtc) in pauses)
                {
                    // A pause covers its start but not its end, so audio starting exactly at a
                    // pause end is not trimmed.
                    if (audioStart >= startUtc && audioStart < endUtc)
                    {
                        double overlap = (endUtc - audioStart).TotalSeconds;
                        chunkTrim += overlap;
                        audioStart = endUtc;
                        notes.Add($"{p.Label}: segment {seg.Segment} starts {overlap:F1} s inside a pause, its head is trimmed");
                    }
                }
                // The offset is exam time: the paused time does not exist in the track.
                double offsetSec = ExamClock.ExamMs(exam.StartUtc, exam.Pauses, audioStart) / 1000.0;
                // The input is cut at the next pause start after its audio start.
                double? hasAudio = null;
                // MaxSec is the gap to the first pause that starts after the audio start. It stays
                // null when no pause follows, and the input then runs to its own end. The break
                // takes the first match, so this relies on the pauses being in start order.
                foreach (var (startUtc, _) in pauses)
                {
                    if (startUtc > audioStart)
                    {
                        hasAudio = (startUtc - audioStart).TotalSeconds;
                        break;
                    }
                }
                // Offsets and trims are rounded to whole milliseconds.
                inputs.Add(new TrackInput(file, Math.Round(offsetSec, 3), Math.Round(chunkTrim, 3), hasAudio is double v ? Math.Round(v, 3) : null));
            }
            // A participant with no usable segment gets no track, so they are left out of the
            // session mix and cannot be chosen through sessionAudio.
            if (inputs.Count == 0)
            {
                notes.Add(p.Label + ": no audio");
                continue;
            }
            // The path is keyed by session, so two participants with the same label do not
            // overwrite each other's track.
            string trackPath = TrackPath(examFolder, p.Session);
            tracks.Add(new TrackPlan(p.Session, p.Label, trackPath, inputs, TrackArgs(inputs, duration, trackPath)));
        }

        SessionPlan? mix = null;
        string sessionPath = Path.Combine(examFolder, SessionFileName);
        if (tracks.Count == 0)
        {
            notes.Add("no audio at all: no session soundtrack");
        }
        else
        {
            // The default (empty, or "mix") is the mix; otherwise a participant's
            // session or label with audio puts their track in its place.
            string wanted = (sessionAudio ?? "").Trim();
            // The session matches exactly, while the label ignores case. With duplicate labels,
            // the first participant with audio wins.
            TrackPlan? source = wanted.Length == 0 || wanted.Equals("mix", StringComparison.OrdinalIgnoreCase)
                ? null
                : tracks.FirstOrDefault(t => t.Participant.Equals(wanted, StringComparison.Ordinal)
                    || t.Label.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (source != null)
            {
                mix = new SessionPlan(sessionPath, source.OutputPath, null);
                notes.Add($"session soundtrack: the track of {source.Label} (sessionAudio)");
            }
            else
            {
                // An unknown name falls back to the mix and adds a note, rather than failing.
                if (wanted.Length > 0 && !wanted.Equals("mix", StringComparison.OrdinalIgnoreCase))
                    notes.Add($"sessionAudio \"{wanted}\" is not a participant with audio: the mix is used");
                mix = new SessionPlan(sessionPath, null, SessionArgs(tracks.Select(t => t.OutputPath).ToList(), sessionPath));
            }
        }

        return new MixPlan(duration, tracks, mix, notes);
    }

    /// <summary>Number in ffmpeg notation (no thousands separators).</summary>
    static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// One participant's mix ffmpeg: the inputs, each trimmed and delayed onto its
    /// place on the exam timeline, mixed with a silent input and cut to the exam's
    /// length; the arguments are returned as an array.
    /// </summary>
    public static IReadOnlyList<string> TrackArgs(
        IReadOnlyList<TrackInput> inputs, double durationSec, string outputPath)
    {
        var args = new List<string> { "-y", "-hide_banner", "-nostdin", "-loglevel", "warning" };
        foreach (var t in inputs) { args.Add("-i"); args.Add(t.Path); }
        // The silent input keeps the mix running over the whole exam; -t cuts it.
        args.Add("-f"); args.Add("lavfi"); args.Add("-i"); args.Add($"anullsrc=r={SampleRate}:cl=mono");

        var chain = new List<string>();
        // The silent input is added last, so its index equals inputs.Count. It is listed first in
        // the mix, which takes inputs.Count + 1 streams.
        var labels = new StringBuilder($"[{inputs.Count}:a]");
        for (int i = 0; i < inputs.Count; i++)
        {
            // For example, OffsetSec 12.346 gives an adelay of 12346 ms.
            long delayMs = (long)Math.Round(inputs[i].OffsetSec * 1000.0);
            // Only the parts that are present are joined. For example, TrimSec 2.5 with MaxSec 30
            // gives "atrim=start=2.5:duration=30,", and neither gives no atrim at all.
            string trim = inputs[i].TrimSec > 0 || inputs[i].MaxSec is not null
                ? $"atrim={string.Join(":", new[] { inputs[i].TrimSec > 0 ? "start=" + F(inputs[i].TrimSec) : null, inputs[i].MaxSec is { } m ? "duration=" + F(m) : null }.Where(x => x != null))}," : "";
            // asetpts resets timestamps to zero after the trim, so adelay counts from the exam
            // start rather than from the trimmed point.
            chain.Add($"[{i}:a]aformat=sample_fmts=fltp:sample_rates={SampleRate}:channel_layouts=mono,{trim}asetpts=PTS-STARTPTS,adelay={delayMs}:all=1[a{i}]");
            labels.Append($"[a{i}]");
        }
        // normalize=0 keeps each input at its own level instead of scaling by the input count.
        // dropout_transition=0 avoids a level ramp when a segment ends.
        chain.Add($"{labels}amix=inputs={inputs.Count + 1}:normalize=0:dropout_transition=0[out]");

        args.Add("-filter_complex"); args.Add(string.Join(";", chain));
        // The silent source never ends; -t stops the track at the exam duration.
        args.AddRange(new[]
        {
            "-map", "[out]", "-t", F(durationSec),
            "-c:a", "aac", "-b:a", Bitrate, "-ar", SampleRate.ToString(), "-ac", "1",
            outputPath
        });
        return args;
    }

    /// <summary>
    /// The combined session file: each participant's track, denoised (gate), then mixed and
    /// limited for playback (the per-track files keep no limiter); the ffmpeg arguments
    /// returned as an array.
    /// </summary>
    public static IReadOnlyList<string> SessionArgs(IReadOnlyList<string> trackPaths, string outputPath)
    {
        // An empty list would produce a filter with no inputs, so it is rejected here.
        if (trackPaths.Count == 0) throw new ArgumentException("at least one track", nameof(trackPaths));
        var args = new List<string> { "-y", "-hide_banner", "-nostdin", "-loglevel", "warning" };
        foreach (var t in trackPaths) { args.Add("-i"); args.Add(t); }
        var chain = new List<string>();
        for (int i = 0; i < trackPaths.Count; i++)
            chain.Add($"[{i}:a]{GateFilter}[g{i}]");
        string labels = string.Concat(Enumerable.Range(0, trackPaths.Count).Select(k => $"[g{k}]"));
        // A single track skips amix. This branch writes its limiter inline, so changing
        // LimiterFilter does not affect it.
        chain.Add(trackPaths.Count == 1
            ? "[g0]alimiter=limit=0.95[out]"
            : $"{labels}amix=inputs={trackPaths.Count}:normalize=0:dropout_transition=0,{LimiterFilter}[out]");

        args.Add("-filter_complex"); args.Add(string.Join(";", chain));
        args.AddRange(new[] { "-map", "[out]", "-c:a", "aac", "-b:a", Bitrate, "-ar", SampleRate.ToString(), outputPath });
        return args;
    }

    /// <summary>
    /// Mixes a concluded exam: per-participant tracks, then the combined session file (or a
    /// copy of the participant's, <paramref name="sessionAudio"/>). Throws RenderException on
    /// a missing ffmpeg or a failed encoding.
    /// </summary>
    public async Task<MixResult> MixAsync(Exam exam, string examFolder, string sessionAudio, IProgress<RenderNote>? progress, CancellationToken ct)
    {
        // The ffmpeg check comes before planning, so nothing is written when ffmpeg is absent.
        string? ffmpeg = _tools.Status().Ffmpeg?.Path;
        if (ffmpeg is null)
            throw new RenderException("ffmpeg is not installed; install them with the tray entry \"Install recording tools\" (or the INSTALL button on the recording panel)");
        var plan = Plan(exam, examFolder, sessionAudio);
        foreach (var n in plan.Notes)
        {
            _log.LogInformation("exam {Id} mix: {Note}", exam.Id, n);
            progress?.Report(new RenderNote("planning the mix", 0, n));
        }

        var outputs = new List<RenderOutput>();
        // Percentages use integer division. For example, 3 tracks plus the session make 4 steps,
        // and 2 done gives 50.
        int steps = plan.Tracks.Count + (plan.Session != null ? 1 : 0);
        int done = 0;
        foreach (var t in plan.Tracks)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new RenderNote($"converting the track of {t.Label} ({t.Inputs.Count} segment{(t.Inputs.Count == 1 ? "" : "s")})",
                steps == 0 ? 0 : done * 100 / steps, null));
            // The track's parent folder is created before ffmpeg runs.
            Directory.CreateDirectory(Path.GetDirectoryName(t.OutputPath)!);
            var r = await RecordingTools.RunAsync(ffmpeg, t.Args, line => progress?.Report(new RenderNote("", 0, "ffmpeg: " + line)), ct);
            if (!r.Ok) throw new RenderException($"ffmpeg failed converting the track of {t.Label} (exit {r.ExitCode}): {r.Summary(6)}");
            // A size of 0 means the file could not be read.
            outputs.Add(new RenderOutput("track", t.Participant, t.Label, t.OutputPath, Size(t.OutputPath), DateTime.UtcNow));
            done++;
        }

        string? sessionPath = null;
        if (plan.Session is { } s)
        {
            ct.ThrowIfCancellationRequested();
            // steps is at least 1 here, because a session plan counts as a step.
            progress?.Report(new RenderNote(s.CopyFrom != null ? "copying the session soundtrack" : "mixing the session soundtrack",
                done * 100 / steps, null));
            if (s.CopyFrom != null)
            {
                // The copy source is one of the tracks rendered above, so it exists by this point;
                // an existing session file is replaced.
                File.Copy(s.CopyFrom, s.OutputPath, overwrite: true);
            }
            else
            {
                var r = await RecordingTools.RunAsync(ffmpeg, s.Args!, line => progress?.Report(new RenderNote("", 0, "ffmpeg: " + line)), ct);
                if (!r.Ok) throw new RenderException($"ffmpeg failed mixing the session soundtrack (exit {r.ExitCode}): {r.Summary(6)}");
            }
            sessionPath = s.OutputPath;
            outputs.Add(new RenderOutput("session", null, "session", s.OutputPath, Size(s.OutputPath), DateTime.UtcNow));
        }
        return new MixResult(sessionPath, outputs);
    }

    /// <summary>Size of the file at path in bytes, or 0.</summary>
    static long Size(string path)
    {
        // Any failure, including a missing file, reads as 0.
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }
}
