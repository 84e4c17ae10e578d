using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Exams;

/// <summary>
/// The tools used to package local exams into a video: ffmpeg for encoding and a headless
/// Chromium for rendering. Both tools are downloaded into one folder below the data folder on
/// first use, with a single running install and its progress kept for the status readers.
/// Windows x64 only: the tool URLs point at Windows builds.
/// </summary>
public sealed class RecordingTools
{
    public const string FfmpegUrl = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip";
    /// <summary>Chrome for Testing, pinned to one build so the render path does not drift - no "latest".</summary>
    public const string ChromiumVersion = "155.0.8059.84";
    public static string ChromiumUrl => $"https://storage.googleapis.com/chrome-for-testing-public/{ChromiumVersion}/win64/chrome-win64.zip";

    public const string FfmpegFolderName = "ffmpeg";
    public const string ChromiumFolderName = "chromium";

    // one HttpClient for the whole class: a long timeout, reused downloads
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    private readonly ILogger _log;
    private readonly bool _useSystemBrowsers;
    /// <summary>
    /// Reads an ffmpeg.exe's version - the token of its "ffmpeg version N-xxxx-gXXXX ..." line -
    /// null when the tool cannot be spawned or printed no parsable line (then Ffmpeg.Version is
    /// null). Injectable so the probe does not have to spawn a real binary: unit tests replace it.
    /// </summary>
    private readonly Func<string, string?> _ffmpegVersionProbe;
    private readonly object _gate = new();
    private readonly Dictionary<string, string?> _versions = new(StringComparer.OrdinalIgnoreCase);
    // the folder is read per call, not captured once: the data folder can change while the app
    // runs, and the install/status must not aim at a stale path
    private readonly Func<string> _folder;
    private InstallProgress _install = new("idle", "", 0, null, null, null);
    private Task? _installTask;

    // NotInstalledHint is the actionable half of the Ready=false message.
    public const string NotInstalledHint = "install them with the tray entry \"Install recording tools\" (or the INSTALL button on the recording panel)";

    /// <summary>
    /// The default folder below the app data folder, resolved per call from
    /// AppSettings.DefaultDataFolder.
    /// </summary>
    public static string DefaultFolder => Path.Combine(Settings.AppSettings.DefaultDataFolder, "tools");

    public RecordingTools(
        string folder,
        ILogger? log = null,
        bool useSystemBrowsers = true,
        Func<string, string?>? ffmpegVersionProbe = null)
        : this(() => folder, log, useSystemBrowsers, ffmpegVersionProbe)
    {
    }

    /// <param name="folder">Read per call (the settings root can change while the app runs).</param>
    /// <param name="useSystemBrowsers">When the downloaded Chromium is absent, look for an installed Chrome/Edge. Off in tests, which must see a deterministic "nothing installed".</param>
    public RecordingTools(
        Func<string> folder,
        ILogger? log = null,
        bool useSystemBrowsers = true,
        Func<string, string?>? ffmpegVersionProbe = null)
    {
        _folder = folder;
        _log = log ?? NullLogger.Instance;
        _useSystemBrowsers = useSystemBrowsers;
        _ffmpegVersionProbe = ffmpegVersionProbe ?? ProbeFfmpegVersion;
    }

    /// <summary>The folder for the CURRENT settings root (resolved on each read).</summary>
    public string Folder => _folder();

    /// <summary>What Status() reports: the folder, what was found, what is missing, and the running/last install progress.</summary>
    public sealed record ToolStatus(string Folder, Tool? Ffmpeg, Tool? Chromium, bool Ready, string? Missing, InstallProgress Install);

    public sealed record Tool(string Path, string? Version, string Source); // Source: "tools" | "system"

    public sealed record InstallProgress(string State, string Step, int Percent, string? Error, DateTime? StartedUtc, DateTime? EndedUtc);

