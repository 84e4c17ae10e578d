using System.Text.Json;

namespace DORMETOR.Core.Aerodromes;

/// <summary>
/// One link found on a crawled page: its target URL, the visible link text and the kind of
/// target it was classified as.
/// </summary>
public sealed record EvfrPackageLink(
    string Url,
    string Text,
    string Kind);

/// <summary>
/// One URL fetched during a crawl — both successful (Links and Pdfs populated) and failed
/// (Error non-null). The failure cases are recorded so the operator can see why a link
/// they expected got skipped.
/// </summary>
public sealed record EvfrPackagePage(
    string Url,
    int Depth,
    IReadOnlyList<EvfrPackageLink> Links,
    IReadOnlyList<string> Pdfs,
    string? Error = null);

/// <summary>
/// Result of walking an EVFR package landing page. The dump file
/// (<see cref="EvfrUiDump.EvfrPackageCrawlPath"/>) is the same data serialised so a
/// downstream lab tool can work with the crawl offline without re-hitting FAA.
/// </summary>
public sealed record EvfrPackageCrawl(
    string Edition,
    string Start,
    string? Prefix,
    IReadOnlyList<EvfrPackagePage> Pages,
    IReadOnlyList<string> Pdfs,
    IReadOnlyList<EvfrPackageLink> Zips,
    bool Truncated,
    bool StoppedAtArchive,
    DateTime CapturedUtc)
{
    /// <summary>Serialise as indented JSON for the offline-lab dump path
    /// (<see cref="EvfrUiDump.EvfrPackageCrawlPath"/>).</summary>
    public string ToJson() => JsonSerializer.Serialize(this, EvfrUiDump.JsonOptions);
}
