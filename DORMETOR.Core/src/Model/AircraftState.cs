namespace DORMETOR.Core.Model;

/// <summary>One flight data sample, independent of the data source. Units as the simulator reports
/// them (ft, kt, fpm, hPa).</summary>
public sealed record AircraftState
{
    /// <summary>UTC.</summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Positions in degrees: latitude + north, longitude + east.</summary>
    public double Latitude { get; init; }
    /// <summary>
    /// Unset positions stay 0, which is a real point, so a missing value cannot be told from a
    /// reading.
    /// </summary>
    public double Longitude { get; init; }

    /// <summary>Altitudes in feet: altitude above mean sea level, and above the ground below the aircraft.</summary>
    public double AltitudeMslFt { get; init; }
    /// <summary>
    /// MSL minus AGL gives the ground elevation below the aircraft, so 3500 ft MSL and 1200 ft AGL
    /// means terrain at 2300 ft.
    /// </summary>
    public double AltitudeAglFt { get; init; }

    /// <summary>Indicated altitude in feet.</summary>
    public double IndicatedAltitudeFt { get; init; }

    /// <summary>Directions in degrees, geographic (true) and magnetic (the direction on the compass).</summary>
    public double HeadingTrueDeg { get; init; }
    /// <summary>
    /// True minus magnetic gives the local variation, so true 100 and magnetic 95 means 5° east.
    /// Differences across 0/360 need wrapping.
    /// </summary>
    public double HeadingMagDeg { get; init; }

    /// <summary>Movement direction over the ground (in wind it differs from heading), degrees.</summary>
    public double TrackDeg { get; init; }

    /// <summary>Speeds in knots: ground speed (relative to the ground) and indicated (as the instruments show).</summary>
    public double GroundSpeedKt { get; init; }
    /// <summary>
    /// Ground speed and indicated airspeed differ with wind and altitude and cannot stand in for
    /// each other.
    /// </summary>
    public double IndicatedAirspeedKt { get; init; }

    /// <summary>Climb rate in feet per minute (positive = climbing).</summary>
    public double VerticalSpeedFpm { get; init; }

    /// <summary>Altimeter setting (QNH) in hPa.</summary>
    public double QnhHpa { get; init; } = 1013.25;

    /// <summary>COM1 active and standby frequencies, in MHz.</summary>
    public double Com1ActiveMhz { get; init; }
    /// <summary>
    /// Frequencies are doubles such as 118.275, so compare them with a tolerance.
    /// </summary>
    public double Com1StandbyMhz { get; init; }

    /// <summary>Transponder code.</summary>
    public int TransponderCode { get; init; }

    /// <summary>Sim zulu time of day in seconds (-1 unknown).</summary>
    public double ZuluTimeSec { get; init; } = -1;

    /// <summary>We are on the ground.</summary>
    public bool OnGround { get; init; }
}
