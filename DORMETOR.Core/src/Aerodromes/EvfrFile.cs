namespace DORMETOR.Core.Aerodromes;

/// <summary>
/// One downloadable item of the eVFR manual: its address, the file name it is saved under, the text the page shows
/// for it, the heading it sits under, the edition date, whether it is an archive, and where the page's control is
/// (its DOM path and tab) when it has to be clicked rather than fetched.
/// </summary>
public sealed record EvfrFile(
    string Url,
    string FileName,
    string Text,
    string? Section,
    DateOnly? Date,
    bool IsZip,
    string? Selector = null,
    string? Tab = null);

/// <summary>
/// One edition of the manual: its date, its kind (current, future, previous, unknown), the label shown, its files,
/// and for an eAIP edition package the package's address.
/// </summary>
public sealed record EvfrSet(
    DateOnly? Date,
    string Kind,
    string Label,
    IReadOnlyList<EvfrFile> Files,
    string? PackageUrl = null)
{
    public bool IsCurrent => Kind == "current";

    /// <summary>An edition package, crawled for its aerodrome PDFs rather than downloaded file by file.</summary>
    public bool IsPackage => PackageUrl is not null;
}

/// <summary>What a listing found: the editions, all their files, and why nothing was found.</summary>
public sealed record EvfrListingResult(
    IReadOnlyList<EvfrSet> Sets,
    IReadOnlyList<EvfrFile> Files,
    string? Problem = null)
{
    /// <summary>Something to download and no problem.</summary>
    public bool Ok => Problem is null && Sets.Count > 0;
}
