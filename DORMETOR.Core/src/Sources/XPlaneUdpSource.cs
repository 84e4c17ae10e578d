using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Sources;

/// <summary>
/// The X-Plane datarefs both X-Plane sources read, and how their values map onto
/// <see cref="AircraftState"/>.
/// </summary>
public static class XPlaneDatarefs
{
    /// <summary>
    /// Each constant is both the RREF subscription name and the key in the value cache, so renaming
    /// one changes both.
    /// </summary>
    public const string Latitude = "sim/flightmodel/position/latitude";
    public const string Longitude = "sim/flightmodel/position/longitude";
    public const string ElevationM = "sim/flightmodel/position/elevation";
    public const string AglM = "sim/flightmodel/position/y_agl";
    public const string TruePsi = "sim/flightmodel/position/true_psi";
    public const string MagPsi = "sim/flightmodel/position/mag_psi";
    /// <summary>
    /// Mapped to TrackDeg; when it is absent ToState falls back to the true heading.
    /// </summary>
    public const string HPath = "sim/flightmodel/position/hpath";
    public const string GroundSpeedMps = "sim/flightmodel/position/groundspeed";
    public const string IasKt = "sim/flightmodel/position/indicated_airspeed";
    public const string VsFpm = "sim/flightmodel/position/vh_ind_fpm";
    public const string IndicatedAltFt = "sim/cockpit2/gauges/indicators/altitude_ft_pilot";
    public const string BarometerInHg = "sim/cockpit/misc/barometer_setting";
    /// <summary>
    /// The _833 datarefs hold the frequency in kHz: ToState divides by 1000 and SetCom1Async
    /// multiplies by 1000, so 118275 is 118.275 MHz.
    /// </summary>
    public const string Com1ActiveHz833 = "sim/cockpit2/radios/actuators/com1_frequency_hz_833";
    public const string Com1StandbyHz833 = "sim/cockpit2/radios/actuators/com1_standby_frequency_hz_833";
    /// <summary>
    /// ToState rounds this to an int, since over UDP it arrives as float32.
    /// </summary>
    public const string TransponderCode = "sim/cockpit/radios/transponder_code";
    /// <summary>
    /// ToState uses -1 when this is absent, because 0 is a valid time (midnight).
    /// </summary>
    public const string ZuluTimeSec = "sim/time/zulu_time_sec";  // seconds of the day, UTC (0 = midnight, 43200 = noon)
    /// <summary>
    /// ToState treats anything above 0.5 as on the ground, so 1.0 and true (sent as 1) both count.
    /// </summary>
    public const string OnGround = "sim/flightmodel/failures/onground_any";

    /// <summary>All datarefs we ask X-Plane to stream, in the index order the RREF request uses.</summary>
    public static readonly string[] All =
    [
        Latitude, Longitude, ElevationM, AglM, TruePsi, MagPsi, HPath, GroundSpeedMps,
        IasKt, VsFpm, IndicatedAltFt, BarometerInHg,
        Com1ActiveHz833, Com1StandbyHz833, TransponderCode, ZuluTimeSec, OnGround,
    ];

    /// <summary>
    /// Builds an AircraftState from the latest dataref snapshot — one place, so the UDP source
    /// and the Web API source can't drift apart. Missing values count as 0.
    /// </summary>
    public static AircraftState ToState(IReadOnlyDictionary<string, double> v)
    {
        // Missing keys yield the default, so a dataref X-Plane never sent reads as 0 unless
        // another default is passed.
        double Get(string k, double def = 0.0) => v.TryGetValue(k, out double x) ? x : def;

        // Without a barometer value the setting falls back to standard pressure, 29.92 inHg,
        // instead of 0.
        double altimeterInHg = Get(BarometerInHg, 29.92);
        // Elevation arrives in metres and is stored in feet.
        double msl = GeoMath.MetersToFeet(Get(ElevationM));
        // the altimeter source (see AircraftState.IndicatedAltitudeFt): pilot display when
        // present, else MSL.

        return new AircraftState
        {
            Latitude = Get(Latitude),
            Longitude = Get(Longitude),
            AltitudeMslFt = msl,
            AltitudeAglFt = GeoMath.MetersToFeet(Get(AglM)),
            IndicatedAltitudeFt = v.ContainsKey(IndicatedAltFt) ? Get(IndicatedAltFt) : msl,
            HeadingTrueDeg = GeoMath.NormalizeDeg(Get(TruePsi)),
            HeadingMagDeg = GeoMath.NormalizeDeg(Get(MagPsi)),
            TrackDeg = GeoMath.NormalizeDeg(v.ContainsKey(HPath) ? Get(HPath) : Get(TruePsi)),
            GroundSpeedKt = GeoMath.MpsToKnots(Get(GroundSpeedMps)),
            IndicatedAirspeedKt = Get(IasKt),
            VerticalSpeedFpm = Get(VsFpm),
            QnhHpa = Math.Round(GeoMath.InHgToHpa(altimeterInHg), 0),
            Com1ActiveMhz = Get(Com1ActiveHz833) / 1000.0,
            Com1StandbyMhz = Get(Com1StandbyHz833) / 1000.0,
            TransponderCode = (int)Math.Round(Get(TransponderCode)),
            ZuluTimeSec = v.ContainsKey(ZuluTimeSec) ? Get(ZuluTimeSec) : -1.0,
            OnGround = Get(OnGround) > 0.5,
        };
    }
}

