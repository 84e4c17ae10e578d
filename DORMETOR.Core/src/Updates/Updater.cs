using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Updates;

/// <summary>
/// Downloads a release zip, verifies it, unpacks it and swaps the install folder in place. The
/// whole install is one folder: DORMETOR.exe at the top and the portable .NET folders alongside it,
/// so no installer and no UAC are needed.
///
/// A running Windows exe can be renamed but not overwritten or deleted, so the old exe is renamed
/// to DORMETOR.exe.old (which, in turn, cannot be deleted while the process runs — the next start
/// removes it) and every folder named in the zip is replaced. This only works for the portable
/// single-folder install: an installer build lives under Program Files, which is not writable
/// without admin rights.
/// </summary>
public sealed class Updater
{
    public const string ExeName = "DORMETOR.exe";
    public const string OldExeName = "DORMETOR.exe.old";
    public const string TempFolderName = "update-tmp";
    public const string LogFileName = "update.log";

    /// <summary>The folders the release zip carries; only these and the exe are replaced, everything
    /// else in the install folder is left as it is.</summary>
    public static readonly string[] ReplacedFolders = ["wwwroot", "data"];

    /// <summary>
    /// One client is shared by every instance without a test handler, and its 30-minute timeout
    /// covers the whole streamed download, not just the headers.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromMinutes(30) };

    private readonly HttpClient _http;
    private readonly ILogger _log;
    private readonly object _gate = new();
    private Task<ApplyResult>? _running;
    private Progress _progress = new("idle", "", 0, null, null);

    /// <param name="installFolder">The folder holding DORMETOR.exe (and wwwroot\ and data\).</param>
    /// <param name="updatesFolder">Where downloaded zips are kept.</param>
    /// <param name="handler">Test seam for the HTTP download.</param>
    public Updater(string installFolder, string updatesFolder, ILogger? log = null, HttpMessageHandler? handler = null)
    {
        InstallFolder = Path.GetFullPath(installFolder);
        UpdatesFolder = Path.GetFullPath(updatesFolder);
        _log = log ?? NullLogger.Instance;
        // The caller keeps ownership of the test handler; disposeHandler false means this client
        // never disposes it.
        _http = handler is null ? SharedHttp : new HttpClient(handler, disposeHandler: false)
        {
            Timeout = TimeSpan.FromMinutes(30),
        };
    }

    public string InstallFolder { get; }
    public string UpdatesFolder { get; }

    /// <summary>The progress of a download-and-apply; <c>state</c> is idle, downloading, verifying,
    /// applying, done or failed. The new version is set as soon as the download starts.</summary>
    public Progress Status
    {
        // Progress is replaced as a whole record under the lock, so a reader always gets one
        // consistent snapshot.
        get { lock (_gate) return _progress; }
    }

    /// <summary>True while a download-and-apply is running. The completed task is kept so its
    /// callers can read the result.</summary>
    public bool IsBusy
    {
        get { lock (_gate) return _running is { IsCompleted: false }; }
    }

    private void Report(string state, string step, int percent = 0, string? error = null, string? version = null)
    {
        // A null version keeps the one already reported, so later steps need not repeat it;
        // percent is clamped to 0..100.
        lock (_gate) _progress = new Progress(state, step, Math.Clamp(percent, 0, 100), error, version ?? _progress.Version);
    }

