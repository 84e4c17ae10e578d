/*
 * Runs the program as a Windows tray icon. The constructor builds the icon's menu once. A
 * one-second timer then polls the server for flights, open tabs, update availability and
 * recording-tool install progress, and rewrites the menu labels and tooltip to match. Menu entries
 * either call the server directly or open one of four windows, each reused until it is disposed.
 * All balloons share one flag that decides whether clicking the balloon opens the update window or
 * the address window. Exit stops the timer and removes the icon before the message loop ends,
 * whether it comes from the menu or from the server's callback.
 */
using DORMETOR.App.Hosting;
using System.Diagnostics;
using System.Drawing;
using WinForms = System.Windows.Forms;

namespace DORMETOR.App.Tray
{
    /// <summary>
    /// Runs on the UI thread that created it, except for the server's exit callback, which is
    /// marshalled back through Post.
    /// </summary>
    public sealed class TrayContext : WinForms.ApplicationContext
    {
        private readonly DormetorServer _server;
        private readonly WinForms.NotifyIcon _icon;
        private readonly WinForms.ToolStripMenuItem _status;
        private readonly WinForms.ToolStripMenuItem _clients;
        private WinForms.ToolStripMenuItem? _tools;
        /// <summary>
        /// Menu items whose visibility follows the server's exam-kit switch, flipped together by
        /// RefreshExamKit.
        /// </summary>
        private readonly List<WinForms.ToolStripItem> _examItems = [];
        /// <summary>
        /// Starts null, so the first RefreshExamKit call always applies visibility whichever way
        /// the switch is set.
        /// </summary>
        private bool? _examKitShown;
        private readonly WinForms.Timer _timer;
        private AddressForm? _addressForm;
        private SkybriefingForm? _skybriefingForm;
        private UpdateForm? _updateForm;
        private CondorForm? _condorForm;
        private readonly WinForms.ToolStripMenuItem _update;
        private readonly Font _boldFont;
        private readonly Font _regularFont;
        /// <summary>
        /// Version text the update entry currently shows, or null for the plain "check now" label;
        /// a change is what triggers a relabel.
        /// </summary>
        private string? _updateShown;
        /// <summary>
        /// Last version announced by balloon, so each new version pops up at most once.
        /// </summary>
        private string? _updateBallooned;
        /// <summary>
        /// True only while the latest balloon is an update announcement; clicks on any other
        /// balloon open the address window.
        /// </summary>
        private bool _balloonOpensUpdate;
        /// <summary>
        /// Stops a second CheckNow from starting while one is still awaiting.
        /// </summary>
        private bool _checkingNow;
        /// <summary>
        /// Last install state seen, so the done and failed balloons fire once per transition rather
        /// than on every tick.
        /// </summary>
        private string _toolsInstallState = "idle";
        private readonly SynchronizationContext? _sync;

