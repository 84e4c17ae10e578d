/*
 * The form collects Skybriefing credentials and a target folder, then drives a SkybriefingClient
 * in two phases. LoginAsync signs in and lists the manual sets as radio buttons. DownloadAsync
 * fetches the checked set into the folder and reloads the server's aerodrome index when anything
 * was placed. One _busy flag, set only through SetBusy, gates both phases and switches the
 * controls, and each run gets a fresh CancellationTokenSource that the Cancel button and form
 * closing cancel. The client created at login is kept for the download and is disposed in the
 * background by CloseClient on the next login or when the form closes.
 */
using DORMETOR.App.Hosting;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Settings;
using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Tray;

/// <summary>
/// The window that downloads the eVFR manuals. It logs in to Skybriefing in a hidden browser and
/// lists the manual sets found on the eVFR page. It then downloads the chosen set into the
/// aerodromes folder of the app.
/// </summary>
public sealed class SkybriefingForm : Form
{
    private readonly DormetorServer _server;
    private readonly TextBox _user;
    private readonly TextBox _password;
    private readonly CheckBox _remember;
    private readonly TextBox _folder;
    private readonly Button _browse;
    private readonly Button _login;
    private readonly Button _download;
    private readonly Button _cancel;
    private readonly FlowLayoutPanel _sets;
    private readonly ProgressBar _progress;
    private readonly Label _step;
    private readonly TextBox _log;
    private readonly LinkLabel _openPage;
    private readonly LinkLabel _openLogs;
    private readonly ToolTip _tip;
    private readonly LinkLabel _openFolder;
    /// <summary>
    /// Created by LoginAsync and reused by DownloadAsync, which returns at once while this is null.
    /// It stays set after a failed login until CloseClient replaces or drops it.
    /// </summary>
    private SkybriefingClient? _client;
    /// <summary>
    /// Sets from the last successful listing. It is emptied at the start of each login, and SetBusy
    /// reads its count to decide whether DOWNLOAD may be enabled.
    /// </summary>
    private IReadOnlyList<EvfrSet> _found = [];
    /// <summary>
    /// Replaced at the start of every login and download run, so Cancel and form closing only reach
    /// the run that is current.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _busy;

