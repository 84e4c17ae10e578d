/*
 * Starts DORMETOR from the command line: it parses the arguments, finishes a pending auto-update
 * handover, loads settings with --port and --source applied on top, and starts the server. With
 * --headless it blocks until the server shuts down. Otherwise it sets up Windows Forms, checks a
 * per-session mutex and runs the tray icon. Failures are reported on the console when headless or
 * in a message box otherwise. Main returns 0 for a normal end or help, 2 for settings that cannot
 * be loaded, and 3 when the server cannot start.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using DORMETOR.App.Hosting;
using DORMETOR.App.Tray;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Updates;

namespace DORMETOR.App
{
    internal static class Program
    {
        public static string Version => DormetorServer.VersionOf(Assembly.GetExecutingAssembly());

        /// <summary>
        /// Windows Forms needs a single-threaded apartment UI thread for the tray, dialogs and
        /// clipboard.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            var options = StartOptions.Parse(args);
            if (options.ShowHelp)
            {
                MessageBox.Show(
                    "DORMETOR [--headless] [--port N] [--source xplane-web|xplane-udp] [--settings <file>] [--open]\n\n" +
                    "  --headless   run without the tray icon (service-like, stop with Ctrl+C or by closing the process)\n" +
                    "  --port       override the listen port of the web page (default from settings.json: 5555)\n" +
                    "  --source     how the X-Plane seat connects: xplane-web (X-Plane 12.1.1+, same PC) or xplane-udp (LAN);\n" +
                    "               the MSFS 2024 seat always uses SimConnect (default from settings.json: xplane-web)\n" +
                    "  --settings   use another settings file (default %LOCALAPPDATA%\\DORMETOR\\settings.json)\n" +
                    "  --open       open the page in the default browser after start\n" +
                    "  --wait-pid   (internal) used by the auto-update to start the new exe once the old one has exited",
                    "DORMETOR", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            // "--wait-pid" is handed over by the auto-update: the exe here is the new one, the old one is
            // about to exit (it holds the exe locked until then).
            if (options.WaitPid is { } oldPid)
            {
                // Failures are swallowed because GetProcessById throws when the old process has
                // already exited, and the wait gives up after 30 seconds instead of blocking
                // startup.
                try
                {
                    using var old = Process.GetProcessById(oldPid);
                    old.WaitForExit(30_000);
                }
                catch { }
            }
            // This runs on every start, not only after an update, once the old process has had its
            // chance to release the file.
            Updater.DeleteOldExe(AppContext.BaseDirectory);

            AppSettings settings;
            try
            {
                settings = AppSettings.LoadOrCreate(options.SettingsPath);
            }
            catch (Exception ex)
            {
                if (options.Headless) Console.Error.WriteLine(ex.Message);
                else MessageBox.Show(ex.Message, "DORMETOR settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
            // Command-line values take precedence over what the settings file holds.
            if (options.Port is { } port) settings.ListenPort = port;
            if (options.Source is { } source) settings.Source = source;

            // The server is disposed when Main returns, on every path below, including the
            // headless and second-instance exits.
            using var server = new DormetorServer(settings, options);
            try
            {
                server.Start();
            }
            catch (Exception ex)
            {
                var message = $"DORMETOR could not start on port {settings.ListenPort}: {ex.Message}";
                if (options.Headless) Console.Error.WriteLine(message);
                else MessageBox.Show(message, "DORMETOR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            }

            if (options.Headless)
            {
                server.WaitForShutdown();
                return 0;
            }

            global::ApplicationConfiguration.Initialize();
            // The Local\ prefix scopes the mutex to the current Windows session. The using keeps
            // it alive and owned through Application.Run, so later starts see firstInstance as
            // false.
            using var singleInstance = new Mutex(initiallyOwned: true, @"Local\DORMETOR.SingleInstance", out var firstInstance);
            if (!firstInstance)
            {
                // Already running: just show the page in the browser.
                server.OpenInBrowser();
                return 0;
            }
            Application.Run(new TrayContext(server));
            return 0;
        }
    }
}

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Sets up visual styles, default text rendering without the compatible GDI+ path, and
    /// per-monitor DPI awareness before the tray context creates any form.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
