/*
 * Lets the user pick how the simulator's NMEA stream reaches the server: through a TCP port fed by
 * a virtual serial port tool, on loopback or on every interface, or by reading a COM port
 * directly. The constructor fills the controls from the stored setting. Every input change runs
 * Changed, which rebuilds the setting string through Value and enables APPLY only when that string
 * differs from the stored one. A one-second timer rewrites the status text, and ApplyAsync and
 * InstallAsync report back through Changed and RefreshStatus when they finish.
 */
using System.Diagnostics;
using System.Net;
using DORMETOR.App.Hosting;
using DORMETOR.Core.Sources;

namespace DORMETOR.App.Tray;

/// <summary>
/// Data link with Condor Soaring. Condor sends its NMEA to a COM port; since finding that virtual COM pair
/// by hand is the repeated complaint, DORMETOR can also listen for it directly: HW VSP3 creates a virtual COM port
/// that forwards to a TCP port (tcp:4353 by default), and DORMETOR reads that. Free; installed on request.
/// A plain COM port is still offered for those who already have it.
/// </summary>
public sealed class CondorForm : Form
{
    private readonly DormetorServer _server;
    private readonly RadioButton _tcp;
    private readonly RadioButton _com;
    private readonly NumericUpDown _tcpPort;
    private readonly CheckBox _lan;
    private readonly ComboBox _comPort;
    private readonly Button _refresh;
    private readonly Label _steps;
    private readonly Button _install;
    private readonly Label _status;
    private readonly Button _apply;
    private readonly Button _close;
    private readonly System.Windows.Forms.Timer _poll;
    /// <summary>
    /// Case-insensitive snapshot of the COM ports present when the window opened, so RefreshStatus
    /// can list ports created later, such as the one the tool adds, as new.
    /// </summary>
    private readonly HashSet<string> _portsAtOpen;
    /// <summary>
    /// Result of the last install attempt, shown above the status lines; an empty string shows
    /// nothing.
    /// </summary>
    private string _installNote = "";
    /// <summary>
    /// True while InstallAsync runs; Changed keeps the install button disabled and a second click
    /// returns at once.
    /// </summary>
    private bool _downloading;