        public TrayContext(DormetorServer server)
        {
            _server = server;
            var menu = new WinForms.ContextMenuStrip();
            // Captured on the constructing thread so Post can later send work back to it; when
            // null, Post runs the action inline.
            _sync = SynchronizationContext.Current;
            // The server may raise this from another thread, so ExitThread is posted rather than
            // called directly.
            _server.ExitRequested = () => Post(ExitThread);

            _status = new WinForms.ToolStripMenuItem("starting…") { Enabled = false };
            _clients = new WinForms.ToolStripMenuItem("0 browsers connected") { Enabled = false };
            _update = new WinForms.ToolStripMenuItem("Check for updates now",
                null, (_, _) => UpdateEntryClicked());
            // The default font is kept so the entry can return from bold to normal once no update
            // is pending.
            _regularFont = _update.Font;
            _boldFont = new Font(_update.Font, FontStyle.Bold);

            menu.Items.Add(new WinForms.ToolStripMenuItem($"DORMETOR {server.Version}") { Enabled = false });
            menu.Items.Add(_update);
            menu.Items.Add(_status);
            menu.Items.Add(_clients);
            menu.Items.Add(new WinForms.ToolStripSeparator());
            menu.Items.Add("Open the map in this PC's browser", null, (_, _) => _server.OpenInBrowser());
            menu.Items.Add("Show iPad address and QR code…", null, (_, _) => ShowAddress());
            menu.Items.Add("HTTPS address and trust page", null, (_, _) => _server.OpenTrustPage());
            menu.Items.Add(new WinForms.ToolStripSeparator());
            var downloads = new WinForms.ToolStripMenuItem("Downloads");
            downloads.DropDownItems.Add("VFR from Skybriefing…", null, (_, _) => ShowSkybriefing());
            menu.Items.Add(downloads);
            menu.Items.Add("Reload aerodrome documents", null, (_, _) =>
            {
                _server.ReloadAerodromes();
                Balloon("Aerodromes", _server.Aerodromes.LastMessage);
            });
            menu.Items.Add("Condor link…", null, (_, _) => ShowCondor());
            menu.Items.Add("Edit settings.json (restart to apply)", null, (_, _) => OpenPath(_server.SettingsPath, true));
            menu.Items.Add("Open data folder", null, (_, _) => OpenPath(_server.DataFolder, false));
            // Items.Add returns the created item, which is recorded so it can be shown or hidden
            // with the exam kit.
            _examItems.Add(menu.Items.Add("Recordings folder…", null, (_, _) => ChooseRecordingsFolder()));
            _examItems.Add(menu.Items.Add("Open the Recordings folder", null, (_, _) => OpenRecordingsFolder()));
            _tools = new WinForms.ToolStripMenuItem("Install recording tools (ffmpeg, Chromium)…",
                null, (_, _) => InstallTools());
            menu.Items.Add(_tools);
            _examItems.Add(_tools);
            // Refreshing on open makes the exam items correct the moment the menu appears, not
            // only on the next timer tick.
            menu.Opening += (_, _) =>
            {
                _server.ExamKit.Refresh();
                RefreshExamKit();
            };
            // Must run after _tools is assigned, since RefreshTools skips its work while _tools is
            // null.
            RefreshExamKit();
            menu.Items.Add("Open log file", null, (_, _) => OpenPath(_server.LogFile, true));
            menu.Items.Add(new WinForms.ToolStripSeparator());
            menu.Items.Add("Exit", null, (_, _) => ExitThread());

            _icon = new WinForms.NotifyIcon
            {
                Icon = LoadIcon(),
                Text = "DORMETOR",
                Visible = true,
                ContextMenuStrip = menu
            };
            // A pending update takes priority over the address window on double-click.
            _icon.DoubleClick += (_, _) =>
            {
                if (_server.Updates.Available != null) ShowUpdate();
                else ShowAddress();
            };
            _icon.BalloonTipClicked += (_, _) =>
            {
                if (_balloonOpensUpdate) ShowUpdate();
                else ShowAddress();
            };

            // A WinForms timer ticks on the UI thread, so Refresh can touch menu items without
            // marshalling.
            _timer = new WinForms.Timer { Interval = 1000 };
            _timer.Tick += (_, _) => Refresh();
            _timer.Start();
            // Called at once so the labels don't show their placeholders for the first second.
            Refresh();

            Balloon("DORMETOR is running", $"Open {_server.Urls()[0]} on the iPad");
        }

        /// <summary>
        /// Falls back to the generic application icon when the process path is unknown, extraction
        /// returns null or it throws.
        /// </summary>
        private static Icon LoadIcon()
        {
            try
            {
                var path = Environment.ProcessPath;
                if (path != null)
                {
                    var icon = Icon.ExtractAssociatedIcon(path);
                    if (icon != null) return icon;
                }
            }
            catch { }
            return SystemIcons.Application;
        }

        private void Refresh()
        {
            var flights = _server.Flights.Flights;
            // Example: two flights give "ABC (Sim), DEF (Sim, offline)", with the status text
            // added only for a source that is not connected.
            string line = flights.Count == 0
                ? "no flight: open the page and take a seat"
                : string.Join(", ", flights.Select(f => $"{f.Callsign} ({f.Source.DisplayName}" +
                    (f.Source.IsConnected ? "" : ", " + f.Source.StatusText) + ")"));
            // Cut to 120 characters so a long flight list can't widen the menu without bound.
            _status.Text = line.Length > 120 ? line[..120] : line;
            _clients.Text = $"{_server.Hub.ClientCount} tab(s): {_server.Flights.PilotsOnline} pilot(s), {_server.Flights.ControllersOnline} controller(s)";
            var update = _server.Updates.Available;
            string tip = update == null
                ? $"DORMETOR {flights.Count} flight(s)\n{_server.Urls()[0]}"
                : $"DORMETOR {flights.Count} flight(s) · update {update.VersionText}\n{_server.Urls()[0]}";
            // Cut to 63 characters; the line break before the URL counts toward that limit.
            _icon.Text = tip.Length > 63 ? tip[..63] : tip;
            RefreshExamKit();
            RefreshTools();
            RefreshUpdate(update);
        }

        private void Post(Action action)
        {
            if (_sync != null) _sync.Post(_ => action(), null);
            else action();
        }

