/*
 * Checks exam recording: the ExamManager's start, pause, resume and end with its manifest and
 * listing, an exam left open across a restart, the audio store's segments and chunks, the ffmpeg
 * mix, and the ExamClock's pause arithmetic. Manager gives each test its own temp folder and a
 * clock the test sets through the returned function.
 */
using System.Diagnostics;
using System.Text.Json;
using DORMETOR.Core.Exams;

namespace DORMETOR.Tests;

public class ExamsTests
{
    private static readonly DateTime T0 = new(2026, 6, 18, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>A manager in a temp folder whose clock the test moves.</summary>
    private static (ExamManager Exams, Func<DateTime, DateTime> SetClock) Manager()
    {
        // The clock and the setter share this captured variable; the setter assigns it and returns
        // the new time.
        var now = T0;
        var exams = new ExamManager(Directory.CreateTempSubdirectory("dormetor-").FullName, () => [], clock: () => now);
        return (exams, t => now = t);
    }

    [Fact]
    public void Exam_StartPauseResumeEnd_WritesTheManifest_AndIsListed()
    {
        var (exams, at) = Manager();
        // Starts paused; resuming at 10 s, pausing at 70 s, resuming at 100 s and ending at 160 s
        // leaves two pauses (0–10 s, 70–100 s) and 60 + 60 = 120 s active.
        var exam = exams.Start("examiner");
        Assert.True(exams.IsPaused);                                     // starts paused
        at(T0.AddSeconds(10)); exams.Resume();
        at(T0.AddSeconds(70)); exams.Pause();
        at(T0.AddSeconds(100)); exams.Resume();
        at(T0.AddSeconds(160));
        // Ending needs the word "confirm"; any other word throws and the exam stays open.
        Assert.Throws<ArgumentException>(() => exams.End("yes"));
        exams.End("confirm");

        var manifest = Path.Combine(exams.ExamFolder(exam.Id), ExamManager.ManifestName);
        using var json = JsonDocument.Parse(File.ReadAllText(manifest));
        Assert.Equal(exam.Id, json.RootElement.GetProperty("id").GetString());
        Assert.Equal(2, json.RootElement.GetProperty("pauses").GetArrayLength());
        Assert.Equal(120, ExamClock.ActiveDurationMs(exams.Get(exam.Id)!) / 1000);
        var listed = Assert.Single(exams.List());
        Assert.Equal((exam.Id, T0.AddSeconds(160)), (listed.Id, listed.EndUtc));
        Assert.Null(exams.Current);
    }

    [Fact]
    public void AnExamLeftOpenByARestart_HoldsAFolderChange_UntilItIsDeleted()
    {
        var (exams, _) = Manager();
        var open = exams.Start("examiner");
        // A second manager on the same folder finds the exam that was never ended.
        var restarted = new ExamManager(exams.Folder, () => [], clock: () => T0);
        Assert.Equal(open.Id, restarted.OpenExam!.Id);

        var moved = Directory.CreateTempSubdirectory("dormetor-").FullName;
        // The move is refused while an exam is open, but it is held: once the exam is deleted, the
        // folder is the new one.
        Assert.False(restarted.SetFolder(moved));
        Assert.True(restarted.Delete(open.Id, "confirm"));
        Assert.Equal(moved, restarted.Folder);
    }

    [Fact]
    public void AudioChunks_AreAppendedToTheirSegment_AndReadBack()
    {
        var (exams, _) = Manager();
        var exam = exams.Start("examiner");
        exams.Resume();
        exams.AddParticipant("pilot", "HB-ABC", "F1");
        var audio = new AudioStore(exams, clock: () => T0.AddSeconds(6));
        // A chunk before any segment is opened throws.
        Assert.Throws<InvalidOperationException>(() => audio.Append("pilot", 1, 0, "webm", null, [1], exam.Id));   // never opened

        Assert.Equal(1, audio.NextSegment("pilot"));
        audio.Append("pilot", 1, 0, "audio/webm;codecs=opus", null, [1, 2, 3], exam.Id);
        audio.Append("pilot", 1, 1, "audio/webm;codecs=opus", null, [4, 5], exam.Id);
        // The retried chunk index 1 is not added again: bytes stay 3 + 2 = 5 and chunks 2.
        var again = audio.Append("pilot", 1, 1, "audio/webm;codecs=opus", null, [4, 5], exam.Id);  // a retried chunk
        Assert.Equal((5L, 2), (again.Bytes, again.Chunks));
        Assert.Equal("recording", audio.MicOf("pilot")!.State);

        // A late chunk of the first segment still lands after the second one is opened.
        Assert.Equal(2, audio.NextSegment("pilot"));
        Assert.Equal(6L, audio.Append("pilot", 1, 2, "webm", null, [6], exam.Id).Bytes);
        Assert.Equal(1, audio.Append("pilot", 2, 0, "webm", null, [7], exam.Id).Chunks);

        var segment = exams.SegmentsOf(exam).Single(s => s.Segment == 1);
        // The extension comes from the content type; the effective start is the clock's 6 s minus
        // one chunk interval.
        Assert.Equal(("webm", 6L, 3), (segment.Extension, segment.Bytes, segment.Chunks));
        Assert.Equal(T0.AddSeconds(6) - AudioTiming.ChunkInterval, segment.EffectiveAudioStartUtc);
        var (path, type) = ReplayData.AudioFile(exams.ExamFolder(exam.Id), exam, "pilot", "1")!.Value;
        Assert.Equal("audio/webm", type);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, File.ReadAllBytes(path));
        Assert.Equal(4, File.ReadAllLines(ReplayData.AudioFile(exams.ExamFolder(exam.Id), exam, "pilot", "index")!.Value.Path).Length);

        exams.Pause();
        // While the exam is paused, chunks are refused.
        Assert.Throws<ExamPausedException>(() => audio.Append("pilot", 2, 1, "webm", null, [6], exam.Id));
        audio.SetStopped("pilot");
        Assert.Equal("stopped", audio.StateOf("pilot"));
    }

