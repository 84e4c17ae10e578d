using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Exams;

/// <summary>
/// Renders a collected exam to one replay video (H.264, 25 fps) per
/// candidate, with the session soundtrack muxed in.
///
/// The exam page is replayed in a headless Chromium
/// (<see cref="HeadlessChromium"/>). Its screencast frames are piped to
/// ffmpeg at a fixed 25 fps and encoded, then the soundtrack, if any, is
/// added by a stream-copy mux.
/// </summary>
public sealed class ExamRenderer : IExamRenderer
{
    /// <summary>Output frame rate.</summary>
    public const int Fps = 25;

    /// <summary>JPEG quality of the screencast frames.</summary>
    public const int JpegQuality = 80;

    /// <summary>x264 constant rate factor.</summary>
    public const int Crf = 26;

    /// <summary>libx264 -maxrate: caps the bitrate of the CRF encode.</summary>
    public const string MaxRate = "1500k";

    /// <summary>VBV buffer for <see cref="MaxRate"/>.</summary>
    public const string BufSize = "3000k";

    /// <summary>Fallback page size when the recorded viewport is unknown.</summary>
    public const int DefaultWidth = 1280, DefaultHeight = 800;

    /// <summary>How long the replay page may take from navigation to a
    /// seekable state.</summary>
    public static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(120);

    /// <summary>How long capture may run past the end of the exam time
    /// before the render is declared failed.</summary>
    public static readonly TimeSpan EndGrace = TimeSpan.FromSeconds(60);

    /// <summary>Folder under the exam folder for in-progress output.</summary>
    public const string RenderFolderName = "render";

    readonly RecordingTools _tools;
    readonly int _httpPort;
    readonly Func<string> _openSession;
    readonly Action<string> _touchSession;
    readonly Action<string> _closeSession;
    readonly ILogger _log;

    public ExamRenderer(RecordingTools tools, int httpPort,
        Func<string> openSession, Action<string> touchSession,
        Action<string> closeSession, ILogger? log = null)
    {
        _tools = tools;
        _httpPort = httpPort;
        _openSession = openSession;
        _touchSession = touchSession;
        _closeSession = closeSession;
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>Output size: the recorded viewport's aspect ratio kept
    /// (rounded to even). With the viewport unknown, 16:10. The height
    /// defaults to 720 and stays within 240-2160, the width within
    /// 320-4096.</summary>
    public static (int Width, int Height) VideoSize(int recordedWidth, int recordedHeight, int videoHeight)
    {
        if (recordedWidth <= 0 || recordedHeight <= 0)
        {
            recordedWidth = DefaultWidth;
            recordedHeight = DefaultHeight;
        }

        // A height of zero or less selects 720.
        var height = Math.Clamp(videoHeight <= 0 ? 720 : videoHeight, 240, 2160);
        var width = (int)Math.Round(recordedWidth * (double)height / recordedHeight);
        width = Math.Clamp(width, 320, 4096);
        // The sizes are rounded down to even because yuv420p halves both chroma dimensions.
        return (width - width % 2, height - height % 2);
    }

    /// <summary>The "viewport" declaration (width, height and zoom) in
    /// ui.jsonl: the first valid one found (read-only, the file may still
    /// be written to).</summary>
    public static (int Width, int Height, double Zoom)? RecordedViewport(string uiJsonlPath)
    {
        try
        {
            if (!File.Exists(uiJsonlPath)) return null;
            // ReadWrite sharing lets the file be read while the recorder still appends to it.
            using var stream = new FileStream(uiJsonlPath, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // This substring filter avoids parsing lines that cannot hold the declaration.
                if (line.Length == 0 || !line.Contains("\"viewport\"")) continue;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    // The declaration may sit inside an "m" object or at the top level.
                    var root = doc.RootElement.TryGetProperty("m", out var m) ? m : doc.RootElement;
                    if (!root.TryGetProperty("viewport", out var v) || v.ValueKind != JsonValueKind.Array
                        || v.GetArrayLength() < 2) continue;
                    var w = v[0].GetInt32();
                    var h = v[1].GetInt32();
                    var z = v.GetArrayLength() > 2 ? v[2].GetDouble() : 1.0;
                    if (w > 0 && h > 0) return (w, h, z);
                }
                catch (JsonException) { }
            }
        }
        catch (Exception) { /* best effort */ }
        return null;
    }