/// <summary>
/// Connection to X-Plane via its UDP dataref subscription (RREF).
///
/// How it works: resolve the host to an IPv4 address and send one RREF request per dataref in
/// <see cref="XPlaneDatarefs.All"/>: 413 bytes — "RREF\0", an int32 rate, an int32 index and the
/// dataref name, null-terminated in 400 bytes. X-Plane then sends datagrams of "RREF" plus one
/// byte, followed by 8 bytes per dataref: the int32 index and the value as float32. NaN values
/// are skipped.
///
/// No running X-Plane → no data reaches us; that's a status ("waiting for X-Plane"), not a
/// failure. The source subscribes, resubscribes and shuts down on its own.
/// </summary>
public sealed class XPlaneUdpSource : AircraftSourceBase
{
    /// <summary>Length of an RREF request: "RREF\0" + int32 rate + int32 index + 400 bytes of name.</summary>
    private const int RrefRequestSize = 5 + 4 + 4 + 400;

    private readonly string _host;
    private readonly int _port;
    private readonly int _rateHz;
    private readonly ILogger _log;
    /// <summary>
    /// Cache of the latest value per dataref. It is kept across reconnects, so ToState mixes fresh
    /// values with older ones until each is updated.
    /// </summary>
    private readonly ConcurrentDictionary<string, double> _values = new();