        /// <summary>
        /// Relabels only when the version changes, and announces each version once. Example: when
        /// "1.2" first appears, the label turns bold with "Update to 1.2 available…" and one
        /// balloon fires; later ticks with "1.2" change nothing.
        /// </summary>
        private void RefreshUpdate(Core.Updates.UpdateInfo? update)
        {
            string? version = update?.VersionText;
            if (version != _updateShown)
            {
                _updateShown = version;
                _update.Text = update == null ? "Check for updates now" : $"Update to {version} available…";
                _update.Font = update == null ? _regularFont : _boldFont;
            }
            if (update != null && version != _updateBallooned)
            {
                _updateBallooned = version;
                // Set before Balloon, which keeps the flag only for the "DORMETOR update" title, so
                // clicking this balloon opens the update window.
                _balloonOpensUpdate = true;
                // The wording depends on whether this user can write to the install folder; if
                // not, the balloon points to a manual download.
                string hint = _server.Updater.IsInstallFolderWritable()
                    ? $"DORMETOR {version} is available: click the tray icon to update"
                    : $"DORMETOR {version} is available. The install folder is not writable by this user: download it from the website (click for details)";
                Balloon("DORMETOR update", hint);
            }
        }

        private void UpdateEntryClicked()
        {
            if (_server.Updates.Available != null) ShowUpdate();
            else CheckNow();
        }

        /// <summary>
        /// async void, so every failure is caught here; _checkingNow is reset in finally so a
        /// failed check doesn't block later ones.
        /// </summary>
        private async void CheckNow()
        {
            if (_checkingNow) return;
            _checkingNow = true;
            _update.Text = "Checking for updates…";
            try
            {
                var info = await _server.Updates.CheckAsync();
                // A non-null result means an update was found, so it is announced and the window
                // opened straight away.
                if (info != null)
                {
                    RefreshUpdate(info);
                    ShowUpdate();
                }
                else if (_server.Updates.LastError is { } err)
                {
                    // Cleared explicitly as well as by Balloon, so clicking this result balloon
                    // opens the address window.
                    _balloonOpensUpdate = false;
                    Balloon("Update check failed", err);
                }
                else
                {
                    _balloonOpensUpdate = false;
                    Balloon("DORMETOR is up to date", $"You have the latest version ({_server.Version})");
                }
            }
            catch (Exception ex)
            {
                _balloonOpensUpdate = false;
                Balloon("Update check failed", ex.Message);
            }
            finally
            {
                _checkingNow = false;
                // The label was overwritten with "Checking for updates…" while _updateShown stayed
                // unchanged, so this dummy value forces RefreshUpdate to redraw it.
                _updateShown = "?";
                RefreshUpdate(_server.Updates.Available);
            }
        }

        /// <summary>
        /// With nothing pending it starts a check instead, and that check calls back here if it
        /// finds something.
        /// </summary>
        private void ShowUpdate()
        {
            if (_server.Updates.Available == null) { CheckNow(); return; }
            if (_updateForm == null || _updateForm.IsDisposed) _updateForm = new UpdateForm(_server);
            _updateForm.Show();
            _updateForm.BringToFront();
            _updateForm.Activate();
        }

        /// <summary>
        /// Acts only when the exam-kit switch differs from what is shown, then updates the tools
        /// label when the items become visible.
        /// </summary>
        private void RefreshExamKit()
        {
            bool on = _server.ExamKit.Enabled;
            if (_examKitShown == on) return;
            _examKitShown = on;
            foreach (var item in _examItems) item.Visible = on;
            if (on) RefreshTools();
        }

        private void RefreshTools()
        {
            // Skips all work while the exam items are hidden, so no install balloons appear in
            // that state.
            if (_tools == null || !_examKitShown.GetValueOrDefault()) return;
            var status = _server.Tools.Status();
            var install = status.Install;
            if (install.State == "running")
                _tools.Text = $"Installing recording tools: {install.Step} ({install.Percent}%)";
            else
                _tools.Text = status.Ready
                    ? $"Recording tools: ffmpeg {Short(status.Ffmpeg?.Version)}, Chromium {Short(status.Chromium?.Version)}" +
                      (status.Chromium?.Source == "system" ? " (from this PC)" : "") + " · reinstall…"
                    : "Install recording tools (ffmpeg, Chromium)…";

            // Balloons only on a state change. Example: running, then done, gives one success or
            // missing-tool balloon; further done ticks stay quiet.
            if (install.State != _toolsInstallState)
            {
                if (install.State == "done")
                    Balloon("Recording tools", status.Ready
                        ? $"ffmpeg {Short(status.Ffmpeg?.Version)} and Chromium {Short(status.Chromium?.Version)} installed in {status.Folder}"
                        : "installed, but a tool is still missing: " + status.Missing);
                else if (install.State == "failed")
                    Balloon("Recording tools: install failed", install.Error ?? "unknown error");
                _toolsInstallState = install.State;
            }
        }

        /// <summary>
        /// Example: null or "" gives "?"; a 25-character version is cut to its first 18 characters.
        /// </summary>
        private static string Short(string? v) => string.IsNullOrEmpty(v) ? "?" : (v.Length <= 18 ? v : v[..18]);