    /// <summary>True when the install folder can be written by this user — a plain, un-elevated
    /// user's install. (An installer build under Program Files cannot be updated this way.)</summary>
    public bool IsInstallFolderWritable()
    {
        try
        {
            if (!Directory.Exists(InstallFolder)) return false;
            // A random name lets two probes run at once without colliding, and the file is removed
            // straight away.
            var probe = Path.Combine(InstallFolder, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Deletes the leftover DORMETOR.exe.old (the old exe cannot be removed while it ran);
    /// returns false when it is still locked.</summary>
    public static bool DeleteOldExe(string installFolder)
    {
        try
        {
            var old = Path.Combine(installFolder, OldExeName);
            if (!File.Exists(old)) return true;
            File.Delete(old);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Downloads <paramref name="info"/>'s zip to updates\&lt;version&gt;\, reusing an
    /// existing file that checks out, then checks size and SHA-256. Returns the verified zip path.
    /// Throws on a network failure or a mismatch.</summary>
    public async Task<string> DownloadAsync(UpdateInfo info, CancellationToken ct = default)
    {
        // Without both a size and a hash the download could not be verified, so it is refused
        // before anything is fetched.
        if (string.IsNullOrWhiteSpace(info.Sha256) || info.Size <= 0)
            throw new InvalidOperationException("the manifest has no size or sha256 for the download, so it cannot be verified");
        var dir = Path.Combine(UpdatesFolder, info.VersionText);
        Directory.CreateDirectory(dir);
        var zip = Path.Combine(dir, info.FileName);

        // A zip left by an earlier, interrupted download of the same version: reuse it if it checks out.
        if (File.Exists(zip) && TryVerifyFile(zip, info.Size, info.Sha256))
        {
            _log.LogInformation("update {Version}: using the zip already downloaded ({Zip})", info.VersionText, zip);
        }
        else
        {
            // Bytes go to a .part file and get the final name only after the whole body is read,
            // so the reuse check above never sees a half-written zip.
            var part = zip + ".part";
            Report("downloading", "downloading DORMETOR " + info.VersionText, 0, null, info.VersionText);
            try
            {
                // ResponseHeadersRead streams the body instead of buffering the whole archive in
                // memory.
                using var response = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"the download answered HTTP {(int)response.StatusCode} ({info.Url})");
                // When the server sends no Content-Length, the manifest size stands in as the
                // total for the percentage.
                var total = response.Content.Headers.ContentLength ?? info.Size;
                await using (var src = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 65536))
                {
                    var buffer = new byte[65536];
                    long got = 0;
                    int read, lastPct = -1;
                    while ((read = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        got += read;
                        // Stops once more bytes arrive than the manifest allows, before the
                        // oversized file can keep filling the disk.
                        if (got > info.Size) throw new InvalidOperationException($"the download is larger than the manifest says ({info.Size} bytes)");
                        // For example, 52,428,800 of 104,857,600 bytes gives 50; a report is sent
                        // only when this whole number changes, so at most 101 are sent.
                        var pct = total > 0 ? (int)(got * 100 / total) : 0;
                        if (pct != lastPct) { lastPct = pct; Report("downloading", $"downloading DORMETOR {info.VersionText} ({got / 1_048_576} of {total / 1_048_576} MB)", pct); }
                    }
                }
                File.Move(part, zip, overwrite: true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                try { File.Delete(part); } catch { }
                throw new InvalidOperationException("download failed: " + ex.GetBaseException().Message, ex);
            }
        }

        Report("verifying", "verifying the download", 100);
        // This runs on both the reuse path and the fresh-download path, and the structure check
        // follows before anything reaches the install folder.
        VerifyFile(zip, info.Size, info.Sha256);
        ValidateZip(zip);
        // Runs only after verification, so other versions' folders are removed only once this one
        // is known good.
        PruneDownloads(info.VersionText);
        return zip;
    }

    /// <summary>Raises when <paramref name="path"/> does not match the manifest's size and SHA-256.</summary>
    public static void VerifyFile(string path, long size, string sha256)
    {
        var actual = new FileInfo(path).Length;
        if (actual != size)
            throw new InvalidDataException($"the downloaded file has {actual} bytes, the manifest says {size}");
        var actualHash = Sha256Of(path);
        // The computed hash is lowercase hex; the manifest value is trimmed and compared ignoring
        // case.
        if (!string.Equals(actualHash, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("the downloaded file's SHA-256 does not match the manifest: the download is damaged or the website was tampered with");
    }

    private static bool TryVerifyFile(string path, long size, string sha256)
    {
        try { VerifyFile(path, size, sha256); return true; } catch { return false; }
    }

    public static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Deletes every version folder under updates\ except <paramref name="keepVersion"/>.</summary>
    public void PruneDownloads(string keepVersion)
    {
        try
        {
            if (!Directory.Exists(UpdatesFolder)) return;
            foreach (var dir in Directory.GetDirectories(UpdatesFolder))
            {
                if (string.Equals(Path.GetFileName(dir), keepVersion, StringComparison.OrdinalIgnoreCase)) continue;
                try { Directory.Delete(dir, recursive: true); }
                catch (Exception ex) { _log.LogDebug(ex, "old download {Dir} not deleted", dir); }
            }
        }
        catch (Exception ex) { _log.LogDebug(ex, "pruning the updates folder failed"); }
    }

    /// <summary>Turns a zip entry name into forward slashes and strips leading "./" parts.</summary>
    public static string NormalizeEntry(string name)
    {
        var n = name.Replace('\\', '/');
        while (n.StartsWith("./", StringComparison.Ordinal)) n = n[2..];
        return n;
    }

    /// <summary>Structural check: the zip carries DORMETOR.exe and the replaced folders, and nothing
    /// else, with only safe relative paths. Runs before anything is replaced on disk.</summary>
    /// <returns>The normalized entry names.</returns>
    public static IReadOnlyList<string> ValidateZip(string zipPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        return ValidateZip(archive);
    }

    /// <summary>Structural check: the zip carries DORMETOR.exe and the replaced folders, and nothing else.</summary>
    /// <returns>The normalized entry names.</returns>
    public static IReadOnlyList<string> ValidateZip(ZipArchive archive)
    {
        var entries = new List<string>();
        bool hasExe = false;
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            var name = NormalizeEntry(entry.FullName);
            if (name.Length == 0) continue;
            // Rejects rooted paths, drive letters or stream names (any colon), ".." segments and
            // NUL characters before any name is used on disk.
            if (name.StartsWith('/') || name.Contains(':') || name.Split('/').Any(s => s == "..") || name.Contains('\0'))
                throw new InvalidDataException("the update zip contains an unsafe path: " + entry.FullName);
            var isFolderEntry = name.EndsWith('/');
            var top = name.Split('/', 2)[0];
            if (!isFolderEntry && name.Equals(ExeName, StringComparison.OrdinalIgnoreCase))
            {
                hasExe = true;
                entries.Add(name);
            }
            else if (ReplacedFolders.Any(f => f.Equals(top, StringComparison.OrdinalIgnoreCase)) && name.Length > top.Length && name[top.Length] == '/')
            {
                // Only a file counts toward a folder being present; a zip with just an empty
                // "data/" entry still fails the check below.
                if (!isFolderEntry) folders.Add(top);
                entries.Add(name);
            }
            else throw new InvalidDataException("the update zip contains a file outside DORMETOR.exe, wwwroot and data: " + entry.FullName);
        }
        if (!hasExe) throw new InvalidDataException("the update zip does not contain DORMETOR.exe");
        foreach (var f in ReplacedFolders)
            if (!folders.Contains(f)) throw new InvalidDataException("the update zip does not contain the " + f + " folder");
        return entries;
    }

    /// <param name="toVersion">The version the zip carries, for the log line; derived from the
    /// updates\ folder name when null (the folder this updater downloads into is named by the
    /// version).</param>
    public ApplyResult Apply(string zipPath, string? fromVersion = null, string? toVersion = null)
    {
        var log = new List<string>();
        void Note(string what)
        {
            log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {what}");
            _log.LogInformation("update: {Step}", what);
        }

        var exe = Path.Combine(InstallFolder, ExeName);
        var oldExe = Path.Combine(InstallFolder, OldExeName);
        var temp = Path.Combine(InstallFolder, TempFolderName);
        // For example, updates\2.3.1\release.zip gives "2.3.1"; a path with no parent folder gives
        // "?".
        toVersion ??= Path.GetFileName(Path.GetDirectoryName(zipPath)) ?? "?";
        Report("applying", "checking the update", 100, null, toVersion);
        try
        {
            // Checked again here because Apply can be called directly with any zip, not only one
            // that came through DownloadAsync.
            var entries = ValidateZip(zipPath);
            if (!IsInstallFolderWritable())
                throw new UnauthorizedAccessException("the install folder " + InstallFolder + " is not writable by this user");
            Note($"update {fromVersion ?? "?"} -> {toVersion} from {zipPath} into {InstallFolder}");

            // Unpack beside the install folder first, so a damaged zip leaves the running install untouched.
            Report("applying", "unpacking the update", 100);
            // A temp folder left by an earlier failed run is cleared so its files cannot mix into
            // this one.
            if (Directory.Exists(temp)) Directory.Delete(temp, recursive: true);
            Directory.CreateDirectory(temp);
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    var name = NormalizeEntry(entry.FullName);
                    if (name.Length == 0) continue;
                    var target = Path.GetFullPath(Path.Combine(temp, name.Replace('/', Path.DirectorySeparatorChar)));
                    // A second check on the resolved path; adding the separator keeps a sibling
                    // such as "update-tmp2" from passing the prefix test.
                    if (!target.StartsWith(temp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("unsafe path " + entry.FullName);
                    if (name.EndsWith('/')) Directory.CreateDirectory(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        entry.ExtractToFile(target, overwrite: true);
                    }
                }
            }
            var tempExe = Path.Combine(temp, ExeName);
            if (!File.Exists(tempExe)) throw new InvalidDataException("the unpacked update has no DORMETOR.exe");
            Note($"unpacked {entries.Count} entries into {temp}");

            // The swap: free the exe name, then move the trees.
            Report("applying", "replacing " + ExeName, 100);
            // File.Move below does not overwrite, so an existing .old must be gone first.
            if (File.Exists(oldExe))
            {
                // A leftover .old that cannot be deleted (locked because the previous update was never fully restarted).
                try { File.Delete(oldExe); }
                catch (Exception ex) { throw new IOException("the previous update is still being cleaned up (DORMETOR.exe.old is in use); try again in a minute: " + ex.Message, ex); }
            }
            var hadExe = File.Exists(exe);
            // Renaming works even while this exe is running; overwriting or deleting it would not.
            if (hadExe) File.Move(exe, oldExe);
            try { File.Move(tempExe, exe); }
            catch
            {
                // If the new exe cannot be moved in, the old one gets its name back so the install
                // still starts.
                if (hadExe) { try { File.Move(oldExe, exe); } catch { } }
                throw;
            }
            Note(hadExe ? $"{ExeName} renamed to {OldExeName}, new {ExeName} in place" : $"new {ExeName} in place (there was none)");
            var touched = new List<string>();
            try
            {
                foreach (var folder in ReplacedFolders)
                {
                    var source = Path.Combine(temp, folder);
                    var dest = Path.Combine(InstallFolder, folder);
                    if (!Directory.Exists(source)) continue;
                    Report("applying", "replacing " + folder, 100);
                    touched.Add(folder);
                    // Directory.Move fails when the destination exists, so the old tree is first
                    // renamed aside into the temp folder; a locked file fails that rename with
                    // nothing deleted.
                    if (Directory.Exists(dest)) Directory.Move(dest, Path.Combine(temp, "old-" + folder));
                    Directory.Move(source, dest);
                    Note(folder + " replaced");
                }
            }
            catch
            {
                // Puts the old trees and the old exe back so the install still starts as before.
                foreach (var folder in touched)
                {
                    var source = Path.Combine(temp, folder);
                    var dest = Path.Combine(InstallFolder, folder);
                    var backup = Path.Combine(temp, "old-" + folder);
                    try
                    {
                        if (!Directory.Exists(source) && Directory.Exists(dest)) Directory.Move(dest, source);
                        if (Directory.Exists(backup)) Directory.Move(backup, dest);
                    }
                    catch { }
                }
                if (hadExe) { try { File.Move(exe, tempExe); File.Move(oldExe, exe); } catch { } }
                throw;
            }
            foreach (var folder in touched)
            {
                var backup = Path.Combine(temp, "old-" + folder);
                if (!Directory.Exists(backup)) continue;
                try { DeleteDirectoryWithRetry(backup); }
                catch (Exception ex) { Note("old " + folder + " not removed: " + ex.Message); }
            }
            // A leftover temp folder does not fail an update that is already in place; the next
            // Apply clears it.
            try { Directory.Delete(temp, recursive: true); }
            catch (Exception ex) { Note("temp folder not removed: " + ex.Message); }
            Note("done; restarting");
            Report("done", "update applied, restarting", 100);
        }
        catch (Exception ex)
        {
            Note("FAILED: " + ex.Message);
            Report("failed", "update failed", 100, ex.Message);
            try { if (Directory.Exists(temp)) Directory.Delete(temp, recursive: true); } catch { }
            // The log is written on failure too, before the exception reaches the caller.
            WriteLog(log);
            throw;
        }
        WriteLog(log);
        return new ApplyResult(toVersion, exe, log);
    }

    /// <summary>Removes an old folder that has been replaced with the new version, retrying while
    /// file handles are released.</summary>
    private static void DeleteDirectoryWithRetry(string dir)
    {
        // Attempts 0 to 4 wait 200, 400, 600, 800 and 1,000 ms, about 3 seconds in all; the sixth
        // failure propagates.
        for (int attempt = 0; ; attempt++)
        {
            try { Directory.Delete(dir, recursive: true); return; }
            catch (Exception) when (attempt < 5) { Thread.Sleep(200 * (attempt + 1)); }
        }
    }

    private void WriteLog(List<string> lines)
    {
        // Appending keeps the lines of every earlier update in the same file.
        try { File.AppendAllLines(Path.Combine(InstallFolder, LogFileName), lines); }
        catch (Exception ex) { _log.LogDebug(ex, "update.log not written"); }
    }

    /// <summary>Starts the download-and-apply in the background (only one at a time) and reports
    /// progress through <see cref="Status"/>.</summary>
    public Task<ApplyResult> DownloadAndApplyAsync(UpdateInfo info, string? fromVersion = null, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // A second call while one is running gets the same task back, and its own info and
            // fromVersion are ignored.
            if (_running is { IsCompleted: false }) return _running;
            _running = Task.Run(async () =>
            {
                try
                {
                    var zip = await DownloadAsync(info, ct).ConfigureAwait(false);
                    return Apply(zip, fromVersion, info.VersionText);
                }
                catch (Exception ex)
                {
                    var message = ex is OperationCanceledException ? "update cancelled" : ex.Message;
                    // The last percent is kept so the failed state shows how far the update got.
                    Report("failed", "update failed", Status.Percent, message, info.VersionText);
                    _log.LogWarning("update {Version} failed: {Message}", info.VersionText, message);
                    throw;
                }
            }, ct);
            return _running;
        }
    }

    /// <summary>A snapshot of the update's progress.</summary>
    public sealed record Progress(string State, string Step, int Percent, string? Error, string? Version);

    /// <summary>Result of a completed apply.</summary>
    public sealed record ApplyResult(string Version, string Exe, IReadOnlyList<string> Log);
}
