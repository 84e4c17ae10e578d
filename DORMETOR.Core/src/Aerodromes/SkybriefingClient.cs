/*
 * Signs in to the Skybriefing site with a headless Chromium driven over the DevTools protocol,
 * reads the eVFR manual listing and downloads its aerodrome PDFs into per-ICAO folders. Every
 * public operation shares the one browser that BrowserAsync starts on first use, so ListAsync and
 * DownloadAsync depend on the cookies an earlier LoginAsync left in it. OnEvent receives the
 * browser's download and tab events and, under _gate, matches them to the Download items that the
 * download loops create and then await. DownloadAsync first tries the package's menu tree
 * (WalkTreeAsync, then DownloadTreeAsync with up to TreeParallel files at once). Otherwise it
 * crawls the package for an archive or loose PDF links and downloads them one by one, checking
 * each file's first bytes before moving it into place. When a page cannot be read, its HTML,
 * element list, tree or crawl result is written to the dump folder.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using DORMETOR.Core.Exams;

namespace DORMETOR.Core.Aerodromes;

/// <summary>
/// Downloads the official eVFR PDFs from Skybriefing with a headless Chromium browser:
/// log in with the eVFR user name and password, open the eVFR manual, download every
/// aerodrome PDF and place it in its ICAO folder (the formats of <see cref="EvfrFiles"/>).
///
/// The manual page is a Vaadin application drawn after login, so the page is driven
/// with the Chrome DevTools protocol: the browser's own cookies keep the session.
/// When the page cannot be read, its structure is written to dump files
/// (skybriefing-ui.json / skybriefing-listing.html), so what is left is pointing at the
/// control in the dump instead of guessing again.
///
/// The login answers a wrong user name and a wrong password with the same page change.
/// </summary>
public sealed class SkybriefingClient : IAsyncDisposable
{
    /// <summary>The public site.</summary>
    public static readonly Uri DefaultBase = new("https://www.skybriefing.com/");

    /// <summary>The plain sign-in form (<c>signinnativ</c>).</summary>
    public static readonly Uri DefaultLoginUrl = new(DefaultBase, "signinnativ");

    /// <summary>The start of the eVFR application (the manual URL of the settings).</summary>
    public static readonly Uri DefaultListingUrl = new(DefaultBase, "evfr-manual");

    /// <summary>
    /// The scripts further down repeat these two ids as literals (the login state, value setter,
    /// submit, Vaadin state and password-clearing scripts), so changing an id here means changing
    /// those strings as well.
    /// </summary>
    public const string UserFieldId = "_com_liferay_login_web_portlet_LoginPortlet_login";
    public const string PasswordFieldId = "_com_liferay_login_web_portlet_LoginPortlet_password";

    /// <summary>The dump files of a run, for whoever is left to fix it.</summary>
    public const string UiDumpName = "skybriefing-ui.json";
    /// <summary>
    /// CrawlPackageAsync, WalkTreeAsync and DumpAsync write these three files. Each write replaces
    /// the file of the same name from an earlier run in the dump folder.
    /// </summary>
    public const string PackageDumpName = "skybriefing-package.json";
    public const string TreeDumpName = "skybriefing-tree.json";
    public const string HtmlDumpName = "skybriefing-listing.html";

    public const string SupportedBrowsersHint =
        "DORMETOR needs a Chromium-based browser to open the Skybriefing page: "
        + "Microsoft Edge (part of Windows 11), Google Chrome, or the Chromium of the Examkit recording tools";

    /// <summary>
    /// The window the browser runs in. Clicks inside it are real mouse events, elements
    /// outside it are clicked by script.
    /// </summary>
    public const int Width = 1400;
    /// <summary>
    /// ClickAsync tests a target's centre against Width and Height to choose between dispatched
    /// mouse events and a script click. BrowserAsync passes the same two values to the launch, so
    /// the bounds match the real window.
    /// </summary>
    public const int Height = 1000;

    /// <summary>Fifteen minutes for one download.</summary>
    public static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// How long after the click (or the opened tab) the download has to begin. A download
    /// button that does nothing must not stall the whole batch for the download timeout.
    /// </summary>
    public static readonly TimeSpan DownloadStartTimeout = TimeSpan.FromSeconds(25);

    /// <summary>How long <see cref="ListAsync"/> waits for the Vaadin application to finish.</summary>
    public static readonly TimeSpan DefaultRenderWait = TimeSpan.FromSeconds(90);

    /// <summary>
    /// How long the menu tree gets to appear after the package opens: the file is read as
    /// soon as <c>trees[0]</c> exists (it may hold no items, then the crawl walks instead).
    /// </summary>
    public static readonly TimeSpan TreeWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long the sign-in page gets to answer the Enter key (a second try with a
    /// clicked "Sign In" button is inside this).
    /// </summary>
    public static readonly TimeSpan DefaultLoginWait = TimeSpan.FromSeconds(45);

    /// <summary>Files downloaded at the same time.</summary>
    public const int TreeParallel = 3;

    private readonly string _exe;
    private readonly ILogger _log;
    private readonly string? _dumpFolder;
    private readonly Uri _loginUrl;
    private readonly Uri _listingUrl;
    private readonly TimeSpan _renderWait;
    private readonly TimeSpan _loginWait;
    /// <summary>
    /// Created by BrowserAsync and set back to null by DisposeAsync. Login, listing and downloads
    /// all run in this one browser, which keeps the session between them.
    /// </summary>
    private HeadlessChromium? _chrome;
    /// <summary>
    /// Read by OnEvent to tell the main page from tabs that clicks open. Until it is set, OnEvent
    /// ignores every targetCreated event.
    /// </summary>
    private string? _mainTargetId;
    /// <summary>
    /// Guards _popups, _awaiting, _tracked and _download, which OnEvent writes from browser events
    /// while the download methods read and change them.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _popups = new(); // target id -> url
    /// <summary>
    /// DownloadTreeAsync registers an item here under UrlKey of its link before it triggers the
    /// download. On downloadWillBegin, OnEvent removes the entry and files the item in _tracked
    /// under the browser's guid.
    /// </summary>
    private readonly Dictionary<string, Download> _awaiting = new(StringComparer.OrdinalIgnoreCase); // url -> item
    /// <summary>
    /// Filled only from _awaiting. DownloadTreeAsync's per-attempt cleanup removes the entry, so
    /// progress events that arrive later no longer reach the finished item.
    /// </summary>
    private readonly Dictionary<string, Download> _tracked = new(StringComparer.Ordinal); // CDP guid -> item
    /// <summary>
    /// Set by DownloadAsync around each sequential click. For events that match neither map, it is
    /// the fallback owner.
    /// </summary>
    private Download? _download; // the item the page's click is right now about
    /// <summary>
    /// The folder last passed to Browser.setDownloadBehavior. The command is sent again only when
    /// the temporary folder changes.
    /// </summary>
    private string? _downloadDir;
    /// <summary>
    /// The element dump of the last ListAsync. DownloadAsync finds tab elements in it to reopen the
    /// tab a file was listed under. LoginAsync clears it.
    /// </summary>
    private EvfrUiDump? _dump;

    /// <summary>The dump files of the last run that had a problem (<c>null</c> when the page was read).</summary>
    public string? UiDumpPath { get; private set; }

    /// <summary>
    /// Set together with UiDumpPath by DumpAsync. Both are reset to null at the start of every
    /// DumpAsync call and stay null when no dump folder was given.
    /// </summary>
    public string? HtmlDumpPath { get; private set; }

    /// <summary>The dump files of <see cref="LoginAsync"/> (the sanitised form and the screenshot).</summary>
    public const string LoginDumpHtmlName = "skybriefing-login.html";
    public const string LoginDumpJsonName = "skybriefing-login.json";
    public const string LoginDumpPngName = "skybriefing-login.png";

    /// <summary>The sanitised page of the last failed login attempt (empty when it succeeded).</summary>
    public IReadOnlyList<string> LoginDumpPaths { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Only stores settings; no browser is started here. A null dump folder turns off every dump
    /// write, and null URLs or waits fall back to the Default values above.
    /// </summary>
    public SkybriefingClient(string browserExe, ILogger? log = null, string? dumpFolder = null,
        Uri? loginUrl = null, Uri? listingUrl = null, TimeSpan? renderWait = null, TimeSpan? loginWait = null)
    {
        _exe = browserExe;
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _dumpFolder = dumpFolder;
        _loginUrl = loginUrl ?? DefaultLoginUrl;
        _listingUrl = listingUrl ?? DefaultListingUrl;
        _renderWait = renderWait ?? DefaultRenderWait;
        _loginWait = loginWait ?? DefaultLoginWait;
    }

    public Uri ListingUri => _listingUrl;
    public string BrowserExe => _exe;

    /// <summary>
    /// An empty string until DumpAsync has written the element dump; after that, a suffix for
    /// ListAsync's messages. For a dump in folder "dumps" it reads " (send skybriefing-ui.json and
    /// skybriefing-listing.html from dumps to the developer)".
    /// </summary>
    public string DumpHint =>
        UiDumpPath is null ? "" : $" (send {Path.GetFileName(UiDumpPath)} and {HtmlDumpName} from {Path.GetDirectoryName(UiDumpPath)} to the developer)";

    /// <summary>The places a Chromium browser normally is, the Recording Tools' first.</summary>
    public static IEnumerable<string> BrowserCandidates(string? toolsFolder)
    {
        // The tools folder's Chromium is yielded first, so FindBrowser prefers it. The remaining
        // paths are fixed per-machine and per-user install locations, yielded in this order.
        if (toolsFolder is not null)
        {
            var tools = RecordingTools.FindChromium(toolsFolder, false);
            if (tools is not null)
                yield return tools;
        }

        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(pf86, "Microsoft", "Edge", "Application", "msedge.exe");
        yield return Path.Combine(pf, "Microsoft", "Edge", "Application", "msedge.exe");
        yield return Path.Combine(pf, "Google", "Chrome", "Application", "chrome.exe");
        yield return Path.Combine(pf86, "Google", "Chrome", "Application", "chrome.exe");
        yield return Path.Combine(local, "Google", "Chrome", "Application", "chrome.exe");
    }

    /// <summary>
    /// Returns the first candidate that exists on disk, or null when none does. The iterator is
    /// lazy, so candidates after the first match are never built.
    /// </summary>
    public static string? FindBrowser(string? toolsFolder) =>
        BrowserCandidates(toolsFolder).FirstOrDefault(File.Exists);

    /// <summary>
    /// The profile preferences the downloads need: PDFs are saved instead of shown, no
    /// download prompt, several downloads in a row allowed.
    /// </summary>
    public static void PrepareProfile(string profileDir)
    {
        // Writes the Preferences file of the profile's Default folder. WriteAllText replaces any
        // file already there, so earlier settings in the same profile are overwritten by these
        // three.
        var defaultDir = Path.Combine(profileDir, "Default");
        Directory.CreateDirectory(defaultDir);
        var preferences = new
        {
            plugins = new { always_open_pdf_externally = true },
            download = new { prompt_for_download = false },
            profile = new { default_content_setting_values = new { automatic_downloads = 1 } },
        };
        File.WriteAllText(Path.Combine(defaultDir, "Preferences"), JsonSerializer.Serialize(preferences));
    }

    /// <summary>
    /// Starts the browser at most once per client; later calls return the same instance. LoginAsync
    /// turns a start failure into a failed result, while ListAsync and DownloadAsync let the
    /// exception propagate.
    /// </summary>
    private async Task<HeadlessChromium> BrowserAsync(CancellationToken ct)
    {
        if (_chrome is not null)
            return _chrome;
        if (!File.Exists(_exe))
            throw new InvalidOperationException("the browser is not there: " + _exe);
        var chrome = await HeadlessChromium.LaunchAsync(_exe, Width, Height, _log, ct, profilePrepare: PrepareProfile);
        // The handler is attached before target discovery is switched on, so the first
        // targetCreated events already reach OnEvent.
        chrome.Event += OnEvent;
        // The main target's id tells the tabs the page's clicks open apart (<see cref="OnEvent"/>).
        var main = await chrome.SendAsync("Target.getTargetInfo", null, true, ct);
        // Read before discovery is enabled, so OnEvent already knows the main page's id when the
        // first target events arrive.
        _mainTargetId = main.GetProperty("targetInfo").GetProperty("targetId").GetString();
        // With discovery on, the browser reports new tabs as Target.targetCreated and their later
        // address changes as Target.targetInfoChanged. OnEvent records both in _popups.
        await chrome.SendAsync("Target.setDiscoverTargets", new { discover = true }, false, ct);
        // Assigned only after every setup step has succeeded. If a step throws, _chrome stays null
        // and the next call launches again.
        _chrome = chrome;
        return chrome;
    }

    /// <summary>Browser downloads: who the file belongs to, its progress, popup windows.</summary>
    private void OnEvent(string method, JsonElement p, string? session)
    {
        // An exception in any branch (for example GetProperty on a missing field) is logged as a
        // warning and does not leave this method.
        try
        {
            switch (method)
            {
                case "Browser.downloadWillBegin":
                {
                    // The guid links this event to the later downloadProgress events of the same
                    // download. A missing guid throws and ends up in the warning below.
                    var guid = p.GetProperty("guid").GetString() ?? "";
                    var name = p.TryGetProperty("suggestedFilename", out var sname) ? sname.GetString() ?? "" : "";
                    var url = p.TryGetProperty("url", out var surl) ? surl.GetString() ?? "" : "";
                    Download? target;
                    lock (_gate)
                    {
                        // The item is matched by the link, the click's current item is
                        // only the fallback for downloads that are not in the map.
                        if (url.Length > 0 && _awaiting.Remove(UrlKey(url), out var chosen))
                        {
                            target = chosen;
                            _tracked[guid] = target;
                        }
                        else
                        {
                            target = _download;
                        }
                    }

                    // Neither a registered link nor a current sequential item: the download
                    // belongs to no one and is ignored.
                    if (target is null)
                        break;
                    // The guid is set only once. An item that keeps its first guid lets the
                    // progress handler reject events from any other download that falls back to
                    // it.
                    target.Guid ??= guid;
                    _log.LogInformation("skybriefing: download begins: {Name}", name);
                    // TrySetResult ignores a second begin event for an item whose Begun task has
                    // already completed.
                    target.Begun.TrySetResult((guid, name));
                    break;
                }

                case "Browser.downloadProgress":
                {
                    var guid = p.GetProperty("guid").GetString() ?? "";
                    Download? target;
                    // A guid in _tracked belongs to a tree download. Any other guid is credited to
                    // the current sequential item, if there is one.
                    lock (_gate)
                        if (!_tracked.TryGetValue(guid, out target))
                            target = _download;
                    if (target is null)
                        break;
                    // An item that already has another guid is not this download.
                    if (target.Guid is not null && target.Guid != guid)
                        break;
                    target.Guid ??= guid;
                    // Byte counts are JSON numbers read as double and truncated to long. A missing
                    // field keeps the previous value.
                    target.Received = p.TryGetProperty("receivedBytes", out var recv) ? (long)recv.GetDouble() : target.Received;
                    target.Total = p.TryGetProperty("totalBytes", out var total) ? (long)total.GetDouble() : target.Total;
                    var state = p.GetProperty("state").GetString() ?? "";
                    // Only these two final states complete Done; an in-progress event just updates
                    // the counters. Both waiting loops treat any result other than "completed" as
                    // a failure.
                    if (state is "completed" or "canceled")
                        target.Done.TrySetResult(state);
                    break;
                }

                case "Target.targetCreated":
                {
                    var info = p.GetProperty("targetInfo");
                    // Only page targets count as tabs; workers and other target types are skipped.
                    if (info.GetProperty("type").GetString() != "page")
                        break;
                    var id = info.GetProperty("targetId").GetString() ?? "";
                    // The main page itself is never a popup, and every target seen before the main
                    // id is known is ignored as well.
                    if (id == _mainTargetId || _mainTargetId is null)
                        break;
                    var url = info.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
                    lock (_gate)
                        _popups[id] = url;
                    _log.LogInformation("skybriefing: a new tab opened: {Url}", url);
                    // Attached so its downloads are seen: its events flow on the main connection.
                    _chrome?.SendAsync("Target.attachToTarget", new { targetId = id, flatten = true }, false, CancellationToken.None)
                        .ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    break;
                }

                case "Target.targetInfoChanged":
                {
                    // Blank until the source is set, then the address.
                    var info = p.GetProperty("targetInfo");
                    // Only tabs already in _popups get their address updated. Changes of the main
                    // page or of untracked targets are ignored.
                    var id = info.GetProperty("targetId").GetString() ?? "";
                    var u = info.TryGetProperty("url", out var uu) ? uu.GetString() ?? "" : "";
                    lock (_gate)
                        if (_popups.ContainsKey(id))
                            _popups[id] = u;
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "skybriefing: event {Method} not handled", method);
        }
    }

    /// <summary>
    /// Cuts the fragment and unescapes the rest, so a link registered in one encoding still matches
    /// the address the browser reports in another. For example, "doc%20a.pdf#p=2" becomes "doc
    /// a.pdf". The query is kept, and _awaiting compares keys case-insensitively.
    /// </summary>
    private static string UrlKey(string url) => Uri.UnescapeDataString(url.Split('#')[0]);

    /// <summary>
    /// One requested download. Begun completes with the guid and suggested name when
    /// downloadWillBegin arrives, Done completes with the final state, and Received and Total
    /// follow the progress events. RunContinuationsAsynchronously keeps the awaiting download code
    /// from running inside OnEvent's call.
    /// </summary>
    private sealed class Download
    {
        public string? Guid;
        public readonly TaskCompletionSource<(string Guid, string Name)> Begun = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<string> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public long Received;
        public long Total;
    }

    /// <summary>Closes the tabs the page's clicks opened, so the next click lands on the old page.</summary>
    private async Task ClosePopupsAsync(CancellationToken ct)
    {
        // The ids are copied and the map cleared under the lock, so the close commands are sent
        // without holding _gate.
        string[] ids;
        lock (_gate)
        {
            ids = _popups.Keys.ToArray();
            _popups.Clear();
        }

        foreach (var id in ids)
        {
            try
            {
                // A tab that has already closed, or any other send failure, is only logged at
                // debug level, and the remaining tabs are still closed.
                await _chrome!.SendAsync("Target.closeTarget", new { targetId = id }, false, ct);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "popup not closed");
            }
        }
    }

    /// <summary>
    /// Logs in on the plain sign-in page and waits for the page to go. The flag
    /// <c>window.__dormetorLogin</c> is set before submitting, so a reloaded form is told
    /// apart from the one that is still waiting for the server.
    /// </summary>
    public async Task<SkybriefingLogin> LoginAsync(string user, string password,
        IProgress<string>? step = null, CancellationToken ct = default)
    {
        // Leftovers from a previous attempt are cleared: no stale element dump for DownloadAsync,
        // and no earlier login dump quoted in this attempt's messages.
        _dump = null;
        LoginDumpPaths = Array.Empty<string>();
        // A user name made of spaces is rejected, but only an empty password is; a password of
        // spaces is submitted.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password))
            return new SkybriefingLogin(false, "enter the Skybriefing user name and password");
        step?.Report("opening the browser…");
        HeadlessChromium chrome;
        try
        {
            // Starting the browser happens inside LoginAsync so a failure becomes a result with a
            // message. Cancellation is still rethrown.
            chrome = await BrowserAsync(ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new SkybriefingLogin(false, "the browser could not be started (" + Path.GetFileName(_exe) + "): " + ex.Message);
        }

        // Time-stamped step lines, built by LogLoginStep and saved in the JSON login dump.
        var timeline = new List<string>();

        try
        {
            step?.Report("opening the sign-in page…");
            await chrome.NavigateAsync(_loginUrl.ToString(), ct);
            // The ready state is the two fields of the form.
            var seen = await WaitForAsync(chrome, "!!document.querySelector('#_com_liferay_login_web_portlet_LoginPortlet_login') && !!document.querySelector('#_com_liferay_login_web_portlet_LoginPortlet_password')", TimeSpan.FromSeconds(40), ct);
            var urlBefore = await SafeEvalAsync(chrome, "location.href", ct);
            LogLoginStep("sign-in page at " + urlBefore + ", form " + (seen ? "found" : "NOT found"), timeline);
            if (!seen)
            {
                await DumpLoginAsync(chrome, urlBefore, "", "no form", timeline, ct);
                return new SkybriefingLogin(false, "the Skybriefing sign-in page did not show the login form in 40 s (landed on " + urlBefore + "); try again later or open the page in your browser" + LoginDumpHint);
            }

            // A cookie banner would cover the buttons for the rest of the session.
            await CloseCookieBannerAsync(chrome, ct);

            step?.Report("logging in…");
            // The flag lives in the page's window object, so any real reload of the form drops it.
            // LoginStateScript reports "reloaded" when the flag is missing.
            await chrome.EvaluateAsync("window.__dormetorLogin=1", ct);
            // Real typing (Input.insertText into the focused field): the page notices the
            // text, unlike a value set by script.
            var typed = await TypeAsync(chrome, UserFieldId, user, ct);
            // The password is typed only after the user name was typed successfully. Either
            // failure leads to the value-setter fallback, which fills both fields.
            if (typed)
                typed = await TypeAsync(chrome, PasswordFieldId, password, ct);
            if (!typed)
            {
                LogLoginStep("typing failed, falling back to the value setter", timeline);
                var set = await chrome.EvaluateStringAsync(SetValuesScript(user, password), ct);
                // The setter script returns "ok" or "no field". Anything other than "ok" dumps the
                // page and ends the login with that text in the message.
                if (set != "ok")
                {
                    await DumpLoginAsync(chrome, urlBefore, urlBefore, set, timeline, ct);
                    return new SkybriefingLogin(false, "the login form could not be filled (" + set + "); the sign-in page may have changed" + LoginDumpHint);
                }
            }

            LogLoginStep("credentials typed, Enter sent in the password field", timeline);
            // Real Return key events (CDP key events, trusted) so the form's own
            // handler gets its submit.
            await chrome.EvaluateAsync("(function(){var P=document.querySelector('#_com_liferay_login_web_portlet_LoginPortlet_password');if(P)P.focus();return 0;})()", ct);
            // A keyDown carrying text "\r" followed by a keyUp forms one full Return press.
            await chrome.SendAsync("Input.dispatchKeyEvent", new { type = "keyDown", key = "Enter", code = "Enter", windowsVirtualKeyCode = 13, text = "\r" }, true, ct);
            await chrome.SendAsync("Input.dispatchKeyEvent", new { type = "keyUp", key = "Enter", code = "Enter", windowsVirtualKeyCode = 13 }, true, ct);

            // The page's reaction (<see cref="LoginStateScript"/>): the form gone, a
            // message on the form, or the form shown again with no message at all (how a
            // wrong user name or password is answered).
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The starting value stands for "form still there, not reloaded, nothing refused". If
            // no poll is ever readable, the message below becomes "did not change in 45 s".
            var state = new LoginState(true, false, "", new List<LoginAlert>(), false, null, "", "loading");
            var clicked = false;
            var goneCount = 0;
            while (sw.Elapsed < _loginWait)
            {
                await Task.Delay(500, ct);
                var current = await ReadLoginStateAsync(chrome, ct);
                // Null means the page was navigating or the script's JSON could not be parsed. The
                // count is reset, so the two "form gone" readings must come from consecutive
                // readable polls.
                if (current is null)
                {
                    goneCount = 0;
                    continue;
                }

                state = current;
                // Complete + no form twice in a row (the doc can flash while it swaps).
                goneCount = !state.Form && state.Ready == "complete" ? goneCount + 1 : 0;
                // Success needs two consecutive "complete and no form" readings. For example,
                // readings at 4.0 s and 4.5 s give goneCount 2 and end the loop. A still-visible
                // form with a refusal also ends it.
                if (goneCount >= 2 || (state.Form && state.Refused != null))
                    break;
                // The fallback click happens at most once, only after 3 s, and only while the form
                // has not yet been reloaded.
                if (!clicked && !state.Reloaded && sw.Elapsed > TimeSpan.FromSeconds(3))
                {
                    // Enter not handled: the Sign In button is clicked instead.
                    clicked = true;
                    var via = await SafeEvalAsync(chrome, ClickSubmitScript, ct);
                    LogLoginStep("nothing happened after Enter; Sign In button clicked (" + via + ")", timeline);
                }

                // Stopping only after 8 s gives a message that shows a little after the reload
                // time to be picked up as a refusal by the check above.
                if (state.Reloaded && state.Form && sw.Elapsed > TimeSpan.FromSeconds(8))
                    break; // the form answered and still shows: no need to wait the full time
            }

            // The initial state has an empty Url, so when no poll was readable the address is
            // fetched once more here.
            var urlAfter = state.Url.Length > 0 ? state.Url : await SafeEvalAsync(chrome, "location.href", ct);
            LogLoginStep($"after {sw.Elapsed.TotalSeconds:F1} s: form {(state.Form ? "present" : "gone")}, reloaded {state.Reloaded}, url {urlAfter}, alerts {state.Alerts.Count}, error class {state.ErrorClass}", timeline);

            // Only the two-readings rule counts as success. A gone form without a complete
            // document falls through to the "kept loading" message below.
            if (goneCount >= 2)
            {
                _log.LogInformation("skybriefing: logged in, landed on {Url}", urlAfter);
                return new SkybriefingLogin(true, "logged in");
            }

            string message;
            if (!state.Form)
            {
                message = $"the sign-in page kept loading for {sw.Elapsed.TotalSeconds:F0} s after submitting the form (at {urlAfter})";
                await DumpLoginAsync(chrome, urlBefore, urlAfter, message, timeline, ct, state);
                return new SkybriefingLogin(false, message + LoginDumpHint);
            }

            // The checks run in a fixed order: cookie message, other refusal, silent reload,
            // timeout. A refusal found only through error classes has empty RefusedText, so no
            // quote is added.
            if (state.Refused == "cookies")
                message = "Skybriefing says the browser cookies are disabled (\"" + state.RefusedText + "\"); try again";
            else if (state.Refused != null)
                message = "Skybriefing refused the user name or password" + (state.RefusedText.Length > 0 ? " (\"" + Shorten(state.RefusedText, 120) + "\")" : "");
            else if (state.Reloaded)
                message = "Skybriefing showed the sign-in form again without a message (that is how it answers a wrong user name or password; check them)";
            else
                message = $"the sign-in page did not change in {_loginWait.TotalSeconds:F0} s after submitting the form";

            await DumpLoginAsync(chrome, urlBefore, urlAfter, message, timeline, ct, state);
            return new SkybriefingLogin(false, message + LoginDumpHint);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new SkybriefingLogin(false, "the login failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The first path is the HTML dump whenever any file was written, so its folder names the
    /// location of all of them.
    /// </summary>
    private string LoginDumpHint => LoginDumpPaths.Count == 0
        ? ""
        : $" (the sign-in page was saved as {string.Join(", ", LoginDumpPaths.Select(Path.GetFileName))} in {Path.GetDirectoryName(LoginDumpPaths[0])}: send them to the developer)";

    /// <summary>Focuses the field and lets Chrome type the text as real key events.</summary>
    private async Task<bool> TypeAsync(HeadlessChromium chrome, string fieldId, string text, CancellationToken ct)
    {
        // Focuses, selects and clears the field by script. The script answers "yes" only when the
        // field really became the active element, because Input.insertText writes into whatever
        // has focus.
        var focused = await SafeEvalAsync(chrome,
            "(function(){var e=document.querySelector('#" + fieldId + "');if(!e)return 'no';e.focus();e.select&&e.select();e.value='';return document.activeElement===e?'yes':'nofocus';})()", ct);
        if (focused != "yes")
            return false;
        await chrome.SendAsync("Input.insertText", new { text }, true, ct);
        // The text is embedded as a JSON string literal, so quotes or backslashes in a password
        // cannot break the script. An exact match confirms the typing reached the field.
        var typed = await chrome.EvaluateStringAsync(
            $"(function(){{var e=document.querySelector('#{fieldId}');return e&&e.value==={JsonSerializer.Serialize(text)}?'yes':'no';}})()", ct);
        return typed == "yes";
    }

    /// <summary>
    /// Calls the value setter from the HTMLInputElement prototype rather than assigning el.value,
    /// so a value property redefined on the element itself is bypassed. The bubbling input and
    /// change events then let the page's listeners see the new values.
    /// </summary>
    private static string SetValuesScript(string user, string password) =>
        "(function(u,p){var U=document.querySelector('#_com_liferay_login_web_portlet_LoginPortlet_login'),P=document.querySelector('#_com_liferay_login_web_portlet_LoginPortlet_password');if(!U||!P)return 'no field';var d=Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value');function set(el,v){d.set.call(el,v);el.dispatchEvent(new Event('input',{bubbles:true}));el.dispatchEvent(new Event('change',{bubbles:true}));}set(U,u);set(P,p);return 'ok';})("
            + JsonSerializer.Serialize(user) + "," + JsonSerializer.Serialize(password) + ")";

    /// <summary>A message on the sign-in page.</summary>
    private sealed record LoginAlert(string Selector, string Text, bool Visible);

    /// <summary>The page's reaction to the submit.</summary>
    private sealed record LoginState(bool Form, bool Reloaded, string Url, List<LoginAlert> Alerts, bool ErrorClass,
        string? Refused, string RefusedText, string Ready);

    /// <summary>
    /// Matched case-insensitively anywhere in an alert's text. "Login failed", for example, matches
    /// through "log.?in" as well as "failed". Words in several languages are listed so the sign-in
    /// page's other language versions are recognised too.
    /// </summary>
    private static readonly Regex AuthWords = new("authenticat|passwor|credential|sign.?in|log.?in|incorrect|invalid|failed|anmeld|kennwort|fehlgeschlagen|ung[uü]ltig|falsch|authentif|mot de passe|identifiant|[eé]chou|connexion|autenticazion|credenzial|fallit|errat|non valid|accesso", RegexOptions.IgnoreCase);

    /// <summary>
    /// Turns one LoginStateScript reading into a LoginState, or null when the page could not be
    /// evaluated or answered with invalid JSON. A missing property raises a different exception,
    /// which LoginAsync reports as "the login failed".
    /// </summary>
    private async Task<LoginState?> ReadLoginStateAsync(HeadlessChromium chrome, CancellationToken ct)
    {
        var raw = await SafeEvalAsync(chrome, LoginStateScript, ct);
        if (raw.Length == 0)
            return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var alerts = new List<LoginAlert>();
            foreach (var a in root.GetProperty("alerts").EnumerateArray())
                alerts.Add(new LoginAlert(a.GetProperty("selector").GetString() ?? "", a.GetProperty("text").GetString() ?? "", a.GetProperty("visible").GetBoolean()));
            var form = root.GetProperty("form").GetBoolean();
            var errorClass = root.GetProperty("errorClass").GetBoolean();
            // A visible auth/password/cookie message says the server refused.
            string? refused = null;
            var refusedText = "";
            // Only the first visible alert with a sign-in word counts. Hidden alerts and unrelated
            // messages are still listed in Alerts but do not make the login refused.
            var visible = alerts.FirstOrDefault(a => a.Visible && AuthWords.IsMatch(a.Text));
            if (visible != null)
            {
                // Refused is "cookies" when the alert mentions cookies, otherwise "alert". Error
                // classes on the form's fields count ("class") only when no such alert was found
                // and the form is still shown.
                refused = visible.Text.Contains("cookie", StringComparison.OrdinalIgnoreCase) ? "cookies" : "alert";
                refusedText = visible.Text;
            }
            else if (form && errorClass)
                refused = "class";
            return new LoginState(form, root.GetProperty("reloaded").GetBoolean(), root.GetProperty("url").GetString() ?? "", alerts, errorClass, refused, refusedText, root.GetProperty("ready").GetString() ?? "");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The sanitised page in one HTML and one JSON file plus a screenshot (field values are
    /// never dumped and the password field is cleared first), for whoever reads the log.
    /// </summary>
    private async Task DumpLoginAsync(HeadlessChromium chrome, string urlBefore, string urlAfter,
        string outcome, List<string> timeline, CancellationToken ct, LoginState? state = null)
    {
        // Without a dump folder nothing is written and LoginDumpPaths stays empty, so
        // LoginDumpHint adds nothing to the messages.
        if (_dumpFolder is null)
            return;
        var paths = new List<string>();
        try
        {
            Directory.CreateDirectory(_dumpFolder);
            // Reads the cloned, cleaned document: the live page keeps its values until the
            // password is cleared further down.
            var html = await SafeEvalAsync(chrome, SanitizedHtmlScript, ct);
            var htmlPath = Path.Combine(_dumpFolder, LoginDumpHtmlName);
            File.WriteAllText(htmlPath, html);
            paths.Add(htmlPath);
            // Lists every form on the page with its action cut to 200 characters, the ids, types
            // and classes of its inputs, and the texts of its buttons. Input values are left out.
            var forms = await SafeEvalAsync(chrome,
                "JSON.stringify(Array.from(document.querySelectorAll('form')).map(function(f){return {id:f.id,action:(f.getAttribute('action')||'').slice(0,200),inputs:Array.from(f.querySelectorAll('input')).map(function(i){return {id:i.id,type:i.type,cls:i.className};}),buttons:Array.from(f.querySelectorAll('button,input[type=submit]')).map(function(b){return {type:b.type,text:(b.innerText||b.value||'').trim(),cls:b.className};})};}))", ct);
            var dump = new
            {
                time = DateTime.UtcNow, browser = _exe, outcome, urlBefore, urlAfter,
                title = await SafeEvalAsync(chrome, "document.title", ct),
                form = state?.Form, reloaded = state?.Reloaded, errorClass = state?.ErrorClass, refused = state?.Refused,
                alerts = state?.Alerts.Select(a => new { a.Selector, a.Text, a.Visible }),
                formsOnPage = forms.Length > 0 ? JsonSerializer.Deserialize<JsonElement>(forms) : default,
                timeline,
            };
            var jsonPath = Path.Combine(_dumpFolder, LoginDumpJsonName);
            File.WriteAllText(jsonPath, JsonSerializer.Serialize(dump, EvfrUiDump.JsonOptions));
            paths.Add(jsonPath);
            // The password field is emptied before the screenshot.
            await SafeEvalAsync(chrome, "(function(){var P=document.querySelector('#_com_liferay_login_web_portlet_LoginPortlet_password');if(P)P.value='';return '';})()", ct);
            // The screenshot's base64 data is decoded to bytes and written as the PNG file.
            var shot = await chrome.SendAsync("Page.captureScreenshot", new { format = "png" }, true, ct);
            var png = Path.Combine(_dumpFolder, LoginDumpPngName);
            File.WriteAllBytes(png, Convert.FromBase64String(shot.GetProperty("data").GetString() ?? ""));
            paths.Add(png);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "skybriefing: the sign-in dump was not written");
        }
        // Assigned even when a step above failed, so the files written before the failure are
        // still named in LoginDumpHint.
        LoginDumpPaths = paths;
    }

    /// <summary>
    /// Prefers clicking the form's submit button, then requestSubmit, which fires the form's submit
    /// event, and only then the plain submit(). The returned word is written into the timeline.
    /// </summary>
    private const string ClickSubmitScript =
        "(function(){var P=document.querySelector('#_com_liferay_login_web_portlet_LoginPortlet_password');var f=P&&P.form;if(!f)return 'no form';var b=f.querySelector('button[type=submit],input[type=submit]');if(b){b.click();return 'button';}if(f.requestSubmit){f.requestSubmit();return 'requestSubmit';}f.submit();return 'submit';})()";

    /// <summary>
    /// Returns JSON with: form (password field present), reloaded (flag missing), url, ready
    /// (document.readyState), alerts from the listed selectors with text collapsed and cut to 300
    /// characters, and errorClass when either field or its group carries error markers. An element
    /// matched by several selectors is listed once per selector.
    /// </summary>
    private const string LoginStateScript =
        "(function(){function vis(e){var r=e.getBoundingClientRect();var cs=getComputedStyle(e);return r.width>0&&r.height>0&&cs.display!=='none'&&cs.visibility!=='hidden'&&cs.opacity!=='0';}"
        + "var P=document.querySelector('#_com_liferay_login_web_portlet_LoginPortlet_password');var U=document.querySelector('#_com_liferay_login_web_portlet_LoginPortlet_login');"
        + "var sels=['.alert-danger','.alert-error','.alert-warning','.portlet-msg-error','.lfr-alert-container .alert','[role=alert]','.form-feedback-item','.has-error','.is-invalid'];"
        + "var alerts=[];sels.forEach(function(s){document.querySelectorAll(s).forEach(function(e){var t=(e.innerText||e.textContent||'').replace(/\\s+/g,' ').trim();if(!t)return;alerts.push({selector:s,text:t.slice(0,300),visible:vis(e)});});});"
        + "function bad(e){if(!e)return false;var g=e.closest('.form-group,.field-wrapper,.input-container')||e.parentElement;return e.classList.contains('is-invalid')||e.classList.contains('has-error')||!!(g&&(g.classList.contains('has-error')||g.classList.contains('has-danger')||g.querySelector('.form-feedback-item')));}"
        + "return JSON.stringify({form:!!P,reloaded:!window.__dormetorLogin,url:location.href,ready:document.readyState,alerts:alerts,errorClass:bad(P)||bad(U)});})()";

    /// <summary>
    /// Works on a clone of the document. Input and textarea values are dropped from the copy, and
    /// scripts mentioning password or login are blanked; the live page is left as it is.
    /// </summary>
    private const string SanitizedHtmlScript =
        "(function(){var c=document.documentElement.cloneNode(true);c.querySelectorAll('input,textarea').forEach(function(i){i.removeAttribute('value');try{i.value='';}catch(e){}});c.querySelectorAll('script').forEach(function(s){if(/password|login/i.test(s.textContent||''))s.textContent='/* removed */';});return c.outerHTML;})()";

    /// <summary>
    /// Whether the Vaadin application is on the page: the root element, whether a loading
    /// indicator shows, the sign-in form, the length of the application's text.
    /// </summary>
    private const string VaadinStateScript =
        "(function(){function vis(el){if(!el)return false;var r=el.getBoundingClientRect();var cs=getComputedStyle(el);return r.width>0&&r.height>0&&cs.display!=='none'&&cs.visibility!=='hidden'&&cs.opacity!=='0';}"
        + "var app=document.querySelector('.v-app');var li=Array.prototype.some.call(document.querySelectorAll('.v-loading-indicator,.v-app-loading'),vis);"
        + "var text=app?(app.innerText||''):'';"
        + "var lf=!!document.querySelector('#_com_liferay_login_web_portlet_LoginPortlet_password');"
        + "return JSON.stringify({app:!!app,loading:li,loginForm:lf,textLength:text.length,url:location.href});})()";

    /// <summary>
    /// Closes a cookie notice that covers the buttons: the first visible accept or close
    /// button of the known banners (OneTrust consent buttons included) is clicked.
    /// </summary>
    private const string CookieBannerScript =
        "(function(){var sels=['.cookie-banner__button','.cookie-banner__close','#onetrust-accept-btn-handler','.cc-btn.cc-dismiss','.cc-dismiss','.cc-allow'"
        + ",'#cookieBannerAccept','#cookie-accept','#cookieBannerClose','.cookie-consent button','.cookie-banner button','.cookie-notice button','[class*=\"cookie\" i] button','[id*=\"cookie\" i] button','button[aria-label*=\"accept\" i]','button[aria-label*=\"close\" i][class*=\"cookie\" i]'];"
        + "function vis(el){var r=el.getBoundingClientRect();var cs=getComputedStyle(el);return r.width>0&&r.height>0&&cs.display!=='none'&&cs.visibility!=='hidden';}"
        + "for(var i=0;i<sels.length;i++){var list=document.querySelectorAll(sels[i]);for(var j=0;j<list.length;j++){if(vis(list[j])){list[j].click();return sels[i];}}}return '';})()";

    /// <summary>
    /// The dump of the page: one element record for every button, link, tree row and
    /// label with its visible text, its path in the DOM and its classes.
    /// </summary>
    private const string DumpScript =
        "(function(){var root=document.querySelector('.v-app')||document.body;"
        + "var sel='.v-button,a,button,[role=button],.v-link,.v-nativebutton,.v-menubar-menuitem,.v-grid-row,.v-table-row,.v-tabsheet-tabitem,.v-label,.v-caption,.v-panel-caption,h1,h2,h3,h4,h5,td,th,li,.v-grid-cell';"
        + "function path(el){var p=[];while(el&&el!==document.body){var par=el.parentElement;if(!par)break;p.unshift(Array.prototype.indexOf.call(par.children,el));el=par;}return p.join('/');}"
        + "function vis(el){var r=el.getBoundingClientRect();var cs=getComputedStyle(el);return r.width>0&&r.height>0&&cs.display!=='none'&&cs.visibility!=='hidden';}"
        + "var out=[];var i=0;var list=root.querySelectorAll(sel);"
        + "for(var k=0;k<list.length;k++){var el=list[k];var text=(el.innerText||el.textContent||'').replace(/\\s+/g,' ').trim();var href=el.getAttribute('href');var title=el.getAttribute('title')||el.getAttribute('aria-label');if(!text&&!href&&!title)continue;"
        + "out.push({order:i++,path:path(el),tag:el.tagName.toLowerCase(),classes:(typeof el.className==='string')?el.className:'',text:text.slice(0,300),title:title||null,href:href||null,visible:vis(el)});}"
        + "return JSON.stringify({url:location.href,title:document.title,text:(root.innerText||'').slice(0,20000),elements:out});})()";

    /// <summary>Opens the manual page, reads every tab and parses the sets it lists.</summary>
    public async Task<EvfrListingResult> ListAsync(DateOnly? today=null, IProgress<string>? step=null, CancellationToken ct=default)
    {
        // No login happens here; the manual page is only readable when an earlier LoginAsync in
        // this client left the session cookies in the browser.
        var chrome=await BrowserAsync(ct);
        step?.Report("loading the manual page (this can take a minute)…");
        await chrome.NavigateAsync(_listingUrl.ToString(), ct);
        // Waits until the application's text has stopped changing. The last state is used to
        // explain a failure.
        var (ready,lastState)=await WaitVaadinAsync(chrome,step,ct);
        // The banner is closed before the not-ready dump as well, so the dump shows the page
        // without it.
        await CloseCookieBannerAsync(chrome,ct);
        if(!ready)
        {
            await DumpAsync(chrome,null,ct);
            // The reason is chosen in a fixed order: a still-visible loading indicator, the
            // sign-in form, no application root at all, and otherwise text that never stayed the
            // same for a second.
            var why=lastState.Loading?$"the page did not finish loading in {_renderWait.TotalSeconds:F0} s: try again":lastState.LoginForm?"the eVFR manual page shows the sign-in form again (the session was not kept, or the account has no access to the eVFR Manual)":!lastState.App?$"the eVFR manual page did not show its application in {_renderWait.TotalSeconds:F0} s (landed on {lastState.Url}): try again":$"the eVFR manual page kept changing for {_renderWait.TotalSeconds:F0} s: try again";
            return new EvfrListingResult(Array.Empty<EvfrSet>(),Array.Empty<EvfrFile>(),why+DumpHint);
        }

        step?.Report("reading the page…");
        var elements=new List<EvfrUiElement>();
        // First look at the page as it landed.
        var first=await CaptureAsync(chrome,null,ct);
        // Tabs are the captured elements EvfrUiListing.IsTab accepts and that have text. Tabs
        // without text cannot be located again by ClickAsync's text fallback.
        var tabs=first.Elements.Where(EvfrUiListing.IsTab).Where(t=>t.Text.Length>0).ToList();
        // Without tabs, the first capture is the whole listing. With tabs, the first capture is
        // only used for the URL, title and text of the dump, and every tab is captured again after
        // it is clicked.
        if(tabs.Count==0)
        {
            elements.AddRange(first.Elements);
        }
        else
        {
            _log.LogInformation("skybriefing: {N} tabs: {Tabs}",tabs.Count,string.Join(" | ",tabs.Select(t=>t.Text)));
            foreach(var tab in tabs)
            {
                ct.ThrowIfCancellationRequested();
                step?.Report("reading tab \""+Shorten(tab.Text,40)+"\"…");
                await ClickAsync(chrome,tab.Path,tab.Text,ct);
                // Each tab gets up to 15 s to settle; SettleAsync returns without an error when
                // the time runs out, so the capture is taken anyway.
                await SettleAsync(chrome,TimeSpan.FromSeconds(15),ct);
                var view=await CaptureAsync(chrome,tab.Text,ct);
                elements.AddRange(view.Elements);
            }
        }
        // Order is renumbered across the joined captures, so it stays unique and follows the tab
        // order.
        var dump=new EvfrUiDump(first.Url,first.Title,DateTime.UtcNow,first.Text,tabs.Select(t=>t.Text).ToList(),
            elements.Select((e,i)=>e with { Order=i }).ToList());
        // Kept for DownloadAsync, which clicks a file's tab again before clicking the file.
        _dump=dump;
        // The dump is written on success too, so UiDumpPath and DumpHint are set after every run
        // that has a dump folder.
        await DumpAsync(chrome,dump,ct);

        var result=EvfrUiListing.Parse(dump,today);
        _log.LogInformation("skybriefing: {Elements} elements, {Files} items in {Sets} sets{Problem}",
            dump.Elements.Count,result.Files.Count,result.Sets.Count,result.Problem is null?"":": "+result.Problem);
        foreach(var set in result.Sets)
            _log.LogInformation("skybriefing: set {Label}: {Names}",set.Label,string.Join(", ",set.Files.Take(8).Select(f=>f.Text))+(set.Files.Count>8?", …":""));
        // The dump hint is added only when the parse failed; a successful listing returns its
        // result unchanged.
        if(!result.Ok)
            result=result with { Problem=(result.Problem??"nothing found")+DumpHint };
        return result;
    }

    /// <summary>
    /// Polls every 500 ms for up to _renderWait. The page counts as ready once the application root
    /// is present, no loading indicator is visible, its text is not empty, and the text length has
    /// stayed the same for at least a second. For example, lengths 1200 at 3.0 s and 1450 at 3.5,
    /// 4.0 and 4.5 s give ready at 4.5 s.
    /// </summary>
    private async Task<(bool Ready,VaadinState State)> WaitVaadinAsync(HeadlessChromium chrome,IProgress<string>? step,CancellationToken ct)
    {
        var sw=System.Diagnostics.Stopwatch.StartNew();
        var last=new VaadinState(false,false,false,0,"");
        long stableSince=-1;
        var lastLen=-1;
        var lastReport=-1;
        while(sw.Elapsed<_renderWait)
        {
            await Task.Delay(500,ct);
            var raw=await SafeEvalAsync(chrome,VaadinStateScript,ct);
            // An empty or unparsable reading keeps the previous state rather than resetting it.
            if(raw.Length>0) { try { last=JsonSerializer.Deserialize<VaadinState>(raw,new JsonSerializerOptions{PropertyNameCaseInsensitive=true})??last; } catch(JsonException) { } }
            var secs=(int)sw.Elapsed.TotalSeconds;
            // Progress is reported at most once per whole elapsed second, not on every poll.
            if(secs!=lastReport) { lastReport=secs; step?.Report($"loading the manual page (this can take a minute)… {secs} s"); }
            if(last.App&&!last.Loading&&last.TextLength>0)
            {
                if(last.TextLength!=lastLen) { lastLen=last.TextLength; stableSince=sw.ElapsedMilliseconds; }
                else if(sw.ElapsedMilliseconds-stableSince>=1000) return (true,last);
            }
            else { lastLen=-1; stableSince=-1; }
        }
        return (false,last);
    }

    /// <summary>Waits 300 ms between checks, until the page has not changed for a second.</summary>
    private async Task SettleAsync(HeadlessChromium chrome,TimeSpan max,CancellationToken ct)
    {
        // Like WaitVaadinAsync, but with 300 ms polls, no requirement for the application root,
        // and no result. A null reading or a visible loading indicator restarts the stability
        // count, and at max the method simply returns.
        var sw=System.Diagnostics.Stopwatch.StartNew();
        var lastLen=-1;
        long stableSince=0;
        while(sw.Elapsed<max)
        {
            await Task.Delay(300,ct);
            var raw=await SafeEvalAsync(chrome,VaadinStateScript,ct);
            VaadinState? st=null;
            try { st=raw.Length>0?JsonSerializer.Deserialize<VaadinState>(raw,new JsonSerializerOptions{PropertyNameCaseInsensitive=true}):null; } catch(JsonException) { }
            if(st is null||st.Loading) { lastLen=-1; continue; }
            if(st.TextLength!=lastLen) { lastLen=st.TextLength; stableSince=sw.ElapsedMilliseconds; }
            else if(sw.ElapsedMilliseconds-stableSince>=1000) return;
        }
    }

    /// <summary>
    /// The script returns the selector it clicked, or an empty string. After a click, a 300 ms
    /// pause lets the banner close before the next step.
    /// </summary>
    private async Task CloseCookieBannerAsync(HeadlessChromium chrome,CancellationToken ct)
    {
        var raw=await SafeEvalAsync(chrome,CookieBannerScript,ct);
        if(raw.Length>0) { _log.LogInformation("skybriefing: cookie banner closed via {Selector}",raw); await Task.Delay(300,ct); }
    }

    /// <summary>
    /// Uses the throwing evaluation, so a page that cannot be evaluated fails the caller. The
    /// script returns no tab list, so Tabs falls back to empty. Every element is tagged with the
    /// tab it was captured under, or null for the first view.
    /// </summary>
    private async Task<EvfrUiDump> CaptureAsync(HeadlessChromium chrome,string? tab,CancellationToken ct)
    {
        var raw=await chrome.EvaluateStringAsync(DumpScript,ct);
        var dump=JsonSerializer.Deserialize<EvfrUiDump>(raw,EvfrUiDump.JsonOptions)??new EvfrUiDump("","",DateTime.UtcNow,"",Array.Empty<string>(),Array.Empty<EvfrUiElement>());
        return dump with { Tabs=dump.Tabs??Array.Empty<string>(), Elements=dump.Elements.Select(e=>e with { Tab=tab }).ToList() };
    }

    /// <summary>Writes the page HTML and the element dump next to the other dumps: the only way to find out what to read when nothing was found.</summary>
    private async Task DumpAsync(HeadlessChromium chrome,EvfrUiDump? dump,CancellationToken ct)
    {
        // Both paths are reset first, so after this call they name only files written by this
        // call. The HTML is written before the JSON, so a failure in between leaves HtmlDumpPath
        // set and UiDumpPath null.
        UiDumpPath=HtmlDumpPath=null;
        if(_dumpFolder is null)
            return;
        try
        {
            Directory.CreateDirectory(_dumpFolder);
            var html=await SafeEvalAsync(chrome,"document.documentElement.outerHTML",ct);
            var htmlPath=Path.Combine(_dumpFolder,HtmlDumpName);
            File.WriteAllText(htmlPath,html);
            HtmlDumpPath=htmlPath;
            // ListAsync passes null when the page never became ready; a fresh capture is taken for
            // the JSON then.
            dump??=await CaptureAsync(chrome,null,ct);
            var jsonPath=Path.Combine(_dumpFolder,UiDumpName);
            File.WriteAllText(jsonPath,dump.ToJson());
            UiDumpPath=jsonPath;
        }
        catch(Exception ex)
        {
            _log.LogWarning(ex,"skybriefing: the page dump was not written");
        }
    }

    /// <summary>
    /// Paths are child indexes from document.body: "3/0/2" means
    /// body.children[3].children[0].children[2]. If the element at the path still has the expected
    /// text (or no text is expected), the same path is returned. Otherwise the first clickable
    /// element with exactly that text is used, so a re-rendered page still gets its click. An empty
    /// result means not found.
    /// </summary>
    private static string LocateScript(string path,string text) =>
        "(function(p,t){function at(p){try{return p.split('/').reduce(function(e,i){return e&&e.children[+i];},document.body);}catch(e){return null;}}"
        + "function txt(el){return (el.innerText||el.textContent||'').replace(/\\s+/g,' ').trim();}"
        + "function path(el){var q=[];while(el&&el!==document.body){var par=el.parentElement;if(!par)break;q.unshift(Array.prototype.indexOf.call(par.children,el));el=par;}return q.join('/');}"
        + "var el=at(p);if(el&&(!t||txt(el)===t))return p;"
        + "var list=document.querySelectorAll('.v-button,a,button,[role=button],.v-link,.v-nativebutton,.v-tabsheet-tabitem');"
        + "for(var i=0;i<list.length;i++){if(txt(list[i])===t)return path(list[i]);}return '';})("
        + JsonSerializer.Serialize(path) + "," + JsonSerializer.Serialize(text) + ")";

    /// <summary>
    /// Scrolls the element to the middle of the window first, then returns the centre point and
    /// size of its box in window coordinates, or an empty string when the path no longer resolves.
    /// </summary>
    private static string RectScript(string path) =>
        "(function(p){var el=p.split('/').reduce(function(e,i){return e&&e.children[+i];},document.body);if(!el)return '';"
        + "el.scrollIntoView({block:'center',inline:'center'});var r=el.getBoundingClientRect();"
        + "return JSON.stringify({x:r.left+r.width/2,y:r.top+r.height/2,w:r.width,h:r.height});})("
        + JsonSerializer.Serialize(path) + ")";

    private async Task ClickAsync(HeadlessChromium chrome,string path,string text,CancellationToken ct)
    {
        // The path is checked again right before clicking, because the page may have re-rendered
        // since the dump was taken.
        var located=await chrome.EvaluateStringAsync(LocateScript(path,text),ct);
        if(located.Length==0) throw new InvalidOperationException("the button \""+Shorten(text,40)+"\" is no longer on the page");
        var raw=await chrome.EvaluateStringAsync(RectScript(located),ct);
        double x=0,y=0,w=0,h=0;
        if(raw.Length>0) { using var j=JsonDocument.Parse(raw); x=j.RootElement.GetProperty("x").GetDouble(); y=j.RootElement.GetProperty("y").GetDouble(); w=j.RootElement.GetProperty("w").GetDouble(); h=j.RootElement.GetProperty("h").GetDouble(); }
        // Real mouse events are sent only when the element has a size and its centre lies inside
        // the window. A zero-size element or a centre such as (700, 1200) with Height 1000 gets a
        // script click instead.
        if(w>0&&h>0&&x>=0&&y>=0&&x<=Width&&y<=Height)
        {
            await chrome.SendAsync("Input.dispatchMouseEvent",new { type="mouseMoved", x, y },true,ct);
            await chrome.SendAsync("Input.dispatchMouseEvent",new { type="mousePressed", x, y, button="left", clickCount=1 },true,ct);
            await chrome.SendAsync("Input.dispatchMouseEvent",new { type="mouseReleased", x, y, button="left", clickCount=1 },true,ct);
            return;
        }
        await chrome.EvaluateAsync("(function(p){var el=p.split('/').reduce(function(e,i){return e&&e.children[+i];},document.body);if(el)el.click();return 0;})("+JsonSerializer.Serialize(located)+")",ct);
    }

    /// <summary>
    /// The downloads of a set. With an edition package the menu tree is read first and its
    /// PDFs downloaded (<see cref="DownloadTreeAsync"/>); without a usable tree the package is
    /// crawled for its archive or its loose PDF links. Every file is downloaded by the
    /// browser into a temporary folder and placed in its ICAO folder; an archive is unpacked.
    /// </summary>
    public async Task<EvfrDownloadReport> DownloadAsync(EvfrSet set,string targetFolder,Func<string,string> nameForIcao,
        IProgress<EvfrProgress>? progress=null,CancellationToken ct=default)
    {
        // These counters feed the final note and the report. Downloaded counts every file that
        // arrived as PDF or ZIP; placed counts every PDF written into an ICAO folder, including
        // each unpacked from an archive.
        var chrome=await BrowserAsync(ct);
        var lines=new List<string>();
        var errors=new List<string>();
        var downloaded=0;
        var placed=0;
        var skipped=0;
        var bytes=0L;
        Directory.CreateDirectory(targetFolder);
        // Downloads go to a hidden subfolder of the target. The outer finally empties it and
        // removes it when it is empty.
        var temp=Path.Combine(targetFolder,".download");
        Directory.CreateDirectory(temp);

        // Only non-empty lines are stored and logged; an empty line is a progress-only update. The
        // total is read from set when the function is called, so it reflects the set replaced
        // below.
        void ReportFile(int i, string name, long got, long? total, string line)
        {
            if (line.Length > 0)
            {
                lines.Add(line);
                _log.LogInformation("skybriefing: {Line}", line);
            }
            progress?.Report(new EvfrProgress(i, set.Files.Count, name, got, total, line));
        }

        try
        {
            // With allowAndName, the browser saves each download under its guid and reports it
            // through the download events that OnEvent handles.
            if (_downloadDir != temp)
            {
                await chrome.SendAsync("Browser.setDownloadBehavior", new { behavior = "allowAndName", downloadPath = temp, eventsEnabled = true }, false, ct);
                _downloadDir = temp;
            }

            if (set.PackageUrl is not null)
            {
                // The menu tree first: every PDF in it is an AERODROMES document.
                var walk = await WalkTreeAsync(chrome, set, lines, progress, ct);
                // A usable tree ends the method here. The outer finally still runs and cleans the
                // temporary folder after DownloadTreeAsync's own cleanup.
                if (walk.Items.Count > 0)
                    return await DownloadTreeAsync(chrome, walk, targetFolder, nameForIcao, lines, progress, temp, ct);

                var crawl = await CrawlPackageAsync(chrome, set, lines, progress, ct);

                // The archive of the package's own folder first, else any archive.
                var bundle =
                    crawl.Zips.FirstOrDefault(z => z.Url.StartsWith(crawl.Prefix, StringComparison.OrdinalIgnoreCase) && EvfrPackage.IsZip(z.Url)) ??
                    crawl.Zips.FirstOrDefault(z => EvfrPackage.IsZip(z.Url)) ??
                    crawl.Zips.FirstOrDefault();
                if (bundle is not null)
                {
                    var bundleName = EvfrPackage.FileNameOf(bundle.Url);
                    // The name is forced to .zip so the archive is recognised by its extension
                    // once downloaded.
                    if (!bundleName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        bundleName = Path.ChangeExtension(bundleName, ".zip");
                    // PDFs of the whole manual are only mentioned in the report; the archive
                    // replaces every loose PDF link.
                    var whole = crawl.Pdfs.Where(u => EvfrPackage.IsWholeManualPdf(u, "")).Select(EvfrPackage.FileNameOf).ToList();
                    ReportFile(0, "", 0, null, $"whole-manual archive found: {bundleName} (\"{bundle.Text}\"); it holds the per-aerodrome PDFs" + (whole.Count > 0 ? "; whole-manual PDF skipped: " + string.Join(", ", whole) : "") + (crawl.Pdfs.Count > whole.Count ? $"; {crawl.Pdfs.Count - whole.Count} loose PDF links left aside" : ""));
                    // The set is narrowed to this single archive, so the loop below downloads only
                    // that link.
                    set = set with { Files = new[] { new EvfrFile(bundle.Url, bundleName, bundle.Text.Length > 0 ? bundle.Text : bundleName, set.Label, set.Date, true) } };
                }
                else
                {
                    var loose = new List<EvfrFile>();
                    foreach (var u in crawl.Pdfs)
                    {
                        // The link's text from the crawled pages serves as the label and also
                        // helps IsWholeManualPdf recognise the whole-manual PDF.
                        var p = crawl.Pages.SelectMany(x => x.Links).FirstOrDefault(l => l.Url == u);
                        var fileName = EvfrPackage.FileNameOf(u);
                        if (EvfrPackage.IsWholeManualPdf(u, p?.Text ?? ""))
                        {
                            ReportFile(0, "", 0, null, "whole-manual PDF skipped: " + fileName + " (no per-aerodrome documents in it)");
                            continue;
                        }

                        loose.Add(new EvfrFile(u, fileName, p?.Text.Length > 0 ? p.Text : fileName, set.Label, set.Date, false));
                    }

                    // Neither an archive nor any per-aerodrome PDF: the method returns an all-zero
                    // report with the summary as its only error, and the finally still removes the
                    // temporary folder.
                    if (loose.Count == 0)
                    {
                        var summary = $"the edition package was crawled: {crawl.Pages.Count} page" + (crawl.Pages.Count == 1 ? "" : "s")
                            + ", no archive and no aerodrome PDF links" + (crawl.Truncated ? " (crawl limit reached)" : "")
                            + "; send " + PackageDumpName + (PackageDumpPath is null ? "" : " from " + Path.GetDirectoryName(PackageDumpPath));
                        errors.Add(summary);
                        ReportFile(0, "", 0, null, summary);
                        return new EvfrDownloadReport(0, 0, 0, 0, errors, lines);
                    }

                    set = set with { Files = loose };
                }
            }

            // The tab opened last. Files in a row from the same tab do not click the tab again.
            string? currentTab = null;
            for (var index = 0; index < set.Files.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                var file = set.Files[index];
                var label = file.Text.Length > 0 ? file.Text : file.FileName;
                string? tempFile = null;
                try
                {
                    try
                    {
                        // The file's tab is opened first when the listing had tabs.
                        if (file.Tab is not null && file.Tab != currentTab)
                        {
                            // The tab element comes from the last ListAsync dump. When it is
                            // missing, currentTab is still updated so the lookup is not repeated
                            // for every file of that tab.
                            var tabElement = _dump?.Elements.FirstOrDefault(e => EvfrUiListing.IsTab(e) && e.Text == file.Tab);
                            if (tabElement is not null)
                            {
                                await ClickAsync(chrome, tabElement.Path, tabElement.Text, ct);
                                await SettleAsync(chrome, TimeSpan.FromSeconds(15), ct);
                            }
                            currentTab = file.Tab;
                        }

                        ReportFile(index + 1, label, 0, null, "clicking \"" + label + "\"");
                        // The new item becomes the fallback owner before the click, so a download
                        // event that arrives quickly after it is not lost.
                        var item = new Download();
                        lock (_gate)
                            _download = item;
                        // A dumped element is clicked. A file that only has a link is saved from
                        // the page by script. A file with neither fails as "nothing to click".
                        if (file.Selector is not null)
                            await ClickAsync(chrome, file.Selector, file.Text, ct);
                        else if (file.Url.Length > 0)
                            await chrome.EvaluateAsync(SaveUrlScript(file.Url), ct);
                        else
                            throw new InvalidOperationException("nothing to click");

                        var begun = await WaitDownloadBeginAsync(chrome, item, ct);
                        // The browser's suggested name is used only when it ends in .pdf or .zip;
                        // otherwise the listing's name is used. SafeFileName then cuts folders and
                        // invalid characters. A suggested "view.htm", for example, gives way to
                        // file.FileName.
                        var name = SafeFileName(begun.Name.Length > 0 && (begun.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || begun.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) ? begun.Name : file.FileName);
                        ReportFile(index + 1, name, 0, null, "downloading " + name);

                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        // Every 500 ms without completion sends a progress update. A total of 0 is
                        // reported as unknown, and the timeout counts from the start of the
                        // download, not from the click.
                        while (await Task.WhenAny(item.Done.Task, Task.Delay(500, ct)) != item.Done.Task)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (sw.Elapsed > DownloadTimeout)
                                throw new InvalidOperationException($"the download did not complete in {DownloadTimeout.TotalMinutes:F0} min");
                            ReportFile(index + 1, name, item.Received, item.Total > 0 ? item.Total : null, "");
                        }

                        // A cancelled download fails this file with "the browser canceled the
                        // download"; the loop continues with the next file.
                        var state = await item.Done.Task;
                        if (state != "completed")
                            throw new InvalidOperationException("the browser " + state + " the download");
                        // The download behaviour names the file by its guid.
                        tempFile = Path.Combine(temp, begun.Guid);
                        if (!File.Exists(tempFile))
                        {
                            // When no file is named by the guid, the suggested name is tried as a
                            // second location before the file counts as missing.
                            var written = Path.Combine(temp, begun.Name);
                            if (begun.Name.Length > 0 && File.Exists(written))
                                tempFile = written;
                            else
                                throw new InvalidOperationException("the downloaded file is not in the download folder");
                        }

                        var size = new FileInfo(tempFile).Length;
                        // The first bytes decide what arrived. An HTML page, such as the sign-in
                        // page after the session ended, fails the file before anything is counted
                        // or placed.
                        var kind = SniffKind(tempFile);
                        if (kind is null)
                            throw new InvalidOperationException("the site answered with a web page instead of the file (the session may have expired or the account has no access to this document)");
                        downloaded++;
                        bytes += size;
                        if (kind == "zip")
                        {
                            ReportFile(index + 1, name, size, size, name + ": " + Mb(size) + ", unpacking");
                            // An archive is unpacked into the ICAO folders. Its PDFs count as
                            // placed, and PDFs without an aerodrome name count as skipped.
                            var (done, notNamed, folders) = PlaceZip(tempFile, targetFolder, nameForIcao, lines);
                            placed += done;
                            skipped += notNamed;
                            ReportFile(index + 1, name, size, size, $"{name}: {done} PDF{(done == 1 ? "" : "s")} placed for {folders} aerodrome{(folders == 1 ? "" : "s")}, {notNamed} skipped");
                        }
                        else
                        {
                            // The file sniffed as PDF, so a name without the .pdf extension gets
                            // one before EvfrFiles.Place decides its folder.
                            var dest = EvfrFiles.Place(name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? name : Path.ChangeExtension(name, ".pdf"), targetFolder, nameForIcao);
                            if (dest is null)
                            {
                                // The name is not an aerodrome document: nothing is written in the folder.
                                skipped++;
                                ReportFile(index + 1, name, size, size, name + ": " + Mb(size) + ", not an aerodrome document name, skipped");
                            }
                            else
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                                // The move replaces an older copy in the ICAO folder. Afterwards
                                // tempFile no longer exists, so the finally has nothing to delete.
                                File.Move(tempFile, dest, overwrite: true);
                                placed++;
                                ReportFile(index + 1, name, size, size, $"{name}: {Mb(size)} → {Path.GetRelativePath(targetFolder, dest)}");
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // A failure is recorded for this file alone, and the loop carries on; only
                        // cancellation leaves the loop.
                        errors.Add(label + ": " + ex.Message);
                        ReportFile(index + 1, label, 0, null, label + ": FAILED, " + ex.Message);
                        _log.LogWarning(ex, "skybriefing: {Item} failed", label);
                    }
                }
                finally
                {
                    // The current item is cleared so events that arrive late for a finished file
                    // are not credited to it.
                    lock (_gate)
                        _download = null;
                    try
                    {
                        if (tempFile is not null && File.Exists(tempFile))
                            File.Delete(tempFile);
                    }
                    catch { /* Chrome may still hold the file: the next start wipes the folder */ }
                    // Called with CancellationToken.None so the tabs opened by this file are
                    // closed even when the batch is being cancelled.
                    await ClosePopupsAsync(CancellationToken.None);
                }
            }
        }
        finally
        {
            // Files that could not be deleted inside the loop are tried again here; the folder is
            // removed only when nothing is left in it.
            try { foreach (var f in Directory.EnumerateFiles(temp)) File.Delete(f); } catch { }
            try { if (Directory.Exists(temp) && !Directory.EnumerateFileSystemEntries(temp).Any()) Directory.Delete(temp); } catch { }
        }

        var note = $"done: {downloaded} file{(downloaded == 1 ? "" : "s")} ({Mb(bytes)}), {placed} PDF{(placed == 1 ? "" : "s")} in {targetFolder}" + (skipped > 0 ? $", {skipped} skipped" : "") + (errors.Count > 0 ? $", {errors.Count} error{(errors.Count == 1 ? "" : "s")}" : "");
        // The closing report uses the file count as its position, so a progress bar ends full.
        ReportFile(set.Files.Count, "", bytes, bytes, note);
        return new EvfrDownloadReport(downloaded,placed,skipped,bytes,errors,lines);
    }

    /// <summary>
    /// Waits for the download of a click to begin. When the click opened a tab that shows
    /// a document instead, the document is saved from the page.
    /// </summary>
    private async Task<(string Guid, string Name)> WaitDownloadBeginAsync(HeadlessChromium chrome, Download d, CancellationToken ct)
    {
        // Polls every 500 ms. For the first 1.5 s it only waits for the click's own download;
        // after that, tabs the click opened are checked too. After DownloadStartTimeout the wait
        // fails, naming any tabs that opened.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var tried = new HashSet<string>(StringComparer.Ordinal);
        while (true)
        {
            if (await Task.WhenAny(d.Begun.Task, Task.Delay(500, ct)) == d.Begun.Task)
                return await d.Begun.Task;
            if (sw.Elapsed > DownloadStartTimeout)
            {
                string opened;
                lock (_gate)
                    opened = string.Join(", ", _popups.Values);
                throw new InvalidOperationException($"nothing was downloaded within {DownloadStartTimeout.TotalSeconds:F0} s after the click{(opened.Length > 0 ? " (a new tab opened instead: " + opened + ")" : "")}");
            }
            // This grace period gives a direct download from the click a chance to begin before
            // any opened tab is treated as the document.
            if (sw.Elapsed < TimeSpan.FromSeconds(1.5))
                continue;
            string[] urls;
            lock (_gate)
                urls = _popups.Values.ToArray();
            foreach (var url in urls)
            {
                // Each tab address is tried once, and only when it looks like a document. The save
                // script runs in the main page, so its download reaches the current item through
                // the _download fallback.
                if (url.Length != 0 && tried.Add(url) && LooksLikeDocumentUrl(url))
                {
                    _log.LogInformation("skybriefing: the new tab shows {Url}; downloading it from the page", url);
                    await chrome.EvaluateAsync(SaveUrlScript(url), ct);
                }
            }
        }
    }

    /// <summary>Saves a document from the page: an archive by a plain link, a PDF as a blob fetched with the page's session.</summary>
    private static string SaveUrlScript(string url) =>
        "(function(u){var name=u.split('?')[0].split('#')[0].split('/').filter(function(x){return /[.](pdf|zip)$/i.test(x);}).pop()||'document';"
        + "function save(h){var a=document.createElement('a');a.href=h;a.download=name;(document.body||document.documentElement).appendChild(a);a.click();a.remove();}"
        + "if(/[.]zip$/i.test(name)){save(u);return 'anchor';}"
        + "return fetch(u,{credentials:'include'}).then(function(r){if(!r.ok)throw new Error(r.status);return r.blob();}).then(function(b){save(URL.createObjectURL(b));return 'blob';}).catch(function(){save(u);return 'anchor';});})("
        + JsonSerializer.Serialize(url) + ")";

    /// <summary>Whether an address is a document: a .pdf or .zip path or a document library link.</summary>
    public static bool LooksLikeDocumentUrl(string url)
    {
        // The query and fragment are cut before the address is unescaped and checked.
        var path = url;
        var cut = path.IndexOfAny(new[] { '?', '#' });
        if (cut >= 0)
            path = path[..cut];
        path = Uri.UnescapeDataString(path);
        if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            return true;
        // Covers document links that carry a version number after the file name. For example,
        // "/x/ad.pdf/7?t=1" is cut to "/x/ad.pdf/7" and matches.
        if (Regex.IsMatch(path, "\\.(pdf|zip)/[0-9]+$", RegexOptions.IgnoreCase))
            return true;
        return path.Contains("/documents/", StringComparison.OrdinalIgnoreCase) || path.Contains("/c/document_library", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Where <see cref="WalkTreeAsync"/> wrote its result (<c>null</c> when the write failed).</summary>
    public string? TreeDumpPath { get; private set; }

    /// <summary>
    /// The browser connection is gone for good: every later call fails the same way.
    /// </summary>
    private static bool IsConnectionLost(RenderException ex) =>
        ex.Message.Contains("connection closed", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("browser is closed", StringComparison.OrdinalIgnoreCase);

    /// <summary>The page's own download: a link with a download name, clicked.</summary>
    private static string AnchorDownloadScript(string url, string fileName) =>
        "(function(u,n){var a=document.createElement('a');a.href=u;a.download=n;(document.body||document.documentElement).appendChild(a);a.click();a.remove();return 0;})("
        + JsonSerializer.Serialize(url) + "," + JsonSerializer.Serialize(fileName) + ")";

    /// <summary>The size behind a link (HEAD with the page's session), empty when unknown.</summary>
    private static string HeadSizeScript(string url) =>
        "fetch(" + JsonSerializer.Serialize(url) + ",{method:'HEAD',credentials:'include'}).then(function(r){return r.ok?(r.headers.get('content-length')||''):'';}).catch(function(){return '';})";

    /// <summary>Where <see cref="CrawlPackageAsync"/> wrote its result (<c>null</c> when the write failed).</summary>
    public string? PackageDumpPath { get; private set; }

    /// <summary>
    /// Loads a URL with the page's session and returns its text; a failure comes back as a
    /// text that starts with a NUL character.
    /// </summary>
    private static string FetchTextScript(string url) =>
        "fetch(" + JsonSerializer.Serialize(url) + ",{credentials:'include'}).then(function(r){if(!r.ok)return '\\0'+r.status;return r.text();}).catch(function(e){return '\\0'+e;})";

    /// <summary>
    /// Reads the edition package as a tree (<see cref="EvfrTree"/>): opens the package
    /// URL, waits for the menu tree and reads its AERODROMES branch, then writes the result
    /// next to the other dumps. Reading stops with a note (the caller falls back to the
    /// crawl) when the package does not open or the tree never appears.
    /// </summary>
    private async Task<EvfrTreeWalk> WalkTreeAsync(HeadlessChromium chrome, EvfrSet set, List<string> lines, IProgress<EvfrProgress>? progress, CancellationToken ct)
    {
        // The package link is resolved against the listing URL, so relative links from the listing
        // work.
        var url = new Uri(_listingUrl, set.PackageUrl);
        // The edition is the regex's "ed" group, or empty when the address has no edition folder.
        var edition = EvfrPackage.EditionFolderRegex().Match(url.AbsoluteUri) is { Success: true } m ? m.Groups["ed"].Value : "";
        LogLine($"opening the edition package {url} and reading its menu tree", lines, progress);
        progress?.Report(new EvfrProgress(0, 0, "opening the edition package…", 0, null, ""));
        // The starting error doubles as a sentinel: if it is still there after the loop, the wait
        // ran out with nothing found.
        var walk = new EvfrTreeWalk(edition, "AERODROMES", Array.Empty<string>(), Array.Empty<EvfrTreeItem>(), "the package did not open", DateTime.UtcNow);

        try
        {
            await chrome.NavigateAsync(url.AbsoluteUri, ct);

            // Until the tree is there (<see cref="TreeWait"/>).
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long emptySince = -1;
            var lastState = "";
            while (sw.Elapsed < TreeWait)
            {
                await Task.Delay(500, ct);
                var raw = await SafeEvalAsync(chrome, EvfrTree.WalkScript("AERODROMES"), ct);
                if (raw.Length == 0)
                    continue;
                // A reading that is not valid JSON throws here and ends the walk through the catch
                // below, with the parser's message as the error.
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                // An items array, even an empty one, ends the wait. An empty array produces a walk
                // with an error, which sends DownloadAsync to the crawl.
                if (root.TryGetProperty("items", out var items))
                {
                    var found = items.EnumerateArray().Select(i => new EvfrTreeItem(i.GetProperty("folder").GetString() ?? "", i.GetProperty("file").GetString() ?? "", i.GetProperty("url").GetString() ?? "")).ToList();
                    var sections = root.TryGetProperty("sections", out var s) ? s.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
                    walk = new EvfrTreeWalk(edition, "AERODROMES", sections, found, found.Count == 0 ? "the AERODROMES branch holds no PDF links" : null, DateTime.UtcNow);
                    break;
                }
                if (root.TryGetProperty("error", out var error))
                {
                    var sections = root.TryGetProperty("sections", out var s) ? s.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
                    walk = new EvfrTreeWalk(edition, "AERODROMES", sections, Array.Empty<EvfrTreeItem>(), error.GetString(), DateTime.UtcNow);
                    break;
                }
                lastState = root.TryGetProperty("state", out var st) ? st.GetString() ?? "" : "";
                // "no tree" must last more than 3 s before the walk gives up. For example, first
                // seen at 2.0 s and still seen at 5.5 s ends the wait. Any other state resets the
                // timer.
                if (lastState == "no tree")
                {
                    // The menu frame is there but its tree is not.
                    if (emptySince < 0) emptySince = sw.ElapsedMilliseconds;
                    else if (sw.ElapsedMilliseconds - emptySince > 3000)
                    {
                        walk = walk with { Error = "the menu frame has no tree (trees[0] missing 3 s after it loaded)" };
                        break;
                    }
                }
                else
                    emptySince = -1;
                progress?.Report(new EvfrProgress(0, 0, $"waiting for the package menu… {(int)sw.Elapsed.TotalSeconds} s", 0, null, ""));
            }
            // The sentinel error is still there, so the wait ran out. The message names the last
            // state the script reported.
            if (walk.Items.Count == 0 && walk.Error == "the package did not open")
                walk = walk with { Error = $"the menu tree did not appear in {TreeWait.TotalSeconds:F0} s (last state: {lastState})" };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            walk = walk with { Error = "reading the menu tree failed: " + ex.Message };
        }

        // The dump is written whether or not the walk succeeded, so a failed walk can be read
        // afterwards.
        TreeDumpPath = null;
        if (_dumpFolder is not null)
            try
            {
                Directory.CreateDirectory(_dumpFolder);
                var treePath = Path.Combine(_dumpFolder, TreeDumpName);
                File.WriteAllText(treePath, walk.ToJson());
                TreeDumpPath = treePath;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "skybriefing: the tree dump was not written");
            }

        if (walk.Items.Count > 0)
        {
            // Folders are counted by distinct non-empty names, ignoring case.
            var folders = walk.Items.Select(i => i.Folder).Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            LogLine($"menu tree: {walk.Items.Count} PDFs in {folders} folders under {walk.Section} (sections: {string.Join(", ", walk.Sections.Take(8))})" + (TreeDumpPath is null ? "" : "; list in " + Path.GetFileName(TreeDumpPath)), lines, progress);
        }
        else
            LogLine($"menu tree not usable: {walk.Error}" + (walk.Sections.Count > 0 ? " (sections seen: " + string.Join(", ", walk.Sections.Take(8)) + ")" : "") + "; falling back to the whole-manual archive or the crawl", lines, progress);
        return walk;
    }

    /// <summary>
    /// Downloads the walked tree's PDFs: one file per tree leaf, several at a time, each
    /// downloaded by the browser and checked to be a PDF. A failed file is tried three
    /// times; a file already present with the size the link reports is kept.
    /// </summary>
    private async Task<EvfrDownloadReport> DownloadTreeAsync(HeadlessChromium chrome, EvfrTreeWalk walk, string targetFolder, Func<string, string> nameForIcao, List<string> lines, IProgress<EvfrProgress>? progress, string temp, CancellationToken ct)
    {
        var errors = new List<string>();
        var gate = new object();
        var downloaded = 0;
        var placed = 0;
        var skipped = 0;
        var kept = 0;
        var done = 0;
        var bytes = 0L;
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var total = walk.Items.Count;
        // A separate local lock from _gate. It keeps the shared line list and the progress reports
        // in order while several items run at once.
        void Progress(int i, string name, long got, long? size, string line)
        {
            lock (gate)
            {
                if (line.Length > 0) { lines.Add(line); _log.LogInformation("skybriefing: {Line}", line); }
                progress?.Report(new EvfrProgress(i, total, name, got, size, line));
            }
        }

        // A lost browser connection makes every remaining file fail: the batch stops at
        // the next file with the reason instead, the files already placed stay.
        using var abort = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The first item that sees the connection closed stores its reason here. The checks after
        // WhenAll rely on it being set.
        string? abortReason = null;
        const int Parallel = TreeParallel;
        // All items are started at once (below, before WhenAll) and each waits here, so at most TreeParallel
        // downloads share the browser at a time.
        var limiter = new SemaphoreSlim(Parallel, Parallel);
        // Handles one tree leaf: skip it when it has no aerodrome destination, keep it when a
        // matching PDF is already there, otherwise download it with up to three attempts. A slot
        // is taken before anything runs. If the wait for a slot is cancelled, no slot was taken
        // and this finally does not run, so Release is never called without a matching wait.
        async Task Item(EvfrTreeItem item)
        {
            await limiter.WaitAsync(abort.Token);
            try
            {
                // Covers an item that got its slot in the same moment the batch was aborted.
                if (abort.IsCancellationRequested)
                    return;
                var label = item.Folder.Length > 0 ? item.Folder + "/" + item.File : item.File;
                // A null destination means the file name is not an aerodrome document. It is
                // counted as skipped and no request is made for it.
                var dest = EvfrTree.Destination(item, targetFolder, nameForIcao);
                if (dest is null)
                {
                    var n = Interlocked.Increment(ref done);
                    lock (gate) skipped++;
                    Progress(n, item.File, 0, null, $"{n}/{total} {label}: not an aerodrome document, skipped");
                    return;
                }
                // A file already there is kept when the link's size matches and it is a PDF.
                long expected = -1;
                // A missing or non-numeric Content-Length makes TryParse set expected to 0, so
                // such a file is downloaded again and never kept.
                try { long.TryParse(await chrome.EvaluateStringAsync(HeadSizeScript(item.Url), abort.Token), out expected); }
                catch (RenderException ex) when (IsConnectionLost(ex))
                {
                    if (abortReason is null)
                        abortReason = label + ": " + ex.Message;
                    abort.Cancel();
                    throw;
                }
                catch (RenderException) { expected = -1; }
                // Kept only when the HEAD size is positive, the file exists with exactly that
                // size, and it starts like a PDF. A partial or HTML file in its place is
                // downloaded again.
                if (expected > 0 && File.Exists(dest) && new FileInfo(dest).Length == expected && SniffKind(dest) == "pdf")
                {
                    var n = Interlocked.Increment(ref done);
                    lock (gate) { placed++; kept++; folders.Add(Path.GetDirectoryName(dest)!); }
                    Progress(n, item.File, expected, expected, $"{n}/{total} {item.File}: already present ({Mb(expected)}), kept");
                    return;
                }
                Exception? last = null;
                // Up to three attempts, stopping early once the batch is aborted.
                for (var attempt = 1; attempt <= 3 && !abort.IsCancellationRequested; attempt++)
                {
                    var d = new Download();
                    string? tempFile = null;
                    try
                    {
                        // Registered before the link is clicked, so OnEvent can match the
                        // downloadWillBegin of this link to this attempt's item.
                        lock (_gate) _awaiting[UrlKey(item.Url)] = d;
                        await chrome.EvaluateAsync(AnchorDownloadScript(item.Url, item.File), abort.Token);
                        (string Guid, string Name) begun;
                        try
                        {
                            // WaitAsync throws TimeoutException after DownloadStartTimeout; it is
                            // turned into a normal failure message so the attempt can be retried.
                            begun = await d.Begun.Task.WaitAsync(DownloadStartTimeout, abort.Token);
                        }
                        catch (TimeoutException)
                        {
                            throw new InvalidOperationException($"nothing was downloaded within {DownloadStartTimeout.TotalSeconds:F0} s");
                        }
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        while (await Task.WhenAny(d.Done.Task, Task.Delay(500, abort.Token)) != d.Done.Task)
                        {
                            abort.Token.ThrowIfCancellationRequested();
                            if (sw.Elapsed > DownloadTimeout)
                                throw new InvalidOperationException($"the download did not complete in {DownloadTimeout.TotalMinutes:F0} min");
                            // Progress shows the position of the next file that will finish, with
                            // the bytes of this download.
                            Progress(Volatile.Read(ref done) + 1, item.File, d.Received, d.Total > 0 ? d.Total : null, "");
                        }
                        var state = await d.Done.Task;
                        if (state != "completed")
                            throw new InvalidOperationException("the browser " + state + " the download");
                        tempFile = Path.Combine(temp, begun.Guid);
                        if (!File.Exists(tempFile))
                        {
                            var written = Path.Combine(temp, begun.Name);
                            if (begun.Name.Length > 0 && File.Exists(written))
                                tempFile = written;
                            else
                                throw new InvalidOperationException("the downloaded file is not in the download folder");
                        }
                        var size = new FileInfo(tempFile).Length;
                        // Only a PDF is accepted here; a ZIP or an HTML page fails the attempt and
                        // is retried.
                        if (SniffKind(tempFile) != "pdf")
                            throw new InvalidOperationException("the site answered with a web page instead of the PDF (session expired or no access)");
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        File.Move(tempFile, dest, overwrite: true);
                        // Cleared once the file has been moved, so the finally has nothing to
                        // delete.
                        tempFile = null;
                        // done grows once per finished item, so n is the running "n of total"
                        // counter shown in the lines.
                        var n = Interlocked.Increment(ref done);
                        lock (gate) { downloaded++; bytes += size; placed++; folders.Add(Path.GetDirectoryName(dest)!); }
                        Progress(n, item.File, size, size, $"{n}/{total} {item.File} → {Path.GetRelativePath(targetFolder, dest)} ({Mb(size)})" + (attempt > 1 ? $" (attempt {attempt}; before: {last?.Message})" : ""));
                        return;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (RenderException ex) when (IsConnectionLost(ex))
                    {
                        // Every remaining file would fail the same way: the batch stops.
                        if (abortReason is null)
                            abortReason = label + ": " + ex.Message;
                        // Cancelling the linked token stops the queued items and the retry delays
                        // of the others, while the caller's ct stays uncancelled. That difference
                        // is what lets the first catch around WhenAll swallow the resulting
                        // cancellations.
                        abort.Cancel();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // The waits between attempts are 1 s and then 2 s; no wait follows the
                        // third failure.
                        last = ex;
                        _log.LogWarning("skybriefing: {Item} attempt {Attempt} failed: {Message}", label, attempt, ex.Message);
                        if (attempt < 3)
                            await Task.Delay(1000 * attempt, abort.Token);
                    }
                    finally
                    {
                        // Runs after every attempt, so a late event for an abandoned attempt finds
                        // no item and is ignored.
                        lock (_gate)
                        {
                            _awaiting.Remove(UrlKey(item.Url));
                            if (d.Guid is not null) _tracked.Remove(d.Guid);
                        }
                        try { if (tempFile is not null && File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                    }
                }
                // An aborted item adds no error of its own; the single abort line after WhenAll covers
                // every file that was left.
                if (!abort.IsCancellationRequested)
                {
                    var n = Interlocked.Increment(ref done);
                    lock (gate) errors.Add(label + ": " + (last?.Message ?? "failed"));
                    Progress(n, item.File, 0, null, $"{n}/{total} {label}: FAILED after 3 attempts, {last?.Message}");
                }
            }
            finally
            {
                // Releases the slot for the next queued item whether this item finished, was
                // skipped, kept, failed or aborted.
                limiter.Release();
            }
        }

        try
        {
            abortReason = null;
            if (_downloadDir != temp)
            {
                await chrome.SendAsync("Browser.setDownloadBehavior", new { behavior = "allowAndName", downloadPath = temp, eventsEnabled = true }, false, ct);
                _downloadDir = temp;
            }

            // Select with ToList starts every item at once; the semaphore then limits how many of
            // them run together.
            var items = walk.Items.Select(Item).ToList();
            // The two filters swallow only cancellations and connection errors caused by the
            // batch's own abort. A cancellation requested by the caller, or any error without an
            // abort, propagates.
            try { await Task.WhenAll(items); }
            catch (OperationCanceledException) when (abortReason is not null && !ct.IsCancellationRequested) { }
            catch (RenderException) when (abortReason is not null) { }
            if (abortReason is not null)
            {
                // One error line covers every file that was not handled. Files already placed stay
                // in their folders, and a later run keeps them through the size check.
                lock (gate) errors.Add($"{abortReason}; stopped after {done} of {total} files, the {placed} already placed stay (run DOWNLOAD again: present files are kept)");
                Progress(done, "", 0, null, $"the browser connection closed at {abortReason}; stopped after {done} of {total} files, the files already placed stay (run DOWNLOAD again to resume)");
            }
        }
        finally
        {
            // Partial files are removed with the folder.
            try { foreach (var f in Directory.EnumerateFiles(temp)) File.Delete(f); } catch { }
            try { if (Directory.Exists(temp) && !Directory.EnumerateFileSystemEntries(temp).Any()) Directory.Delete(temp); } catch { }
        }

        // The summary counts kept files as placed too, so placed can exceed downloaded.
        var note = $"done: {downloaded} file{(downloaded == 1 ? "" : "s")} ({Mb(bytes)})"
            + (kept > 0 ? $", {kept} already present" : "")
            + $", {placed} PDF{(placed == 1 ? "" : "s")} placed for {folders.Count} aerodrome{(folders.Count == 1 ? "" : "s")} in {targetFolder}"
            + (skipped > 0 ? $", {skipped} skipped" : "")
            + (errors.Count > 0 ? $", {errors.Count} error{(errors.Count == 1 ? "" : "s")}" : "");
        Progress(total, "", bytes, bytes, note);
        return new EvfrDownloadReport(downloaded, placed, skipped, bytes, errors, lines);
    }

    /// <summary>
    /// Crawls the edition package with the page's session, stopping at the first archive;
    /// when the first pages hold no archive the package's scripts are followed as well.
    /// The result is written next to the other dumps.
    /// </summary>
    private async Task<EvfrPackageCrawl> CrawlPackageAsync(HeadlessChromium chrome, EvfrSet set, List<string> lines, IProgress<EvfrProgress>? progress, CancellationToken ct)
    {
        // The package link is resolved against the listing URL, as in WalkTreeAsync.
        var url = new Uri(_listingUrl, set.PackageUrl);
        LogLine($"crawling the edition package {url} (the whole-manual archive first, else the AD pages; at most 300 pages)", lines, progress);
        // Progress lines at most every 400 ms.
        var lastReport = DateTime.MinValue;

        // Fetches through the page so its session cookies go along. The script marks a failure
        // with a leading NUL, which becomes an exception carrying the status or error text.
        async Task<string> PackageFetch(Uri u, CancellationToken c)
        {
            var text = await chrome.EvaluateStringAsync(FetchTextScript(u.AbsoluteUri), c);
            if (text.StartsWith('\0'))
                throw new InvalidOperationException(text[1..]);
            return text;
        }

        // Progress is reported at most every 400 ms, however often the crawl calls back.
        void Crawled(int pages, int pdfs)
        {
            if ((DateTime.UtcNow - lastReport).TotalMilliseconds < 400)
                return;
            lastReport = DateTime.UtcNow;
            progress?.Report(new EvfrProgress(0, 0, $"crawling: {pages} pages visited, {pdfs} PDFs found", 0, null, ""));
        }

        // At most 300 pages are visited, and the crawl stops at the first archive it finds.
        var crawl = await EvfrPackage.CrawlAsync(url, PackageFetch, 300, 4, Crawled, stopAtArchive: true, ct: ct);
        if (crawl.Zips.Count == 0)
        {
            // No archive on the first pages: the scripts of the visited pages are followed too.
            LogLine($"no archive on the first pages ({crawl.Pages.Count} visited): following the package's scripts for the menu tree", lines, progress);
            // The second crawl starts again from the package address and also follows the visited
            // pages' scripts; its result replaces the first one.
            crawl = await EvfrPackage.CrawlAsync(url, PackageFetch, 300, 4, Crawled, followScripts: true, stopAtArchive: true, ct: ct);
        }
        // The dump is written whatever the crawl found; a failed write only leaves PackageDumpPath
        // null.
        PackageDumpPath = null;
        if (_dumpFolder is not null)
            try
            {
                Directory.CreateDirectory(_dumpFolder);
                var dumpPath = Path.Combine(_dumpFolder, PackageDumpName);
                File.WriteAllText(dumpPath, crawl.ToJson());
                PackageDumpPath = dumpPath;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "skybriefing: the package dump was not written");
            }
        // Pages with an error are only counted for the log line; they do not stop the crawl.
        var problems = crawl.Pages.Count(p => p.Error is not null);
        LogLine($"package crawled: {crawl.Pages.Count} pages visited{(problems > 0 ? $" ({problems} not readable)" : "")}, {crawl.Zips.Count} archive link{(crawl.Zips.Count == 1 ? "" : "s")}, {crawl.Pdfs.Count} PDF link{(crawl.Pdfs.Count == 1 ? "" : "s")}{(crawl.StoppedAtArchive ? " (stopped at the archive)" : crawl.Truncated ? ", crawl limit reached" : "")}" + (PackageDumpPath is null ? "" : "; details in " + Path.GetFileName(PackageDumpPath)), lines, progress);
        return crawl;
    }

    /// <summary>
    /// Unpacks a ZIP download (<see cref="DownloadAsync"/>): every PDF entry gets the
    /// folder <see cref="EvfrFiles.Place"/> picks for it; other entries are skipped.
    /// </summary>
    public static (int Placed, int Skipped, int Folders) PlaceZip(string zipPath, string targetFolder, Func<string, string> nameForIcao, List<string> lines)
    {
        var placed = 0;
        var skipped = 0;
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The archive is opened read-only and disposed at the end, so DownloadAsync's finally can
        // delete it afterwards.
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            // Folder entries and empty entries are passed over without being counted as skipped.
            if (entry.FullName.EndsWith('/') || entry.Length == 0)
                continue;
            // Non-PDF entries count as skipped but add no line to the report.
            if (!entry.FullName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                skipped++;
                continue;
            }

            // The entry's full path, folders included, is what EvfrFiles.Place judges to pick the
            // ICAO folder.
            var dest = EvfrFiles.Place(entry.FullName, targetFolder, nameForIcao);
            if (dest is null)
            {
                skipped++;
                lines.Add("  " + entry.FullName + ": not an aerodrome document name, skipped");
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Extracted under a .part name and then moved, so an existing PDF is replaced only by
            // a fully extracted file.
            var tmp = dest + ".part";
            entry.ExtractToFile(tmp, overwrite: true);
            File.Move(tmp, dest, overwrite: true);
            placed++;
            // Aerodromes are counted by the name of their folder, ignoring case.
            folders.Add(Path.GetFileName(Path.GetDirectoryName(dest)!));
        }
        return (placed, skipped, folders.Count);
    }

    /// <summary>
    /// The first bytes of a downloaded file: "pdf" (%PDF), "zip" (PK) or null (a web page
    /// or anything else).
    /// </summary>
    public static string? SniffKind(string path)
    {
        try
        {
            // At most 8 bytes are read; "%PDF" and "PK" are the standard leading signatures of PDF
            // and ZIP files.
            using var stream = File.OpenRead(path);
            var head = new byte[8];
            var read = stream.Read(head, 0, head.Length);
            if (read >= 4 && head[0] == (byte)'%' && head[1] == (byte)'P' && head[2] == (byte)'D' && head[3] == (byte)'F')
                return "pdf";
            if (read >= 2 && head[0] == (byte)'P' && head[1] == (byte)'K')
                return "zip";
            return null;
        }
        catch
        {
            // A file that cannot be opened or read counts as unknown, which the callers treat like
            // a web page.
            return null;
        }
    }

    private async Task<bool> WaitForAsync(HeadlessChromium chrome, string expression, TimeSpan timeout, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            // Wrapping the expression in String() makes the result the text "true" or "false". A
            // failed evaluation returns "" and counts as not yet.
            var value = await SafeEvalAsync(chrome, "String(" + expression + ")", ct);
            if (value == "true")
                return true;
            await Task.Delay(250, ct);
        }
        return false;
    }

    /// <summary>A step of the login for the log and the dump; the password is never part of it.</summary>
    private void LogLoginStep(string line, List<string> timeline)
    {
        // Local clock time to a tenth of a second, followed by the step text.
        timeline.Add($"{DateTime.Now:HH:mm:ss.f} {line}");
        _log.LogInformation("skybriefing: login: {Line}", line);
    }

    /// <summary>Logs and reports a progress line.</summary>
    private void LogLine(string line, List<string> lines, IProgress<EvfrProgress>? progress)
    {
        // The line is stored for the report, logged, and sent as a progress update with no file
        // position.
        lines.Add(line);
        _log.LogInformation("skybriefing: {Line}", line);
        progress?.Report(new EvfrProgress(0, 0, "", 0, null, line));
    }

    /// <summary>
    /// Only RenderException, which is raised while the page is navigating, is turned into an empty
    /// string. Cancellation and any other exception reach the caller.
    /// </summary>
    private async Task<string> SafeEvalAsync(HeadlessChromium chrome, string expression, CancellationToken ct)
    {
        try
        {
            return await chrome.EvaluateStringAsync(expression, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (RenderException ex)
        {
            // The page is navigating: the caller polls again.
            _log.LogDebug("skybriefing: evaluation while navigating: {Message}", ex.Message);
            return "";
        }
    }

    /// <summary>
    /// Sizes below 1 MiB (1 &lt;&lt; 20 = 1048576 bytes) are shown in whole KB, at least 1. For
    /// example, 500 bytes gives "1 KB" and 3145728 bytes gives "3.0 MB".
    /// </summary>
    private static string Mb(long bytes) => bytes < 1 << 20 ? $"{Math.Max(1, bytes / 1024)} KB" : $"{bytes / 1048576.0:0.0} MB";

    /// <summary>
    /// For example, Shorten("abcdef", 3) gives "abc…"; the ellipsis is added after the cut, so the
    /// result has max + 1 characters.
    /// </summary>
    private static string Shorten(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// Keeps only the part after the last slash or backslash and replaces invalid file name
    /// characters with '-'. For example, "a\b/c.pdf" gives "c.pdf", and a name ending in a slash
    /// becomes "document".
    /// </summary>
    private static string SafeFileName(string name)
    {
        name = name.Replace('\\', '/');
        name = name[(name.LastIndexOf('/') + 1)..];
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '-');
        return name.Length == 0 ? "document" : name;
    }

    /// <summary>
    /// Filled from VaadinStateScript's JSON with case-insensitive property names, so "textLength"
    /// maps to TextLength.
    /// </summary>
    private sealed record VaadinState(bool App, bool Loading, bool LoginForm, int TextLength, string Url);

    /// <summary>For the tests.</summary>
    public Task<string> EvaluateForTestAsync(string expression, CancellationToken ct = default) =>
        _chrome is null ? throw new InvalidOperationException("no browser") : _chrome.EvaluateStringAsync(expression, ct);

    /// <summary>
    /// Can be called more than once: _chrome is cleared first, so a second call returns at once.
    /// The event handler is removed before the browser is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        var chrome = _chrome;
        _chrome = null;
        if (chrome is null)
            return;
        chrome.Event -= OnEvent;
        await chrome.DisposeAsync();
    }
}
