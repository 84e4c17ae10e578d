using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Exams;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Security;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Sources;
using DORMETOR.Core.Tiles;
using DORMETOR.Core.Updates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Hosting;

/// <summary>
/// The composition root: builds the services from the settings, then serves the page, the API and the
/// WebSocket over Kestrel (HTTP on ListenPort, HTTPS with the local CA on EffectiveHttpsPort).
/// </summary>
public sealed class DormetorServer : IDisposable
{
    private readonly StartOptions _options;
    private readonly FileLoggerProvider _fileLog;
    private readonly CancellationTokenSource _stop = new();
    private WebApplication? _app;
    /// <summary>The client of the map data services (airspaces, tiles, terrain, aircraft register).</summary>
    private readonly HttpClient _http;

    public DormetorServer(AppSettings settings, StartOptions options)
    {
        Settings = settings;
        _options = options;
        SettingsPath = options.SettingsPath;
        DataFolder = options.DataFolder ?? AppSettings.DefaultDataFolder;
        Directory.CreateDirectory(DataFolder);
        LogFile = Path.Combine(DataFolder, "logs", "dormetor.log");
        _fileLog = new FileLoggerProvider(LogFile);
        LoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(b =>
        {
            b.SetMinimumLevel(options.LogLevel);
            b.AddProvider(_fileLog);
            if (options.Headless) b.AddSimpleConsole(c => c.SingleLine = true);
        });
        Log = LoggerFactory.CreateLogger("DORMETOR");

        Updates = new UpdateChecker(settings.UpdateUrl, Version, LoggerFactory.CreateLogger<UpdateChecker>());
        Updater = new Updater(ExeFolder, Path.Combine(DataFolder, "updates"), LoggerFactory.CreateLogger<Updater>());

        _http = settings.MapDataUrl.Length > 0 ? new HttpClient(new MapDataRedirect(settings.MapDataUrl)) : new HttpClient();
        _http.Timeout = TimeSpan.FromSeconds(30);
        Airspaces = new AirspaceStore(Path.Combine(DataFolder, "airspaces.geojson"), _http, LoggerFactory.CreateLogger<AirspaceStore>());
        Tiles = new TileService(Path.Combine(DataFolder, "tiles"), _http, LoggerFactory.CreateLogger<TileService>())
            { MaxCacheBytes = settings.TileCacheMaxBytes };
        Terrain = new TerrainService(Tiles, LoggerFactory.CreateLogger<TerrainService>());
        Charts = new PdfPageRenderer(Path.Combine(DataFolder, "chart-cache"));
        Aerodromes = new AerodromeIndex(settings.ResolveAerodromesFolder(ExeFolder), LoggerFactory.CreateLogger<AerodromeIndex>());
        ExamKit = new ExamKit(settings.ExamKitFolder, ExeFolder, DataFolder, settings.ToolsFolder, ExamKit.LegacyToolsFolder,
            () => Exams?.Active == true, LoggerFactory.CreateLogger<ExamKit>());
        Tools = new RecordingTools(() => ExamKit.ToolsFolder, LoggerFactory.CreateLogger<RecordingTools>());
        Exams = new ExamManager(settings.RecordingsFolder, FlightCodes, LoggerFactory.CreateLogger<ExamManager>(),
            defaultFolder: () => ExamKit.RecordingsFolder);
        Recorder = new ExamRecorder(Exams, LoggerFactory.CreateLogger<ExamRecorder>());
        Audio = new AudioStore(Exams, LoggerFactory.CreateLogger<AudioStore>());
        Registry = new AircraftRegistry(_http);

        Flights = new FlightManager(settings, Aerodromes, SourceFor, new AirspaceMonitor(() => Airspaces.All),
            LoggerFactory.CreateLogger<FlightManager>(), Terrain);
        Renders = new RenderQueue(Exams, new AudioMixer(Tools, LoggerFactory.CreateLogger<AudioMixer>()),
            new ExamRenderer(Tools, settings.ListenPort, Flights.OpenRenderSession, Flights.TouchSession, Flights.CloseRenderSession,
                LoggerFactory.CreateLogger<ExamRenderer>()),
            Tools.Status, () => new RenderQueue.RenderOptions(settings.VideoHeight, settings.SessionAudio),
            LoggerFactory.CreateLogger<RenderQueue>());
    }

