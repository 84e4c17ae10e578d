/*
 * Shows the update that the server's last check found and either applies it in place or sends the
 * user to a web page. The constructor reads the server's available update, decides once whether an
 * in-place apply is possible, and builds the layout. UPDATE NOW then either opens a page or runs
 * StartUpdate. StartUpdate awaits the server's apply while a 250 ms timer runs ShowProgress, which
 * reads the updater's shared status. The _busy flag ties these together: it locks the buttons and
 * blocks closing until the apply fails.
 */
using System.Diagnostics;
using DORMETOR.App.Hosting;
using DORMETOR.Core.Updates;

namespace DORMETOR.App.Tray;

/// <summary>
/// The "a new version is out" window. Release date, download size, scrolling notes, a release-notes link, and
/// UPDATE NOW / LATER. UPDATE NOW applies the update in place (when the install folder is writable) with a
/// progress bar; otherwise it sends the user to the download page. LATER closes the window.
/// </summary>
public sealed class UpdateForm : Form
{
    readonly DormetorServer _server;
    readonly UpdateInfo _info;
    readonly Label _headline = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    readonly TextBox _notes = new()
    {
        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        BackColor = SystemColors.Window,
    };
    readonly LinkLabel _link = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Release notes on the website" };
    readonly ProgressBar _progress = new() { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Visible = false };
    readonly Label _step = new() { Dock = DockStyle.Fill, AutoEllipsis = false, TextAlign = ContentAlignment.TopLeft };
    readonly Button _update = new() { Text = "UPDATE NOW", Width = 150, Height = 32 };
    readonly Button _later = new() { Text = "LATER", Width = 100, Height = 32 };
    readonly System.Windows.Forms.Timer _poll = new() { Interval = 250 };
    /// <summary>
    /// True from the start of an apply until a failure is seen; while true the window refuses to
    /// close and the buttons stay disabled.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Decided once in the constructor and never rechecked, so a folder that becomes writable later
    /// does not change the dialog.
    /// </summary>
    readonly bool _inPlace;

