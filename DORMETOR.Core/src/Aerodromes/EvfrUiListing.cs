using System.Globalization;
using System.Text.RegularExpressions;

namespace DORMETOR.Core.Aerodromes;

/// <summary>
/// Parse the `--dump-ui` JSON into downloadable items — the eVFR manual page is a Vaadin app,
/// so its buttons get no useful click *result* in our DOM, but every button *document* has an
/// `href` to serve while the click is intercepted.
/// </summary>
public static partial class EvfrUiListing
{
    /// <summary>Longest label / title / href kept per element — enough context for a tooltip or the diagnostics, never a dump of one element's entire subtree.</summary>
    public const int MaxMarkerTextLength = 200;

    /// <summary>
    /// Matched against label and title, and separately against the href. "aerodrome" and "flugpl"
    /// have no word boundary, so they also match inside longer words such as "Flugplatz".
    /// </summary>
    [GeneratedRegex("download|herunterladen|t[eé]l[eé]charger|scarica|\\.zip\\b|\\.pdf\\b|aerodrome|aérodrome|flugpl|\\bAD\\b|\\bGEN\\b|\\bVFR\\b|\\bENR\\b|\\bAIP\\b|\\bmanual\\b|\\bhandbuch\\b", RegexOptions.IgnoreCase)]
    private static partial Regex DownloadWordsRegex();

