/*
 * Runs one check for each simulator connection: a stub on one free port, a TestServer pointed at
 * that port, a pilot seat taken over HTTP, and the pilot's websocket watched for two different
 * aircraft positions at the stub's altitude. Where the connection takes radio writes, a squawk
 * posted to the flight has to reach the stub's transponder. A 60-second token bounds every wait,
 * and the finally block stops the feeder task and disposes the stubs.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using DORMETOR.Stubs;

namespace DORMETOR.Tests;

/// <summary>The simulator seats, each against its stand-in from stubs/ on a free loopback port.</summary>
public class SeatsTests
{
    [Theory]
    [InlineData("xplane-web")]
    [InlineData("xplane-udp")]
    [InlineData("msfs")]
    [InlineData("condor")]
    public async Task Seat_ShowsTheSimulatorsMovingAircraftInThePilotsState_AndWritesTheSquawkBack(string seat)
    {
        // One port serves every case: the xplane stub uses it for both of its listeners, and the
        // settings point every seat at it, though only the chosen stub listens.
        int port = TestServer.FreePort();
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var xplane = seat.StartsWith("xplane") ? await XPlaneStub.StartAsync(port, port) : null;
        var msfs = seat == "msfs" ? MsfsStub.Start(port) : null;
        // Seats without a feeder get a completed task, so the finally block can always await it.
        var condor = seat == "condor" ? CondorFeeder.FeedAsync(port, stop.Token) : Task.CompletedTask;
        try
        {
            using var s = new TestServer(st =>
            {
                // Source only chooses between the two xplane paths, while the other seats are
                // chosen by the simulator field below.
                st.Source = seat == "xplane-udp" ? "xplane-udp" : "xplane-web";
                (st.XPlaneHost, st.XPlaneWebPort, st.XPlaneUdpPort) = ("127.0.0.1", port, port);
                st.MsfsAddress = "127.0.0.1:" + port;
                st.CondorPort = "tcp:" + port;
            });
            using var hello = JsonDocument.Parse(await (await s.Http.PostAsync("api/session/hello", null)).Content.ReadAsStringAsync());
            var session = hello.RootElement.GetProperty("session").GetString()!;
            // From here on every request through s.Http carries this session.
            s.Http.DefaultRequestHeaders.Add("X-Session", session);
            // Both xplane seats ask for "xplane", and the other seats pass their own name.
            var taken = await s.Http.PostAsJsonAsync("api/session/xplane", new { callsign = "HB-SIM", simulator = seat.StartsWith("xplane") ? "xplane" : seat });
            Assert.True(taken.IsSuccessStatusCode, await taken.Content.ReadAsStringAsync());
            using var flight = JsonDocument.Parse(await taken.Content.ReadAsStringAsync());

            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{s.Settings.ListenPort}/ws?session={session}&role=pilot"), stop.Token);
            var first = await AircraftAsync(ws, null, stop.Token);
            // A second position that differs from the first shows that the aircraft moves.
            var later = await AircraftAsync(ws, first, stop.Token);
            // The aircraft must stay within ±0.06° of latitude and ±0.08° of longitude of the stub
            // track's centre.
            Assert.InRange(later.Lat, SimTrack.CenterLat - 0.06, SimTrack.CenterLat + 0.06);
            Assert.InRange(later.Lon, SimTrack.CenterLon - 0.08, SimTrack.CenterLon + 0.08);

            if (seat is "condor" or "xplane-udp") return;   // Condor and RREF take no radio writes
            var squawk = await s.Http.PostAsJsonAsync($"api/flights/{flight.RootElement.GetProperty("id").GetString()}/squawk", new { code = 4621 });
            Assert.True(squawk.IsSuccessStatusCode, await squawk.Content.ReadAsStringAsync());
            while ((xplane?.TransponderCode ?? msfs?.TransponderCode) != 4621) await Task.Delay(100, stop.Token);
        }
        finally
        {
            // Cancelling first lets the feeder task end, so awaiting it does not hang.
            stop.Cancel();
            await condor;
            if (xplane is not null) await xplane.DisposeAsync();
            if (msfs is not null) await msfs.DisposeAsync();
        }
    }

    /// <summary>The next pilot state whose aircraft flies at the stand-in's level, somewhere else than <paramref name="not"/>.</summary>
    static async Task<(double Lat, double Lon)> AircraftAsync(ClientWebSocket ws, (double Lat, double Lon)? not, CancellationToken ct)
    {
        // Frames gather in message until EndOfMessage, and the stream is emptied after each whole
        // message is parsed. Messages that are not "state", or whose state is not an object, are
        // skipped. A position is returned only when the altitude is within 5 ft of
        // SimTrack.AltitudeFt and the position differs from not; when not is null, any position
        // qualifies.
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, ct);
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(message.ToArray()));
            message.SetLength(0);
            var m = doc.RootElement;
            if (m.GetProperty("type").GetString() != "state" || m.GetProperty("state") is not { ValueKind: JsonValueKind.Object } st) continue;
            var at = (st.GetProperty("latitude").GetDouble(), st.GetProperty("longitude").GetDouble());
            if (Math.Abs(st.GetProperty("altitudeMslFt").GetDouble() - SimTrack.AltitudeFt) < 5 && at != not) return at;
        }
    }
}