    public CondorForm(DormetorServer server)
    {
        _server = server;
        Text = "DORMETOR – Condor link";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ClientSize = new Size(600, 520);
        // Uses the executable's associated icon, or the generic application icon when that call
        // returns null.
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? SystemIcons.Application;
        // Lays controls out in one non-wrapping row and overwrites each control's margin with a
        // 3-pixel top offset and an 8-pixel right gap.
        FlowLayoutPanel Line(Control[] items)
        {
            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0)
            };
            foreach (var item in items)
            {
                item.Margin = new Padding(0, 3, 8, 0);
                panel.Controls.Add(item);
            }
            return panel;
        }

        _tcp = new RadioButton { Text = "HW VSP3 (recommended): a virtual COM port that forwards to TCP port", AutoSize = true };
        _com = new RadioButton { Text = "Manual alternative: read a COM port", AutoSize = true };
        _tcpPort = new NumericUpDown { Minimum = 1, Maximum = 65535, Width = 70 };
        _lan = new CheckBox { Text = "Condor runs on another PC (listen on the network)", AutoSize = true };
        _comPort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        _refresh = new Button { Text = "Refresh", Width = 70, Height = 24 };
        _steps = new Label { TextAlign = ContentAlignment.TopLeft };
        _install = new Button { Text = "Download and open the HW VSP3 installer", Width = 290, Height = 30 };
        _status = new Label { TextAlign = ContentAlignment.TopLeft, ForeColor = SystemColors.GrayText };
        _apply = new Button { Text = "APPLY", Width = 110, Height = 32 };
        _close = new Button { Text = "CLOSE", Width = 100, Height = 32 };

        // For a COM setting the spinner still gets 4353, so switching to TCP starts from a value.
        // The LAN box is ticked only for a TCP setting whose parsed address is not loopback.
        var current = CondorLink.Parse(_server.Settings.CondorPort);
        _tcp.Checked = !current.IsCom;
        _com.Checked = current.IsCom;
        _tcpPort.Value = current.IsCom ? 4353 : current.Port;
        _lan.Checked = !current.IsCom && !current.Address.Equals(IPAddress.Loopback);
        _portsAtOpen = new HashSet<string>(CondorNmeaSource.ComPorts(), StringComparer.OrdinalIgnoreCase);
        // When the parsed setting has no COM name, FillPorts falls back to the last listed port.
        FillPorts(current.Com);

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Each call appends one row in call order and docks the control to fill it. Rows are
        // absolute pixels unless a type is given; the steps label takes the one percent row and
        // absorbs the leftover height.
        void Add(Control c, float height, SizeType type = SizeType.Absolute)
        {
            grid.RowStyles.Add(new RowStyle(type, height));
            c.Dock = DockStyle.Fill;
            grid.Controls.Add(c, 0, grid.RowCount++);
        }
        Add(new Label { Text = "Condor sends its instrument data (NMEA) to a COM port. Choose how it reaches DORMETOR:" }, 26);
        Add(Line([_tcp, _tcpPort]), 30);
        Add(Line([new Label { Width = 16 }, _lan]), 26);
        Add(Line([_com, _comPort, _refresh]), 30);
        Add(_steps, 100, SizeType.Percent);
        var source = new LinkLabel
        {
            Text = "HW VSP3 is free software by HW group: https://www.hw-group.com/software/hw-vsp3-virtual-serial-port",
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        source.LinkClicked += (_, _) => Open("https://www.hw-group.com/software/hw-vsp3-virtual-serial-port");
        var guide = new LinkLabel { Text = "Setup guide with pictures", AutoSize = true };
        // The guide is served by the app's own local web listener on its configured port.
        guide.LinkClicked += (_, _) => Open($"http://localhost:{_server.Settings.ListenPort}/condor.html");
        guide.Margin = new Padding(0, 9, 0, 0);
        Add(Line([_install, guide]), 36);
        Add(source, 24);
        Add(_status, 96);
        // Right-to-left flow puts CLOSE at the right edge with APPLY to its left.
        Add(new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0),
            Controls = { _close, _apply }
        }, 40);
        Controls.Add(grid);

        // Every input goes through Changed, which keeps the enabled states, APPLY and the step
        // text in step with the controls.
        _tcp.CheckedChanged += (_, _) => Changed();
        _com.CheckedChanged += (_, _) => Changed();
        _lan.CheckedChanged += (_, _) => Changed();
        _tcpPort.ValueChanged += (_, _) => Changed();
        _comPort.TextChanged += (_, _) => Changed();
        // Rebuilding the list keeps the current text as the selection, so a refresh does not lose
        // the user's choice.
        _refresh.Click += (_, _) => FillPorts(_comPort.Text);
        _install.Click += async (_, _) => await InstallAsync();
        _apply.Click += async (_, _) => await ApplyAsync();
        _close.Click += (_, _) => Close();
        _poll = new System.Windows.Forms.Timer { Interval = 1000 };
        _poll.Tick += (_, _) => RefreshStatus();
        _poll.Start();
        // Disposing the timer on close stops ticks from updating the form after it is gone.
        FormClosed += (_, _) => _poll.Dispose();
        Changed();
        RefreshStatus();
    }

    /// <summary>
    /// Rebuilds the drop-down from the ports listed now. With ports COM3 and COM7 and no selection
    /// given, the text becomes "COM7"; with no ports it becomes empty.
    /// </summary>
    private void FillPorts(string? selected)
    {
        _comPort.Items.Clear();
        foreach (var port in CondorNmeaSource.ComPorts())
        {
            _comPort.Items.Add(port);
        }
        _comPort.Text = selected ?? (_comPort.Items.Count > 0 ? (string)_comPort.Items[^1]! : "");
    }

    /// <summary>
    /// The value that ends up in settings: "tcp:<port>" (or "tcp:*:<port>" to hear Condor's machine on
    /// the network), or the chosen COM port.
    /// </summary>
    private string? Value()
    {
        // Port 4353 gives "tcp:4353", or "tcp:*:4353" with the LAN box ticked.
        if (_tcp.Checked)
        {
            return _lan.Checked ? $"tcp:*:{(int)_tcpPort.Value}"
                                : $"tcp:{(int)_tcpPort.Value}";
        }
        // A COM entry that does not parse as a COM port yields null, which keeps APPLY disabled
        // and makes ApplyAsync return.
        var com = CondorLink.Parse(_comPort.Text);
        return com.IsCom ? com.Com : null;
    }

    private void Changed()
    {
        // The TCP-only controls follow the TCP radio button, but a running download overrides the
        // install button.
        _lan.Enabled = _install.Enabled = _tcpPort.Enabled = _tcp.Checked;
        if (_downloading)
        {
            _install.Enabled = false;
        }
        _refresh.Enabled = _comPort.Enabled = _com.Checked;
        var value = Value();
        // The comparison ignores case, so "com7" against a stored "COM7" counts as unchanged.
        _apply.Enabled = value is not null && !string.Equals(value, _server.Settings.CondorPort, StringComparison.OrdinalIgnoreCase);
        // The TCP steps show the port typed in the spinner and switch the IP address line between
        // loopback and this PC's address with the LAN box.
        _steps.Text = _tcp.Checked
            ? $"1. Install HW VSP3 (button below; Windows asks for the administrator's consent) and start it.\n" +
              "2. Tab \"Settings\": \"NVT Enabled\" must be off (it alters the data). Leave \"TCP Server Mode\" off.\n" +
              $"3. Tab \"Virtual Serial Port\": Port Name = a free COM port (for example COM7), IP Address = {(_lan.Checked ? "the address of this PC" : "127.0.0.1")}, Port = {(int)_tcpPort.Value}, then \"Create COM\".\n" +
              $"4. Condor: Setup → Options → NMEA output: enable it and choose that COM port.\n5. On the map page take the seat PILOT · CONDOR, then start the flight in Condor.{(_lan.Checked ? "\nAllow DORMETOR in the Windows firewall when it asks." : "")}"
            : "For a COM port from any virtual pair tool, a serial cable or Bluetooth.\n1. Condor: Setup → Options → NMEA output: enable it and choose the port Condor writes to.\n2. Choose here the port DORMETOR reads (with a virtual pair: the other port of the pair) and APPLY.\n3. On the map page take the seat PILOT · CONDOR, then start the flight in Condor.\nA real cable needs the same speed on both sides (4800 baud; settings.json \"condorBaud\").";
    }

    private void RefreshStatus()
    {
        // Recomputed on every tick, so ports created or removed while the window is open show up
        // within a second.
        var now = CondorNmeaSource.ComPorts();
        var added = now.Where(p => !_portsAtOpen.Contains(p)).ToList();
        // The simulator's seat is the flight whose Id is "CD"; it is absent until someone takes
        // that seat on the map page.
        var condor = _server.Flights.Flights.FirstOrDefault(f => f.Id == "CD");
        _status.Text = (_installNote.Length > 0 ? _installNote + "\n" : "")
            + "COM ports on this PC: " + (now.Count > 0 ? string.Join(", ", now) : "none")
            + (added.Count > 0 ? "  (new since this window opened: " + string.Join(", ", added) + ": choose it in Condor)" : "")
            + "\nDORMETOR reads: " + CondorLink.Parse(_server.Settings.CondorPort).Describe() + "\n"
            + (condor is null ? "No Condor seat taken yet: open the map page and choose PILOT · CONDOR."
                : $"{condor.Callsign}: {condor.Source.StatusText}");
        // Green only when that seat's source reports a connection; otherwise grey, including when
        // there is no seat.
        _status.ForeColor = condor?.Source.IsConnected == true ? Color.DarkGreen : SystemColors.GrayText;
    }

    private async Task InstallAsync()
    {
        // Re-entry guard: ignores clicks while a download is already in progress.
        if (_downloading)
        {
            return;
        }
        _downloading = true;
        _install.Enabled = false;
        _installNote = "Downloading hw-vsp3s_3-1-2.exe from hw-group.com…";
        RefreshStatus();
        try
        {
            // The client lives only for this attempt. A three-minute timeout bounds a stalled
            // download, and the failure lands in the general catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("DORMETOR");
            var folder = Path.Combine(_server.DataFolder, "downloads");
            // Saves into a "downloads" subfolder of the data folder and returns the local path
            // that is launched next.
            var path = await CondorBridge.DownloadAsync(http, folder, CancellationToken.None,
                "https://www.hw-group.com/files/download/sw/version/hw-vsp3s_3-1-2.exe",
                "d478ee02a6c5056a6f53718cc5598cd997e7dae8dac6b6a5e09ca9cf7c952a70");
            _installNote = "HW VSP3 3.1.2 installer checked and opened: follow it, then steps 2 to 5 above.";
            // Shell execution lets Windows ask for elevation; refusing it raises Win32Exception,
            // which is handled separately from download errors.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            _installNote = "The installer was not started (consent refused).";
        }
        catch (Exception ex)
        {
            // Any other failure is recorded in the note, and the user may open the tool's web page
            // instead.
            _installNote = "Download failed: " + ex.Message;
            if (MessageBox.Show(ex.Message + "\n\nOpen the HW VSP3 page of HW group instead?",
                    "DORMETOR", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                Open("https://www.hw-group.com/software/hw-vsp3-virtual-serial-port");
            }
        }
        finally
        {
            // The flag is cleared before Changed runs, so Changed can enable the install button
            // again.
            _downloading = false;
            Changed();
            RefreshStatus();
        }
    }

    /// <summary>
    /// Disables APPLY during the await so a second click cannot send the value twice. Afterwards
    /// Changed compares against the stored setting again: APPLY stays off once the server holds the
    /// value and comes back if the stored value did not change.
    /// </summary>
    private async Task ApplyAsync()
    {
        var value = Value();
        if (value is null)
        {
            return;
        }
        _apply.Enabled = false;
        try
        {
            await _server.SetCondorPortAsync(value);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "DORMETOR");
        }
        Changed();
        RefreshStatus();
    }

    /// <summary>
    /// Hands the address to the shell. Failures appear in a message box instead of propagating out
    /// of the click handler.
    /// </summary>
    private static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "DORMETOR");
        }
    }
}