    /// <summary>Toolbar / menu entries of the eVFR manual page — never downloads, even when an href happens to look like one.</summary>
    [GeneratedRegex(@"^\s*(log\s?in|log\s?out|sign\s?in|sign\s?out|anmelden|abmelden|home|menu|men[uü]|search|suche|cancel|abbrechen|close|schliessen|schließen|accept|akzeptieren|ok|back|zur[uü]ck|next|weiter|help|hilfe)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex NavigationWordsRegex();

    /// <summary>
    /// Vaadin renders most buttons as div elements with classes, so the tag alone would miss them.
    /// Each class must match a whole class token.
    /// </summary>
    public static bool IsClickable(EvfrUiElement e) =>
        e.Tag is "a" or "button" || HasClass(e, "v-button") || HasClass(e, "v-link")
        || HasClass(e, "v-nativebutton") || HasClass(e, "v-tabsheet-tabitem") || HasClass(e, "v-menubar-menuitem");

    public static bool IsTab(EvfrUiElement e) => HasClass(e, "v-tabsheet-tabitem");

    /// <summary>
    /// A download trigger: a Vaadin button / direct link whose href points at a file
    /// or which carries download wording. A tab is *not* one; nor is a toolbar /
    /// menu control, even though it is clickable.
    /// </summary>
    public static bool IsDownloadItem(EvfrUiElement e)
    {
        // Tabs are clickable, but a tab is rejected before its href is looked at, so a tab
        // pointing at a file never becomes a download.
        if (!IsClickable(e) || IsTab(e)) return false;
        // A file-looking href wins before the navigation-word check, so an "OK" button whose href
        // ends in .pdf still counts.
        if (!string.IsNullOrEmpty(e.Href) && LooksLikeFile(e.Href!)) return true;
        var hay = $"{e.Text} {e.Title}";
        // A visible button that *only* names a toolbar/menu action is not an AIP document
        // just because its href happens to say "manual." — only fall back when it is not one.
        if (NavigationWordsRegex().IsMatch(e.Text)) return false;
        // The href is tested on its own because the text searched above holds only label and
        // title.
        return DownloadWordsRegex().IsMatch(hay) || (e.Href is not null && DownloadWordsRegex().IsMatch(e.Href));
    }

    /// <summary>Parse a rendered-page dump into the runtime's sets/files shape.</summary>
    public static EvfrListingResult Parse(EvfrUiDump dump, DateOnly? today = null)
    {
        // Only used to decide which edition counts as in force; defaults to the local date.
        var t = today ?? DateOnly.FromDateTime(DateTime.Today);

        // Edition-folder hrefs take precedence: if any are found, the button scan below never runs
        // and no reason is returned.
        var editions = ParseEditions(dump, t);
        if (editions.Count > 0)
        {
            // Each edition set carries exactly one file, so this is one file per set.
            var filesAll = editions.SelectMany(s => s.Files).ToList();
            return new EvfrListingResult(editions, filesAll, null);
        }

        var files = new List<EvfrFile>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? tab = null;
        // The edition the current tab is named after, and the one an edition heading inside it
        // may override; a download button without a date of its own takes it from there.
        (DateOnly? Date, string Label)? edition = null;
        (DateOnly? Date, string Label)? tabEdition = null;
        // The order matters: an edition heading must come before the buttons it governs.
        foreach (var e in dump.Elements.OrderBy(x => x.Order))
        {
            // A tab change resets both editions to the tab's own name, so a heading never carries
            // over into another tab. Elements with no tab have no edition at all.
            if (!string.Equals(e.Tab, tab, StringComparison.Ordinal))
            {
                tab = e.Tab;
                tabEdition = tab is null
                    ? null
                    : (EvfrListing.DateIn(tab), tab);
                edition = tabEdition;
            }
            if (IsTab(e)) continue;     // a tab merely renders different content
            if (IsDownloadItem(e))
            {
                // Dedupe per tab by (tab, path, label) — a button and its inner <span> share the label
                // and sit in the same action bar, so keeping the first of each is right, but
                // Path disambiguates two things that merely contain the same text.
                if (!seen.Add($"{e.Tab}|{e.Path}|{e.Text}")) continue;
                // Only a file-looking href gives the name; otherwise it is guessed below, after
                // the date, because the guessed name embeds that date.
                var name = e.Href is not null && LooksLikeFile(e.Href) ? FileNameFromHref(e.Href) : null;
                // Precedence is filename, label, title, the nearest heading, then the tab name.
                var date = EvfrListing.DateIn(name) ?? EvfrListing.DateIn(e.Text) ?? EvfrListing.DateIn(e.Title) ?? edition?.Date ?? tabEdition?.Date;
                // This may be null when there is neither a heading nor a tab.
                var setLabel = edition?.Label ?? e.Tab;
                name ??= GuessFileName(e, date);
                // Href is an empty string, not null, when the element has none. A guessed name
                // ends in .zip unless a ".pdf" was seen, so it counts as an archive.
                files.Add(new EvfrFile(
                    Url: e.Href ?? "",
                    FileName: name,
                    Text: e.Text.Length > 0 ? e.Text : e.Title ?? name,
                    Section: setLabel,
                    Date: date,
                    IsZip: name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase),
                    Selector: e.Path,
                    Tab: e.Tab));
            }
            else if (e.Visible && IsEditionMarker(e))
                // A label of this shape is an edition *heading* the download buttons hang
                // off below it — but only when it is actually rendered.
                edition = (EvfrListing.DateIn(e.Text), e.Text);
        }

        if (files.Count == 0)
        {
            // Example reason: "(3 clickable elements seen, tabs: A, B)". At most six tab names are
            // listed.
            var navCount = dump.Elements.Count(IsClickable);
            var reason = dump.Elements.Count == 0
                ? "the eVFR manual page rendered no application (the Vaadin UI did not appear)"
                : $"no download buttons or links were recognised on the eVFR manual page " +
                  $"({navCount} clickable element{(navCount == 1 ? "" : "s")} seen" +
                  $"{(dump.Tabs.Count > 0 ? ", tabs: " + string.Join(", ", dump.Tabs.Take(6)) : "")})";
            return new EvfrListingResult(Array.Empty<EvfrSet>(), Array.Empty<EvfrFile>(), reason);
        }

        return new EvfrListingResult(EvfrListing.GroupIntoSets(files, t), files, null);
    }

    /// <summary>Words a link on the manual page marks the current eAIP edition with.</summary>
    [GeneratedRegex(@"\b(current|aktuell|actuel|en vigueur|attuale|corrente|in force)\b", RegexOptions.IgnoreCase)]
    private static partial Regex CurrentWordsRegex();

    /// <summary>
    /// Parse the eAIP editions the page advertises as `href`s into one set each. Only the
    /// href is trusted as a marker; the folder in the url, and the word on its own
    /// link, are what pick the current cycle.
    /// </summary>
    public static IReadOnlyList<EvfrSet> ParseEditions(EvfrUiDump dump, DateOnly today)
    {
        // Editions are keyed by the folder name, ignoring case. The first href seen for a folder
        // is kept, and later links only add labels.
        var folders = new Dictionary<string, (DateOnly? Date, string Href, List<string> Labels)>(StringComparer.OrdinalIgnoreCase);
        string? current = null;
        foreach (var e in dump.Elements.OrderBy(x => x.Order))
        {
            if (string.IsNullOrEmpty(e.Href)) continue;
            var m = EvfrPackage.EditionFolderRegex().Match(e.Href);
            if (!m.Success) continue;
            var ed = m.Groups["ed"].Value;
            if (!folders.TryGetValue(ed, out var info))
                folders[ed] = info = (EvfrListing.DateIn(ed), e.Href, new List<string>());
            if (e.Text.Length > 0 && !info.Labels.Contains(e.Text))
                info.Labels.Add(e.Text);
            // "current" is the word the page itself marks the current cycle with, on the
            // link of the edition that is in force now.
            if (current is null && CurrentWordsRegex().IsMatch(e.Text + " " + e.Title))
                current = ed;
        }
        // Here, when the dump has no edition folders, the caller falls back to scanning buttons.
        if (folders.Count == 0) return Array.Empty<EvfrSet>();

        // Without a marked edition, the newest dated one already in force is the current one.
        var dated = folders.Where(kv => kv.Value.Date.HasValue)
                           .OrderBy(kv => kv.Value.Date).ToList();
        // Example: folders dated 18 days ago, 10 days ago and 10 days ahead pick the one from 10
        // days ago. If all are undated or in the future, none is current.
        current ??= dated.Where(kv => kv.Value.Date is { } d && d <= today)
                         .Select(kv => kv.Key).LastOrDefault();

        // If the current folder is undated, other editions are compared with today instead.
        var currentDate = current is not null && folders.TryGetValue(current, out var cur) ? cur.Date : null;
        var result = new List<EvfrSet>();
        // Undated folders sort after all dated ones.
        foreach (var (ed, info) in folders.OrderBy(kv => kv.Value.Date ?? DateOnly.MaxValue))
        {
            // "unknown" applies only to undated folders that are not the current one.
            var state = ed.Equals(current, StringComparison.OrdinalIgnoreCase) ? "current"
                      : info.Date is null ? "unknown"
                      : currentDate is null ? (info.Date > today ? "future" : "previous")
                      : (info.Date > currentDate ? "future" : "previous");
            var date = info.Date is { } d ? d.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) : ed;
            var label = state switch
            {
                "current" => "current AIRAC cycle",
                "future" => "future (not yet effective)",
                "previous" => "previous edition",
                _ => "date unknown",
            };
            // The group's single download is the package href itself; the set's date comes
            // from the folder, so no UI-button label is needed here.
            var file = new EvfrFile(
                Url: info.Href,
                FileName: $"eVFRM_{ed}",
                Text: info.Labels.FirstOrDefault() ?? ed,
                Section: info.Labels.FirstOrDefault(),
                Date: info.Date,
                IsZip: false,
                Selector: null,
                Tab: null);
            // Example description: "dd MMM yyyy · eAIP package · previous edition · A / B", with
            // at most two labels listed.
            result.Add(new EvfrSet(info.Date, state,
                $"{date} · eAIP package · {label}" + (info.Labels.Count > 0 ? " · " + string.Join(" / ", info.Labels.Take(2)) : ""),
                [file], PackageUrl: info.Href));
        }
        return result;
    }

