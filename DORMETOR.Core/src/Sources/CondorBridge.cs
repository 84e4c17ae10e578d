using System.Net.Http;
using System.Security.Cryptography;

namespace DORMETOR.Core.Sources;

/// <summary>
/// The "HW VSP3" virtual serial port installer used to bridge Condor's NMEA output:
/// product page, pinned download and SHA-256 verification of the installer.
/// </summary>
public static class CondorBridge
{
    // The "HW VSP3" installer: product page and direct download of the pinned version.
    // The SHA-256 keeps the download from being an arbitrary executable.
    public const string Name = "HW VSP3";
    public const string ProductUrl = "https://www.hw-group.com/software/hw-vsp3-virtual-serial-port";
    public const string DownloadUrl = "https://www.hw-group.com/files/download/sw/version/hw-vsp3s_3-1-2.exe";
    public const string FileName = "hw-vsp3s_3-1-2.exe";
    public const string Version = "3.1.2";
    public const string Sha256 = "d478ee02a6c5056a6f53718cc5598cd997e7dae8dac6b6a5e09ca9cf7c952a70";

    /// <summary>
    /// Any error, such as a missing or locked file, counts as a mismatch. Case is ignored because
    /// ToHexString yields uppercase.
    /// </summary>
    public static bool HashOk(string path, string expected = Sha256)
    {
        try
        {
            using var f = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(f)).Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// Downloads the EXACT version this binary knows (SHA-256 checked) into `folder`,
    /// atomically: the `.part` is removed on any failure. By default the version pinned
    /// here; a caller may pass another url with its expected hash. Returns the path of
    /// the verified file.
    public static async Task<string> DownloadAsync(HttpClient http, string folder, CancellationToken ct,
        string url = DownloadUrl, string expected = Sha256)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileName);
        // A file already present with the expected hash is reused without any network access.
        if (HashOk(path, expected))
            return path; // already here, EXACT version: nothing to do
        var part = path + ".part";
        try
        {
            // ResponseHeadersRead streams the body to disk instead of buffering the whole
            // installer in memory.
            using (var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                res.EnsureSuccessStatusCode();
                // Scoped inside the block so the file is closed before HashOk reopens it.
                await using var f = File.Create(part);
                await res.Content.CopyToAsync(f, ct).ConfigureAwait(false);
            }
            // Checked on the .part file, so a file with the wrong hash never lands under FileName.
            if (!HashOk(part, expected))
                throw new InvalidOperationException(
                    $"the file from {new Uri(url).Host} is not the {Name} {Version} installer this version of DORMETOR knows " +
                    "(other checksum): get it from the vendor's page instead");
            // Overwrite replaces an earlier file whose hash did not match.
            File.Move(part, path, overwrite: true);
            return path;
        }
        finally // on any failure: never leave a `.part` behind
        {
            // After a successful move no .part remains, so this only cleans up failures; delete
            // errors are swallowed so they do not hide the original exception.
            try { if (File.Exists(part)) File.Delete(part); } catch { }
        }
    }
}
