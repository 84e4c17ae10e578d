/*
 * Finds the exam kit folder and the recording tools folder on disk and caches the result, looking
 * again at most once per interval. It rechecks when a property is read. The file-system checks run
 * outside the lock, and only the cached fields are written under _gate. Changes in the installed
 * state and a one-time use of the legacy tools folder are logged. IsExamPath decides which request
 * paths belong to the exam features.
 */
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Exams;

public sealed class ExamKit
{
    public const string FolderName = "Examkit";
    public const string ToolsFolderName = "tools";
    public static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(10);
    public const string NotInstalledError = "exam kit not installed";

    public static string LegacyToolsFolder =>
        System.IO.Path.Combine(DORMETOR.Core.Settings.AppSettings.DefaultDataFolder, ToolsFolderName);

    /// <summary>
    /// A prefix matches only when the path ends right after it or continues with '/' or '?';
    /// "/api/exams/1" matches and "/api/examx" does not.
    /// </summary>
    private static readonly string[] GatedPrefixes = { "/api/exam", "/api/exams", "/api/tools" };
    private static readonly string[] GatedFiles = { "/replay.html", "/replay.js", "/replay.css" };

    private readonly string? _setting;
    private readonly string _exeFolder;
    private readonly string _dataFolder;
    private readonly string? _toolsSetting;
    private readonly string? _legacyToolsFolder;
    private readonly Func<bool> _examRunning;
    private readonly Func<DateTime> _clock;
    private readonly TimeSpan _interval;
    private readonly ILogger _log;
    private readonly object _gate = new();
    private DateTime _checkedUtc = DateTime.MinValue;
    private bool _installed;
    private bool _toolsMigrated;
    private bool _migrationLogged;
    /// <summary>
    /// Stays null until the first Refresh, so the first check always logs the installed state, and
    /// later checks log only when it flips.
    /// </summary>
    private bool? _loggedInstalled;
    private string _folder = "";
    private string _toolsFolder = "";

    public ExamKit(string settingFolder, string exeFolder, string dataFolder,
        string? toolsSetting = null, string? legacyToolsFolder = null,
        Func<bool>? examRunning = null, ILogger? log = null, Func<DateTime>? clock = null,
        TimeSpan? checkInterval = null)
    {
        // A blank setting becomes null, so Candidates falls back to the default locations.
        _setting = string.IsNullOrWhiteSpace(settingFolder) ? null : settingFolder.Trim();
        _exeFolder = exeFolder;
        _dataFolder = dataFolder;
        _toolsSetting = string.IsNullOrWhiteSpace(toolsSetting) ? null : toolsSetting.Trim();
        _legacyToolsFolder = string.IsNullOrWhiteSpace(legacyToolsFolder) ? null : legacyToolsFolder;
        _examRunning = examRunning ?? (() => false);
        _clock = clock ?? (() => DateTime.UtcNow);
        _interval = checkInterval ?? CheckInterval;
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        // Fills the cache at once, so the first property read doesn't have to touch the disk.
        Refresh();
    }

    /// <summary>
    /// A folder set in settings is the only candidate. Otherwise the kit's folder under the exe
    /// folder is tried before the one under the data folder.
    /// </summary>
    public static IReadOnlyList<string> Candidates(string? settingFolder, string exeFolder, string dataFolder)
    {
        if (!string.IsNullOrWhiteSpace(settingFolder))
            return new[] { settingFolder.Trim() };
        return new[]
        {
            System.IO.Path.Combine(exeFolder, FolderName),
            System.IO.Path.Combine(dataFolder, FolderName),
        };
    }

    public string Folder { get { MaybeRefresh(); lock (_gate) return _folder; } }
    public bool ForcedOff { get; set; }
    public bool Installed { get { if (ForcedOff) return false; MaybeRefresh(); lock (_gate) return _installed; } }
    /// <summary>
    /// ForcedOff wins over everything else. Otherwise a running exam keeps the kit enabled even
    /// when its folder is missing.
    /// </summary>
    public bool Enabled { get { if (ForcedOff) return false; MaybeRefresh(); bool installed; lock (_gate) installed = _installed; return installed || _examRunning(); } }
    public string RecordingsFolder => System.IO.Path.Combine(Folder, "Recordings");
    public string ToolsFolder { get { MaybeRefresh(); lock (_gate) return _toolsFolder; } }
    public bool ToolsMigrated { get { MaybeRefresh(); lock (_gate) return _toolsMigrated; } }
    public string Hint => $"create the folder {Folder} to enable the exam recording (or set examKitFolder in settings.json)";

    private void MaybeRefresh()
    {
        bool due;
        // With the 10-second default, reads within 10 s of the last check use the cache; the first
        // read after that runs a full Refresh.
        lock (_gate) due = _clock() - _checkedUtc >= _interval;
        if (due) Refresh();
    }

    public void Refresh()
    {
        var candidates = Candidates(_setting, _exeFolder, _dataFolder);
        // When no candidate exists, the first one is still reported, so the hint names a folder to
        // create and Installed is false.
        var folder = candidates.FirstOrDefault(System.IO.Directory.Exists) ?? candidates[0];
        var installed = System.IO.Directory.Exists(folder);
        var kitTools = System.IO.Path.Combine(folder, ToolsFolderName);
        var usedLegacy = false;
        string toolsFolder;
        // A tools setting takes priority. Next comes the legacy folder, but only if it exists and
        // the kit's tools folder has neither ffmpeg nor Chromium. Otherwise the kit's own tools
        // folder is used.
        if (_toolsSetting != null) toolsFolder = _toolsSetting;
        else if (_legacyToolsFolder != null && System.IO.Directory.Exists(_legacyToolsFolder) && !HasTools(kitTools))
        {
            toolsFolder = _legacyToolsFolder;
            usedLegacy = true;
        }
        else toolsFolder = kitTools;
        bool change;
        bool migrated;
        lock (_gate)
        {
            _checkedUtc = _clock();
            _folder = folder;
            _installed = installed;
            change = _loggedInstalled != installed;
            _loggedInstalled = installed;
            // The migration notice goes out once per instance, and only while the kit is
            // installed.
            migrated = usedLegacy && installed && !_migrationLogged;
            if (migrated) _migrationLogged = true;
            _toolsFolder = toolsFolder;
            _toolsMigrated = usedLegacy;
        }
        if (change)
        {
            if (installed) _log.LogInformation("exam kit: {Folder} (tools in {Tools})", folder, toolsFolder);
            else _log.LogInformation("exam kit not installed: {Hint}", $"create the folder {folder} to enable the exam recording (or set examKitFolder in settings.json)");
        }
        if (migrated) _log.LogInformation("recording tools: using the old folder {Legacy} because {InKit} has none; move them there to keep them in the kit", _legacyToolsFolder, kitTools);
    }

    public static bool HasTools(string folder) =>
        System.IO.Directory.Exists(folder) && (RecordingTools.FindFfmpeg(folder) != null || RecordingTools.FindChromium(folder, false) != null);

    public static bool IsExamPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // Backslashes are turned into slashes first, so Windows-style paths are matched the same
        // way.
        var p = path.Replace('\\', '/');
        foreach (var prefix in GatedPrefixes)
        {
            if (p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && (p.Length == prefix.Length || p[prefix.Length] == '/' || p[prefix.Length] == '?'))
                return true;
        }
        foreach (var file in GatedFiles)
        {
            if (p.Equals(file, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