    [Fact]
    public async Task AudioMixer_MixesAShortExam_WithFfmpeg()
    {
        var (exams, at) = Manager();
        var tools = Directory.CreateTempSubdirectory("dormetor-tools-").FullName;
        // The tools folder is laid out as ffmpeg/bin/ffmpeg.exe, pointing at the system ffmpeg, so
        // this test needs ffmpeg in /usr/bin.
        Directory.CreateDirectory(Path.Combine(tools, "ffmpeg", "bin"));
        File.CreateSymbolicLink(Path.Combine(tools, "ffmpeg", "bin", "ffmpeg.exe"), "/usr/bin/ffmpeg");
        var wav = Path.Combine(tools, "tone.wav");
        // Writes a two-second 440 Hz sine tone as the one audio chunk.
        using (var p = Process.Start("/usr/bin/ffmpeg", ["-y", "-loglevel", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=2", wav])!)
            await p.WaitForExitAsync();

        var exam = exams.Start("examiner");
        exams.Resume();
        exams.AddParticipant("pilot", "HB-ABC", "F1");
        var audio = new AudioStore(exams, clock: () => T0.AddSeconds(6));
        audio.NextSegment("pilot");
        audio.Append("pilot", 1, 0, "wav", null, File.ReadAllBytes(wav), exam.Id);
        at(T0.AddSeconds(8));
        exams.End("confirm");

        // The version probe returns "5.1" without running a process.
        var mixer = new AudioMixer(new RecordingTools(tools, useSystemBrowsers: false, ffmpegVersionProbe: _ => "5.1"));
        var result = await mixer.MixAsync(exams.Get(exam.Id)!, exams.ExamFolder(exam.Id), "mix", null, CancellationToken.None);

        Assert.Equal(Path.Combine(exams.ExamFolder(exam.Id), AudioMixer.SessionFileName), result.SessionPath);
        // One track and then the session mix, each over 1000 bytes.
        Assert.Equal(["track", "session"], result.Outputs.Select(o => o.Kind));
        Assert.All(result.Outputs, o => Assert.True(o.Bytes > 1000, o.Path));
    }

    [Fact]
    public void ExamClock_TakesThePausesOut_AndBackIn()
    {
        // The pauses 10–20 s and 15–25 s merge into 10–25 s; at 30 s that leaves 30 − 15 = 15 s of
        // exam time; before the start it goes negative; 12 s of exam time is 10 s before the pause
        // plus 2 s after 25 s, i.e. wall time 27 s.
        var pauses = new[] { new ExamPause(T0.AddSeconds(10), T0.AddSeconds(20)), new ExamPause(T0.AddSeconds(15), T0.AddSeconds(25)) };
        Assert.Equal((T0.AddSeconds(10), T0.AddSeconds(25)), Assert.Single(ExamClock.Merged(T0, pauses, T0.AddHours(1))));
        Assert.Equal(15_000, ExamClock.ExamMs(T0, pauses, T0.AddSeconds(30)));
        Assert.Equal(-5_000, ExamClock.ExamMs(T0, pauses, T0.AddSeconds(-5)));
        Assert.Equal(T0.AddSeconds(27), ExamClock.WallUtc(T0, pauses, 12_000));
        // An open pause runs to the time asked about.
        Assert.Equal(10_000, ExamClock.ExamMs(T0, [new ExamPause(T0.AddSeconds(10))], T0.AddSeconds(50)));
        // The open pause from 10 s counts as running at 50 s.
        Assert.True(ExamClock.InPause([new ExamPause(T0.AddSeconds(10))], T0.AddSeconds(50)));
    }
}
