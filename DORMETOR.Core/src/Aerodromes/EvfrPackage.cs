using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;

namespace DORMETOR.Core.Aerodromes;

/// <summary>
/// "Download the whole eAIP" for eVFR - offered by Slovakia, Latvia and Ukraine, the only
/// countries that publish a complete eVFR package rather than one PDF per aerodrome.
///
/// eAIP is the eVFR one, at a different address: Slovakia is
/// `/o/eAIP/eVFRM/{edition}/index-3.html`, the others serve the same shape at their
/// FPL AIP root (a `…-3.html`/`…-3-eng.html` index, then `ad/…-ad-2.html` section pages).
///
/// The index names each aerodrome but links the folder, never the file. The page puts the
/// PDFs in JavaScript, so the crawl follows only the package's pages and, where asked, the
/// index's own JavaScript. Where a country publishes the whole package as a ZIP there is one
/// URL to fetch.
/// </summary>
public static partial class EvfrPackage
{
    public const int DefaultMaxPages = 300;
    /// <summary>
    /// The start page is depth 0, so the default follows links up to four steps away.
    /// </summary>
    public const int DefaultMaxDepth = 4;

    /// <summary>
    /// The dated folder that names the edition - `/o/eAIP/eVFRM/{six digits}/`.
    /// </summary>
    [GeneratedRegex(@"/o/eAIP/eVFRM/(?<ed>\d{6})/", RegexOptions.IgnoreCase)]
    public static partial Regex EditionFolderRegex();