    public SkybriefingForm(DormetorServer server)
    {
        _server = server;
        Text = "DORMETOR – eVFR manuals from Skybriefing";
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimizeBox = false;
        ClientSize = new Size(640, 620);
        MinimumSize = new Size(560, 520);
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? SystemIcons.Application;

        _user = new TextBox { Dock = DockStyle.Fill };
        _password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        _remember = new CheckBox { Text = "remember on this PC (encrypted for this Windows user)", AutoSize = true };
        _folder = new TextBox { Dock = DockStyle.Fill };
        _browse = new Button { Text = "…", Width = 32, Dock = DockStyle.Right };
        _login = new Button { Text = "LOGIN", Width = 110, Height = 30 };
        _download = new Button { Text = "DOWNLOAD", Width = 110, Height = 30, Enabled = false };
        _cancel = new Button { Text = "Cancel", Width = 80, Height = 30, Enabled = false };
        _sets = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(4) };
        // The range 0 to 1000 lets the download callback place the bar in tenths of a percent
        // within and across files.
        _progress = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 1000 };
        _step = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false, BackColor = SystemColors.Window, Font = new Font(FontFamily.GenericMonospace, 8.5f) };
        _openPage = new LinkLabel { Text = "open the eVFR manual page in my browser", AutoSize = true, Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleLeft };
        _openLogs = new LinkLabel { Text = "open the logs folder", AutoSize = true, Dock = DockStyle.Right, TextAlign = ContentAlignment.MiddleLeft };

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(10), AutoSize = false };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        int row = 0;
        // Each call appends one fixed-height row: the label goes in column 0, the control in
        // column 1 and an optional control in column 2, then the shared row counter advances. Rows
        // that span several columns are added directly instead, and they bump the counter
        // themselves.
        void Add(string label, Control c, Control? right = null, int height = 28)
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            grid.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            grid.Controls.Add(c, 1, row);
            if (right is not null)
                grid.Controls.Add(right, 2, row);
            row++;
        }

        var intro = new Label
        {
            Text = "Your own Skybriefing account and eVFR Manual licence are used; the documents are downloaded by this app to this PC only and stay here. Nothing is sent anywhere else. Existing files of an aerodrome are replaced only after a complete download.",
            Dock = DockStyle.Fill,
            ForeColor = SystemColors.GrayText,
        };
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        grid.Controls.Add(intro, 0, row);
        grid.SetColumnSpan(intro, 3);
        row++;
        Add("Skybriefing user", _user);
        Add("Password", _password, _login);
        Add("", _remember);
        var folderRow = new Panel { Dock = DockStyle.Fill };
        // The text box is added before the right-docked button, so WinForms docks the button first
        // and the text box fills the width that is left.
        folderRow.Controls.Add(_folder);
        folderRow.Controls.Add(_browse);
        Add("Aerodromes folder", folderRow);
        var setsBox = new GroupBox { Text = "Manual sets found on the eVFR page (log in first)", Dock = DockStyle.Fill };
        setsBox.Controls.Add(_sets);
        // The sets box spans columns 0 and 1 of this row, leaving column 2 for the DOWNLOAD and
        // Cancel stack.
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
        grid.Controls.Add(setsBox, 0, row);
        grid.SetColumnSpan(setsBox, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        buttons.Controls.Add(_download);
        buttons.Controls.Add(_cancel);
        grid.Controls.Add(buttons, 2, row);
        row++;
        Add("Progress", _progress, null, 24);
        Add("", _step, null, 22);
        var fallback = new Panel { Dock = DockStyle.Fill };
        _openFolder = new LinkLabel { Text = "open the aerodromes folder", AutoSize = true, Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) };
        fallback.Controls.Add(_openFolder);
        fallback.Controls.Add(_openPage);
        fallback.Controls.Add(_openLogs);
        Add("Fallback", fallback, null, 22);
        // The log row takes all the remaining height, so resizing the window only grows the log.
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grid.Controls.Add(_log, 0, row);
        grid.SetColumnSpan(_log, 3);
        row++;
        Controls.Add(grid);

        _folder.Text = server.AerodromesDownloadFolder;
        // Stored credentials prefill both boxes and tick "remember" only when Load returns a pair.
        // Otherwise the fields stay empty and the box unticked.
        if (SkybriefingCredentialStore.Load() is var (user, password))
        {
            _user.Text = user;
            _password.Text = password;
            _remember.Checked = true;
        }
        AcceptButton = _login;
        // Pressing Enter anywhere in the form triggers LOGIN through AcceptButton.
        _login.Click += async (_, _) => await LoginAsync();
        _download.Click += async (_, _) => await DownloadAsync();
        // This only signals the current run's token. LoginAsync or DownloadAsync then ends through
        // its OperationCanceledException handler and resets the busy state in its finally block.
        _cancel.Click += (_, _) => _cts?.Cancel();
        _browse.Click += (_, _) => Browse();
        _openPage.LinkClicked += (_, _) => OpenUrl(SkybriefingClient.DefaultListingUrl.ToString());
        _openLogs.LinkClicked += (_, _) => OpenUrl(LogsFolder);
        // The folder is created first so there is something for the shell to open. Creation errors
        // are ignored here, and OpenUrl reports the failure if it still cannot be opened.
        _openFolder.LinkClicked += (_, _) => { try { Directory.CreateDirectory(_folder.Text); } catch { } OpenUrl(_folder.Text); };
        _tip = new ToolTip();
        _folder.TextChanged += (_, _) => _tip.SetToolTip(_folder, _folder.Text);
        FormClosing += (_, e) =>
        {
            // Closing during a run asks first. Answering no keeps the form open, and answering yes
            // cancels the run before the form closes.
            if (_busy && MessageBox.Show("A download is running. Stop it and close?", "DORMETOR", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _cts?.Cancel();
        };
        FormClosed += (_, _) => CloseClient();
        // The browser is looked up here only to choose the opening message. LoginAsync looks it up
        // again, so a browser installed later is still found.
        var browser = SkybriefingClient.FindBrowser(_server.ExamKit.ToolsFolder);
        Say(browser is null
            ? "DORMETOR needs a Chromium-based browser to open the Skybriefing page: Microsoft Edge (part of Windows 11), Google Chrome, or the Chromium of the Examkit recording tools; none was found on this PC."
            : $"Enter the Skybriefing credentials and press LOGIN; a hidden {BrowserName(browser)} signs in and reads the eVFR manual page, the sets are listed below.");
        if (browser is null)
            _step.Text = "no supported browser found";
    }

    /// <summary>
    /// This is the directory of the server's log file, or the default data folder when that file
    /// path has no directory part.
    /// </summary>
    private string LogsFolder => Path.GetDirectoryName(_server.LogFile) ?? AppSettings.DefaultDataFolder;

    /// <summary>
    /// The executable's file name is matched case-insensitively. For example, a chrome.exe whose
    /// full path contains chrome-win64 is reported as the Examkit Chromium, any other chrome.exe as
    /// Google Chrome, and an unknown executable by its lower-cased file name.
    /// </summary>
    private static string BrowserName(string exe) => Path.GetFileName(exe).ToLowerInvariant() switch
    {
        "msedge.exe" => "Microsoft Edge",
        "chrome.exe" when exe.Contains("chrome-win64", StringComparison.OrdinalIgnoreCase) => "Chromium (Examkit tools)",
        "chrome.exe" => "Google Chrome",
        var other => other,
    };

    /// <summary>
    /// Shell execution lets one call open both web pages and folders. A failure is shown in a
    /// message box instead of being thrown into the event handler.
    /// </summary>
    private static void OpenUrl(string target)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show("Cannot open " + target + ": " + ex.Message, "DORMETOR"); }
    }

    /// <summary>
    /// The field is cleared before disposal, so later code sees no client. Disposal runs on the
    /// thread pool without being awaited, and its exceptions are swallowed, so a new login or
    /// closing the form never waits on the browser shutting down.
    /// </summary>
    private void CloseClient()
    {
        var client = _client;
        _client = null;
        if (client is null)
            return;
        _ = Task.Run(async () => { try { await client.DisposeAsync(); } catch { } });
    }

    /// <summary>
    /// This hint is appended to the warning boxes shown when listing or downloading goes wrong.
    /// </summary>
    private string DumpHint => $"\n\nIf the sets are not recognised or no PDFs are found, send skybriefing-ui.json, skybriefing-listing.html and skybriefing-package.json from {LogsFolder} to the developer, and download by hand with \"open the eVFR manual page in my browser\".";

    private void Say(string line)
    {
        // Empty lines, such as progress reports without text, add nothing to the log. Nothing is
        // written once the form is disposed, since a cancelled run may still report afterwards.
        if (line.Length == 0 || IsDisposed || _log.IsDisposed)
            return;
        _log.AppendText($"{DateTime.Now:HH:mm:ss}  {line}{Environment.NewLine}");
    }

    /// <summary>
    /// DOWNLOAD is enabled only when the form is idle, the last listing found sets and one radio
    /// button is checked.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        _user.Enabled = _password.Enabled = _remember.Enabled = _folder.Enabled = _browse.Enabled = _login.Enabled = !busy;
        _download.Enabled = !busy && _found.Count > 0 && SelectedSet() is not null;
        _cancel.Enabled = busy;
        UseWaitCursor = busy;
    }

    /// <summary>
    /// Each set's radio button carries the EvfrSet in its Tag, so the checked button yields the set
    /// itself.
    /// </summary>
    private EvfrSet? SelectedSet() => _sets.Controls.OfType<RadioButton>().FirstOrDefault(r => r.Checked)?.Tag as EvfrSet;

    /// <summary>
    /// The steps run in order: check input, store or clear the credentials, find a browser, reset
    /// the list, go busy, then replace the client. A new client is built for every login, so sets
    /// listed earlier are never downloaded through a session that has been closed.
    /// </summary>
    private async Task LoginAsync()
    {
        if (_busy)
            return;
        var user = _user.Text.Trim();
        var password = _password.Text;
        if (user.Length == 0 || password.Length == 0)
        {
            MessageBox.Show("Enter the Skybriefing user name and password.", "DORMETOR");
            return;
        }
        // Credentials are stored or cleared before the login is tried, so they persist even if the
        // login then fails. A storing error is only logged and does not stop the login.
        if (_remember.Checked)
        {
            try { SkybriefingCredentialStore.Save(user, password); }
            catch (Exception ex) { Say("credentials not stored: " + ex.Message); }
        }
        else
        {
            SkybriefingCredentialStore.Clear();
        }
        var browser = SkybriefingClient.FindBrowser(_server.ExamKit.ToolsFolder);
        if (browser is null)
        {
            MessageBox.Show(
                "DORMETOR needs a Chromium-based browser to open the Skybriefing page: Microsoft Edge (part of Windows 11), Google Chrome, or the Chromium of the Examkit recording tools.\n\nNone was found on this PC. Install Microsoft Edge or Google Chrome, or use \"open the eVFR manual page in my browser\" and download by hand.",
                "DORMETOR", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _found = [];
        _sets.Controls.Clear();
        SetBusy(true);
        _cts = new CancellationTokenSource();
        CloseClient();
        // Only the path of each default URL is kept and resolved against the configured site, so a
        // different host in the settings moves both the login and the listing page.
        var site = new Uri(_server.Settings.SkybriefingUrl);
        _client = new SkybriefingClient(browser, _server.LoggerFactory.CreateLogger<SkybriefingClient>(), LogsFolder,
            new Uri(site, SkybriefingClient.DefaultLoginUrl.AbsolutePath), new Uri(site, SkybriefingClient.DefaultListingUrl.AbsolutePath));
        // This Progress instance is created on the UI thread, so reports from the client update
        // the label on that thread.
        var step = new Progress<string>(s => _step.Text = s);
        _step.Text = "opening the browser…";
        Say($"opening a hidden {BrowserName(browser)} and logging in to {site.Host} as {user}…");
        try
        {
            var login = await _client.LoginAsync(user, password, step, _cts.Token);
            // A failed login returns early. The finally block still clears the busy state, and the
            // client remains until the next login or close.
            if (!login.Ok)
            {
                Say("login failed: " + login.Message);
                _step.Text = login.Message;
                MessageBox.Show(login.Message, "Skybriefing login", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Say("logged in; loading the eVFR manual page (the editions take a while to appear)…");
            var result = await _client.ListAsync(null, step, _cts.Token);
            // The client sets a dump path when it has written the page content to the logs folder.
            // That folder is the one named by DumpHint.
            if (_client.UiDumpPath is not null)
                Say("page dumped to " + _client.UiDumpPath + " and skybriefing-listing.html");
            if (!result.Ok)
            {
                var why = result.Problem ?? "nothing found on the page";
                Say(why);
                _step.Text = "no sets found";
                MessageBox.Show(why + DumpHint, "eVFR manual page", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _found = result.Sets;
            Say($"{result.Files.Count} item(s) in {result.Sets.Count} set(s):");
            foreach (var set in result.Sets)
            {
                // The log shows at most six items per set, each by its text or, when the text is
                // empty, by its file name. For larger sets the total count follows.
                Say("  " + set.Label + ": " + string.Join(", ", set.Files.Take(6).Select(f => f.Text.Length > 0 ? f.Text : f.FileName)) + (set.Files.Count > 6 ? $", … ({set.Files.Count} items)" : ""));
                // The set marked current starts checked. Changing any radio re-evaluates DOWNLOAD,
                // but never while a run is busy.
                var radio = new RadioButton { Text = set.Label, Tag = set, AutoSize = true, Checked = set.IsCurrent };
                radio.CheckedChanged += (_, _) => _download.Enabled = !_busy && SelectedSet() is not null;
                _sets.Controls.Add(radio);
            }
            // When no set is marked current, the first one is checked so DOWNLOAD can be enabled.
            // Only radio buttons are ever added to this panel, so the cast holds.
            if (SelectedSet() is null && _sets.Controls.Count > 0)
                ((RadioButton)_sets.Controls[0]!).Checked = true;
            _step.Text = "choose a set and press DOWNLOAD";
        }
        catch (OperationCanceledException)
        {
            Say("cancelled");
        }
        catch (Exception ex)
        {
            Say("error: " + ex.Message);
            MessageBox.Show(ex.Message, "DORMETOR", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The method needs an idle form, a client from a login, a checked set and a non-empty folder
    /// that can be created. It returns early without going busy when any of these is missing.
    /// </summary>
    private async Task DownloadAsync()
    {
        if (_busy || _client is null)
            return;
        if (SelectedSet() is not { } set)
            return;
        var folder = _folder.Text.Trim();
        if (folder.Length == 0)
        {
            MessageBox.Show("Choose the aerodromes folder.", "DORMETOR");
            return;
        }
        try { Directory.CreateDirectory(folder); }
        catch (Exception ex) { MessageBox.Show("The folder cannot be created: " + ex.Message, "DORMETOR"); return; }
        SetBusy(true);
        _cts = new CancellationTokenSource();
        _progress.Value = 0;
        Say(set.IsPackage ? "downloading " + set.Label + ": the edition package is crawled for its aerodrome PDFs, into " + folder : $"downloading {set.Label} ({set.Files.Count} item(s)) into {folder}");
        // The bar gives each file an equal share of 1000 and fills that share by bytes received.
        // For example, with Count 4 the share is 250; at Index 2 with 3 MB of 6 MB the bar is 250
        // + 0.5 × 250 = 375. Count 0 is treated as one share, and an unknown or zero Total leaves
        // the fraction at 0, so the bar then moves only per file.
        var progress = new Progress<EvfrProgress>(p =>
        {
            if (IsDisposed)
                return;
            Say(p.Line);
            var share = 1000.0 / Math.Max(1, p.Count);
            var within = p.Total is > 0 ? Math.Min(1.0, p.Bytes / (double)p.Total.Value) : 0;
            // Clamping keeps Index 0 or odd counts from pushing the value outside the bar's 0 to
            // 1000 range, which would otherwise throw.
            _progress.Value = (int)Math.Clamp((p.Index - 1) * share + within * share, 0, 1000);
            if (p.FileName.Length > 0)
                _step.Text = p.Count == 0 ? p.FileName : $"{p.Index}/{p.Count} {p.FileName}" + (p.Bytes > 0 ? $" ({p.Bytes / 1048576.0:0.0} MB" + (p.Total is > 0 ? $" of {p.Total.Value / 1048576.0:0.0} MB" : "") + ")" : "");
        });
        try
        {
            // This maps an ICAO code to the name the server's aerodrome index ships for it, then
            // to the name of a found aerodrome, and otherwise to null. The client receives it as a
            // callback.
            string? ShippedName(string icao) => _server.Aerodromes.ShippedNameFor(icao) ?? _server.Aerodromes.Find(icao)?.Name;
            var report = await _client.DownloadAsync(set, folder, ShippedName, progress, _cts.Token);
            // The bar is filled once the client returns, even if the last progress report fell
            // short.
            _progress.Value = 1000;
            // Only a download that placed at least one document makes the folder the server's
            // aerodromes folder. The index then reloads on the thread pool so the window stays
            // responsive.
            if (report.Placed > 0)
            {
                _server.SetAerodromesFolder(folder);
                _step.Text = "reloading the aerodrome index…";
                await Task.Run(() => _server.ReloadAerodromes());
                Say("aerodromes: " + _server.Aerodromes.LastMessage);
            }
            _step.Text = report.Ok
                ? $"done: {report.Placed} documents"
                : report.Errors.Count > 0 ? $"finished with {report.Errors.Count} error(s), see the log" : "nothing placed";
            if (report.Errors.Count > 0)
                MessageBox.Show(string.Join("\n", report.Errors.Take(12)) + (report.Errors.Count > 12 ? $"\n… {report.Errors.Count} errors" : "") + DumpHint, "Download errors", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (OperationCanceledException)
        {
            Say("cancelled; the files already placed stay, the one in progress was discarded");
            _step.Text = "cancelled";
        }
        catch (Exception ex)
        {
            Say("error: " + ex.Message);
            MessageBox.Show(ex.Message, "DORMETOR", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The dialog starts in the current folder when it exists, otherwise in the default data
    /// folder. A cancelled dialog or a blank selection leaves the text box unchanged.
    /// </summary>
    private void Browse()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Folder for the eVFR manual documents (one sub-folder per aerodrome). It becomes the aerodromes folder of the app.",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            SelectedPath = Directory.Exists(_folder.Text) ? _folder.Text : AppSettings.DefaultDataFolder,
        };
        if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            _folder.Text = dialog.SelectedPath;
    }
}
