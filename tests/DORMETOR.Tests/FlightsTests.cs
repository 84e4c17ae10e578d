/*
 * Checks the FlightManager without aerodrome data, with a simulator delegate that throws: a
 * simulated flight started from the settings' plan is steered through the manager's heading,
 * direct-to, altitude, speed, jump and hold commands, and sessions are issued once and count their
 * connections.
 */
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Sources;

namespace DORMETOR.Tests;

public class FlightsTests
{
    static FlightManager Manager() =>
        new(new AppSettings(), new AerodromeIndex(null), _ => throw new NotSupportedException("no simulator seat here"),
            new AirspaceMonitor(() => []));

    [Fact]
    public async Task SimFlight_StartsFromTheSettingsPlan_AndIsSteeredThroughTheManager()
    {
        await using var fm = Manager();
        var session = fm.IssueSession(null, out _).Id;
        var f = await fm.StartSimFlightAsync(session, new SimStartRequest("", "", [], null, null));
        var m = f.Model!;
        Assert.Equal("sim", f.Kind);
        Assert.Equal(f.Id, fm.GetSession(session)!.FlightId);
        Assert.False(fm.Heading(f.Id, 90));     // on the take-off roll, started without a stand

        // Direct-to makes the named point the current waypoint.
        Assert.True(fm.DirectTo(f.Id, "GRENCHEN", 47.1816, 7.4172));
        Assert.Equal("GRENCHEN", m.Route[m.WaypointIndex].Name);
        Assert.True(fm.SetAltitude(f.Id, 5500));
        Assert.Equal(5500, m.AltitudeOverrideFt);
        Assert.True(fm.SetSpeed(f.Id, 90));
        Assert.Equal(90, m.SpeedOverrideKt);
        // The jump leaves the aircraft in the air at waypoint 2, still held at the 5500 ft
        // override.
        Assert.True(fm.JumpTo(f.Id, 1));
        Assert.True(m.Airborne);
        Assert.Equal(2, m.WaypointIndex);
        Assert.Equal(5500, m.State().AltitudeMslFt);
        // right: false asks for left turns in the hold.
        Assert.True(fm.Hold(f.Id, "BIEL", 47.1404, 7.2467, right: false));
        Assert.Equal(SimulatedSource.FlightMode.Hold, m.Mode);
        Assert.Equal("BIEL", m.HoldName);
    }

    [Fact]
    public async Task Sessions_AreIssuedOnce_AndCountTheirConnections()
    {
        await using var fm = Manager();
        // A null id issues a new session; passing its id back returns the same object and reports
        // nothing issued.
        var s = fm.IssueSession(null, out var issued);
        Assert.True(issued);
        Assert.Same(s, fm.IssueSession(s.Id, out issued));
        Assert.False(issued);

        // The name is trimmed, inner spaces are collapsed and "!" is dropped, giving "Ann -- B";
        // the second connect with a null name keeps it.
        fm.Connect(s.Id, "atc", " Ann  -- B! ");
        fm.Connect(s.Id, "atc", null);
        Assert.Equal("atc", s.Role);
        Assert.Equal("Ann -- B", s.Name);
        // Two connects and one disconnect leave it connected; the extra disconnects do not take
        // the count below zero.
        fm.Disconnect(s.Id);
        Assert.True(s.Connected);
        fm.Disconnect(s.Id);
        fm.Disconnect(s.Id);
        Assert.Equal(0, s.Connections);
        Assert.False(s.Connected);
    }
}