    /// <summary>
    /// A tag that can carry a link, with its attributes and the text that follows it up to the next tag.
    /// </summary>
    [GeneratedRegex(@"<(?<tag>a|area|frame|iframe|link|script)\b(?<attrs>[^>]*)>(?<text>.*?)(?=<|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex LinkTagRegex();

    /// <summary>
    /// `href` and `src`, quoted or not. Latvia's document server writes no `http://`
    /// and no `/` - `href="?doc=39/eVFRManual-LV.pdf"` - so the URL is resolved against the page
    /// with `Uri` rather than pattern-matched, or that teaser page's two links are missed.
    /// </summary>
    [GeneratedRegex(@"\b(?<k>href|src)\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))", RegexOptions.IgnoreCase)]
    private static partial Regex HrefRegex();

    /// <summary>
    /// A quoted URL that ends in a page or file type anywhere on the page - for a link given
    /// through `onclick="window.open('...')"` or a variable, which an anchor scan misses.
    /// </summary>
    [GeneratedRegex(@"[""'](?<v>[^""'\s<>]+\.(?:html?|pdf|zip)(?:\?[^""'\s<>]*)?)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex QuotedUrlRegex();

    [GeneratedRegex(@"<[^>]+>")] private static partial Regex TagRegex();
    /// <summary>
    /// An aerodrome word in a link's text or file name - `AD`, `AD 2`, "aerodrom"/"aérodrome",
    /// "Flugplatz", "heliport", `VAC`, `ADINFO` - matched only where it does not follow a capital letter.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Z])(AD\b|AD\s*[0-9]|aerodrom|a[eé]rodrom|flugpl|aerodromi|heliport|VAC|ADINFO)", RegexOptions.IgnoreCase)]
    private static partial Regex AdWordsRegex();
    /// <summary>
    /// Matches a chart name with or without `.pdf`, e.g. `…/X_VAC`, `…/X_VAC_D`, `…/LS_ADINFO_X`.
    /// </summary>
    [GeneratedRegex(@"(^|/)(LS_ADINFO_[^/.]*|[^/.]*_VAC(_[AD])?)(\.pdf)?$", RegexOptions.IgnoreCase)]
    private static partial Regex AerodromePdfRegex();
    [GeneratedRegex(@"\b(entire|complete|whole|gesamt|vollst[aä]ndig|int[eé]gral|complet|completo|intero)", RegexOptions.IgnoreCase)]
    private static partial Regex EntireWordsRegex();
    [GeneratedRegex(@"(^|/)(e?VFRM|.*entire.*|.*complete.*|.*manual.*)\.pdf$", RegexOptions.IgnoreCase)]
    private static partial Regex WholeManualPdfRegex();

    /// <summary>A ZIP, whatever order its query comes in - Latvia's link ends `&version=A` only while the archive exists.</summary>
    public static bool IsZip(string url)
        => url.Split('?', 2)[0].Split('#', 2)[0].EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a link downloads the whole package at once - a ZIP, or a link the publishing country calls one.</summary>
    public static bool IsArchiveLink(EvfrPackageLink entry)
        => IsZip(entry.Url)
            || (EntireWordsRegex().IsMatch(entry.Text) && !IsPdf(entry.Url));

    /// <summary>Whether a PDF is the whole manual, by its file name or by the text of its link.</summary>
    public static bool IsWholeManualPdf(string url, string text = "")
    {
        // Unescaped, so a name written with `%20` matches as it reads.
        var name = Uri.UnescapeDataString(url.Split('?', 2)[0].Split('#', 2)[0]);
        return WholeManualPdfRegex().IsMatch(name)
            || (text.Length > 0 && (EntireWordsRegex().IsMatch(text) || text.Contains("single PDF", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>The edition date a country puts in its own page address, or null where there is none.</summary>
    public static DateOnly? EditionDate(string url)
    {
        var m = EditionFolderRegex().Match(url);
        return m.Success ? EvfrListing.DateIn(m.Groups["ed"].Value) : null;
    }

    /// <summary>
    /// The edition folder; the package lives under it.
    /// Null where <paramref name="url"/> has none in it.
    /// </summary>
    public static Uri? EditionPrefix(Uri url)
    {
        var m = EditionFolderRegex().Match(url.AbsoluteUri);
        return m.Success ? new Uri(url.AbsoluteUri[..(m.Index + m.Length)]) : null;
    }

    /// <summary>
    /// Reads a page for its links, resolved against itself.
    /// </summary>
    public static IReadOnlyList<EvfrPackageLink> ExtractLinks(string html, Uri pageUrl)
    {
        // A `<base href>` sets the address a page's own links are resolved against - Ukraine's
        // AD pages carry one, which sends every PDF link back to its own folder otherwise.
        var baseUri = pageUrl;
        // A relative base href is resolved against the page's own address.
        var baseTag = Regex.Match(html, @"<base\b[^>]*\bhref\s*=\s*[""']?(?<v>[^""'\s>]+)", RegexOptions.IgnoreCase);
        if (baseTag.Success && Uri.TryCreate(pageUrl, WebUtility.HtmlDecode(baseTag.Groups["v"].Value), out var declared))
            baseUri = declared;

        var list = new List<EvfrPackageLink>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string raw, string text, string kind)
        {
            raw = WebUtility.HtmlDecode(raw.Trim());
            // Fragments, `javascript:` and `mailto:` are dropped before resolving. `#x` would
            // otherwise resolve to the page itself.
            if (raw.Length == 0 || raw.StartsWith('#') || raw.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
                || raw.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                return;
            // Only http and https are kept.
            if (!Uri.TryCreate(baseUri, raw, out var u) || u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
                return;
            // Dropping the fragment makes `page#a` and `page#b` one entry.
            var url = u.GetLeftPart(UriPartial.Query);
            // The first sighting wins. Tags are scanned before quoted strings, so an anchor keeps
            // its text rather than the empty text the quoted-string pass would give it.
            if (!seen.Add(url)) return;
            list.Add(new EvfrPackageLink(url, Clean(text), kind));
        }

        foreach (Match m in LinkTagRegex().Matches(html))
        {
            var attrs = m.Groups["attrs"].Value;
            var tag = m.Groups["tag"].Value.ToLowerInvariant();
            foreach (Match a in HrefRegex().Matches(attrs))
            {
                var name = a.Groups["k"].Value.ToLowerInvariant();
                // Frames and scripts are read by `src`, the other tags by `href`. An `<a src>` or
                // a `<script href>` is ignored.
                if (tag is "frame" or "iframe" or "script" ? name != "src" : name != "href")
                {
                    continue;
                }

                Add(a.Groups["v"].Value, tag == "a" ? m.Groups["text"].Value
                    : attrs.Contains("title=", StringComparison.OrdinalIgnoreCase)
                        ? Regex.Match(attrs, "title\\s*=\\s*[\"'](?<t>[^\"']*)", RegexOptions.IgnoreCase).Groups["t"].Value
                        : "", tag == "script" ? "scriptsrc" : tag);
            }
        }
        // A URL held as a string - in an onclick handler, or as a variable the page assigns -
        // rather than as an anchor's href.
        foreach (Match q in QuotedUrlRegex().Matches(html))
        {
            // Kind "script" rather than "scriptsrc", so these URLs are never put in the priority
            // lane.
            Add(q.Groups["v"].Value, "", "script");
        }

        return list;
    }

    /// <summary>
    /// Whether a link is a PDF - by its extension, or by the name a chart is filed under where
    /// the link leaves the extension out (`LS_ADINFO_…`, `…_VAC`).
    /// </summary>
    public static bool IsPdf(string url)
    {
        var name = url;
        // The query and fragment are cut before testing, so `x.pdf?v=2` counts as a PDF.
        var cut = name.IndexOfAny(['?', '#']);
        if (cut >= 0) name = name[..cut];
        return name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || AerodromePdfRegex().IsMatch(name);
    }

    /// <summary>
    /// The file name is tested without its query, so a word in the query does not mark a link as an
    /// aerodrome.
    /// </summary>
    public static bool IsAdLink(EvfrPackageLink entry)
        => AdWordsRegex().IsMatch(entry.Text) || AdWordsRegex().IsMatch(Path.GetFileName(entry.Url.Split('?', 2)[0]));

    /// <summary>
    /// Whether a URL is another page of the package - inside the edition folder, and not a
    /// download.
    /// </summary>
    public static bool IsPage(string url, Uri prefix)
        => url.StartsWith(prefix.AbsoluteUri, StringComparison.OrdinalIgnoreCase)
            && Path.GetExtension(url.Split('?', 2)[0]).ToLowerInvariant() is ".html" or ".aspx" or ".htm" or ".php" or ".jsp" or ".xhtml" or "";

    /// <summary>
    /// A script inside the package, for a page whose PDFs are laid out by JavaScript -
    /// the tablets.aip.sk index is: nothing in its HTML names a PDF, so they are read from the
    /// script that defines `listDocuments`.
    /// </summary>
    public static bool IsScript(string url, Uri prefix)
        => url.StartsWith(prefix.AbsoluteUri, StringComparison.OrdinalIgnoreCase)
            && url.Split('?', 2)[0].EndsWith(".js", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks a package from its index - breadth-first.
    /// </summary>
    /// <param name="start">
    /// The first page to read.
    /// </param>
    /// <param name="fetch">
    /// Supplied by the caller, so this stays free of the transport's own rules.
    /// </param>
    /// <param name="progress">
    /// Reported as the crawl goes - the pages read and the PDFs found so far.
    /// </param>
    /// <param name="followScripts">
    /// Reads the page's own JavaScript, for a country whose PDFs are laid out there rather
    /// than in its HTML - tablets.aip.sk does. Off by default: an edition holds many pages,
    /// and a leftover `.js` is skipped otherwise.
    /// </param>
    /// <param name="stopAtArchive">
    /// Stops once the package's whole-package link has been seen on a page within its edition.
    /// </param>
    public static async Task<EvfrPackageCrawl> CrawlAsync(
        Uri start,
        Func<Uri, CancellationToken, Task<string?>> fetch,
        int maxPages = DefaultMaxPages,
        int maxDepth = DefaultMaxDepth,
        Action<int, int>? progress = null,
        bool followScripts = false,
        bool stopAtArchive = true,
        CancellationToken ct = default)
    {
        var prefix = EditionPrefix(start) ?? new Uri(start, "./");
        // The edition is empty when the start address has no edition folder.
        var edition = EditionFolderRegex().Match(start.AbsoluteUri) is { Success: true } em ? em.Groups["ed"].Value : "";
        var pages = new List<EvfrPackagePage>();
        var pdfs = new List<string>();
        var zips = new List<EvfrPackageLink>();
        var pdfSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stoppedAtArchive = false;
        // The start page is marked from the outset, so a link back to the index does not read it
        // again.
        var queued = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { start.GetLeftPart(UriPartial.Query) };

        // Two lanes, with the priority one always emptied first. A page reached via the
        // AD-words heuristic (listed in IsAdLink) or via a <frame>/<iframe>/<script src>
        // (kind in {"frame","iframe","scriptsrc"}) jumps the queue, because those are the
        // page-listing shapes this walk needs to check before unrelated hub links.
        var priority = new Queue<(string Url, int Depth, string BaseUrl)>();
        var normal = new Queue<(string Url, int Depth, string BaseUrl)>();
        normal.Enqueue((start.GetLeftPart(UriPartial.Query), 0, start.GetLeftPart(UriPartial.Query)));
        var truncated = false;

        while (priority.Count > 0 || normal.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            // The limit is checked before each fetch. Unreadable pages are recorded too, so they
            // count toward maxPages.
            if (pages.Count >= maxPages)
            {
                truncated = true;
                break;
            }

            var (url, depth, baseUrl) = priority.Count > 0 ? priority.Dequeue() : normal.Dequeue();
            string? html = null;
            string? error = null;
            try
            {
                html = await fetch(new Uri(url), ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than recorded as a page error.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes that page's error, and the walk goes on with the rest
                // of the queue.
                error = ex.Message;
            }

            if (html is null)
            {
                pages.Add(new EvfrPackagePage(url, depth, [], [], error ?? "not readable"));
                continue;
            }

            var disk = url.Split('?', 2)[0];
            var isScript = disk.EndsWith(".js", StringComparison.OrdinalIgnoreCase);
            // A script's relative URLs refer to the page that loaded it, not to the script's own
            // folder, so a `.js` file is read against the base it was queued with.
            var refBase = isScript ? baseUrl : url;
            var links = ExtractLinks(html, new Uri(refBase));
            var documents = new List<string>();
            var scriptedDownload = false;
            foreach (var link in links.ToArray())
            {
                // Archives are tested before PDFs, so a ZIP, or a non-PDF link called the whole
                // package, is never queued as a page.
                if (IsArchiveLink(link))
                {
                    // Archives share pdfSeen with PDFs, so an archive seen on several pages is
                    // listed once.
                    if (!pdfSeen.Add(link.Url))
                    {
                        continue;
                    }

                    zips.Add(link);
                    // Only an archive inside the edition folder can end the walk. One on another
                    // host is recorded, and the walk goes on.
                    if (link.Url.StartsWith(prefix.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                    {
                        scriptedDownload = true;
                    }

                    continue;
                }

                if (IsPdf(link.Url))
                {
                    // documents lists every PDF on this page, repeats included. pdfs keeps only
                    // the first sighting across the whole walk.
                    documents.Add(link.Url);
                    if (pdfSeen.Add(link.Url))
                    {
                        pdfs.Add(link.Url);
                    }

                    continue;
                }

                // A page at maxDepth still has its PDFs and archives collected. Only following its
                // links stops there.
                if (depth >= maxDepth || queued.Contains(link.Url)) continue;
                // With followScripts on, any `<script src>` is followed even outside the edition
                // folder. Any other `.js` link is followed only inside it.
                var follow = IsPage(link.Url, prefix) || (followScripts && (link.Kind == "scriptsrc" || IsScript(link.Url, prefix)));

                if (!follow) continue;
                // A link is marked when it is queued, not when it is read, so a page linked from
                // many places is fetched once.
                queued.Add(link.Url);
                var heuristicMatch = IsAdLink(link);
                var isJump = heuristicMatch || link.Kind is "frame" or "iframe" or "scriptsrc";
                // The entry carries the base its own links should be read against. For a script
                // found inside a script, that is the outer page's base.
                var entry = (link.Url, depth + 1, isScript ? baseUrl : url);
                    
                if (isJump)
                    priority.Enqueue(entry);
                
                else
                    normal.Enqueue(entry);
            }

            pages.Add(new EvfrPackagePage(url, depth, links, documents, null));
            progress?.Invoke(pages.Count, pdfs.Count);
            // The check comes after the page is recorded, so the page holding the archive link is
            // part of the result.
            if (scriptedDownload && stopAtArchive)
            {
                stoppedAtArchive = true;
                break;
            }

            html = null;
            error = null;
        }

        // A walk stopped at the archive is not counted as cut short, even with pages still queued.
        if (!stoppedAtArchive && (priority.Count > 0 || normal.Count > 0)) truncated = true;

        return new EvfrPackageCrawl(edition, start.AbsoluteUri, prefix.AbsoluteUri,
            pages, pdfs, zips, truncated, stoppedAtArchive, DateTime.UtcNow);
    }

    /// <summary>The file each PDF is saved under - the source's own name, never a URL turned into one.</summary>
    public static string FileNameOf(string url)
    {
        var path = Uri.UnescapeDataString(url.Split('?', 2)[0].Split('#', 2)[0]);
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The last segment ending in `.pdf` is used. Otherwise the last segment gets `.pdf` added,
        // so `…/ad/X_VAC?v=1` gives `X_VAC.pdf`.
        return segments.LastOrDefault(s => s.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
               ?? (segments.LastOrDefault() ?? "document") + (segments.LastOrDefault()?.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) == true ? "" : ".pdf");
    }

    /// <summary>
    /// Tags become spaces before decoding, so text that decodes to `&lt;…&gt;` is kept, and
    /// adjacent words are not run together.
    /// </summary>
    private static string Clean(string html)
        => Regex.Replace(WebUtility.HtmlDecode(TagRegex().Replace(html, " ")), @"\s+", " ").Trim();
}
/// <summary>
/// One file of an eAIP section, as listed: the folder it is filed under, its file name and its address.
/// </summary>
public sealed record EvfrTreeItem(string Folder, string File, string Url);

/// <summary>
/// One section of an eAIP index, walked: the edition, the section read and the sections listed,
/// the files found, and the error where the walk failed.
/// </summary>
public sealed record EvfrTreeWalk(
    string Edition,
    string? Section,
    IReadOnlyList<string> Sections,
    IReadOnlyList<EvfrTreeItem> Items,
    string? Error,
    DateTime CapturedUtc)
{
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, EvfrUiDump.JsonOptions);
}