    /// <summary>What probers see: the folder plus what was found and what is missing. Ready = both tools present.</summary>
    public ToolStatus Status()
    {
        var ffmpeg = FindFfmpeg(Folder);
        var chromium = FindChromium(Folder, _useSystemBrowsers);
        var f = ffmpeg == null ? null : new Tool(ffmpeg, VersionOf(ffmpeg, _ffmpegVersionProbe), Source: "tools");
        // Source is decided by path prefix. Any chrome.exe under the tools folder counts as
        // "tools".
        var c = chromium == null ? null : new Tool(chromium, VersionOf(chromium, FileVersion), chromium.StartsWith(Folder, StringComparison.OrdinalIgnoreCase) ? "tools" : "system");
        var missing = new List<string>();
        if (f == null)
        {
            missing.Add(FfmpegFolderName);
        }

        if (c == null)
        {
            missing.Add("Chromium");
        }

        InstallProgress install;
        lock (_gate)
        {
            install = _install;
        }

        // An example Missing text is "recording tools missing: ffmpeg and Chromium; " followed by
        // the hint.
        return new ToolStatus(Folder, f, c, Ready: missing.Count == 0, Missing: missing.Count == 0 ? null : "recording tools missing: " + string.Join(" and ", missing) + "; " + NotInstalledHint, install);
    }

