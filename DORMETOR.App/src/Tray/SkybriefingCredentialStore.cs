using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DORMETOR.App.Tray;

/// <summary>
/// The SkyBriefing login is kept outside settings.json: Windows encrypts it with the current account key.
/// This is local protection for a per-user desktop app; it deliberately does not make SkyBriefing credentials
/// portable to another Windows account or machine.
/// </summary>
internal static class SkybriefingCredentialStore
{
    /// <summary>
    /// Extra input to DPAPI. Changing this string makes existing files unreadable, and Load then
    /// returns null, so the login must be entered again.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DORMETOR skybriefing credentials v1");

    public static string Path => System.IO.Path.Combine(
        Core.Settings.AppSettings.DefaultDataFolder, "skybriefing.bin");

    public static (string User, string Password)? Load()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return null;
            }
            // Data protected under another Windows account, a corrupt file or bad JSON all throw
            // here and end as null.
            var data = System.Text.Json.JsonSerializer.Deserialize<Stored>(
                ProtectedData.Unprotect(File.ReadAllBytes(Path), Entropy, DataProtectionScope.CurrentUser));
            // A stored entry with an empty user counts as no login. A missing password becomes
            // empty.
            return data is null || string.IsNullOrEmpty(data.User)
                ? null
                : (data.User, data.Password ?? "");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike Load and Clear, failures here reach the caller.
    /// </summary>
    public static void Save(string user, string password)
    {
        // The data folder may not exist yet on the first save.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new Stored(user, password));
        File.WriteAllBytes(Path, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
        // Zeroes the plaintext JSON once it has been encrypted.
        Array.Clear(json);
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(Path))
            {
                File.Delete(Path);
            }
        }
        catch
        {
            /* The next successful login rewrites the file. */
        }
    }

    private sealed record Stored(string User, string Password);
}
