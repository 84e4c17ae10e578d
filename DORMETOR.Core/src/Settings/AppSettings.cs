using System.Text.Json;
using System.Text.Json.Serialization;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Settings;

public sealed class AppSettings
{
    public int ListenPort { get; set; } = 5555;
    public string Source { get; set; } = "xplane-web";

    // Microsoft Flight Simulator
    public string MsfsSimConnectDll { get; set; } = "";
    public string MsfsCallsign { get; set; } = "HB-MSF";
    public string MsfsLink { get; set; } = "native";
    public string MsfsAddress { get; set; } = "";

    // Condor 2
    public string CondorPort { get; set; } = "tcp:4353";
    public int CondorBaud { get; set; } = 4800;
    public string CondorCallsign { get; set; } = "HB-3210";

    // X-Plane
    public string XPlaneHost { get; set; } = "127.0.0.1";
    public string XPlaneCallsign { get; set; } = "HB-XPL";
    public int XPlaneWebPort { get; set; } = 8086;
    public int XPlaneUdpPort { get; set; } = 49000;

    public string AerodromesFolder { get; set; } = "";
    /// <summary>The site the tray's VFR manual download signs in to.</summary>
    public string SkybriefingUrl { get; set; } = "https://www.skybriefing.com/";
    public double AerodromeRadiusNm { get; set; } = 10d;
    public int ChartRenderDpi { get; set; } = 150;
    public int PushRateHz { get; set; } = 5;
    public int TrailPoints { get; set; } = 900;
    public int VideoHeight { get; set; } = 720;
    public string SessionAudio { get; set; } = "mix";

    public bool CheckUpdates { get; set; } = true;
    public string UpdateUrl { get; set; } = "https://updates.example/update/manifest.xml";

    public SimulatedFlightPlan Simulation { get; set; } = new();

    // ------------ web edition, never written back by the desktop app ------------
    [JsonIgnore] public string Edition { get; set; } = "desktop";
    [JsonIgnore] public string PublicUrl { get; set; } = "";
    [JsonIgnore] public int MaxRooms { get; set; } = 50;
    [JsonIgnore] public int MaxFlightsPerRoom { get; set; } = 8;
    /// <summary>Idle rooms close after this many minutes with no position.</summary>
    [JsonIgnore] public int RoomIdleMinutes { get; set; } = 30;
    [JsonIgnore] public int PrivateRoomIdleMinutes { get; set; } = 5;
    /// <summary>Shared secret for the remote admin endpoint; empty = admin off.</summary>
    [JsonIgnore] public string AdminPassword { get; set; } = "";
    /// <summary>A viewer's session closes after this many hours.</summary>
    [JsonIgnore] public double RoomMaxHours { get; set; } = 6;
    // Voice (web only). "on" = every room is talkable; "off" = no mic ever.
    [JsonIgnore] public string Voice { get; set; } = "on";
    /// <summary>ws(s):// LiveKit signalling URL handed to browsers; must be reachable BY them, so it is set at install.</summary>
    [JsonIgnore] public string LiveKitUrl { get; set; } = "";
    /// <summary>http(s) URL of the LiveKit server for the Agent's own RoomService calls; container network, not the host's.</summary>
    [JsonIgnore] public string LiveKitApiUrl { get; set; } = "http://livekit:7880";
    [JsonIgnore] public string LiveKitApiKey { get; set; } = "";
    [JsonIgnore] public string LiveKitApiSecret { get; set; } = "";
    /// <summary>Hard cap on one push-to-talk burst, enforced server-side.</summary>
    [JsonIgnore] public int PttMaxSeconds { get; set; } = 30;
    // Atlas AI
    /// <summary>FastAPI control plane the Agent forwards planning turns to. Without it Atlas holds voice but reasons nothing.</summary>
    [JsonIgnore] public string VoiceSidecarUrl { get; set; } = "";
    /// <summary>Outbound STT key.</summary>
    [JsonIgnore] public string DeepgramKey { get; set; } = "";
    /// <summary>Another server for the map data (tiles, terrain, airspaces, aircraft register) at the same paths; empty = the real ones.</summary>
    [JsonIgnore] public string MapDataUrl { get; set; } = "";
    /// <summary>Another address of the model API (Messages) and of the speech-to-text API; empty = the real ones.</summary>
    [JsonIgnore] public string AnthropicUrl { get; set; } = "";
    [JsonIgnore] public string DeepgramUrl { get; set; } = "";
    /// <summary>Outbound model key.</summary>
    [JsonIgnore] public string AnthropicKey { get; set; } = "";
    /// <summary>Refuse new Atlas use once the month's spend reaches this, USD. The ceiling, not an estimate.</summary>
    [JsonIgnore] public double AiUsdPerMonth { get; set; } = 80d;
    /// <summary>Whether the AI controller is available, and whether a pilot may fly alone with it (web edition).</summary>
    [JsonIgnore] public bool AiEnabled { get; set; } = true;
    [JsonIgnore] public bool AiSoloAllowed { get; set; } = true;
    [JsonIgnore] public bool VoiceEnabled => IsWeb && !string.Equals(Voice, "off", StringComparison.OrdinalIgnoreCase)
        && LiveKitApiKey.Length > 0 && LiveKitApiSecret.Length > 0;

    /// <summary>HTTP   -> ListenPort. HTTPS -> HttpsPort, or ListenPort+1 when 0.</summary>
    public int HttpsPort { get; set; }

    /// <summary>Explicit HttpsPort wins, else ListenPort+1; a negative HttpsPort gives 0.</summary>
    [JsonIgnore] public int EffectiveHttpsPort =>
        HttpsPort < 0 ? 0 : HttpsPort == 0 ? ListenPort + 1 : HttpsPort;

    public string RecordingsFolder { get; set; }

    public string ExamKitFolder { get; set; }

    public string ToolsFolder { get; set; }

    [JsonIgnore] public long TileCacheMaxBytes { get; set; }

    [JsonIgnore] public bool IsWeb =>
        string.Equals(Edition, "web", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore] public bool Commercial { get; set; }

    public static string DefaultDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORMETOR");

    public static string DefaultSettingsPath => Path.Combine(DefaultDataFolder, "settings.json");

    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static AppSettings LoadOrCreate(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions);
                if (loaded is not null) return loaded;
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"settings file {path} is not valid: {ex.Message}", ex);
        }
        var created = new AppSettings();
        created.Save(path);
        return created;
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>Resolves the aerodromes folder: explicit setting, then next to the
    /// binary, then walk up from it (docs/AERODROMES), then the AppData location.</summary>
    public string? ResolveAerodromesFolder(string exeDir)
    {
        if (!string.IsNullOrWhiteSpace(AerodromesFolder)) return AerodromesFolder;
        var shipped = Path.Combine(exeDir, "aerodromes");
        if (Directory.Exists(shipped)) return shipped;
        var dir = new DirectoryInfo(exeDir);
        for (var i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "docs", "AERODROMES");
            if (Directory.Exists(candidate)) return candidate;
        }
        var legacy = Path.Combine(DefaultDataFolder, "aerodromes");
        return Directory.Exists(legacy) ? legacy : null;
    }
}
