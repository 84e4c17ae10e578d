// Stand-in for Condor 2's NMEA output (through a COM-to-TCP bridge), not Condor: connects to the port
// DORMETOR listens on for Condor (setting CondorPort, tcp:4353) and writes checksummed $GPGGA, $GPRMC
// and $LXWP0 lines once a second of a glider it flies itself on a circle around Grenchen (SimTrack).
// Written from the caller: CondorNmea and CondorNmeaSource in DORMETOR.Core/src/Sources.
// Start: dotnet run --project stubs -- condor [--port 4353]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DORMETOR.Stubs;

public static class CondorFeeder
{
    /// <summary>The glider's speed along the track.</summary>
    public const double SpeedKt = 55;

    public static async Task RunAsync(string[] args, CancellationToken ct)
    {
        int port = SimTrack.Option(args, "--port", 4353);
        Console.WriteLine($"Condor stand-in: feeding NMEA to 127.0.0.1:{port} (retrying until DORMETOR listens)");
        await FeedAsync(port, ct);
    }

    /// <summary>Connects (again every second until it can), then writes one fix a second until cancelled.</summary>
    public static async Task FeedAsync(int port, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(IPAddress.Loopback, port, ct);
                var stream = tcp.GetStream();
                while (!ct.IsCancellationRequested)
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(Lines(DateTime.UtcNow)), ct);
                    await Task.Delay(1000, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception e) when (e is SocketException or IOException) { }
            try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>The three sentences of one fix, each ending in CR LF.</summary>
    public static string Lines(DateTime utc)
    {
        var (lat, lon, hdg) = SimTrack.Now(SpeedKt);
        double altM = SimTrack.AltitudeFt * 0.3048;
        string time = utc.ToString("HHmmss.ff", CultureInfo.InvariantCulture), pos = Position(lat, lon);
        return Sentence($"GPGGA,{time},{pos},1,12,1.0,{F(altM, 1)},M,48.0,M,,")
            + Sentence($"GPRMC,{time},A,{pos},{F(SpeedKt, 1)},{F(hdg, 1)},{utc:ddMMyy},,")
            // logger, IAS km/h, baro altitude m, six vario fields (m/s), heading, wind direction, wind km/h
            + Sentence($"LXWP0,Y,{F(SpeedKt * 1.852, 1)},{F(altM, 1)},0.0,,,,,,{F(hdg, 0)},270,10.0");
    }

    /// <summary>"ddmm.mmmm,N,dddmm.mmmm,E".</summary>
    static string Position(double lat, double lon)
    {
        static string Part(double deg, string digits) =>
            Math.Floor(Math.Abs(deg)).ToString(digits, CultureInfo.InvariantCulture)
            + (Math.Abs(deg) % 1 * 60).ToString("00.0000", CultureInfo.InvariantCulture);
        return $"{Part(lat, "00")},{(lat < 0 ? 'S' : 'N')},{Part(lon, "000")},{(lon < 0 ? 'W' : 'E')}";
    }

    static string F(double v, int decimals) => v.ToString("F" + decimals, CultureInfo.InvariantCulture);

    /// <summary>$body*hh with the XOR of the body's bytes, then CR LF.</summary>
    static string Sentence(string body)
    {
        int sum = 0;
        foreach (char c in body) sum ^= c;
        return $"${body}*{sum & 0xFF:X2}\r\n";
    }
}