    /// <param name="host">X-Plane's host — usually the local machine.</param>
    /// <param name="port">X-Plane's UDP port; 49000 is the default.</param>
    /// <param name="rateHz">Desired update rate per dataref.</param>
    public XPlaneUdpSource(string host = "127.0.0.1", int port = 49000, int rateHz = 5, ILogger? log = null)
    {
        _host = host;
        _port = port;
        _rateHz = rateHz;
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>Stable identifier.</summary>
    public override string Id => "xplane-udp";

    /// <summary>Name shown in the UI.</summary>
    public override string DisplayName => "X-Plane (UDP)";

    /// <summary>Background loop: subscribe, receive datagrams until cancelled; on errors wait 3 s and start over.</summary>
    protected override async Task RunAsync(CancellationToken ct)
    {
        // UDP gives no connection state, so silence is the only signal: after three seconds
        // without data the status says so, and the subscription is renewed now and then.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Port 0 lets the OS pick the local port. Each attempt gets a new socket, so every
                // attempt subscribes again.
                using var udp = new UdpClient(0);
                // IPv4 only: "localhost" may resolve to ::1 first, where X-Plane does not listen.
                var addresses = await Dns.GetHostAddressesAsync(_host, AddressFamily.InterNetwork, ct)
                    .ConfigureAwait(false);
                // First() throws when the host has no IPv4 address; the outer catch reports it and
                // retries after 3 s.
                var remote = new IPEndPoint(addresses.First(), _port);
                SetStatus(false, $"waiting for X-Plane UDP at {_host}:{_port}");
                await SubscribeAsync(udp, remote, _rateHz, ct).ConfigureAwait(false);
                // Both clocks start at the first subscription, so the silence message counts from
                // then.
                DateTime lastData = DateTime.UtcNow;
                DateTime lastSubscribe = DateTime.UtcNow;

                while (!ct.IsCancellationRequested)
                {
                    UdpReceiveResult res;
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // Each receive waits at most 3 s. The timeout, not an error, drives the
                        // status update and renewal below.
                        timeout.CancelAfter(TimeSpan.FromSeconds(3));
                        try
                        {
                            res = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            // the subscription may have been lost (X-Plane restarted) — renew it
                            // at most every 10 seconds while nothing arrives.
                            if (IsConnected)
                                SetStatus(false, $"no data from X-Plane for {(DateTime.UtcNow - lastData).TotalSeconds:F0} s");
                            // Timeouts come every 3 s, so renewal happens on the fourth one: at
                            // about 12 s, then every 12 s while silent.
                            if ((DateTime.UtcNow - lastSubscribe).TotalSeconds > 10)
                            {
                                await SubscribeAsync(udp, remote, _rateHz, ct).ConfigureAwait(false);
                                lastSubscribe = DateTime.UtcNow;
                            }
                            continue;
                        }
                    }

                    // Datagrams that are not RREF, or that carry no usable value, are dropped
                    // without touching the status.
                    if (ParseRref(res.Buffer, _values))
                    {
                        lastData = DateTime.UtcNow;
                        if (!IsConnected)
                            SetStatus(true, $"receiving from X-Plane at {res.RemoteEndPoint}");
                        // ToState reads the whole cache, so a datagram with only a few values
                        // still publishes a complete state.
                        Publish(XPlaneDatarefs.ToState(_values));
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                SetStatus(false, "UDP error: " + ex.Message);
                _log.LogDebug(ex, "X-Plane UDP error");
                // Delay throws when ct is cancelled, which leaves the loop from inside the catch.
                await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Sends one RREF request per dataref in <see cref="XPlaneDatarefs.All"/>, its array index as the reply index.</summary>
    private static async Task SubscribeAsync(UdpClient udp, IPEndPoint remote, int rateHz, CancellationToken ct)
    {
        // The array index is sent as the reply index. ParseRref maps it back through the same
        // array, so All must keep its order while a subscription is live.
        for (int i = 0; i < XPlaneDatarefs.All.Length; i++)
        {
            byte[] request = BuildRrefRequest(XPlaneDatarefs.All[i], rateHz, i);
            await udp.SendAsync(request, remote, ct).ConfigureAwait(false);
        }
    }

    // --- wire format --------------------------

    /// <summary>Builds a 413-byte RREF request for one dataref: "RREF\0" + int32 rate + int32 index + the name, null-terminated in 400 bytes.</summary>
    public static byte[] BuildRrefRequest(string dataref, int rateHz, int index)
    {
        // A new array is zero-filled, which supplies the NUL after the name and the padding.
        var buf = new byte[RrefRequestSize];
        // Five bytes: the four letters and a NUL, so the rate starts at offset 5.
        Encoding.ASCII.GetBytes("RREF\0", buf);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(5), rateHz);
        // Offsets 5, 9 and 13 follow from the 5-byte header, the 4-byte rate and the 4-byte index.
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(9), index);
        // Only 399 of the 400 name bytes are writable, so byte 412 always stays NUL. A name over
        // 399 ASCII bytes makes GetBytes throw, and non-ASCII characters become '?'.
        Encoding.ASCII.GetBytes(dataref, buf.AsSpan(13, 399));
        return buf;
    }

    /// <summary>Decodes an "RREF" reply into (dataref → value) pairs; true when at least one value was taken.</summary>
    public static bool ParseRref(ReadOnlySpan<byte> buf, ConcurrentDictionary<string, double> values)
    {
        // 13 bytes is the 5-byte header plus one record. Only the four letters are checked, not
        // byte 4.
        if (buf.Length < 13 || buf[0] != (byte)'R' || buf[1] != (byte)'R' || buf[2] != (byte)'E' || buf[3] != (byte)'F')
            return false;
        bool any = false;
        // Records start at offset 5 and take 8 bytes each; a trailing partial record is ignored.
        // All 17 datarefs in one datagram need 5 + 17 × 8 = 141 bytes.
        for (int o = 5; o + 8 <= buf.Length; o += 8)
        {
            int idx = BinaryPrimitives.ReadInt32LittleEndian(buf.Slice(o, 4));
            float val = BinaryPrimitives.ReadSingleLittleEndian(buf.Slice(o + 4, 4));
            // Indices outside All and NaN values are skipped without rejecting the rest of the
            // datagram.
            if (idx >= 0 && idx < XPlaneDatarefs.All.Length && !float.IsNaN(val))
            {
                // The float32 is widened to double; a later record for the same index overwrites
                // an earlier one.
                values[XPlaneDatarefs.All[idx]] = val;
                any = true;
            }
        }
        return any;
    }
}