    /// <summary>The aircraft source of a simulator seat: xplane (web API or UDP by <see cref="AppSettings.Source"/>),
    /// msfs (the built-in SimConnect client, or SimConnect.dll when <see cref="AppSettings.MsfsLink"/> is "dll"), condor.</summary>
    IAircraftSource SourceFor(string simulator) => simulator switch
    {
        FlightManager.SimulatorXPlane when Settings.Source.Equals("xplane-udp", StringComparison.OrdinalIgnoreCase)
            => new XPlaneUdpSource(Settings.XPlaneHost, Settings.XPlaneUdpPort, log: LoggerFactory.CreateLogger<XPlaneUdpSource>()),
        FlightManager.SimulatorXPlane
            => new XPlaneWebApiSource(Settings.XPlaneHost, Settings.XPlaneWebPort, LoggerFactory.CreateLogger<XPlaneWebApiSource>()),
        FlightManager.SimulatorMsfs when Settings.MsfsLink.Equals("dll", StringComparison.OrdinalIgnoreCase)
            => new MsfsSimConnectSource(Settings.MsfsSimConnectDll, LoggerFactory.CreateLogger<MsfsSimConnectSource>()),
        FlightManager.SimulatorMsfs
            => new MsfsWireSource(Settings.MsfsAddress.Length > 0 ? Settings.MsfsAddress : null, LoggerFactory.CreateLogger<MsfsWireSource>()),
        FlightManager.SimulatorCondor
            => new CondorNmeaSource(Settings.CondorPort, Settings.CondorBaud, Terrain.ElevationFt, LoggerFactory.CreateLogger<CondorNmeaSource>()),
        _ => throw new ArgumentException($"unknown simulator {simulator}"),
    };

    /// <summary>Saves the Condor port; a Condor seat in use gets a source on the new port.</summary>
    public async Task SetCondorPortAsync(string port)
    {
        Settings.CondorPort = port;
        Settings.Save(SettingsPath);
        if (Flights.Find(FlightManager.CondorFlightId) is { OwnerSession: { } owner } condor)
        {
            await Flights.EndFlightAsync(condor.Id, "condor port changed");
            await Flights.AttachXPlaneAsync(owner, condor.Callsign, FlightManager.SimulatorCondor);
        }
    }

    /// <summary>The informational version of an assembly, without the source revision suffix.</summary>
    public static string VersionOf(Assembly assembly)
    {
        var text = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var plus = text.IndexOf('+');
        return plus < 0 ? text : text[..plus];
    }

