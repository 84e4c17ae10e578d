/*
 * Reads the user aircraft's state from Microsoft Flight Simulator by loading SimConnect.dll at run
 * time and polling it, and sends transponder and COM1 commands back. RunAsync runs one session per
 * pass: FindDll locates the library, UseDll points the DllImport resolver at it, and the
 * connection is opened with the Variables registered as float64 data, two system events subscribed
 * and the client events mapped. PollAsync then drains messages, turns data messages into
 * AircraftState through ReadPayload and ToState, and transmits the commands that
 * SetTransponderAsync and SetCom1Async queued through Send. The command queue is the state shared
 * between callers and the polling loop.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Sources;

/// <summary>
/// Microsoft Flight Simulator (2024 or 2020) through SimConnect.dll.
///
/// SimConnect.dll comes from the Microsoft Flight Simulator SDK and cannot be redistributed
/// here, so the path is configurable and nothing can be linked against it at build time: the
/// library is loaded and called at run time only.
/// </summary>
public sealed class MsfsSimConnectSource : AircraftSourceBase, IRadioControl
{
    /// <summary>SimConnect client event ids (TransmitClientEvent).</summary>
    private const uint EvXpndrSet = 10, EvComSetHz = 11, EvComStbySetHz = 12, EvComSwap = 13;

    /// <summary>
    /// The data-message check in PollAsync compares the request id with 1, and the Sim event check
    /// compares with EventSim, so these values must match what is registered here.
    /// </summary>
    private const uint DefineId = 1, RequestId = 1, EventSim = 1, EventSecond = 2;

    /// <summary>Bytes of a SIMOBJECT_DATA message in front of its values.</summary>
    private const int HeaderBytes = 40;

    private readonly string? _configuredDll;
    private readonly ILogger _log;
    /// <summary>
    /// Send fills this queue from callers' threads and PollAsync drains it on the session's loop;
    /// each item is an event id, its data word and a log text.
    /// </summary>
    private readonly ConcurrentQueue<(uint Id, uint Data, string What)> _commands = new();

    public MsfsSimConnectSource(string? simConnectDll = null, ILogger? log = null)
    {
        // A blank path counts as not configured, so FindDll falls through to its default
        // locations.
        _configuredDll = string.IsNullOrWhiteSpace(simConnectDll) ? null : simConnectDll;
        _log = log ?? NullLogger.Instance;
    }

    public override string Id => "msfs";
    public override string DisplayName => "MSFS 2024 (SimConnect.dll)";

    // ---------- Transponder and COM1, through queued SimConnect client events ----------

    public Task<bool> SetTransponderAsync(int code, CancellationToken ct = default) =>
        Task.FromResult(Send(EvXpndrSet, EncodeBco16(code), $"squawk {code:D4}"));

    /// <summary>
    /// True means at least one event was queued, not that the simulator applied it; with no
    /// frequencies and no swap the result is false.
    /// </summary>
    public Task<bool> SetCom1Async(double? activeMhz, double? standbyMhz, bool swap, CancellationToken ct = default)
    {
        bool sent = false;
        // The swap is queued first, so standby and active values queued below are transmitted
        // after it, in queue order.
        if (swap) sent = Send(EvComSwap, 0, "COM1 swap");
        // MHz becomes whole Hz, rounded so that floating error cannot truncate: 118.705 gives
        // 118705000.
        if (standbyMhz is { } standby) sent |= Send(EvComStbySetHz, (uint)Math.Round(standby * 1_000_000), $"COM1 standby {standby:F3}");
        if (activeMhz is { } active) sent |= Send(EvComSetHz, (uint)Math.Round(active * 1_000_000), $"COM1 {active:F3}");
        return Task.FromResult(sent);
    }

    /// <summary>
    /// Each pass is one session: find and load SimConnect.dll, open, register the variables, the
    /// system events and the client events, then poll until the link ends; 3 s between sessions.
    /// </summary>
    protected override async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Off Windows, FindDll is never called; either failure waits 10 s and retries.
            if (!OperatingSystem.IsWindows() || FindDll(_configuredDll) is not { } dll)
            {
                SetStatus(false, OperatingSystem.IsWindows()
                    ? "SimConnect.dll not found: install the MSFS SDK or set its path (msfsSimConnectDll)"
                    : "SimConnect.dll runs on Windows only");
                await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
                continue;
            }
            // This must run before the first Native call, because the resolver decides which file
            // every DllImport("SimConnect") loads.
            UseDll(dll);
            nint handle = nint.Zero;
            try
            {
                SetStatus(false, "waiting for Microsoft Flight Simulator (SimConnect.dll)");
                // A negative HRESULT or zero handle skips the session body and waits 3 s before
                // the next attempt.
                int hr = Native.SimConnect_Open(out handle, "DORMETOR", nint.Zero, 0, nint.Zero, 0);
                if (hr >= 0 && handle != nint.Zero)
                {
                    // Each variable is appended to the same definition in array order, which fixes
                    // the order of values in every data message; epsilon 0 and the unused datum id
                    // are passed.
                    foreach (var (name, unit) in Variables)
                        Native.SimConnect_AddToDataDefinition(handle, DefineId, name, unit, Native.DatatypeFloat64, 0, Native.Unused);
                    // Asks for the user aircraft's data on every simulation frame.
                    Native.SimConnect_RequestDataOnSimObject(handle, RequestId, DefineId, Native.ObjectUser, Native.PeriodSimFrame, 0, 0, 0, 0);
                    Native.SimConnect_SubscribeToSystemEvent(handle, EventSim, "Sim");
                    Native.SimConnect_SubscribeToSystemEvent(handle, EventSecond, "1sec");
                    foreach (var (id, name) in Events)
                        Native.SimConnect_MapClientEventToSimEvent(handle, id, name);
                    // Commands queued before this session are stale.
                    _commands.Clear();
                    // Returns on QUIT; throws when nothing arrives for 30 s, which the catch below
                    // turns into a status.
                    await PollAsync(handle, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // This also covers the binding failing to load or find an entry point; the message
                // is cut to 90 characters for the status.
                SetStatus(false, $"waiting for Microsoft Flight Simulator ({Short(ex.Message)}; SimConnect.dll)");
                _log.LogInformation("SimConnect session ended: {Why}", ex.Message);
            }
            finally
            {
                // Runs for every outcome, cancellation included, so each opened handle is closed.
                if (handle != nint.Zero) Native.SimConnect_Close(handle);
            }
            // This delay throws on cancellation, which ends RunAsync.
            await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each pass drains every pending message, then transmits queued commands, then checks the 30 s
    /// silence limit and sleeps.
    /// </summary>
    private async Task PollAsync(nint handle, CancellationToken ct)
    {
        // Every received message resets this, so the 1sec system event messages also count as
        // signs of life.
        var lastHeard = DateTime.UtcNow;
        // Holds the flag of the last Sim system event, not the aircraft's ground state.
        var onGround = true;
        var values = new double[Variables.Length];
        var appName = "Microsoft Flight Simulator";
        while (!ct.IsCancellationRequested)
        {
            var any = false;
            // Stops on a failed HRESULT, no message, or one shorter than 12 bytes, too short for
            // the id read at offset 8.
            while (Native.SimConnect_GetNextDispatch(handle, out nint data, out uint size) >= 0 && data != nint.Zero && size >= 12)
            {
                any = true;
                lastHeard = DateTime.UtcNow;
                int dispatchId = Marshal.ReadInt32(data, 8);
                switch (dispatchId)
                {
                    case Native.RecvOpen:
                        // The application name starts at offset 12; ReadAnsi stops at its first
                        // zero byte.
                        appName = ReadAnsi(data, 12, 256) + " (SimConnect.dll)";
                        SetStatus(true, "connected to " + appName);
                        _log.LogInformation("SimConnect open: {App}", appName);
                        break;
                    case Native.RecvQuit:
                        SetStatus(false, "the simulator was closed; waiting for it to come back");
                        // Ends the session; RunAsync closes the handle and reconnects after 3 s.
                        return;
                    case Native.RecvException:
                        {
                            // The exception code is at offset 12 and the parameter index at 20.
                            int exception = Marshal.ReadInt32(data, 12);
                            int index = Marshal.ReadInt32(data, 20);
                            // The index is taken as a 1-based position in Variables: 3 names
                            // "PLANE ALTITUDE", anything outside 1..17 is shown as a number.
                            string what = index >= 1 && index <= Variables.Length ? Variables[index - 1].Name : $"parameter {index}";
                            _log.LogWarning("SimConnect exception {Code} on {What}", exception, what);
                            break;
                        }
                    case Native.RecvEvent:
                        {
                            // Event id at offset 16, its data at 20; the 1sec events fall through
                            // and only refresh lastHeard.
                            int eventId = Marshal.ReadInt32(data, 16), flags = Marshal.ReadInt32(data, 20);
                            if (eventId == EventSim)
                            {
                                onGround = flags != 0;
                                // While no flight runs the source reports disconnected, with the
                                // reason in the status text.
                                SetStatus(onGround, onGround ? "connected to " + appName : "connected to " + appName + ": no flight running (main menu or loading)");
                            }
                            break;
                        }
                    case Native.RecvSimObjectData:
                        // Offset 12 holds the request id; only request 1 is decoded.
                        if (Marshal.ReadInt32(data, 12) == 1)
                        {
                            if (ReadPayload(data, size, values))
                            {
                                // Data after a "no flight running" status brings the connected
                                // state back.
                                if (!IsConnected) SetStatus(true, "connected to " + appName);
                                Publish(ToState(values));
                            }
                        }
                        break;
                }
            }
            // Queued client events (squawk, COM1 frequencies and swap).
            while (_commands.TryDequeue(out var command))
            {
                // Sent on the polling thread against object 0, with the group id read as a
                // priority (highest).
                int hr = Native.SimConnect_TransmitClientEvent(handle, 0, command.Id, command.Data, Native.GroupPriorityHighest, Native.EventFlagGroupIdIsPriority);
                if (hr >= 0) _log.LogInformation("MSFS: {What}", command.What);
                else _log.LogWarning("SimConnect refused {What}: 0x{Hr:X8}", command.What, hr);
            }
            // Throwing rather than returning lets RunAsync report the silence and start a new
            // session.
            if (DateTime.UtcNow - lastHeard > TimeSpan.FromSeconds(30)) throw new InvalidOperationException("no answer from SimConnect for 30 s");
            // Polls every 20 ms while messages flow and every 60 ms when idle.
            await Task.Delay(any ? 20 : 60, ct).ConfigureAwait(false);
        }
    }

    private bool Send(uint ev, uint data, string what)
    {
        // Commands are refused while disconnected; queued ones are dropped if the session ends
        // before PollAsync drains them.
        if (!IsConnected) return false;
        _commands.Enqueue((ev, data, what));
        return true;
    }

    /// <summary>
    /// BCO-16 (SimConnect's transponder code format): each decimal digit of the code, 0..7777,
    /// as one hex nibble (which is exactly how pilots read an octal code off the radio).
    /// 1200 -> 0x1200, 7777 -> 0x7777.
    /// </summary>
    public static uint EncodeBco16(int code)
    {
        // Out-of-range codes are clamped first: −5 becomes 0000 and 9999 becomes 7777.
        string digits = Math.Clamp(code, 0, 7777).ToString("D4");
        // Each character minus '0' is one digit, shifted into its nibble: "7000" gives 0x7000.
        return (uint)((digits[0] - '0') << 12 | (digits[1] - '0') << 8 | (digits[2] - '0') << 4 | (digits[3] - '0'));
    }

    /// <summary>SimConnect variable names and units, in data-definition order.</summary>
    public static readonly (string Name, string Unit)[] Variables =
    {
        ("PLANE LATITUDE", "degrees"), ("PLANE LONGITUDE", "degrees"),
        ("PLANE ALTITUDE", "feet"), ("PLANE ALT ABOVE GROUND", "feet"), ("INDICATED ALTITUDE", "feet"),
        ("PLANE HEADING DEGREES TRUE", "degrees"), ("PLANE HEADING DEGREES MAGNETIC", "degrees"),
        ("GPS GROUND TRUE TRACK", "degrees"), ("GROUND VELOCITY", "knots"), ("AIRSPEED INDICATED", "knots"),
        ("VERTICAL SPEED", "feet per minute"), ("KOHLSMAN SETTING MB:1", "millibars"),
        ("COM ACTIVE FREQUENCY:1", "MHz"), ("COM STANDBY FREQUENCY:1", "MHz"),
        ("TRANSPONDER CODE:1", "BCO16"), ("ZULU TIME", "seconds"), ("SIM ON GROUND", "bool"),
    };

    /// <summary>Copies the float64 values that follow the message header; false when the message is too short.</summary>
    public static bool ReadPayload(nint message, uint size, double[] values)
    {
        // For the 17 Variables, anything under 176 bytes is rejected and values is left untouched.
        if (size < (uint)(HeaderBytes + 8 * values.Length)) return false;
        // The doubles sit back to back right after the header, in definition order.
        Marshal.Copy(message + HeaderBytes, values, 0, values.Length);
        return true;
    }

    /// <summary>Values array in <see cref="Variables"/> order to interpreted state.</summary>
    public static AircraftState ToState(IReadOnlyList<double> v)
    {
        // Index 8 is ground speed and 5 is true heading; heading is normalised once and reused for
        // the track fallback.
        double speed = v[8], heading = GeoMath.NormalizeDeg(v[5]);
        return new AircraftState
        {
            Latitude = v[0], Longitude = v[1],
            AltitudeMslFt = v[2], AltitudeAglFt = v[3], IndicatedAltitudeFt = v[4],
            HeadingTrueDeg = heading, HeadingMagDeg = GeoMath.NormalizeDeg(v[6]),
            TrackDeg = speed > 2 ? GeoMath.NormalizeDeg(v[7]) : heading, // stationary: nose = track
            GroundSpeedKt = speed, IndicatedAirspeedKt = v[9], VerticalSpeedFpm = v[10],
            QnhHpa = Math.Round(v[11], 0), Com1ActiveMhz = Math.Round(v[12], 3),
            Com1StandbyMhz = Math.Round(v[13], 3),
            TransponderCode = DecodeBco16(v[14]), ZuluTimeSec = v[15], OnGround = v[16] > 0.5,
        };
    }

    /// <summary>BCO-16 back to the four-digit squawk (0..7777), showing the code on the radio.</summary>
    public static int DecodeBco16(double value)
    {
        // A raw 4608 (0x1200) gives nibbles 1, 2, 0, 0 and so 1200.
        int code = (int)Math.Round(value);
        if (code < 0) return 0; // the variable is unavailable: show nothing
        int Digit(int position) => (code >> position) & 0xF;
        return Digit(12) * 1000 + Digit(8) * 100 + Digit(4) * 10 + Digit(0);
    }

    /// <summary>Configured file or directory, next to the executable, the MSFS SDK layouts, the local application data folder.</summary>
    public static string? FindDll(string? configured)
    {
        // Candidates are checked in insertion order and the first existing file wins; null when
        // none exists.
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(configured))
            candidates.Add(Directory.Exists(configured) ? Path.Combine(configured, "SimConnect.dll") : configured);
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "SimConnect.dll"));
        // The MSFS SDK environment variables a dev machine would have, then the default install paths.
        foreach (var root in new[] { "MSFS2024_SDK", "MSFS_SDK" })
        {
            string? sdk = Environment.GetEnvironmentVariable(root);
            if (!string.IsNullOrWhiteSpace(sdk)) candidates.Add(Path.Combine(sdk, "SimConnect SDK", "lib", "SimConnect.dll"));
        }
        candidates.Add(@"C:\MSFS 2024 SDK\SimConnect SDK\lib\SimConnect.dll");
        candidates.Add(@"C:\MSFS SDK\SimConnect SDK\lib\SimConnect.dll");
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORMETOR", "SimConnect.dll"));
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Makes this class's DllImport("SimConnect") calls land on the configured file.</summary>
    private static void UseDll(string path)
    {
        // The lock keeps the path update and the one-time registration together when several
        // instances start sessions.
        lock (DllLock)
        {
            _dllPath = path;
            // A resolver can be set only once per assembly, so later calls just change _dllPath,
            // which the resolver reads at load time.
            if (_resolverSet) return;
            _resolverSet = true;
            NativeLibrary.SetDllImportResolver(typeof(MsfsSimConnectSource).Assembly,
                (name, _, _) => name == Native.Lib && _dllPath != null ? NativeLibrary.Load(_dllPath) : nint.Zero);
        }
    }

    private static readonly object DllLock = new();
    private static string? _dllPath;
    private static bool _resolverSet;

    /// <summary>
    /// Copies max bytes, cuts at the first zero byte (or keeps all when none), and trims
    /// whitespace.
    /// </summary>
    private static string ReadAnsi(nint p, int offset, int max)
    {
        byte[] buf = new byte[max];
        Marshal.Copy(p + offset, buf, 0, max);
        int n = Array.IndexOf(buf, (byte)0);
        return System.Text.Encoding.ASCII.GetString(buf, 0, n < 0 ? max : n).Trim();
    }

    /// <summary>
    /// Caps status texts at 90 characters plus an ellipsis.
    /// </summary>
    private static string Short(string s) => s.Length <= 90 ? s : s[..90] + "…";

    // ---------- SimConnect client events owned by this source ----------
    private static readonly (uint Id, string Name)[] Events =
    {
        (10, "XPNDR_SET"),              // data = BCO-16
        (11, "COM_RADIO_SET_HZ"),       // data = COM1 active, in Hz
        (12, "COM_STBY_RADIO_SET_HZ"),  // data = COM1 standby, in Hz
        (13, "COM_STBY_RADIO_SWAP"),    // swaps COM1 standby with active
    };

    // ---------- SimConnect.dll constants and a hand-written binding ----------
    private static class Native
    {
        /// <summary>
        /// The resolver in UseDll matches on this exact name.
        /// </summary>
        public const string Lib = "SimConnect";
        public const uint DatatypeFloat64 = 4;
        /// <summary>
        /// Unused (0xFFFFFFFF) is passed as the datum id in AddToDataDefinition.
        /// </summary>
        public const uint PeriodSimFrame = 3, ObjectUser = 0, Unused = unchecked((uint)-1);
        public const uint GroupPriorityHighest = 1;
        public const uint EventFlagGroupIdIsPriority = 0x10;
        /// <summary>
        /// Compared with the message id read at offset 8 of each dispatched message.
        /// </summary>
        public const int RecvException = 1, RecvOpen = 2, RecvQuit = 3, RecvEvent = 4, RecvSimObjectData = 8;

        /// <summary>
        /// Strings are passed as ANSI with best-fit mapping off.
        /// </summary>
        [DllImport(Lib, ExactSpelling = true, CharSet = CharSet.Ansi, BestFitMapping = false)]
        public static extern int SimConnect_Open(out nint handle, string name, nint hwnd, uint userEventWin32, nint eventHandle, uint configIndex);
        [DllImport(Lib, ExactSpelling = true)] public static extern int SimConnect_Close(nint handle);
        [DllImport(Lib, ExactSpelling = true, CharSet = CharSet.Ansi, BestFitMapping = false)]
        public static extern int SimConnect_AddToDataDefinition(nint handle, uint defineId, string datumName, string unitsName, uint datumType, float epsilon, uint datumId);
        [DllImport(Lib, ExactSpelling = true)]
        public static extern int SimConnect_RequestDataOnSimObject(nint handle, uint requestId, uint defineId, uint objectId, uint period, uint flags, uint origin, uint interval, uint limit);
        [DllImport(Lib, ExactSpelling = true, CharSet = CharSet.Ansi, BestFitMapping = false)]
        public static extern int SimConnect_SubscribeToSystemEvent(nint handle, uint eventId, string systemEventName);
        [DllImport(Lib, ExactSpelling = true)]
        public static extern int SimConnect_GetNextDispatch(nint handle, out nint data, out uint size);
        [DllImport(Lib, ExactSpelling = true, CharSet = CharSet.Ansi, BestFitMapping = false)]
        public static extern int SimConnect_MapClientEventToSimEvent(nint handle, uint eventId, string eventName);
        [DllImport(Lib, ExactSpelling = true)]
        public static extern int SimConnect_TransmitClientEvent(nint handle, uint objectId, uint eventId, uint data, uint groupId, uint flags);
    }
}