        private void InstallTools()
        {
            var status = _server.Tools.Status();
            // A second click during an install only reports progress and does not start another.
            if (status.Install.State == "running")
            {
                Balloon("Recording tools", $"{status.Install.Step} ({status.Install.Percent}%)");
                return;
            }
            // Asks for confirmation only when both tools are ready and Chromium came from the
            // tools folder; a system Chromium passes false and needs no prompt.
            bool downloadBrowser = status.Ready && status.Chromium?.Source == "tools";
            if (downloadBrowser && WinForms.MessageBox.Show(
                "ffmpeg and Chromium are already installed. Download them again?", "DORMETOR",
                WinForms.MessageBoxButtons.YesNo, WinForms.MessageBoxIcon.Question) != WinForms.DialogResult.Yes)
                return;
            // The "downloading" balloon appears only when the server reports that the install
            // actually started.
            if (_server.Tools.StartInstall(downloadBrowser))
                Balloon("Recording tools", $"Downloading ffmpeg and Chromium (about 400 MB) into {_server.Tools.Folder}…");
            // Updates the label right away instead of waiting for the next tick.
            RefreshTools();
        }

        private void ShowAddress()
        {
            // Recreated only when missing or closed, so repeated clicks bring the one window
            // forward.
            if (_addressForm == null || _addressForm.IsDisposed) _addressForm = new AddressForm(_server);
            _addressForm.Show();
            _addressForm.BringToFront();
            _addressForm.Activate();
        }

        /// <summary>The Skybriefing download window (it is also among the Downloads menu items).</summary>
        private void ShowSkybriefing()
        {
            if (_skybriefingForm == null || _skybriefingForm.IsDisposed) _skybriefingForm = new SkybriefingForm(_server);
            _skybriefingForm.Show();
            _skybriefingForm.BringToFront();
            _skybriefingForm.Activate();
        }

        /// <summary>The Condor settings window.</summary>
        private void ShowCondor()
        {
            if (_condorForm == null || _condorForm.IsDisposed) _condorForm = new CondorForm(_server);
            _condorForm.Show();
            _condorForm.BringToFront();
            _condorForm.Activate();
        }

        /// <summary>
        /// Every non-update title clears the click flag, so a balloon click always follows the
        /// latest balloon.
        /// </summary>
        private void Balloon(string title, string text)
        {
            if (title != "DORMETOR update") _balloonOpensUpdate = false;
            _icon.BalloonTipTitle = title;
            _icon.BalloonTipText = text;
            _icon.ShowBalloonTip(4000);
        }

        private void ChooseRecordingsFolder()
        {
            try
            {
                using var dialog = new WinForms.FolderBrowserDialog
                {
                    Description = "Folder for the exam recordings (one sub-folder per exam). Takes effect at the next exam start.",
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = true,
                    SelectedPath = Directory.Exists(_server.Exams.Folder) ? _server.Exams.Folder : Core.Settings.AppSettings.DefaultDataFolder
                };
                // A cancelled dialog or a blank path leaves the setting untouched.
                if (dialog.ShowDialog() != WinForms.DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath)) return;
                bool applied = _server.SetRecordingsFolder(dialog.SelectedPath);
                // False from the server means an exam is running, and the new folder takes effect
                // only after it ends.
                Balloon("Recordings folder", applied ? dialog.SelectedPath : dialog.SelectedPath + "\nused after the running exam ends");
            }
            catch (Exception ex)
            {
                WinForms.MessageBox.Show(ex.Message, "DORMETOR");
            }
        }

        private void OpenRecordingsFolder()
        {
            // Creates the folder if missing so the shell has something to open; on failure it
            // shows the error and opens nothing.
            try { Directory.CreateDirectory(_server.Exams.Folder); }
            catch (Exception ex)
            {
                WinForms.MessageBox.Show(ex.Message, "DORMETOR");
                return;
            }
            OpenPath(_server.Exams.Folder, isFile: false);
        }

        /// <summary>
        /// Missing files are created empty first, so the shell opens them in their associated
        /// editor rather than failing.
        /// </summary>
        private static void OpenPath(string path, bool isFile)
        {
            try
            {
                if (isFile && !File.Exists(path)) File.WriteAllText(path, "");
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                WinForms.MessageBox.Show(ex.Message, "DORMETOR");
            }
        }

        /// <summary>
        /// Hides and disposes the icon before the loop ends, so it does not linger in the
        /// notification area after exit.
        /// </summary>
        protected override void ExitThreadCore()
        {
            _timer.Stop();
            _icon.Visible = false;
            _icon.Dispose();
            base.ExitThreadCore();
        }
    }
}
