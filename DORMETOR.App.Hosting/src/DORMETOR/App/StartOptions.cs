using DORMETOR.Core.Settings;
using Microsoft.Extensions.Logging;

namespace DORMETOR.App;

/// <summary>
/// Parsované volby spuštění aplikace (argumenty příkazové řádky)
/// </summary>
public sealed class StartOptions
{
    /// <summary>
    /// Text nápovědy k volbám
    /// </summary>
    public const string HelpText = "DORMETOR [--headless] [--port N] [--source xplane-web|xplane-udp] [--settings <file>] [--open]\n\n  --headless   run without the tray icon (service-like, stop with Ctrl+C or by closing the process)\n  --port       override the listen port of the web page (default from settings.json: 5555)\n  --source     how the X-Plane seat connects: xplane-web (X-Plane 12.1.1+, same PC) or xplane-udp (LAN);\n               the MSFS 2024 seat always uses SimConnect (default from settings.json: xplane-web)\n  --settings   use another settings file (default %LOCALAPPDATA%\\DORMETOR\\settings.json)\n  --open       open the page in the default browser after start\n  --wait-pid   (internal) used by the auto-update to start the new exe once the old one has exited";

    /// <summary>
    /// Cesta k souboru nastavení
    /// </summary>
    public string SettingsPath { get; set; } = AppSettings.DefaultSettingsPath;

    /// <summary>
    /// Složka s daty
    /// </summary>
    public string DataFolder { get; set; }

    /// <summary>
    /// Nejnižší úroveň logování
    /// </summary>
    public LogLevel LogLevel { get; set; } = LogLevel.Information;

    /// <summary>
    /// Bez tray ikony
    /// </summary>
    public bool Headless { get; set; }

    /// <summary>
    /// Zobrazit nápovědu k volbám
    /// </summary>
    public bool ShowHelp { get; private set; }

    /// <summary>
    /// Při startu otevřít stránku v prohlížeči
    /// </summary>
    public bool OpenBrowser { get; private set; }

    /// <summary>
    /// Port stránky (přepíše hodnotu ze settings.json)
    /// </summary>
    public int? Port { get; private set; }

    /// <summary>
    /// Zdroj dat X-Plane (xplane-udp, xplane-web; přepíše hodnotu ze settings.json)
    /// </summary>
    public string Source { get; private set; }

    /// <summary>
    /// PID procesu, na jehož skončení se čeká před startem (autoupdate)
    /// </summary>
    public int? WaitPid { get; private set; }

    /// <summary>
    /// Parsuje argumenty příkazové řádky
    /// </summary>
    public static StartOptions Parse(string[] args)
    {
        // Options that are not given keep the defaults from the property initializers. When an
        // option repeats, the last occurrence wins.
        StartOptions options = new StartOptions();

        for (int i = 0; i < args.Length; i++)
        {
            // Option names match case-insensitively. Tokens that match no case, including stray
            // values, are skipped without an error.
            switch (args[i].ToLowerInvariant())
            {
                case "--headless":
                    options.Headless = true;
                    break;
                case "--open":
                    options.OpenBrowser = true;
                    break;
                case "--help":
                case "-h":
                case "/?":
                    options.ShowHelp = true;
                    break;
                case "--port":
                    // A missing or non-numeric value leaves Port null and is not consumed, so the
                    // next loop pass examines that token as an option.
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out int port))
                    {
                        options.Port = port;
                        i++;
                    }
                    break;
                case "--source":
                    if (i + 1 < args.Length)
                    {
                        // The next token is taken as the value whatever it is, even when it looks
                        // like another option. It is not checked against the sources listed in
                        // HelpText.
                        options.Source = args[++i];
                    }
                    break;
                case "--settings":
                    if (i + 1 < args.Length)
                    {
                        // The path is resolved against the working directory at parse time, so a
                        // relative path keeps pointing to the same file if the directory changes
                        // later.
                        options.SettingsPath = Path.GetFullPath(args[++i]);
                    }
                    break;
                case "--wait-pid":
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out int pid))
                    {
                        options.WaitPid = pid;
                        i++;
                    }
                    break;
            }
        }

        return options;
    }

    /// <summary>
    /// Argumenty pro restart exe (autoupdate) = nynější argumenty bez --wait-pid a jeho hodnoty
    /// </summary>
    public static List<string> ArgumentsForRestart()
    {
        // Skip(1) drops the first element, which is the program path, and leaves only the user
        // arguments.
        List<string> source = Environment.GetCommandLineArgs().Skip(1).ToList();
        List<string> result = new List<string>();

        for (int i = 0; i < source.Count; i++)
        {
            if (source[i].Equals("--wait-pid", StringComparison.OrdinalIgnoreCase))
            {
                // The following token is skipped as well, whatever it is. Unlike Parse, this does
                // not require it to be a number.
                i++;
            }
            else
            {
                result.Add(source[i]);
            }
        }

        return result;
    }
}
