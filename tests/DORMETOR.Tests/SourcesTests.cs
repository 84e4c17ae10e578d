/*
 * These tests drive each flight data source without a simulator, feeding it the input that
 * simulator would send. The simulated aircraft and ground models are stepped in 0.1 s ticks until
 * they reach a state, with a cap on the number of ticks. For X-Plane, a loopback UDP socket plays
 * the simulator's side: it reads the RREF subscriptions and answers them. The Condor NMEA parser,
 * MSFS value mapping and SimConnect endpoint discovery are pure functions, so their tests call
 * them directly.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;

namespace DORMETOR.Tests;

public class SourcesTests
{
    [Fact]
    public void SimulatedFlight_ClimbsTurnsToEachWaypointAndLands()
    {
        var plan = new SimulatedFlightPlan
        {
            DepartureLat = 47.0, DepartureLon = 7.0, DepartureElevationFt = 1000, RunwayHeadingDeg = 90, Loop = false,
            Route =
            [
                new("EAST", 47.0, 7.15, 3000, 100, false, false),
                new("NORTH", 47.1, 7.15, 3000, 100, false, false),
                new("HOME", 47.0, 7.0, 1000, 65, true, false),
            ],
        };
        var m = SimulatedSource.CreateModel(plan);
        var legs = new List<int> { 0 };
        double top = 0;
        // The cap is 30,000 ticks of 0.1 s, or 3,000 s of simulated time. A new entry is added to
        // the leg list only when the waypoint index changes.
        for (int i = 0; i < 30_000 && !m.Landed; i++)
        {
            m.Step(0.1);
            top = Math.Max(top, m.State().AltitudeMslFt);
            if (m.WaypointIndex != legs[^1]) legs.Add(m.WaypointIndex);
        }
        var end = m.State();
        Assert.True(m.Landed);
        Assert.Equal([0, 1, 2], legs);
        // The peak must lie between 2950 and 3000 ft, so the model reaches the 3000 ft cruise
        // altitude without overshooting it.
        Assert.InRange(top, 2950, 3000);
        Assert.True(end.OnGround);
        Assert.True(GeoMath.DistanceNm(end.Latitude, end.Longitude, 47.0, 7.0) < 1.5);
    }

    [Fact]
    public void SimulatedFlight_GivenAHeadingRightAfterLiftOff_ClimbsClearOfTheGround()
    {
        var m = SimulatedSource.CreateModel(new SimulatedFlightPlan
        {
            DepartureLat = 47.0, DepartureLon = 7.0, DepartureElevationFt = 1000, RunwayHeadingDeg = 90,
            Route = [new("EAST", 47.0, 7.15, 3000, 100, false, false)],
        });
        while (!m.Airborne) m.Step(0.1);
        m.Heading(180);
        // After 120 s on the new heading, the aircraft must be 500 to 1000 ft above the 1000 ft
        // departure elevation.
        for (int i = 0; i < 1200; i++) m.Step(0.1);
        Assert.InRange(m.State().AltitudeMslFt, 1500, 2000);
    }

    [Fact]
    public void GroundModel_TaxiHoldsShortUntilCrossing_ThenLinesUpAndRolls()
    {
        var procedures = new AerodromeProcedures("LSXX", Runways: ["09"],
            Parking: [new("P1", "stand 1", 46.998, 7.0)],
            Taxiways: new() { ["A"] = [[46.998, 7.0], [46.998, 6.994], [46.9995, 6.994]] },
            HoldingPoints: [new("HP09", "09", 46.9995, 6.994), new("X36", "36", 46.998, 6.997)]);
        var dep = new GroundAerodrome
        {
            Icao = "LSXX", Procedures = procedures, Runway = "09", RunwayHeadingDeg = 90,
            ArpLat = 47.0, ArpLon = 7.0, Parking = procedures.Parking[0],
        };
        var g = new GroundModel(dep, null);
        // The loop is capped at 3,000 ticks, or 300 s. The assertion then fails if the state was
        // not reached.
        void StepUntil(GroundState s) { for (int i = 0; i < 3000 && g.State != s; i++) g.Step(0.1); Assert.Equal(s, g.State); }

        Assert.Equal(GroundState.Parked, g.State);
        Assert.NotNull(g.RunwayRefusal());
        Assert.True(g.Taxi(new TaxiRoute("P1", "09", ["A"], "HP09", "36")));
        StepUntil(GroundState.HoldPosition);
        Assert.Equal("36", g.HoldingShortOf);
        // While holding short, Continue is refused, and only an explicit crossing clearance for
        // "36" lets taxi resume.
        Assert.False(g.Continue());
        Assert.True(g.Cross("36"));
        StepUntil(GroundState.Holding);
        Assert.True(g.LineUp());
        StepUntil(GroundState.LinedUp);
        Assert.True(g.TakeOff());
        // TakeOff switches the state to TakeOffRoll at once, with no step needed.
        Assert.Equal(GroundState.TakeOffRoll, g.State);
    }

    [Fact]
    public async Task XPlaneUdp_SubscribesByRref_AndPublishesTheRepliedValues()
    {
        // Binding to port 0 lets the OS pick a free loopback port for the fake simulator.
        using var xplane = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)xplane.Client.LocalEndPoint!).Port;
        await using var source = new XPlaneUdpSource("127.0.0.1", port);
        var published = new TaskCompletionSource<AircraftState>();
        source.Updated += (_, s) => published.TrySetResult(s);
        await source.StartAsync(CancellationToken.None);

        // X-Plane's side: read the subscriptions, answer each index with its value.
        var values = new Dictionary<string, float>
        {
            [XPlaneDatarefs.Latitude] = 47.25f, [XPlaneDatarefs.Longitude] = 7.5f, [XPlaneDatarefs.ElevationM] = 1000,
            [XPlaneDatarefs.GroundSpeedMps] = 51.444f, [XPlaneDatarefs.Com1ActiveHz833] = 118275, [XPlaneDatarefs.TransponderCode] = 7000,
        };
        var reply = new List<byte>(Encoding.ASCII.GetBytes("RREF,"));
        IPEndPoint? client = null;
        // Each subscription is a 413-byte RREF request: a 5-byte header, a frequency int32, an
        // index int32 at offset 9, and a 400-byte null-padded dataref name at offset 13. The loop
        // expects one request per dataref.
        for (int n = 0; n < XPlaneDatarefs.All.Length; n++)
        {
            var req = await xplane.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
            client = req.RemoteEndPoint;
            Assert.Equal(413, req.Buffer.Length);
            var name = Encoding.ASCII.GetString(req.Buffer, 13, 400).TrimEnd('\0');
            // Datarefs without a test value get no answer, and the source must cope with the
            // missing ones.
            if (!values.TryGetValue(name, out var v)) continue;
            var rec = new byte[8];
            BinaryPrimitives.WriteInt32LittleEndian(rec, BinaryPrimitives.ReadInt32LittleEndian(req.Buffer.AsSpan(9)));
            BinaryPrimitives.WriteSingleLittleEndian(rec.AsSpan(4), v);
            // Each answer record is the subscription index followed by the float value, both
            // little-endian, all packed after "RREF,".
            reply.AddRange(rec);
        }
        await xplane.SendAsync(reply.ToArray(), client!);

        var s = await published.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(source.IsConnected);
        Assert.Equal(47.25, s.Latitude, 4);
        // An elevation of 1000 m divided by 0.3048 gives 3280.8 ft, which rounds to 3281.
        // Likewise, 51.444 m/s is 100 kt.
        Assert.Equal(3281, s.AltitudeMslFt, 0);
        Assert.Equal(100, s.GroundSpeedKt, 0);
        Assert.Equal(118.275, s.Com1ActiveMhz, 3);
        Assert.Equal(7000, s.TransponderCode);
        Assert.Equal(1013, s.QnhHpa);   // no barometer dataref: standard pressure
    }

    [Fact]
    public void CondorNmea_RefusesABadChecksum_AndBuildsTheStateFromGgaAndRmc()
    {
        var p = new CondorNmea();
        var gga = CondorNmea.WithChecksum("GPGGA,120000,4710.896,N,00725.032,E,1,08,1.0,1500.0,M,0.0,M,,");
        // The sentence gets a wrong checksum by swapping its last two characters for "01", or for
        // "00" if they already were "01".
        Assert.Equal(CondorNmea.Sentence.None, p.Feed(gga[..^2] + (gga[^2..] == "00" ? "01" : "00")));
        Assert.Equal(1, p.BadChecksum);
        // No state exists until at least one valid sentence has been read.
        Assert.Null(p.ToState());

        Assert.Equal(CondorNmea.Sentence.Gga, p.Feed(gga));
        Assert.Equal(CondorNmea.Sentence.Rmc, p.Feed(CondorNmea.WithChecksum("GPRMC,120001,A,4710.896,N,00725.032,E,80.0,270.0,010124,,")));
        var s = p.ToState();
        // The NMEA position is degrees plus minutes: 4710.896 N gives 47 + 10.896/60 = 47.1816,
        // and 00725.032 E gives 7 + 25.032/60 = 7.4172.
        Assert.Equal(47.1816, s.Latitude, 4);
        Assert.Equal(7.4172, s.Longitude, 4);
        // The GGA altitude of 1500.0 m comes out as 4921 ft.
        Assert.Equal(4921, s.AltitudeMslFt, 0);
        Assert.Equal(80, s.GroundSpeedKt);
        Assert.False(s.OnGround);
    }

    [Fact]
    public void MsfsToState_ReadsTheVariablesInOrder_AndBco16RoundTrips()
    {
        Assert.Equal(0x7700u, MsfsSimConnectSource.EncodeBco16(7700));
        // BCO16 stores each squawk digit in one nibble, so 7700 becomes 0x7700. A code that cannot
        // be written in octal digits, such as 9000, comes out as 0x7777.
        Assert.Equal(0x7777u, MsfsSimConnectSource.EncodeBco16(9000));
        Assert.Equal(1200, MsfsSimConnectSource.DecodeBco16(MsfsSimConnectSource.EncodeBco16(1200)));

        // The array is read by position. In the assertions below, index 2 gives altitude, index 7
        // gives track, index 11 gives QNH, index 12 gives COM1 and index 14 gives the BCO16
        // squawk.
        double[] v = [47.1, 7.4, 4500, 3000, 4480, 90, 88, 95, 110, 105, 500, 1013.2, 118.69999, 121.5, 0x4521, 43200, 0];
        var s = MsfsSimConnectSource.ToState(v);
        Assert.Equal(4500, s.AltitudeMslFt);
        Assert.Equal(95, s.TrackDeg);
        Assert.Equal(1013, s.QnhHpa);
        // 118.69999 is rounded to 118.7, and a QNH of 1013.2 truncates or rounds to 1013.
        Assert.Equal(118.7, s.Com1ActiveMhz);
        Assert.Equal(4521, s.TransponderCode);
        Assert.False(s.OnGround);
    }

    [Fact]
    public void SimConnectEndpoints_PutTheCfgFirst_KeepOnlyOpenPipes_AndEndOnTheDefaultPort()
    {
        var inputs = new SimConnectEndpoints.Inputs { RegistryPort = 500, ExistingPipes = ["Custom\\SimConnect"] };
        // Only the [SimConnect] section of the cfg is used, so Port=1 under [Other] is ignored.
        inputs.Cfgs.Add(("[SimConnect]\nProtocol=IPv4\nAddress=192.168.1.5\nPort=600\n[Other]\nPort=1", "cfg"));
        inputs.Xmls.Add(("""
            <SimBase.Document><SimConnect.Comm><Protocol>Pipe</Protocol><Address>Custom\SimConnect</Address></SimConnect.Comm>
            <SimConnect.Comm><Protocol>IPv4</Protocol><Address>0.0.0.0</Address><Port>700</Port></SimConnect.Comm>
            <SimConnect.Comm><Disabled>True</Disabled><Protocol>IPv4</Protocol><Port>800</Port></SimConnect.Comm></SimBase.Document>
            """, "xml"));
        var list = SimConnectEndpoints.Discover(inputs).Select(e => e.Describe()).ToList();
        Assert.Equal(["TCP 192.168.1.5:600", @"named pipe \\.\pipe\Custom\SimConnect", "TCP 127.0.0.1:500", "TCP 127.0.0.1:700", "TCP 127.0.0.1:2048"], list);
        // A cfg whose protocol is Pipe yields no endpoint.
        Assert.Null(SimConnectEndpoints.ParseSimConnectCfg("[SimConnect]\nProtocol=Pipe\nAddress=x\nPort=1", "cfg"));
        Assert.Equal("TCP 10.0.0.2:2048", SimConnectEndpoints.FromAddress("10.0.0.2").Describe());
    }
}
