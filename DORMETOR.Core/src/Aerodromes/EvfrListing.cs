using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace DORMETOR.Core.Aerodromes;

/// <summary>Pulls links to the eVFR manual's downloadable files — PDFs, zips and a few portal document URLs — out of a page.</summary>
public static partial class EvfrListing
{
    /// <summary>One anchor: the href tells the file, the link text names it, and the text just before it hints at its edition.</summary>
    [GeneratedRegex(@"<a\b(?<attrs>[^>]*)>(?<text>.*?)</a\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex AnchorRegex();

    [GeneratedRegex(@"\bhref\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))", RegexOptions.IgnoreCase)]
    private static partial Regex HrefRegex();

    /// <summary>Attributes a portal uses to store the file's address (instead of an href).</summary>
    [GeneratedRegex(@"\b(?:data-[\w-]+|onclick|src|value)\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)')", RegexOptions.IgnoreCase)]
    private static partial Regex DataAttrRegex();

    [GeneratedRegex(@"(?:https?:)?//[^\s'""()<>\\]+|(?<![\w/.:])/[^\s'""()<>\\]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlInTextRegex();

    /// <summary>A heading (or the like) — used to work out which file group an anchor belongs to.</summary>
    [GeneratedRegex(@"<(?<tag>h[1-6]|caption|legend|summary|th)\b[^>]*>(?<text>.*?)</\k<tag>\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex HeadingRegex();

    [GeneratedRegex(@"<(script|style)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ScriptRegex();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex TagRegex();

    /// <summary>yyMMdd (years 20–39) — the date stamp files often carry (250821 → 2025-08-21).</summary>
    [GeneratedRegex(@"(?<![0-9])(?<yy>[2-3][0-9])(?<mm>0[1-9]|1[0-2])(?<dd>0[1-9]|[12][0-9]|3[01])(?![0-9])")]
    private static partial Regex YymmddRegex();

    /// <summary>dd.mm.yyyy (also with / or -).</summary>
    [GeneratedRegex(@"(?<![0-9])(?<d>[0-3]?[0-9])[./-](?<m>[01]?[0-9])[./-](?<y>20[0-9]{2})(?![0-9])")]
    private static partial Regex DmyRegex();

    [GeneratedRegex(@"(?<![0-9])(?<y>20[0-9]{2})-(?<m>[01][0-9])-(?<d>[0-3][0-9])(?![0-9])")]
    private static partial Regex IsoRegex();

    /// <summary>09OCT2024, 9 Oct 2024, Aug 13, 2025 …</summary>
    [GeneratedRegex(@"(?<![0-9])(?<d>[0-3]?[0-9])\s*(?<mon>JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)[A-Z]*\.?\s*(?<y>20[0-9]{2})(?![0-9])|(?<mon>JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)[A-Z]*\.?\s*(?<d>[0-3]?[0-9]),?\s*(?<y>20[0-9]{2})(?![0-9])", RegexOptions.IgnoreCase)]
    private static partial Regex MonthNameRegex();

    [GeneratedRegex(@"\b(current|effective|in force|valid|aktuell|g[uü]ltig|actuel|en vigueur|attuale)\b", RegexOptions.IgnoreCase)]
    private static partial Regex CurrentWordsRegex();

    [GeneratedRegex(@"\b(next|future|upcoming|forthcoming|pre-?release|n[aä]chste|prochain|futur|prossim[ao])\b", RegexOptions.IgnoreCase)]
    private static partial Regex FutureWordsRegex();

    [GeneratedRegex(@"\b(previous|old|archive|archiv|ancien|precedent|precedente)\b", RegexOptions.IgnoreCase)]
    private static partial Regex PreviousWordsRegex();

    /// <summary>Read a (prefetched) HTML page and return the files it links, grouped into editions.</summary>
    public static EvfrListingResult Parse(string html, Uri baseUri, DateOnly? today = null)
    {
        // A null page is parsed as empty and yields the no-files result.
        html ??= "";
        // The today parameter fixes the reference day; it defaults to the machine's local date.
        var day = today ?? DateOnly.FromDateTime(DateTime.Today);
        var headings = HeadingRegex().Matches(html)
            .Select(m => (Index: m.Index, Text: Clean(m.Groups["text"].Value)))
            .Where(h => h.Text.Length > 0)
            .ToList();
        var files = new List<EvfrFile>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(int index, string rawUrl, string text)
        {
            var url = Resolve(rawUrl, baseUri);
            if (url == null || !IsDocumentUrl(url))
                return;
            // Keyed on the resolved absolute URL, compared ignoring case. The first link to a file
            // decides its text, section and date.
            if (!seen.Add(url.AbsoluteUri))
                return; // the same file can be linked more than once (a bookmark list + a download button …)
            var name = FileNameOf(url, text);
            // The default tuple has a null Text, so a link with no heading before it gets a null
            // section. This is why the section is null-coalesced below.
            var section = headings.LastOrDefault(h => h.Index < index).Text;
            // Takes up to 600 characters of raw HTML before the link and strips the tags, so the
            // cut can start mid-tag. A link at index 0 gets empty text here.
            var nearby = Clean(html[Math.Max(0, index - 600)..index]);
            // The file name is the most reliable date source, then the link text, then the last
            // date printed just before the link, then the section heading. For example,
            // "eVFR_250821.pdf" is dated 2025-08-21 even if the heading shows another date.
            var date = DateIn(name) ?? DateIn(text) ?? (LastDateIn(nearby) ?? DateIn(section ?? ""));
            files.Add(new EvfrFile(url.AbsoluteUri, name, text, section, date, name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)));
        }

        // Anchors go first so that a file keeps its link text. The later passes find the same URLs
        // again, and the seen set drops them.
        foreach (Match anchor in AnchorRegex().Matches(html))
        {
            var hrefMatch = HrefRegex().Match(anchor.Groups["attrs"].Value);
            var text = Clean(anchor.Groups["text"].Value);
            if (hrefMatch.Success)
                Add(anchor.Index, hrefMatch.Groups["v"].Value, text);
            foreach (Match attr in DataAttrRegex().Matches(anchor.Groups["attrs"].Value))
                foreach (Match m in UrlInTextRegex().Matches(attr.Groups["v"].Value))
                    Add(anchor.Index, m.Value, text);
        }
        // A few portals render links with no <a> at all (data-* holds them) — let the bare URLs surface too
        foreach (Match attr in DataAttrRegex().Matches(html))
            foreach (Match m in UrlInTextRegex().Matches(attr.Groups["v"].Value))
                Add(attr.Index, m.Value, "");
        // …and a page that just prints the URL of a file as text
        foreach (Match m in UrlInTextRegex().Matches(html))
            if (LooksLikeFile(m.Value))
                Add(m.Index, m.Value, "");

        if (files.Count == 0)
        {
            // A near-empty HTML shell with <script> tags is a single-page app: the download buttons render client-side, and
            // the raw HTTP response in hand can't show them. Say that plainly rather than "no file links".
            var textWithoutScripts = Clean(ScriptRegex().Replace(html, " "));
            // Needs a script tag plus either under 1500 characters of visible text or a framework
            // marker.
            var isAppShell = html.Contains("<script", StringComparison.OrdinalIgnoreCase)
                && (textWithoutScripts.Length < 1500
                    || html.Contains("data-reactroot", StringComparison.OrdinalIgnoreCase)
                    || html.Contains("ng-app", StringComparison.OrdinalIgnoreCase)
                    || html.Contains("id=\"app\"", StringComparison.OrdinalIgnoreCase));
            // The login hint is appended independently of the JavaScript hint, so both can appear.
            var reason = "no PDF, zip or document links were found on the eVFR manual page"
                         + (isAppShell ? "; the page seems to be built by JavaScript after loading, which this downloader cannot run" : "")
                         + (html.Contains("LoginPortlet", StringComparison.Ordinal) && html.Contains("_password", StringComparison.Ordinal)
                             ? "; the page still shows the login form (the account may lack access to the eVFR manual)"
                             : "");
            return new EvfrListingResult([], [], reason);
        }
        return new EvfrListingResult(GroupIntoSets(files, day), files);
    }

    /// <summary>
    /// Group files into editions by their date: the newest date on or before <paramref name="today"/> is the current edition,
    /// later dates are future editions and earlier ones previous editions. Files that carry no date at all are grouped by their
    /// section heading and classed by words such as "current/previous/future/archive" in their link text and heading; a group
    /// with none of those words is of unknown date.
    /// </summary>
    public static IReadOnlyList<EvfrSet> GroupIntoSets(IReadOnlyList<EvfrFile> files, DateOnly today)
    {
        var datedGroups = files.Where(f => f.Date != null).GroupBy(f => f.Date!.Value).OrderBy(g => g.Key).ToList();
        // Null when every date lies after today. Then every dated group is classed as future and
        // none as current.
        var current = datedGroups.Where(g => g.Key <= today).LastOrDefault()?.Key; // the newest edition that has come into effect
        var result = new List<EvfrSet>();
        foreach (var g in datedGroups)
        {
            // A group dated after today is future. The one on the current date is current.
            // Anything older is previous, so two past dates give one current edition and one
            // previous edition.
            var kind = g.Key > today ? "future" : g.Key == current ? "current" : "previous";
            result.Add(new EvfrSet(g.Key, kind, Label(g.Key, kind, g.Count(), g.Any(f => f.IsZip)), [.. g]));
        }
        var undated = files.Where(f => !f.Date.HasValue).ToList();
        foreach (var g in undated.GroupBy(f => f.Section ?? ""))
        {
            var heading = string.Join(" ", g.Select(f => f.Text + " " + f.Section));
            // Future words are tested first, so a heading like "next valid edition" counts as
            // future, not current. The text searched joins every file's link text and section.
            var kind = FutureWordsRegex().IsMatch(heading) ? "future" : CurrentWordsRegex().IsMatch(heading) ? "current" : PreviousWordsRegex().IsMatch(heading) ? "previous" : "unknown";
            // The section heading is appended, cut to 40 characters, to tell apart undated groups
            // of the same kind.
            result.Add(new EvfrSet(null, kind, Label(null, kind, g.Count(), g.Any(f => f.IsZip)) + (g.Key.Length > 0 ? " · " + Shorten(g.Key, 40) : ""), [.. g]));
        }
        return result;
    }

    /// <summary>
    /// Example: "21 Aug 2025 · 2 files (zip) · current", or "undated · 1 file · date unknown".
    /// </summary>
    private static string Label(DateOnly? date, string kind, int count, bool zip) =>
        $"{(date == null ? "undated" : date.Value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture))} · {count} file{(count == 1 ? "" : "s")}{(zip ? " (zip)" : "")} · {kind switch { "current" => "current", "future" => "future (not yet effective)", "previous" => "previous edition", _ => "date unknown" }}";

    /// <summary>A file the downloader can deal with.</summary>
    public static bool IsDocumentUrl(Uri url)
    {
        // Only web addresses are fetched. Links such as ftp or data URLs are skipped.
        if (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps)
            return false;
        var path = Uri.UnescapeDataString(url.AbsolutePath);
        if (LooksLikeFile(path))
            return true;
        if (path.Contains("/documents/", StringComparison.OrdinalIgnoreCase) || path.Contains("/c/document_library", StringComparison.OrdinalIgnoreCase))
            return true; // a Liferay document URL often serves the PDF without an extension
        // Portal paths under "/o/" count only when they also mention a document, file or download.
        return path.StartsWith("/o/", StringComparison.OrdinalIgnoreCase)
               && (path.Contains("document", StringComparison.OrdinalIgnoreCase) || path.Contains("/file", StringComparison.OrdinalIgnoreCase) || path.Contains("download", StringComparison.OrdinalIgnoreCase));
    }

    private static bool LooksLikeFile(string s)
    {
        // Drops any query or fragment so that "a.pdf?v=2" still counts as a PDF.
        var q = s.IndexOfAny(['?', '#']);
        if (q >= 0) s = s[..q];
        return s.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
    }

    private static Uri? Resolve(string raw, Uri baseUri)
    {
        raw = WebUtility.HtmlDecode(raw.Trim());
        if (raw.Length == 0 || raw.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) || raw.StartsWith('#') || raw.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            return null;
        // A protocol-relative link takes the page's own scheme.
        if (raw.StartsWith("//"))
            raw = baseUri.Scheme + ":" + raw;
        // A relative href resolves against the page address. An unparsable one is dropped.
        return Uri.TryCreate(baseUri, raw, out var u) ? u : null;
    }

    /// <summary>The file name in the path, else the one the link text shows, else the last path segment (portal document URLs have none).</summary>
    public static string FileNameOf(Uri url, string text)
    {
        // Segments are unescaped, so "%20" in a file name becomes a space.
        var segs = Uri.UnescapeDataString(url.AbsolutePath).Split('/', StringSplitOptions.RemoveEmptyEntries);
        var fromPath = segs.LastOrDefault(LooksLikeFile);
        if (fromPath != null)
            return fromPath;
        if (LooksLikeFile(text.Trim()))
            return text.Trim(); // the portal shows the file name as the link text
        var last = segs.LastOrDefault() ?? "document";
        // A path with no segments gives "document.pdf". A last segment such as "12345" gives
        // "12345.pdf".
        return last.Contains('.') ? last : last + ".pdf"; // portal document URLs carry no extension, the file is a PDF
    }

    private static readonly string[] Months = ["JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC"];

    /// <summary>A date in a string: yyMMdd stamps, ISO (yyyy-MM-dd), dd.MM.yyyy, dd MMM yyyy / MMM dd yyyy — first match wins (this is for file names, which are short).</summary>
    public static DateOnly? DateIn(string text)
    {
        if (string.IsNullOrEmpty(text))
            return null;
        var m = YymmddRegex().Match(text);
        // yy covers only 20–39, which gives the years 2020–2039. An impossible stamp such as
        // 230229 (2023 is not a leap year) fails here, and the search falls through to the next
        // pattern.
        if (m.Success && TryDate(2000 + int.Parse(m.Groups["yy"].Value), int.Parse(m.Groups["mm"].Value), int.Parse(m.Groups["dd"].Value), out var d))
            return d;
        m = IsoRegex().Match(text);
        if (m.Success && TryDate(int.Parse(m.Groups["y"].Value), int.Parse(m.Groups["m"].Value), int.Parse(m.Groups["d"].Value), out d))
            return d;
        m = DmyRegex().Match(text);
        if (m.Success && TryDate(int.Parse(m.Groups["y"].Value), int.Parse(m.Groups["m"].Value), int.Parse(m.Groups["d"].Value), out d))
            return d;
        m = MonthNameRegex().Match(text);
        // The match may be "Aug" or "August". Its first three letters, upper-cased, index into
        // Months, so "August" gives 8.
        if (m.Success && TryDate(int.Parse(m.Groups["y"].Value), Array.IndexOf(Months, m.Groups["mon"].Value[..3].ToUpperInvariant()) + 1, int.Parse(m.Groups["d"].Value), out d))
            return d;
        return null;
    }

    /// <summary>
    /// The LAST date in a string (for text just before a link — its surrounding section heading, a date field a page prints ahead
    /// of the link, …): later occurrences usually belong to the link that follows, earlier dates are old headings / footers.
    /// </summary>
    private static DateOnly? LastDateIn(string text)
    {
        DateOnly? best = null;
        var bestIndex = -1;
        // The match furthest into the text wins, whatever its pattern. At an equal index the
        // strict > keeps the pattern that was tried first.
        foreach (var (re, order) in new (Regex Re, int Order)[] { (YymmddRegex(), 0), (IsoRegex(), 1), (DmyRegex(), 2), (MonthNameRegex(), 3) })
            foreach (Match m in re.Matches(text))
                if (m.Index > bestIndex)
                {
                    DateOnly? d =
                        order == 0 ? (TryDate(2000 + int.Parse(m.Groups["yy"].Value), int.Parse(m.Groups["mm"].Value), int.Parse(m.Groups["dd"].Value), out var a) ? a : null)
                        : order == 1 ? (TryDate(int.Parse(m.Groups["y"].Value), int.Parse(m.Groups["m"].Value), int.Parse(m.Groups["d"].Value), out var b) ? b : null)
                        : order == 2 ? (TryDate(int.Parse(m.Groups["y"].Value), int.Parse(m.Groups["m"].Value), int.Parse(m.Groups["d"].Value), out var c) ? c : null)
                        : (TryDate(int.Parse(m.Groups["y"].Value), Array.IndexOf(Months, m.Groups["mon"].Value[..3].ToUpperInvariant()) + 1, int.Parse(m.Groups["d"].Value), out var e) ? e : null);
                    // A match that is not a valid date leaves bestIndex alone, so an earlier valid
                    // date can still win.
                    if (d is { } ok)
                    {
                        best = ok;
                        bestIndex = m.Index;
                    }
                }
        return best;
    }

    private static bool TryDate(int y, int m, int d, out DateOnly date)
    {
        date = default;
        // The month range check must short-circuit before DaysInMonth, which throws for a month
        // outside 1–12. DmyRegex can capture months 0 or 19 and days up to 39. A date such as
        // 30.02.2025 is rejected here rather than thrown.
        if (y is < 2015 or > 2049 || m is < 1 or > 12 || d is < 1 || d > DateTime.DaysInMonth(y, m))
            return false;
        date = new DateOnly(y, m, d);
        return true;
    }

    /// <summary>
    /// Tags are stripped before entities are decoded, so escaped text like "&amp;lt;b&amp;gt;"
    /// survives as visible text instead of being removed as a tag.
    /// </summary>
    private static string Clean(string html) => Regex.Replace(WebUtility.HtmlDecode(TagRegex().Replace(html, " ")), @"\s+", " ").Trim();

    private static string Shorten(string s, int max) => s.Length > max ? s[..max] + "…" : s;
}
