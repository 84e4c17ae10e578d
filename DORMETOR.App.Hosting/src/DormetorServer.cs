/*
 * Builds every service of the program from the settings and start options in the constructor,
 * wires their events to each other (room closed or expired, exam started, paused, resumed and
 * ended, budget stops, voice cuts and carriers), and then, in Start, serves the page, API and
 * WebSocket over Kestrel. Start registers these same objects as singletons, so endpoints receive
 * them by their concrete type, including this server itself. Middleware is installed in a fixed
 * order: headers, WebSockets, the exam gate, the session and admin gates, static files, then the
 * endpoint maps. Start launches background loops on one cancellation token, which Dispose cancels
 * before it stops the host.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Ai;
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
    /// <summary>
    /// Kept for Start, which reads the log level, the headless console switch and whether to open
    /// the browser from it.
    /// </summary>
    private readonly StartOptions _options;
    /// <summary>
    /// One provider shared by this LoggerFactory and the web host's logging, so both write to the
    /// same file under DataFolder.
    /// </summary>
    private readonly FileLoggerProvider _fileLog;
    /// <summary>
    /// Cancelled in Dispose; its token is handed to every background loop started in Start.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Null until Start has run; WaitForShutdown, ApplyUpdateAsync and Dispose check it before use.
    /// </summary>
    private WebApplication? _app;
    /// <summary>The client of the map data services (airspaces, tiles, terrain, aircraft register).</summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Built from AdminPassword at the end of the constructor and registered as a singleton in
    /// Start, where the admin gate and endpoints resolve it.
    /// </summary>
    private readonly AdminAuth _adminAuth;
    /// <summary>
    /// The admin's audit log; besides admin actions, the server writes cost ledger write failures
    /// and budget stops to it under the "server" address.
    /// </summary>
    private readonly AdminLog _adminLog = new();

    /// <summary>
    /// The order of construction matters: each service is built after those it takes, and the few
    /// that need later ones read them through lambdas at call time.
    /// </summary>
    public DormetorServer(AppSettings settings, StartOptions options)
    {
        Settings = settings;
        _options = options;
        SettingsPath = options.SettingsPath;
        DataFolder = options.DataFolder ?? AppSettings.DefaultDataFolder;
        // The folder must exist before the log file, caches and stores below are placed in it.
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

        // With MapDataUrl set, every request of this shared client goes through MapDataRedirect;
        // the airspaces, the tiles (and through them the terrain) and the aircraft register all
        // use this client.
        _http = settings.MapDataUrl.Length > 0 ? new HttpClient(new MapDataRedirect(settings.MapDataUrl)) : new HttpClient();
        // The 30-second timeout applies to every map data request made through the shared client.
        _http.Timeout = TimeSpan.FromSeconds(30);
        Airspaces = new AirspaceStore(Path.Combine(DataFolder, "airspaces.geojson"), _http, LoggerFactory.CreateLogger<AirspaceStore>());
        Tiles = new TileService(Path.Combine(DataFolder, "tiles"), _http, LoggerFactory.CreateLogger<TileService>())
            { MaxCacheBytes = settings.TileCacheMaxBytes };
        Terrain = new TerrainService(Tiles, LoggerFactory.CreateLogger<TerrainService>());
        Charts = new PdfPageRenderer(Path.Combine(DataFolder, "chart-cache"));
        Aerodromes = new AerodromeIndex(settings.ResolveAerodromesFolder(ExeFolder), LoggerFactory.CreateLogger<AerodromeIndex>());
        // The lambda reads Exams only when it is called; Exams is assigned a few lines below, so
        // the ?. covers a call made before then.
        ExamKit = new ExamKit(settings.ExamKitFolder, ExeFolder, DataFolder, settings.ToolsFolder, ExamKit.LegacyToolsFolder,
            () => Exams?.Active == true, LoggerFactory.CreateLogger<ExamKit>());
        // The tools folder is read from the exam kit at each call, so a folder the kit changes
        // later is seen without rebuilding this.
        Tools = new RecordingTools(() => ExamKit.ToolsFolder, LoggerFactory.CreateLogger<RecordingTools>());
        Exams = new ExamManager(settings.RecordingsFolder, FlightCodes, LoggerFactory.CreateLogger<ExamManager>(),
            defaultFolder: () => ExamKit.RecordingsFolder);
        Recorder = new ExamRecorder(Exams, LoggerFactory.CreateLogger<ExamRecorder>());
        Audio = new AudioStore(Exams, LoggerFactory.CreateLogger<AudioStore>());
        Registry = new AircraftRegistry(_http);

        // SourceFor is passed as a factory, so each simulator seat gets a new source chosen by the
        // settings current at that time.
        Flights = new FlightManager(settings, Aerodromes, SourceFor, new AirspaceMonitor(() => Airspaces.All),
            LoggerFactory.CreateLogger<FlightManager>(), Terrain) { AiEnabled = settings.AiEnabled, AiSoloAllowed = settings.AiSoloAllowed };
        // The renderer is handed the flight manager's session callbacks and the HTTP port; the
        // render options are read from the settings at each render, so a changed video height or
        // session audio applies to the next job.
        Renders = new RenderQueue(Exams, new AudioMixer(Tools, LoggerFactory.CreateLogger<AudioMixer>()),
            new ExamRenderer(Tools, settings.ListenPort, Flights.OpenRenderSession, Flights.TouchSession, Flights.CloseRenderSession,
                LoggerFactory.CreateLogger<ExamRenderer>()),
            Tools.Status, () => new RenderQueue.RenderOptions(settings.VideoHeight, settings.SessionAudio),
            LoggerFactory.CreateLogger<RenderQueue>());

        // The AI: procedures and ground charts shipped and the user's, the rules, the voice, the ears and the brain.
        var userData = Path.Combine(DataFolder, "procedures");
        // Procedures must be loaded before the ground charts, whose Load takes them; the user's
        // folder is passed to the charts only when it exists.
        Procedures = new ProcedureStore(LoggerFactory.CreateLogger<ProcedureStore>());
        Procedures.Load(ShippedDataFolder, userData);
        GroundCharts = new GroundChart(LoggerFactory.CreateLogger<GroundChart>());
        GroundCharts.Load(ShippedDataFolder, Directory.Exists(userData) ? userData : null, Procedures);
        // The flight manager exists before these, so it receives them by assignment after
        // construction.
        Flights.Procedures = Procedures;
        Flights.GroundCharts = GroundCharts;
        Costs = new CostLedger(Path.Combine(DataFolder, "ai-costs.jsonl"));
        // A failed write of the cost ledger is not thrown to the caller here; it becomes an entry
        // in the admin's log.
        Costs.WriteFailed += error => _adminLog.Add("server", "costs", "ai-costs.jsonl", error);
        Corrections = new CorrectionStore(Path.Combine(DataFolder, "corrections"));
        Utterances = new UtteranceStore(Path.Combine(DataFolder, "utterances"));
        // The settings' sidecar URL wins; when it is empty the DORMETOR_VOICE_URL environment
        // variable is used, which may itself be unset.
        Sidecar = new VoiceSidecar(settings.VoiceSidecarUrl.Length > 0 ? settings.VoiceSidecarUrl : Environment.GetEnvironmentVariable("DORMETOR_VOICE_URL"),
            LoggerFactory.CreateLogger<VoiceSidecar>());
        AiVoice = new AiVoice(Flights, Procedures, Aerodromes, Sidecar, LoggerFactory.CreateLogger<AiVoice>()) { Costs = Costs };
        // Without keys in the settings, the secrets files beside the install (the desktop's) give them.
        if (settings.AnthropicKey.Length == 0) settings.AnthropicKey = AnthropicClient.KeyFromSecrets(ExeFolder, DataFolder) ?? "";
        if (settings.DeepgramKey.Length == 0) settings.DeepgramKey = DeepgramClient.KeyFromSecrets(ExeFolder, DataFolder) ?? "";
        // The trailing slash is trimmed so a base ending in "/" still gives one slash before
        // "/v1/listen" and "/v1/"; an empty URL passes null and leaves the clients on their own
        // base.
        var deepgramUrl = settings.DeepgramUrl.TrimEnd('/');
        Transcriber = new DeepgramClient(settings.DeepgramKey, LoggerFactory.CreateLogger<DeepgramClient>(),
            baseUrl: deepgramUrl.Length > 0 ? deepgramUrl + "/v1/listen" : null) { Costs = Costs };
        // The balance lookup uses the same key and base as the transcriber, and keeps its history
        // in a file in DataFolder.
        Credits = new AiCredits(AiCredits.CreditFor(AiPrices.Default, "anthropic", ""), AiCredits.CreditFor(AiPrices.Default, "deepgram", ""),
            new DeepgramBalance(settings.DeepgramKey, LoggerFactory.CreateLogger<DeepgramBalance>(),
                baseUrl: deepgramUrl.Length > 0 ? deepgramUrl + "/v1/" : null, historyFile: Path.Combine(DataFolder, "deepgram-balance.json")));
        // Without an Anthropic key there is no brain; code reading Brain falls back where it is
        // null, as the admin costs view does with the ledger's month total.
        Brain = settings.AnthropicKey.Length == 0 ? null : new Brain(
            new AnthropicClient(settings.AnthropicKey, LoggerFactory.CreateLogger<AnthropicClient>(),
                baseUrl: settings.AnthropicUrl.Length > 0 ? settings.AnthropicUrl : null),
            new PromptBuilder(Procedures, RtfTemplates.Default, Corrections), AiPrices.Default, settings.AiUsdPerMonth,
            Path.Combine(DataFolder, "ai-usage.json"), Costs);
        // Voice exists only when enabled, and its transmit limit is the same PttMaxSeconds the
        // utterance length check uses.
        Voice = settings.VoiceEnabled ? new VoiceCoordinator { MaxTransmit = TimeSpan.FromSeconds(settings.PttMaxSeconds) } : null;
        // Every voice callback copes with Voice being null: ChannelBusy and LastCarrierEnd become
        // null and PilotTransmitting is false.
        Flights.AiServices = new AiServices(Procedures, RtfTemplates.Default, AiVoice, () => Airspaces.All,
            LogFolder: Path.Combine(DataFolder, "ai-logs"),
            Ground: new AiGroundBridge(Flights),
            PilotTransmitting: f => f.OwnerSession is { } owner && Voice?.IsTransmitting(owner) == true,
            Transcriber: Transcriber,
            Corrections: Corrections,
            Normalizer: new Normalizer(HeardAs.Default, AircraftTypes.Default),
            Rules: RtfRules.Default,
            Brain: Brain,
            ChannelBusy: Voice is null ? null : (room, freq) => Voice.TransmissionsIn(room, freq).Count > 0,
            LastCarrierEnd: Voice is null ? null : Voice.LastEndIn);

        // Built in every edition, but used only when Voice exists, for the subscriptions and for
        // deleting a cleared room.
        LiveKit = new LiveKitAdmin(settings, LoggerFactory.CreateLogger<LiveKitAdmin>());
        // The join link base is PublicUrl when set, else the first of Urls(), which always has at
        // least the loopback address.
        Hub = new StateHub(Flights, Aerodromes, Airspaces, settings, LoggerFactory.CreateLogger<StateHub>())
        {
            JoinUrlBase = () => PublicUrl.Length > 0 ? PublicUrl : Urls()[0],
            Exams = Exams,
            Voice = Voice,
            Subscriptions = Voice is null ? null : new VoiceSubscriptions(LiveKit, LoggerFactory.CreateLogger<VoiceSubscriptions>()),
            Ai = AiVoice,
            Kit = ExamKit,
            Recorder = Recorder,
            Audio = Audio,
        };
        // The voice count is the connected, non-observer sessions that are in a room; without
        // Voice no counter is given.
        Usage = new UsageStats(Flights, Hub, settings, DataFolder, LoggerFactory.CreateLogger<UsageStats>(),
            voice: Voice is null ? null : () => Flights.Sessions.Count(x => x.Connected && x.RoomId is not null && !x.Observer));
        // The tunables live in DataFolder; Start hands the same registry to the settings
        // endpoints, with the admin log as their audit.
        Flights.Tunables = new SettingsRegistry(DataFolder, log: LoggerFactory.CreateLogger<SettingsRegistry>());
        // Both are read on each call, so the flight manager always sees the exam's current state.
        Flights.ExamSource = () => Exams.Active;
        Flights.ExamPausedSource = () => Exams.IsPaused;
        // The hub is told first, while the closing room's sessions are still at hand, and then the
        // room's voice and AI state is cleared; an expiry skips the hub and only clears.
        Flights.RoomClosed += (room, sessions) =>
        {
            Hub.OnRoomClosed(room, sessions);
            ClearRoom(room);
        };
        Flights.RoomExpired += ClearRoom;
        // An exam opens with the controllers authorised and the weather frozen; its pauses stop the simulated aircraft.
        Exams.Started += _ =>
        {
            Flights.AuthoriseConnectedControllers();
            Flights.FreezeWeather(DateTime.UtcNow);
        };
        Exams.Paused += _ => Flights.PauseAllSimulated();
        Exams.Resumed += _ => Flights.ResumeAllSimulated();
        // The end resumes simulated aircraft, covering an exam ended while paused, and null
        // releases the frozen weather.
        Exams.Ended += _ =>
        {
            Flights.ResumeAllSimulated();
            Flights.FreezeWeather(null);
        };
        // A stop at a budget cap goes to the admin's log and, for one room, to the tabs of that room.
        if (Brain is not null)
            Brain.BudgetStopped += (scope, detail) =>
            {
                _adminLog.Add("server", "budget", scope, detail);
                if (Flights.Rooms.FirstOrDefault(r => r.CodeText == scope) is { } room)
                    foreach (var x in Flights.SessionsIn(room.Id))
                        Hub.SendToSession(x.Id, System.Text.Json.JsonSerializer.Serialize(new { type = "notice", text = detail }));
            };
        // Voice cuts are reported to the tabs through the hub, and carriers are fed to the AI
        // voice.
        if (Voice is not null)
        {
            Voice.Cut += Hub.OnVoiceCut;
            Voice.Carrier += AiVoice.OnCarrier;
        }
        _adminAuth = new AdminAuth(settings.AdminPassword);
        // Read once at construction; a later change of either file is not seen until the server is
        // rebuilt.
        PhraseologyJson = Phraseology.LoadOrCreate(Path.Combine(DataFolder, "Phraseology.json"), Path.Combine(ShippedDataFolder, "Phraseology.json"));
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
        // The port is saved first; only a Condor flight with an owning session is ended and
        // attached again under the same callsign, so SourceFor builds a source on the new port.
        if (Flights.Find(FlightManager.CondorFlightId) is { OwnerSession: { } owner } condor)
        {
            await Flights.EndFlightAsync(condor.Id, "condor port changed");
            await Flights.AttachXPlaneAsync(owner, condor.Callsign, FlightManager.SimulatorCondor);
        }
    }

    /// <summary>The informational version of an assembly, without the source revision suffix.</summary>
    public static string VersionOf(Assembly assembly)
    {
        // Falls back from the informational version to the three-part assembly version, then to
        // "0.0.0"; a text such as "1.2.3+build" is cut at the plus to "1.2.3".
        var text = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var plus = text.IndexOf('+');
        return plus < 0 ? text : text[..plus];
    }

    /// <summary>
    /// The entry assembly is preferred, so the version is the running program's; without one this
    /// assembly's is used.
    /// </summary>
    public string Version => VersionOf(Assembly.GetEntryAssembly() ?? typeof(DormetorServer).Assembly);
    public AppSettings Settings { get; }
    public string SettingsPath { get; }
    public string DataFolder { get; }
    /// <summary>The install folder; holds wwwroot\ and data\.</summary>
    public string ExeFolder => AppContext.BaseDirectory;
    public string ShippedDataFolder => Path.Combine(ExeFolder, "data");
    public string LogFile { get; }
    /// <summary>
    /// Used both for the Kestrel HTTPS certificate in Start and for the /ca.crt download.
    /// </summary>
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
    public ProcedureStore Procedures { get; }
    public GroundChart GroundCharts { get; }
    public CostLedger Costs { get; }
    /// <summary>The LLM brain; null without a model key.</summary>
    public Brain? Brain { get; }
    public CorrectionStore Corrections { get; }
    /// <summary>The learning record: every spoken call's audio and what was made of it.</summary>
    public UtteranceStore Utterances { get; }
    public VoiceSidecar Sidecar { get; }
    public AiVoice AiVoice { get; }
    public ITranscriber Transcriber { get; }
    public AiCredits Credits { get; }
    public UtteranceGuard UtteranceLimits { get; } = UtteranceGuard.FromEnvironment();
    /// <summary>Push-to-talk on the room's frequencies; web edition with LiveKit only.</summary>
    public VoiceCoordinator? Voice { get; }
    public LiveKitAdmin LiveKit { get; }
    public string VoiceUrl => LiveKitAdmin.ClientUrl(Settings, PublicUrl);
    public StateHub Hub { get; }
    public UsageStats Usage { get; }
    public RateLimiter Limits { get; } = new();
    /// <summary>
    /// The forwarded client address is taken only in the web edition, the same rule
    /// AdminEndpoints.AddressOf follows.
    /// </summary>
    public string AddressOf(HttpContext ctx) => RateLimiter.AddressOf(ctx, IsWeb);
    public string Edition => IsWeb ? "web" : "desktop";
    public string PublicUrl => Settings.PublicUrl;
    /// <summary>
    /// Stays at its default until Start has bound the ports and set it.
    /// </summary>
    public DateTime StartedAt { get; private set; }
    /// <summary>The phrase cards, read at start: the user's file, else the shipped one.</summary>
    public string PhraseologyJson { get; }
    /// <summary>Sends the map data requests to the server <see cref="AppSettings.MapDataUrl"/> names, at the same paths.</summary>
    sealed class MapDataRedirect(string baseUrl) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Only the scheme, host and port are replaced, so the request keeps its own path and
        /// query; any path part of the configured base is not used.
        /// </summary>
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

    /// <summary>
    /// Saves the folder and then reloads the index on the calling thread.
    /// </summary>
    public void SetAerodromesFolder(string folder)
    {
        Settings.AerodromesFolder = folder;
        Settings.Save(SettingsPath);
        ReloadAerodromes();
    }

    /// <summary>Saves the recordings folder; false when it applies only after the running exam ends.</summary>
    public bool SetRecordingsFolder(string folder)
    {
        // The exam manager is told first and its answer returned; the settings are saved whether
        // the folder applies now or after the running exam.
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
        // The slim builder roots content at the install folder and serves wwwroot from it.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = ExeFolder,
            WebRootPath = Path.Combine(ExeFolder, "wwwroot"),
        });
        // The host's default providers are removed so it logs only to the shared file and, when
        // headless, to the single-line console.
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(_options.LogLevel);
        builder.Logging.AddProvider(_fileLog);
        if (_options.Headless) builder.Logging.AddSimpleConsole(c => c.SingleLine = true);
        // HTTP is bound on every interface at ListenPort; HTTPS only when its port is positive,
        // with a certificate naming the host, localhost, each local IPv4 address and loopback.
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
        // Each object is registered under its runtime type, so handlers ask for the concrete
        // classes, such as DormetorServer itself; a new PlaceSearch is made here over the
        // aerodromes.
        foreach (var service in new object[] { this, Settings, Airspaces, Tiles, Charts, Aerodromes, Tools, Exams, Audio, Registry,
                     Flights, Renders, Procedures, GroundCharts, Hub, Usage, Credits, Costs, _adminAuth, _adminLog, new PlaceSearch(Aerodromes) })
            builder.Services.AddSingleton(service.GetType(), service);

        var app = builder.Build();
        // Middleware runs in the order it is added: the exam, session and admin gates sit before
        // the static files and the endpoints, so they see those requests first.
        SecurityHeaders.Use(app, IsWeb);
        app.UseWebSockets();
        // Exam pages and routes exist only where the exam kit is installed.
        app.Use(async (ctx, next) =>
        {
            // Any exam path answers 404 with a JSON error while the exam kit is not installed.
            if (ExamKit.IsExamPath(ctx.Request.Path.Value) && !ExamKit.Enabled)
            {
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                await ctx.Response.WriteAsJsonAsync(new { error = ExamKit.NotInstalledError });
                return;
            }
            await next();
        });
        SessionEndpoints.UseGate(app, Flights);
        ReviewEndpoints.Map(app);
        AdminEndpoints.UseGate(app);
        app.UseDefaultFiles();
        app.UseStaticFiles();
        // Endpoint groups are mapped after the middleware; the first ApiEndpoints call is given
        // this server, the second is not.
        ApiEndpoints.Map(app, this);
        ApiEndpoints.Map(app);
        SessionEndpoints.Map(app);
        RoomEndpoints.Map(app);
        PublicEndpoints.Map(app);
        UpdateEndpoints.Map(app);
        AiEndpoints.Map(app);
        VoiceEndpoints.Map(app);
        GroundEndpoints.Map(app);
        RenderEndpoints.Map(app);
        ReplayEndpoints.Map(app);
        AdminEndpoints.Map(app);
        SettingsEndpoints.Map(app, Flights.Tunables, _adminLog.Add);
        // The local CA for the trust page: a device that installs it trusts the HTTPS address.
        app.MapGet("/ca.crt", () => File.Exists(Path.Combine(CertificatesFolder, "ca.crt"))
            ? Results.File(Path.GetFullPath(Path.Combine(CertificatesFolder, "ca.crt")), "application/x-x509-ca-cert", "DORMETOR-CA.crt")
            : Results.NotFound());

        // Binding happens here, so a port in use throws before any background work starts or _app
        // is set.
        app.Start();
        _app = app;
        Log.LogInformation("DORMETOR {Version} listening on {Urls}", Version, string.Join(", ", Urls()));

        // Every loop below is started without awaiting and runs until the stop token is cancelled.
        StartedAt = DateTime.UtcNow;
        var ct = _stop.Token;
        if (Settings.CheckUpdates) Updates.Start(ct);
        // The airspaces are loaded in the background with a seven-day age.
        _ = Airspaces.LoadAsync(TimeSpan.FromDays(7), ct);
        Flights.Start(ct);
        _ = Hub.RunAsync(ct);
        _ = RunVoiceAsync(ct);
        _ = Usage.RunAsync(ct);
        _ = Utterances.RunSweeperAsync(ct);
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

    /// <summary>
    /// Only IPv4 addresses are returned; when the interfaces cannot be read the list is empty and
    /// Urls falls back to loopback alone.
    /// </summary>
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

    /// <summary>The AI's voice and, in the web edition, the push-to-talk sweep (a burst past its limit is cut).</summary>
    async Task RunVoiceAsync(CancellationToken ct)
    {
        // The sidecar reset is awaited before the AI voice loops start; in the web edition with
        // voice, the sweep then runs once a second until cancelled.
        await AiVoice.ResetSidecarAsync(ct);
        _ = AiVoice.RunAsync(ct);
        _ = AiVoice.RunCarriersAsync(ct);
        if (Voice is { } voice)
            await BackgroundLoop.RunAsync("voice sweep", TimeSpan.FromSeconds(1), _ =>
            {
                voice.Sweep(DateTime.UtcNow);
                return Task.CompletedTask;
            }, Log, ct);
    }

    /// <summary>A room that closed or expired: its tabs are closed and its voice and AI state dropped.</summary>
    void ClearRoom(Room room)
    {
        // Voice, subscription and LiveKit cleanup apply only where Voice exists; the LiveKit room
        // deletion is not awaited.
        AiVoice.ClearRoom(room.Id);
        Voice?.ClearRoom(room.Id);
        Hub.Subscriptions?.ClearRoom(room.Id);
        if (Voice is not null) _ = LiveKit.DeleteRoomAsync(room.Id);
    }

    /// <summary>
    /// Fields about an available update are null when none is known.
    /// </summary>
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
        // Throws when no update is known; the new exe is given this process id to wait for plus
        // the restart arguments, then this process asks to end through ExitRequested, or stops the
        // host when no handler is set.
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

    /// <summary>
    /// Always the loopback HTTP address, which is bound on every edition.
    /// </summary>
    public void OpenInBrowser() => Open($"http://127.0.0.1:{Settings.ListenPort}/");

    /// <summary>The page that explains how an iPad trusts the local CA (HTTPS).</summary>
    public void OpenTrustPage() => Open($"http://127.0.0.1:{Settings.ListenPort}/trust.html");

    void Open(string url)
    {
        // A failure to launch the browser is logged as a warning and not thrown.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.LogWarning("could not open {Url}: {Message}", url, ex.Message); }
    }

    public void Dispose()
    {
        // The token is cancelled first so the loops stop, then the host is stopped synchronously
        // and disposed; the logger factory is disposed after the host and the services that log
        // through it.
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