    /// <summary>The replay page URL for one participant on one session,
    /// in render mode with audio off and autoplay on.</summary>
    public static string ReplayUrl(int port, string examId, string participant, string session) =>
        $"http://localhost:{port}/replay.html?exam={Uri.EscapeDataString(examId)}" +
        $"&p={Uri.EscapeDataString(participant)}&autoplay=1&render=1&audio=0" +
        $"&session={Uri.EscapeDataString(session)}";

    /// <summary>The ffmpeg capture invocation: mjpeg frames on stdin at
    /// 25 fps, scaled to the output size and encoded as H.264 at a
    /// constant 25 fps.</summary>
    public static IReadOnlyList<string> CaptureArgs(int width, int height, string videoPath) =>
    [
        "-y", "-hide_banner", "-nostdin", "-loglevel", "warning",
        "-f", "image2pipe", "-framerate", Fps.ToString(), "-c:v", "mjpeg",
        "-i", "pipe:0",
        "-vf", $"scale={width}:{height}:flags=bicubic,format=yuv420p",
        "-c:v", "libx264", "-preset", "veryfast", "-crf", Crf.ToString(),
        "-maxrate", MaxRate, "-bufsize", BufSize,
        "-profile:v", "high", "-pix_fmt", "yuv420p",
        "-r", Fps.ToString(),
        "-an", videoPath
    ];

    /// <summary>The mux: stream copy of the capture and, if any, the
    /// soundtrack (cut to the shorter of the two), with +faststart.</summary>
    public static IReadOnlyList<string> MuxArgs(string videoPath, string? audioPath, string outputPath)
    {
        var a = new List<string>
        {
            "-y", "-hide_banner", "-nostdin", "-loglevel", "warning",
            "-i", videoPath
        };
        if (audioPath != null)
        {
            a.Add("-i");
            a.Add(audioPath);
        }

        // The mux is a stream copy, so the video is not re-encoded here.
        a.AddRange(new[] { "-map", "0:v:0", "-c:v", "copy" });
        // The audio comes only from the second input. -shortest cuts the output to the shorter
        // stream.
        if (audioPath != null)
            a.AddRange(new[] { "-map", "1:a:0", "-c:a", "copy", "-shortest" });
        a.AddRange(new[]
        {
            "-movflags", "+faststart",
            outputPath
        });
        return a;
    }

