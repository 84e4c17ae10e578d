using System.Text.Json.Serialization;
using DORMETOR.Core.Ai;

namespace DORMETOR.Core.Sources;

/// <summary>
/// What the simulated aircraft flies: the departure, the aircraft's figures, the
/// radio and the route. The defaults describe a light single at the home
/// aerodrome, so a plan without From/To still flies. Persisted in settings.json
/// (<c>simulation</c>).
/// </summary>
public sealed class SimulatedFlightPlan
{
    public string DepartureName { get; set; } = "LSZG";
    public double DepartureLat { get; set; } = 47.1816;
    public double DepartureLon { get; set; } = 7.4172;
    public double DepartureElevationFt { get; set; } = 1411;

    /// <summary>Runway heading for take-off and landing; -1 = unknown (the model picks one).</summary>
    public double RunwayHeadingDeg { get; set; } = -1;
    public double LandingHeadingDeg { get; set; } = -1;

    public double CruiseAltFt { get; set; } = 4500;
    public double CruiseSpeedKt { get; set; } = 105;
    public double ClimbSpeedKt { get; set; } = 75;
    public double ClimbRateFpm { get; set; } = 700;
    public double ClimbRateFpmAt10000 { get; set; } = 300;
    public double DescentRateFpm { get; set; } = 500;
    public double TurnRateDegPerSec { get; set; } = 3;

    public double QnhHpa { get; set; } = 1013;
    public double Com1Mhz { get; set; } = 120.1;
    public double Com1StandbyMhz { get; set; } = 121.5;
    public int Transponder { get; set; } = 7000;
    public bool TransponderStandby { get; set; }

    /// <summary>Simulation speed; 0 = paused.</summary>
    public double TimeFactor { get; set; } = 1;

    /// <summary>A triangle over the Aare valley around the home aerodrome, flown in a loop.</summary>
    public List<SimWaypoint> Route { get; set; } =
    [
        new("SOLOTHURN", 47.2079, 7.5371, 4500, 105, false, false),
        new("BUEREN", 47.1393, 7.3720, 4500, 105, false, false),
        new("BIEL", 47.1404, 7.2467, 4500, 105, false, false),
    ];
    public bool Loop { get; set; } = true;
    public double MagneticVariationDeg { get; set; } = 3;
    public double WindDirDeg { get; set; }
    public double WindKt { get; set; }

    /// <summary>Ground phases at departure and arrival and the auto-route they came from: live objects, not settings.</summary>
    [JsonIgnore] public GroundAerodrome? GroundDeparture { get; set; }
    [JsonIgnore] public GroundAerodrome? GroundArrival { get; set; }
    [JsonIgnore] public AutoRoutePlan? Auto { get; set; }
}