    /// <summary>
    /// The ffmpeg binary inside a folder: the documented bin/ layout first, then any ffmpeg.exe
    /// the zip happens to contain (some builds nest under an extra directory level). Null: absent.
    /// </summary>
    public static string? FindFfmpeg(string folder)
    {
        var f = Path.Combine(folder, FfmpegFolderName);
        if (!Directory.Exists(f))
        {
            return null;
        }

        var bin = Path.Combine(f, "bin", "ffmpeg.exe");
        if (File.Exists(bin))
        {
            return bin;
        }

        try
        {
            // bounded: a stray ffmpeg.exe deep in someone's folder tree must not stall package
            var opts = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true };
            // With several matches, the shortest path wins, which is usually the shallowest copy.
            return Directory.EnumerateFiles(f, "ffmpeg.exe", opts).OrderBy(p => p.Length).FirstOrDefault();
        }
        catch (Exception)
        {
            // An enumeration error counts as "not installed" rather than failing Status.
            return null;
        }
    }

    /// <summary>
    /// Bundled Chromium first; with the folder empty (and only when asked - tests must see no
    /// side effects) an installed browser.
    /// </summary>
    public static string? FindChromium(string folder, bool useSystemBrowsers)
    {
        var c = Path.Combine(folder, ChromiumFolderName);
        var bundled = Path.Combine(c, "chrome-win64", "chrome.exe");
        if (File.Exists(bundled))
        {
            return bundled;
        }

        if (Directory.Exists(c))
        {
            try
            {
                var opts = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true };
                var found = Directory.EnumerateFiles(c, "chrome.exe", opts).OrderBy(p => p.Length).FirstOrDefault();
                if (found != null)
                {
                    return found;
                }
            }
            catch (Exception)
            {
            }
        }

        // The tools folder is always searched. Installed browsers are only looked at on request.
        if (!useSystemBrowsers)
        {
            return null;
        }

        foreach (var p in SystemBrowsers())
        {
            if (File.Exists(p))
            {
                return p;
            }
        }

        return null;
    }

    /// <summary>
    /// The installed-browser fallback list (installed Chrome, then Edge), Windows roots.
    /// The ordering matters: the downloaded Chromium is pinned for the validated render path,
    /// the installed browsers are a stopgap - FindChromium checks this list last and only when
    /// it was asked for (useSystemBrowsers), so a test host that happens to have Chrome installed
    /// does not change what a no-Chromium run finds.
    /// </summary>
    public static IEnumerable<string> SystemBrowsers()
    {
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(pf, "Google", "Chrome", "Application", "chrome.exe");
        yield return Path.Combine(pf86, "Google", "Chrome", "Application", "chrome.exe");
        yield return Path.Combine(local, "Google", "Chrome", "Application", "chrome.exe");
        yield return Path.Combine(pf86, "Microsoft", "Edge", "Application", "msedge.exe");
        yield return Path.Combine(pf, "Microsoft", "Edge", "Application", "msedge.exe");
    }

    /// <summary>
    /// The probe runs outside the lock, so a spawn of up to 10 s does not block Status readers. Two
    /// callers can probe the same path at once, and the last write wins.
    /// </summary>
    private string? VersionOf(string path, Func<string, string?> probe)
    {
        lock (_gate)
        {
            if (_versions.TryGetValue(path, out var v))
            {
                return v; // may be null: "probed, nothing to read"
            }
        }

        string? version = null;
        try
        {
            // Spawn failures land here and are cached as null. The path is not probed again until
            // the cache is cleared.
            version = probe(path);
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "version of {Path} not read", path);
        }

        lock (_gate)
        {
            _versions[path] = version;
        }

        return version;
    }

    private static string? FileVersion(string path)
    {
        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
        var v = info.ProductVersion ?? info.FileVersion;
        // ProductVersion is preferred over FileVersion. Blank or whitespace-only values count as
        // unreadable.
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    /// <summary>
    /// ffmpeg's own -version first line, off the binary we are about to use, e.g.
    /// "ffmpeg version N-117936-g9012345 Copyright". The spawn is killed after 10 s if it has
    /// not exited.
    /// </summary>
    private static string? ProbeFfmpegVersion(string path)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(path)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // exactly the one argument - `ffmpeg -version`; never shell-joined
        psi.ArgumentList.Add("-version");
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Only the first stdout line is kept. The version sits there.
        var first = p.StandardOutput.ReadLine();
        // drain the rest so the spawn can exit (the build details ffmpeg prints past the version line)
        p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        // The timeout starts only after both streams reach end of stream.
        if (!p.WaitForExit(10_000))
        {
            try
            {
                p.Kill();
            }
            catch
            {
            }

            return null;
        }

        return ParseFfmpegVersion(first);
    }

    /// <summary>
    /// The version token out of ffmpeg's -version first line: "ffmpeg version N-117936-g9012345
    /// Copyright (c) ..." -> "N-117936-g9012345". Null when the line is not that shape (a broken
    /// binary prints something else; an empty stream) - never an invented version.
    /// </summary>
    public static string? ParseFfmpegVersion(string? firstLine)
    {
        if (string.IsNullOrWhiteSpace(firstLine))
        {
            return null;
        }

        var tok = firstLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        return tok.Length >= 3 && tok[0] == FfmpegFolderName && tok[1] == "version" ? tok[2] : null;
    }

    /// <summary>The running (or last) in-process install; null when none started yet.</summary>
    public Task? InstallTask
    {
        get
        {
            lock (_gate)
            {
                return _installTask;
            }
        }
    }

    /// <summary>
    /// Idempotent, detached: at most one install per RecordingTools instance, and with both
    /// tools already present the state goes straight to "done" without touching the network.
    /// force=true re-downloads even when present.
    /// </summary>
    public bool StartInstall(bool force = false, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Only a running install blocks. After "done" or "failed", a later call starts a new
            // one.
            if (_install.State == "running")
            {
                return false;
            }

            // The state is set under the lock before the task exists, so a second caller already
            // sees "running".
            _install = new InstallProgress("running", "starting", 0, null, DateTime.UtcNow, null);

            // CancellationToken.None here: the install task always starts, so its progress
            // always reaches "done" or "failed"; ct only cancels the work inside it.
            _installTask = Task.Run(() => InstallAsync(force, ct), CancellationToken.None);
            return true;
        }
    }

    private void Progress(string step, int percent)
    {
        lock (_gate)
        {
            // `with` keeps State and StartedUtc. Only the step text and the clamped percent
            // change.
            _install = _install with { Step = step, Percent = Math.Clamp(percent, 0, 100) };
        }
    }

    private async Task InstallAsync(bool force, CancellationToken ct)
    {
        try
        {
            // The folder is read once, so both tools land in the same place even if the settings
            // root changes mid-install.
            var folder = Folder;
            Directory.CreateDirectory(folder);
            var installFfmpeg = force || FindFfmpeg(folder) == null;
            // This checks only the exact bundled layout, not FindChromium. A chrome.exe found
            // elsewhere in the folder, or an installed browser, does not count as installed here.
            var needChromium = force || !File.Exists(Path.Combine(folder, ChromiumFolderName, "chrome-win64", "chrome.exe"));
            // steps can be 0 when both tools are present. Then nothing is downloaded and the final
            // step reads "already installed".
            var steps = (installFfmpeg ? 1 : 0) + (needChromium ? 1 : 0);
            var done = 0;
            if (installFfmpeg)
            {
                await InstallOneAsync(folder, FfmpegFolderName, FfmpegUrl, Path.Combine(folder, FfmpegFolderName), done, steps, ct);
                lock (_gate)
                {
                    // The same path now holds a new binary. Versions are cached by path, so the
                    // old entry would report the replaced build.
                    _versions.Clear();
                }

                var ff = FindFfmpeg(folder) ?? throw new InvalidOperationException("ffmpeg.exe not found in the unpacked zip");
                // A binary that cannot report its version fails the whole install rather than
                // counting as installed.
                var v = VersionOf(ff, _ffmpegVersionProbe) ?? throw new InvalidOperationException("ffmpeg -version did not run");
                _log.LogInformation("ffmpeg {Version} installed in {Path}", v, ff);
                done++;
            }

            if (needChromium)
            {
                await InstallOneAsync(folder, "Chromium", ChromiumUrl, Path.Combine(folder, ChromiumFolderName), done, steps, ct);
                lock (_gate)
                {
                    _versions.Clear();
                }

                // System browsers are excluded, so an installed Chrome or Edge cannot pass for a
                // successful unpack.
                var ch = FindChromium(folder, false) ?? throw new InvalidOperationException("chrome.exe not found in the unpacked zip");
                _log.LogInformation("Chromium {Version} installed in {Path}", VersionOf(ch, FileVersion), ch);
            }

            lock (_gate)
            {
                _install = _install with { State = "done", Step = steps == 0 ? "already installed" : "installed", Percent = 100, EndedUtc = DateTime.UtcNow };
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "recording tools install failed");
            lock (_gate)
            {
                // Percent is left at its last value, so the bar shows where the install stopped.
                _install = _install with { State = "failed", Error = ex.Message, EndedUtc = DateTime.UtcNow };
            }
        }
    }

    /// <summary>One zip: download with progress, then unpack fresh over the old tree.</summary>
    private async Task InstallOneAsync(string folder, string name, string url, string target, int done, int steps, CancellationToken ct)
    {
        // downloads sits under the same folder; the zip is deleted after unpacking
        var dlDir = Path.Combine(folder, "downloads");
        Directory.CreateDirectory(dlDir);
        var zip = Path.Combine(dlDir, name.ToLowerInvariant() + ".zip");
        // each tool owns a slice of the percent bar so the UI gets one monotonic number
        var span = 100.0 / Math.Max(1, steps);
        var baseP = done * span;
        _log.LogInformation("downloading {Name} from {Url}", name, url);
        Progress("downloading " + name, (int)baseP);
        // Headers-only completion streams the body to disk instead of buffering the whole zip in
        // memory.
        using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            // Create truncates any leftover zip from an earlier run.
            await using var dst = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
            var buf = new byte[1 << 20];
            long got = 0;
            int lastPct = -1;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                got += n;
                // With no Content-Length, or a zero one, pct stays 0. The bar then sits at this
                // tool's base until unpacking.
                var pct = total is > 0 ? (int)(got * 100 / total.Value) : 0;
                if (pct != lastPct)
                {
                    lastPct = pct;
                    // Each tool gets 85% of its slice for the download and the rest for unpacking.
                    // With both tools (span 50), ffmpeg at 50% downloaded reports 0 + 50 * 0.85 *
                    // 0.5 = 21, and Chromium starts unpacking at 50 + 42.5 = 92. The MB figures
                    // are whole MiB, so 157,286,400 bytes shows as 150.
                    Progress($"downloading {name} ({got >> 20} MB{(total is > 0 ? $" of {total.Value >> 20}" : "")})", (int)(baseP + span * 0.85 * pct / 100));
                }
            }
        }

        Progress("unpacking " + name, (int)(baseP + span * 0.85));

        // fresh unpack: drop the old tree first (a half-unpacked leftover would shadow the new)
        if (Directory.Exists(target))
        {
            // The old tree is deleted only after the download has fully succeeded. A failed or
            // cancelled download leaves the previous install untouched.
            Directory.Delete(target, true);
        }

        Directory.CreateDirectory(target);

        // sync on a worker; the overwrite form, and entries that escape the target folder are refused
        await Task.Run(() => System.IO.Compression.ZipFile.ExtractToDirectory(zip, target, true), ct);
        try
        {
            // A zip that cannot be deleted is left behind. The next download truncates it anyway.
            File.Delete(zip);
        }
        catch
        {
        }

        Progress(name + " unpacked", (int)(baseP + span));
    }

    /// <summary>
    /// Runs a tool silently (UseShellExecute=false + CreateNoWindow=true + ArgumentList),
    /// draining BOTH output streams on the normal async-read path: the exit code, and a 40-line
    /// output tail for the failure message. onStderrLine sees each output line as it arrives.
    /// Cancel kills the whole process tree.
    /// </summary>
    public static async Task<ProcessResult> RunAsync(string exe, IReadOnlyList<string> args, Action<string>? onStderrLine, CancellationToken ct, string? workingDirectory = null)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a); // safe quoting regardless of spaces, no shell join
        }

        if (workingDirectory != null)
        {
            psi.WorkingDirectory = workingDirectory;
        }

        using var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var tail = new Queue<string>();

        void Enq(string? s)
        {
            if (s == null)
            {
                return;
            }

            lock (tail)
            {
                tail.Enqueue(s);
                // Only the last 40 lines are kept, mixed from stdout and stderr in arrival order.
                while (tail.Count > 40)
                {
                    tail.Dequeue();
                }
            }

            // The callback runs outside the lock, so a slow handler does not hold the tail.
            onStderrLine?.Invoke(s);
        }

        p.ErrorDataReceived += (_, e) => Enq(e.Data);
        p.OutputDataReceived += (_, e) => Enq(e.Data);

        p.Start();
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();
        try
        {
            await p.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // The whole tree is killed, so children of the tool do not outlive the cancel. The
                // cancellation is then rethrown to the caller.
                p.Kill(true);
            }
            catch
            {
            }

            throw;
        }

        // the async drains can still be finishing when Exited fires (the .NET contract):
        // one plain WaitForExit flushes them before the tail is returned
        p.WaitForExit();
        lock (tail)
        {
            return new ProcessResult(p.ExitCode, tail.ToList());
        }
    }

    /// <summary>Starts a process with all three streams redirected and no argument joining: the caller feeds stdin, and every stdout/stderr line goes to onStderrLine.</summary>
    public static Process StartWithStdin(string exe, IReadOnlyList<string> args, Action<string>? onStderrLine)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }

        // The caller owns the returned, already started process and must dispose it.
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                onStderrLine?.Invoke(e.Data);
            }
        };
        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                onStderrLine?.Invoke(e.Data);
            }
        };
        p.Start();
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();
        return p;
    }

    public sealed record ProcessResult(int ExitCode, IReadOnlyList<string> StderrTail)
    {
        public bool Ok => ExitCode == 0;

        /// <summary>
        /// This joins the last `lines` entries with " | ". With the default 6 and a 40-line tail,
        /// only the final 6 appear.
        /// </summary>
        public string Summary(int lines = 6) => string.Join(" | ", StderrTail.TakeLast(lines));
    }
}