    /// <summary>Renders one candidate's video. Intermediate files go to
    /// the exam's render folder (<c>render/</c>), which is removed when
    /// left empty. Any failure throws <see cref="RenderException"/>.</summary>
    public async Task<RenderOutput> RenderAsync(
        RenderJob job, IProgress<RenderNote>? progress, CancellationToken ct)
    {
        // Progress notes carry only the detail line, with an empty title and 0 percent.
        void Note(string line) => progress?.Report(new RenderNote("", 0, line));

        void BrowserNote(string line)
        {
            if (line.Contains("ERROR", StringComparison.Ordinal) || line.Contains("FATAL", StringComparison.Ordinal))
            {
                if (!line.Contains("gcm", StringComparison.OrdinalIgnoreCase))
                    Note("browser: " + line);
            }
        }

        void FfmpegNote(string line) => Note("ffmpeg: " + line);

        var tools = _tools.Status();
        var ffmpeg = tools.Ffmpeg?.Path ??
                     throw new RenderException(
                         "ffmpeg is not installed; install them with the tray entry " +
                         "\"Install recording tools\" (or the INSTALL button on the recording panel)");
        var chromiumPath = tools.Chromium?.Path ??
                     throw new RenderException(
                         "no Chromium (and no Chrome or Edge on this PC); install them with the " +
                         "tray entry \"Install recording tools\" (or the INSTALL button on the recording panel)");

        var p = job.Participant;
        var label = p.Label;
        var vp = RecordedViewport(Path.Combine(
            job.ExamFolder, "data", AudioStore.SafeName(p.Session), "ui.jsonl"));
        int w, h;
        if (vp is { } viewport)
            (w, h) = VideoSize(viewport.Width, viewport.Height, job.VideoHeight);
        else
            (w, h) = VideoSize(DefaultWidth, DefaultHeight, job.VideoHeight);
        Note($"{label}: recorded viewport {(vp == null ? "unknown (16:10 assumed)" : $"{vp.Value.Width}x{vp.Value.Height} @{vp.Value.Zoom}")} → video {w}x{h}");

        var work = Path.Combine(job.ExamFolder, RenderFolderName);
        Directory.CreateDirectory(work);
        // The intermediate file is named after the output, for example render/report.video.mkv for
        // report.mp4.
        var videoPath = Path.Combine(work, Path.GetFileNameWithoutExtension(job.OutputPath) + ".video.mkv");

        var session = _openSession();
        Process? capture = null;
        FramePump? pump = null;
        try
        {
            await using var chrome = await HeadlessChromium.LaunchAsync(
                chromiumPath, w, h, _log, ct);
            chrome.StderrLine += BrowserNote;

            // The session id on every request from the page.
            await chrome.SetExtraHeadersAsync(
                new Dictionary<string, string> { ["X-Session"] = session }, ct);
            // ... and in sessionStorage, so the replay page uses the same session.
            await chrome.AddInitScriptAsync(
                "try{sessionStorage.setItem('dormetor.session'," +
                JsonSerializer.Serialize(session) + ");}catch(e){}", ct);

            var url = ReplayUrl(_httpPort, job.Exam.Id, p.Session, session);
            progress?.Report(new RenderNote($"opening the replay of {label}", 0, $"page: {url}"));
            await chrome.NavigateAsync(url, ct);
            // "ended" is accepted too, because a short replay may finish before the first poll.
            var state = await WaitStateAsync(chrome, s => s is "ready" or "playing" or "ended", ReadyTimeout, ct);
            var durationMs = await chrome.EvaluateNumberAsync("window.replay ? Number(window.replay.durationMs) || 0 : 0", ct);
            // When the page reports no duration, the exam's own length is used instead.
            if (durationMs <= 0) durationMs = AudioMixer.DurationSec(job.Exam) * 1000.0;
            Note($"{label}: replay {state}, duration {TimeSpan.FromMilliseconds(durationMs):hh\\:mm\\:ss}");

            // Start at the exam start.
            await chrome.EvaluateAsync(
                "(function(){try{if(window.replay){window.replay.pause();window.replay.seek(0);}}catch(e){}return 0;})()", ct);

            capture = RecordingTools.StartWithStdin(ffmpeg, CaptureArgs(w, h, videoPath), FfmpegNote);
            pump = new FramePump(capture.StandardInput.BaseStream, Fps);
            chrome.ScreencastFrame += pump.Offer;
            await chrome.StartScreencastAsync(w, h, JpegQuality, ct);
            // The pump starts only after a first frame exists, so every tick from the start writes
            // a frame and the frame count tracks wall-clock time.
            if (!await pump.WaitFirstFrameAsync(TimeSpan.FromSeconds(15), ct))
                throw new RenderException($"{label}: the browser sent no frame in 15 s");
            pump.Start();

            await chrome.EvaluateAsync(
                "(function(){try{window.replay&&window.replay.play();}catch(e){}return 0;})()", ct);
            progress?.Report(new RenderNote($"capturing {label}", 0, null));

            var started = Stopwatch.StartNew();
            // The capture may run to the duration plus EndGrace. For example, a 45-minute replay
            // fails after 46 minutes.
            var limit = TimeSpan.FromMilliseconds(durationMs) + EndGrace;
            var lastTouch = DateTime.UtcNow;
            while (true)
            {
                await Task.Delay(1000, ct);
                var done = await chrome.EvaluateStringAsync("String(document.documentElement.dataset.replay||'')", ct);
                if (done == "ended") break;
                if (done == "error")
                {
                    var why = await chrome.EvaluateStringAsync("String(document.documentElement.dataset.replayError||'')", ct);
                    throw new RenderException($"{label}: the replay page failed: {why}");
                }

                var pos = await chrome.EvaluateNumberAsync("window.replay ? Number(window.replay.positionMs) || 0 : 0", ct);
                progress?.Report(new RenderNote($"capturing {label}",
                    (int)Math.Clamp(pos * 100 / Math.Max(1, durationMs), 0, 99), null));
                if (started.Elapsed > limit)
                    throw new RenderException($"{label}: the replay did not end within {limit.TotalMinutes:F0} min " +
                                              $"(position {pos / 1000.0:F0} s of {durationMs / 1000.0:F0} s)");
                // Exiting ffmpeg closes the pipe, and the pump then stops quietly on IOException.
                // This check turns that into a failure.
                if (capture.HasExited)
                    throw new RenderException($"{label}: ffmpeg stopped during the capture (exit {capture.ExitCode})");

                // The session is touched every 30 s so it stays open through a long capture.
                if ((DateTime.UtcNow - lastTouch).TotalSeconds > 30)
                {
                    _touchSession(session);
                    lastTouch = DateTime.UtcNow;
                }
            }

            // A screencast that fails to stop does not fail a capture that has already ended.
            try { await chrome.StopScreencastAsync(ct); } catch (RenderException) { }
            // The handler is detached before the pump stops, so no frame is offered to a stopped
            // pump.
            chrome.ScreencastFrame -= pump.Offer;
            await pump.StopAsync();
            Note($"{label}: {pump.FramesWritten} frames written in {started.Elapsed:hh\\:mm\\:ss}");

            // Closing stdin gives ffmpeg end of input so it can finalize the file. If it has not
            // exited after 2 minutes, WaitForExitAsync throws and the finally block kills the
            // process tree.
            capture.StandardInput.Close();
            using (var exitTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                exitTimeout.CancelAfter(TimeSpan.FromMinutes(2));
                await capture.WaitForExitAsync(exitTimeout.Token);
            }
            if (capture.ExitCode != 0)
                throw new RenderException($"{label}: ffmpeg capture failed (exit {capture.ExitCode})");
        }
        finally
        {
            // This repeats the stop for failure paths. StopAsync may run twice, since a second
            // Cancel does nothing and _loop is null after the first wait.
            if (pump != null) await pump.StopAsync();
            try { if (capture is { HasExited: false }) capture.Kill(entireProcessTree: true); }
            catch { /* already gone */ }
            capture?.Dispose();
            // The session opened before the try is always closed, on success, failure or
            // cancellation.
            _closeSession(session);
        }

        progress?.Report(new RenderNote($"muxing {label}", 99, null));
        var soundtrack = job.SessionAudioPath != null && File.Exists(job.SessionAudioPath)
            ? job.SessionAudioPath : null;
        if (soundtrack == null)
            Note($"{label}: no session soundtrack, video without audio");

        var mux = await RecordingTools.RunAsync(ffmpeg,
            MuxArgs(videoPath, soundtrack, job.OutputPath), FfmpegNote, ct);
        if (!mux.Ok)
            throw new RenderException($"{label}: ffmpeg mux failed (exit {mux.ExitCode}): {mux.Summary(6)}");

        // A failed delete leaves the intermediate in render/ but keeps the finished output.
        try { File.Delete(videoPath); } catch { /* a file handle may lag */ }
        try
        {
            // The render folder is removed only when empty, so files still in it are left alone.
            if (Directory.Exists(work) && !Directory.EnumerateFileSystemEntries(work).Any())
                Directory.Delete(work);
        }
        catch { /* other files may still be there */ }

        var size = new FileInfo(job.OutputPath).Length;
        _log.LogInformation("exam {Id}: {Label} rendered to {Path} ({MB} MB)",
            job.Exam.Id, label, job.OutputPath, size / 1048576);
        return new RenderOutput("video", p.Session, label, job.OutputPath, size, DateTime.UtcNow);
    }

