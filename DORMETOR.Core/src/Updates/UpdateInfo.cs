namespace DORMETOR.Core.Updates;

/// <summary>
/// Description of the latest published installer (an installer.json document): where it lives,
/// its exact size and SHA-256 and the oldest version from which it installs in place.
/// </summary>
/// <param name="Version">latest release version</param>
/// <param name="VersionText">the displayed form, suffix and all (e.g. 1.0.6-beta.1)</param>
/// <param name="Published">publishing date, when documented</param>
/// <param name="Url">https address of the installer</param>
/// <param name="Size">size of the installer in bytes (0 when unknown)</param>
/// <param name="Sha256">SHA-256 of the installer's bytes, hex; null when none is published</param>
/// <param name="MinVersion">oldest version from which an in-place install is allowed; null means: allowed from every version</param>
/// <param name="Notes">notes on the release</param>
/// <param name="NotesUrl">where the full notes stand, when not contained here; may be empty</param>
public sealed record UpdateInfo(
    Version Version,
    string VersionText,
    DateOnly? Published,
    string Url,
    long Size,
    string Sha256,
    Version MinVersion,
    string Notes,
    string NotesUrl)
{
    /// <summary>
    /// May the install run in place from the running version <paramref name="running"/>?
    /// When the update says nothing about the oldest version, every version qualifies.
    /// </summary>
    public bool InPlaceFrom(Version running) => MinVersion is null || running >= MinVersion;

    /// <summary>The size stated in a short unit ("37.4 MB").</summary>
    public string SizeText => Size switch
    {
        < 1024 => $"{Size} bytes",
        < 1024 * 1024 => $"{Size / 1024.0:0} KB",
        _ => $"{Size / (1024.0 * 1024):0.0} MB",
    };

    /// <summary>
    /// File name of the installer: taken from the link, otherwise typical.
    /// </summary>
    public string FileName
    {
        get
        {
            var fromUrl = Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? Path.GetFileName(uri.AbsolutePath) : "";
            // An empty or blank name falls back to the display version, suffix included, e.g.
            // "DORMETOR-1.0.6-beta.1-win-x64.zip".
            return string.IsNullOrWhiteSpace(fromUrl) ? $"DORMETOR-{VersionText}-win-x64.zip" : fromUrl;
        }
    }
}