    /// <summary>Open the window, described by the server's latest update check; throws if no update is known.</summary>
    public UpdateForm(DormetorServer server)
    {
        _server = server;
        _info = server.Updates.Available ?? throw new InvalidOperationException("no update known");
        Text = $"DORMETOR update {_info.VersionText}";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Font;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ClientSize = new Size(520, 400);
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? SystemIcons.Application;

        // In-place is possible when this install's folder is writable and the update can be applied over this install.
        bool writable = server.Updater.IsInstallFolderWritable();
        bool compatible = _info.InPlaceFrom(server.Updates.Current);
        // Both checks are kept separately because the help text below uses compatible alone to
        // explain why an in-place update is not offered.
        _inPlace = writable & compatible;

        // Info grid.
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Shared row counter that the local Row function also advances, so rows appear in the
        // order they are added here.
        int row = 0;
        _headline.Font = new Font(Font.FontFamily, Font.Size + 2f, FontStyle.Bold);
        _headline.Text = $"DORMETOR {_info.VersionText} is available (you run {server.Version})";
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
        grid.Controls.Add(_headline, 0, row); grid.SetColumnSpan(_headline, 2); row++;
        // A missing publish date shows as "-"; a known date shows as year-month-day, for example
        // 2024-03-09.
        Row("Published", new Label { Text = _info.Published?.ToString("yyyy-MM-dd") ?? "-", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
        Row("Download", new Label { Text = $"{_info.SizeText}  ({_info.FileName})", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true });
        _notes.Text = string.IsNullOrWhiteSpace(_info.Notes) ? "(no notes)" : _info.Notes;
        // This is the only percent-sized row, so the notes box takes all height the fixed rows
        // leave over.
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        grid.Controls.Add(new Label { Text = "What is new", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, ForeColor = SystemColors.GrayText }, 0, row);
        grid.Controls.Add(_notes, 1, row); row++;
        // With no notes URL the link is hidden, but its 24-pixel row is still reserved.
        _link.Visible = !string.IsNullOrWhiteSpace(_info.NotesUrl);
        _link.LinkClicked += (_, _) => Open(_info.NotesUrl);
        Row("", _link, 24);
        var how = new Label
        {
            Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText,
            Text = _inPlace
                ? "UPDATE NOW replaces DORMETOR.exe, the wwwroot and data folders and restarts DORMETOR. Your settings, aerodrome documents, recordings and SimConnect files stay as they are."
                : !compatible
                    ? $"This version cannot be applied over {server.Version}: download it from the website and run the installer."
                    : $"The install folder {server.ExeFolder} is not writable by this user: download the new version from the website and run the installer.",
        };
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
        grid.Controls.Add(how, 0, row); grid.SetColumnSpan(how, 2); row++;
        Row("Progress", _progress, 24);
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        grid.Controls.Add(_step, 0, row); grid.SetColumnSpan(_step, 2); row++;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        buttons.Controls.Add(_later);
        buttons.Controls.Add(_update);
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        grid.Controls.Add(buttons, 0, row); grid.SetColumnSpan(buttons, 2); row++;
        Controls.Add(grid);

        if (!_inPlace)
        {
            _update.Text = "OPEN DOWNLOAD PAGE";
            _update.Width = 190;
        }
        _update.Click += (_, _) =>
        {
            if (_inPlace)
            {
                StartUpdate();
                return;
            }
            // No in-place update: send the user to the download page (the release notes page if there is one, else the site).
            Open(string.IsNullOrWhiteSpace(_info.NotesUrl) ? WebsiteOf(_info.Url) : _info.NotesUrl);
        };
        _later.Click += (_, _) => Close();
        // Enter triggers UPDATE NOW and Escape triggers LATER; Escape is also refused by the
        // FormClosing handler below while busy.
        AcceptButton = _update;
        CancelButton = _later;
        _poll.Tick += (_, _) => ShowProgress();
        // Covers every close path, including the title-bar button and Escape, so the window stays
        // open while an apply runs.
        FormClosing += (_, e) => { if (_busy) e.Cancel = true; };

        // If an apply is already running, show that instead.
        if (server.Updater.IsBusy)
        {
            // Setting _busy also makes StartUpdate return at once, so a second apply cannot begin
            // from this window.
            _busy = true;
            _update.Enabled = _later.Enabled = false;
            _progress.Visible = true;
            _poll.Start();
        }

        // Adds one fixed-height row with a grey caption in column 0 and the control in column 1,
        // then advances the shared row counter.
        void Row(string label, Control c, int height = 26)
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            grid.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = SystemColors.GrayText }, 0, row);
            grid.Controls.Add(c, 1, row);
            row++;
        }
    }

    static string WebsiteOf(string url)
    {
        // Keeps only the scheme and host and drops the path, query and port.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return "https://navproduct.example/";
        return $"{uri.Scheme}://{uri.Host}/";
    }

    async void StartUpdate()
    {
        // Guards against a second click while the apply is still awaited.
        if (_busy) return;
        _busy = true;
        _update.Enabled = _later.Enabled = false;
        _progress.Visible = true;
        _step.ForeColor = SystemColors.ControlText;
        _step.Text = "starting the download…";
        _poll.Start();
        try
        {
            // Nothing can cancel the apply from this window.
            var result = await _server.ApplyUpdateAsync(CancellationToken.None);
            // On success _busy stays true and polling continues, so the window stays locked while
            // the program restarts.
            _step.Text = $"DORMETOR {result.Version} installed; restarting…";
            _progress.Value = 100;
        }
        catch (Exception ex)
        {
            // Polling stops first so a later tick cannot overwrite the error text or the button
            // state set below.
            _poll.Stop();
            _busy = false;
            _step.ForeColor = Color.Firebrick;
            _step.Text = "The update did not work: " + ex.Message;
            _update.Enabled = _later.Enabled = true;
        }
    }

    /// <summary>
    /// Runs on each timer tick on the UI thread and mirrors the updater's shared status into the
    /// bar and the step label.
    /// </summary>
    void ShowProgress()
    {
        var p = _server.Updater.Status;
        // The applying state is shown as a marquee, and its percent is not used.
        _progress.Style = p.State == "applying" ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        // Out-of-range percents are clamped, for example 130 becomes 100 and -5 becomes 0.
        if (p.State != "applying") _progress.Value = Math.Clamp(p.Percent, 0, 100);
        // Other states, such as failed, leave the current step text as it is.
        if (p.State is "downloading" or "verifying" or "applying" or "done") _step.Text = p.Step;
        // This handles failures of an apply this window only attached to. Once either this branch
        // or the catch in StartUpdate clears _busy, this branch no longer fires.
        if (p.State == "failed" && _busy && !_server.Updater.IsBusy)
        {
            _poll.Stop();
            _busy = false;
            _update.Enabled = _later.Enabled = true;
            _step.ForeColor = Color.Firebrick;
            _step.Text = "The update did not work: " + (p.Error ?? "unknown error");
        }
    }

    static void Open(string? url)
    {
        // A blank URL does nothing, so hidden or empty links are harmless no-ops.
        if (string.IsNullOrWhiteSpace(url)) return;
        // Shell execution hands the URL to the system's default handler, usually the browser.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "DORMETOR"); }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is created as a field rather than in a components container, so it must be
        // disposed here.
        if (disposing) _poll.Dispose();
        base.Dispose(disposing);
    }
}