    /// <summary>Polls the page's data-replay state until one of the
    /// accepted values; "error" means the page threw.</summary>
    static async Task<string> WaitStateAsync(
        HeadlessChromium chrome, Func<string, bool> accept, TimeSpan timeout, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            var state = await chrome.EvaluateStringAsync("String(document.documentElement.dataset.replay||'')", ct);
            if (accept(state)) return state;
            if (state == "error")
            {
                var why = await chrome.EvaluateStringAsync("String(document.documentElement.dataset.replayError||'')", ct);
                throw new RenderException("the replay page failed: " + why);
            }

            if (sw.Elapsed > timeout)
                throw new RenderException($"the replay page did not become ready in {timeout.TotalSeconds:F0} s (state \"{state}\")");
            await Task.Delay(500, ct);
        }
    }

    /// <summary>Screencast → ffmpeg bridge at its own cadence: Chromium
    /// sends a frame only when the page paints, so the latest frame is
    /// written to the encoder at a fixed frame rate.</summary>
    private sealed class FramePump(Stream output, int fps)
    {
        readonly Stream _output = output;
        readonly int _fps = fps;
        /// <summary>
        /// Continuations run asynchronously, so the awaiting render code never resumes inline on
        /// the screencast event thread inside Offer.
        /// </summary>
        readonly TaskCompletionSource _first =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly CancellationTokenSource _stop = new();
        byte[]? _last;
        Task? _loop;

        public long FramesWritten;

        public void Offer(byte[] frame)
        {
            // Offer runs on the screencast event thread and the loop reads on a pool thread. The
            // volatile write publishes the whole array to the loop.
            Volatile.Write(ref _last, frame);
            _first.TrySetResult();
        }

        public async Task<bool> WaitFirstFrameAsync(TimeSpan timeout, CancellationToken ct)
        {
            try
            {
                // A timeout returns false, while cancellation still throws.
                await _first.Task.WaitAsync(timeout, ct);
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        public void Start() => _loop = Task.Run(LoopAsync);

        async Task LoopAsync()
        {
            var sw = Stopwatch.StartNew();
            long index = 0;
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    // The due time is measured from the loop's start, not from the last write, so
                    // delays never add up: at 25 fps frame 50 is due at 2000 ms. When the loop
                    // falls behind, due is negative and frames are written back to back until it
                    // catches up.
                    var due = TimeSpan.FromMilliseconds(index * 1000.0 / _fps) - sw.Elapsed;
                    if (due > TimeSpan.Zero)
                        await Task.Delay(due, _stop.Token);
                    // The latest frame is repeated on every tick, because Chromium sends a frame
                    // only when the page paints. A still page still yields 25 frames a second.
                    var frame = Volatile.Read(ref _last);
                    if (frame != null)
                    {
                        await _output.WriteAsync(frame, _stop.Token);
                        FramesWritten++;
                    }

                    index++;
                }
            }
            catch (OperationCanceledException)
            {
                // stop requested
            }
            catch (IOException)
            {
                // the encoder stopped early: the caller's process-exited check reports it
            }

            // The flush uses CancellationToken.None because _stop is already cancelled at this
            // point.
            try { await _output.FlushAsync(CancellationToken.None); }
            catch { /* closed already */ }
        }

        public async Task StopAsync()
        {
            _stop.Cancel();
            if (_loop != null)
            {
                // The loop catches its own stop and pipe errors, so anything else is ignored here,
                // since the caller has its own checks.
                try { await _loop; } catch { /* pump after a failed run */ }
                _loop = null;
            }
        }
    }
}