    /// <summary>Clean filename from a button label / title, or a generated default.</summary>
    public static string GuessFileName(EvfrUiElement e, DateOnly? date)
    {
        var raw = e.Text.Length > 0 ? e.Text : e.Title ?? "document";
        var looksPdf = raw.Contains(".pdf", StringComparison.OrdinalIgnoreCase)
                    || (e.Title ?? "").Contains(".pdf", StringComparison.OrdinalIgnoreCase);
        // The extension is stripped here and added back at the end from looksPdf. Without a ".pdf"
        // hint the name always ends in .zip.
        var name = Regex.Replace(raw, @"\.(zip|pdf)\b", "", RegexOptions.IgnoreCase);
        name = Regex.Replace(name, @"\b(download|herunterladen|t[eé]l[eé]charger|scarica)\b", "", RegexOptions.IgnoreCase);
        // Example: label "Download AD 2 Charts.pdf" with a date becomes
        // "eVFRM_yyMMdd_AD_2_Charts.pdf". Each run of other characters becomes a single
        // underscore.
        name = UnsafeCharsRegex().Replace(name.Trim(), "_").Trim('_');
        if (name.Length == 0) name = "document";
        // The 60-character cap applies before the prefix and extension are added.
        if (name.Length > 60) name = name[..60];
        var prefix = date is null ? "eVFRM_" : $"eVFRM_{date.Value:yyMMdd}_";
        // A name already starting with eVFRM_ (any case) gets no second prefix, and therefore no
        // date.
        if (name.StartsWith("eVFRM_", StringComparison.OrdinalIgnoreCase)) prefix = "";
        return prefix + name + (looksPdf ? ".pdf" : ".zip");
    }

    [GeneratedRegex(@"[^A-Za-z0-9_.-]+")]
    private static partial Regex UnsafeCharsRegex();

    private static string FileNameFromHref(string href)
    {
        var path = href;
        // Query and fragment are cut before unescaping, so an escaped '?' inside the name
        // survives.
        var q = path.IndexOfAny(['?', '#']);
        if (q >= 0) path = path[..q];
        var last = Uri.UnescapeDataString(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The segment that looks like a file is preferred, so ".../x.pdf/3" gives "x.pdf". An
        // empty path gives "document.pdf".
        return last.LastOrDefault(LooksLikeFile) ?? last.LastOrDefault() ?? "document.pdf";
    }

    private static bool LooksLikeFile(string s)
    {
        var cut = s.IndexOfAny(['?', '#']);
        if (cut >= 0) s = s[..cut];
        return s.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            || s.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(s, @"\.(pdf|zip)/[0-9]+$", RegexOptions.IgnoreCase);
    }

    private static bool HasClass(EvfrUiElement e, string cls)
    {
        // Exact, case-sensitive token match: "v-button-wrap" is not "v-button".
        foreach (var c in e.Classes.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (c.Equals(cls, StringComparison.Ordinal)) return true;
        return false;
    }
}