    public string Version => VersionOf(Assembly.GetEntryAssembly() ?? typeof(DormetorServer).Assembly);
    public AppSettings Settings { get; }
    public string SettingsPath { get; }
    public string DataFolder { get; }
    /// <summary>The install folder; holds wwwroot\ and data\.</summary>
    public string ExeFolder => AppContext.BaseDirectory;
    public string ShippedDataFolder => Path.Combine(ExeFolder, "data");
    public string LogFile { get; }
    string CertificatesFolder => Path.Combine(DataFolder, "certificates");
    public ILoggerFactory LoggerFactory { get; }
    public ILogger Log { get; }
    public int HttpsPort => Settings.EffectiveHttpsPort;
    public bool IsWeb => Settings.IsWeb;
    public UpdateChecker Updates { get; }
    public Updater Updater { get; }
    public AirspaceStore Airspaces { get; }
    public TileService Tiles { get; }
    public TerrainService Terrain { get; }
    public PdfPageRenderer Charts { get; }
    public AerodromeIndex Aerodromes { get; }
    public ExamKit ExamKit { get; }
    public RecordingTools Tools { get; }
    public ExamManager Exams { get; }
    public ExamRecorder Recorder { get; }
    public AudioStore Audio { get; }
    public AircraftRegistry Registry { get; }
    public FlightManager Flights { get; }
    public RenderQueue Renders { get; }
    /// <summary>Sends the map data requests to the server <see cref="AppSettings.MapDataUrl"/> names, at the same paths.</summary>
    sealed class MapDataRedirect(string baseUrl) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var to = new Uri(baseUrl);
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = to.Scheme, Host = to.Host, Port = to.Port }.Uri;
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>The codes of the flights an exam can take in.</summary>
    IEnumerable<string> FlightCodes() => Flights.Flights.Select(f => f.Code);

    /// <summary>The folder the Skybriefing download writes to when none is chosen.</summary>
    public string AerodromesDownloadFolder => Settings.ResolveAerodromesFolder(ExeFolder) ?? Path.Combine(DataFolder, "aerodromes");

    /// <summary>Rebuilds the aerodrome index from the aerodromes folder (any thread).</summary>
    public void ReloadAerodromes() => Aerodromes.Load(Settings.ResolveAerodromesFolder(ExeFolder));

    public void SetAerodromesFolder(string folder)
    {
        Settings.AerodromesFolder = folder;
        Settings.Save(SettingsPath);
        ReloadAerodromes();
    }

    /// <summary>Saves the recordings folder; false when it applies only after the running exam ends.</summary>
    public bool SetRecordingsFolder(string folder)
    {
        var now = Exams.SetFolder(folder);
        Settings.RecordingsFolder = folder;
        Settings.Save(SettingsPath);
        return now;
    }

    /// <summary>Raised (from any thread) when the process must end, e.g. after an update started the new exe.</summary>
    public Action? ExitRequested { get; set; }

    /// <summary>Builds the web host and starts listening; throws when a port cannot be bound.</summary>
    public void Start()
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = ExeFolder,
            WebRootPath = Path.Combine(ExeFolder, "wwwroot"),
        });
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(_options.LogLevel);
        builder.Logging.AddProvider(_fileLog);
        if (_options.Headless) builder.Logging.AddSimpleConsole(c => c.SingleLine = true);
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.ListenAnyIP(Settings.ListenPort);
            if (HttpsPort > 0)
            {
                var certificates = LocalCertificates.LoadOrCreate(CertificatesFolder,
                    [Dns.GetHostName(), "localhost"], LocalAddresses().Append(IPAddress.Loopback), Log);
                k.ListenAnyIP(HttpsPort, o => o.UseHttps(certificates.ServerCertificate));
            }
        });
        builder.Services.AddSingleton(this);
        builder.Services.AddSingleton(Settings);
        builder.Services.AddSingleton(Airspaces);
        builder.Services.AddSingleton(Tiles);
        builder.Services.AddSingleton(Charts);
        builder.Services.AddSingleton(Aerodromes);
        builder.Services.AddSingleton(Tools);
        builder.Services.AddSingleton(Exams);
        builder.Services.AddSingleton(Audio);
        builder.Services.AddSingleton(Registry);
        builder.Services.AddSingleton(Flights);
        builder.Services.AddSingleton(Renders);

        var app = builder.Build();
        SecurityHeaders.Use(app, IsWeb);
        app.UseWebSockets();
        // Exam pages and routes exist only where the exam kit is installed.
        app.Use(async (ctx, next) =>
        {
            if (ExamKit.IsExamPath(ctx.Request.Path.Value) && !ExamKit.Enabled)
            {
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                await ctx.Response.WriteAsJsonAsync(new { error = ExamKit.NotInstalledError });
                return;
            }
            await next();
        });
        app.UseDefaultFiles();
        app.UseStaticFiles();
        UpdateEndpoints.Map(app);
        // The local CA for the trust page: a device that installs it trusts the HTTPS address.
        app.MapGet("/ca.crt", () => File.Exists(Path.Combine(CertificatesFolder, "ca.crt"))
            ? Results.File(Path.Combine(CertificatesFolder, "ca.crt"), "application/x-x509-ca-cert", "DORMETOR-CA.crt")
            : Results.NotFound());

        app.Start();
        _app = app;
        Log.LogInformation("DORMETOR {Version} listening on {Urls}", Version, string.Join(", ", Urls()));

        if (Settings.CheckUpdates) Updates.Start(_stop.Token);
        _ = Airspaces.LoadAsync(TimeSpan.FromDays(7), _stop.Token);
        Flights.Start(_stop.Token);
        _ = BackgroundLoop.RunAsync("flights", TimeSpan.FromSeconds(1.0 / Math.Max(1, Settings.PushRateHz)), _ =>
        {
            Flights.Refresh();
            return Task.CompletedTask;
        }, Log, _stop.Token);
        if (_options.OpenBrowser) OpenInBrowser();
    }

    /// <summary>Blocks until Ctrl+C or until the host is stopped.</summary>
    public void WaitForShutdown() => _app?.WaitForShutdown();

    /// <summary>The page addresses of this PC, the one for the iPad first; at least one.</summary>
    public IReadOnlyList<string> Urls()
    {
        var urls = LocalAddresses().Select(a => $"http://{a}:{Settings.ListenPort}/").ToList();
        urls.Add($"http://127.0.0.1:{Settings.ListenPort}/");
        return urls;
    }

    static IEnumerable<IPAddress> LocalAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .Distinct().ToList();
        }
        catch (NetworkInformationException) { return []; }
    }

    public object UpdateStatus() => new
    {
        current = Updates.CurrentText,
        available = Updates.Available?.VersionText,
        notes = Updates.Available?.Notes,
        notesUrl = Updates.Available?.NotesUrl,
        size = Updates.Available?.SizeText,
        inPlace = Updates.Available?.InPlaceFrom(Updates.Current),
        lastChecked = Updates.LastChecked,
        lastError = Updates.LastError,
        busy = Updater.IsBusy,
        progress = Updater.Status,
    };

    public object UpdateSummary() => new { current = Updates.CurrentText, available = Updates.Available?.VersionText };

    /// <summary>Downloads and applies the known update, then starts the new exe (it waits for this process to
    /// exit) and asks this one to end.</summary>
    public async Task<Updater.ApplyResult> ApplyUpdateAsync(CancellationToken ct)
    {
        var info = Updates.Available ?? throw new InvalidOperationException("no update is known");
        var result = await Updater.DownloadAndApplyAsync(info, Version, ct);
        var start = new ProcessStartInfo(result.Exe) { UseShellExecute = false, WorkingDirectory = Updater.InstallFolder };
        start.ArgumentList.Add("--wait-pid");
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        foreach (var arg in StartOptions.ArgumentsForRestart()) start.ArgumentList.Add(arg);
        Process.Start(start);
        Log.LogInformation("update {Version} applied, restarting {Exe}", result.Version, result.Exe);
        if (ExitRequested is { } exit) exit();
        else _app?.Lifetime.StopApplication();
        return result;
    }

    public void OpenInBrowser() => Open($"http://127.0.0.1:{Settings.ListenPort}/");

    /// <summary>The page that explains how an iPad trusts the local CA (HTTPS).</summary>
    public void OpenTrustPage() => Open($"http://127.0.0.1:{Settings.ListenPort}/trust.html");

    void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.LogWarning("could not open {Url}: {Message}", url, ex.Message); }
    }

    public void Dispose()
    {
        _stop.Cancel();
        if (_app is { } app)
        {
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }
        Renders.Dispose();
        Updates.Dispose();
        LoggerFactory.Dispose();
        _stop.Dispose();
    }
}
