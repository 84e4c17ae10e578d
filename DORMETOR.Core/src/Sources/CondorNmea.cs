using System;
using System.Globalization;

namespace DORMETOR.Core.Sources;

/// <summary>
/// Condor 2 NMEA line parser.
///
/// What Condor puts on the wire
///
///   $GPGGA — position and MSL altitude, once a second. The workhorse: it
///            gives us land/hold decisions, hoist height and the altitude the
///            RIGHT way round.
///   $GPRMC — position, ground speed and course. We already get speed and
///            track from GGA differencing; RMC mostly confirms it.
///   $LXWP0 — Condor's own sentence, with things NMEA doesn't have:
///              field 2  airspeed (km/h)
///              field 3  baro altitude (m)
///              field 4–9 vario (m/s) — the first one present
///              field 10 heading
///              field 11 wind direction
///              field 12 wind speed (km/h)
///            This is why Condor is the better data source: it knows its own
///            speed and heading, while NMEA is reconstructed from position.
///
/// Checksums are checked even on loopback: Condor computes them and a corrupt
/// line existing at all is worth catching.
/// </summary>
public sealed class CondorNmea
{
    /// <summary>The sentence families Feed recognises. Anything else is
    /// counted as Unknown — real NMEA plus the proprietary ones.</summary>
    public enum Sentence { None, Gga, Rmc, Lxwp0 }

    /// <summary>
    /// Converts metres to feet. Altitudes use it directly, and vario uses it with ×60 to get
    /// ft/min.
    /// </summary>
    const double FeetPerM = 3.280839895;

    public double? Latitude { get; private set; }
    public double? Longitude { get; private set; }
    public double? AltitudeMslM { get; private set; }
    public double? TimeSec { get; private set; }
    public double? GroundSpeedKt { get; private set; }
    public double? TrackDeg { get; private set; }
    public double? AirspeedKmh { get; private set; }
    public double? BaroAltitudeM { get; private set; }
    public double? VarioMs { get; private set; }
    public double? HeadingDeg { get; private set; }
    public double? WindDirDeg { get; private set; }
    public double? WindKmh { get; private set; }

    public int Accepted { get; private set; }
    public int BadChecksum { get; private set; }
    public int Unknown { get; private set; }

    (double Lat, double Lon, double Time)? _lastFix;
    /// <summary>
    /// Once RMC has supplied speed or track, the flag stays set for the life of the parser, and GGA
    /// differencing never overwrites that value again.
    /// </summary>
    bool _rmcSpeed, _rmcTrack;

    /// <summary>Feed one line (with or without the CR). Returns what was
    /// recognised, so the provider can decide what to emit.</summary>
    public Sentence Feed(string line)
    {
        // Trimming removes the trailing CR. A null line stays null and is rejected as None, the
        // same as an empty one.
        line = line?.Trim();
        if (string.IsNullOrEmpty(line) || line[0] != '$')
        {
            return Sentence.None;
        }
        // Corrupt lines are counted as BadChecksum, never as Unknown, and are rejected before any
        // field is read.
        if (!ChecksumOk(line))
        {
            BadChecksum++;
            return Sentence.None;
        }

        var star = line.IndexOf('*');
        // The body excludes the leading $ and everything from the first '*' on, so the checksum
        // never becomes part of the last field.
        var body = star < 0 ? line[1..] : line.Substring(1, star - 1);
        var f = body.Split(',');
        string type = f[0].ToUpperInvariant();

        // The talker prefix is ignored, so any five-letter GGA or RMC type (GPGGA, GNGGA, ...) is
        // accepted.
        var kind = type switch
        {
            "LXWP0" => Sentence.Lxwp0,
            _ when type.Length == 5 && type.EndsWith("GGA", StringComparison.Ordinal) => Sentence.Gga,
            _ when type.Length == 5 && type.EndsWith("RMC", StringComparison.Ordinal) => Sentence.Rmc,
            _ => Sentence.None,
        };

        bool ok = kind switch
        {
            Sentence.Gga => Gga(f),
            Sentence.Rmc => Rmc(f),
            Sentence.Lxwp0 => Lxwp0(f),
            _ => false,
        };
        // Unrecognised types and recognised sentences that were rejected both end up here.
        if (!ok)
        {
            Unknown++;
            return Sentence.None;
        }

        Accepted++;
        return kind;
    }

    bool Gga(string[] f)
    {
        // Fields up to index 9 are required because altitude is read from f[9].
        if (f.Length < 10)
        {
            return false;
        }
        // Only an explicit quality of 0 rejects the fix. An empty quality field is accepted.
        if (Num(f[6]) is { } fq && fq == 0) // fix quality 0 = no fix
        {
            return false;
        }
        if (Coordinate(f[2], f[3]) is not { } lat || Coordinate(f[4], f[5]) is not { } lon)
        {
            return false;
        }
        if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
        {
            return false;
        }

        // Derive must run before Latitude and Longitude are overwritten. It compares against its
        // own stored previous fix.
        var t = Time(f[1]);
        Derive(lat, lon, t);

        Latitude = lat;
        Longitude = lon;
        if (Num(f[9]) is { } alt)
        {
            AltitudeMslM = alt;
        }

        if (t is { } ts)
        {
            TimeSec = ts;
        }
        return true;
    }

    // GGA gives position + altitude only — ground speed and track come from
    // consecutive fixes, same as the GPS receiver would report them.
    void Derive(double lat, double lon, double? time)
    {
        // A fix without a time neither derives speed nor becomes the baseline for the next one.
        if (time is not { } t)
        {
            return;
        }
        if (_lastFix is { } p)
        {
            double dt = t - p.Time;
            if (dt < -43200)
            {
                // Example: previous 86399 s, now 1 s gives dt = -86398, which becomes 2 s.
                dt += 86400; // crossed midnight
            }
            if (dt < 0.5 && dt >= 0)
            {
                // _lastFix is not replaced, so the next difference is taken against the older fix
                // and spans a full interval.
                return; // same second as the previous fix — nothing to differentiate
            }

            // Gaps over 10 s or backward times give no speed or track, but the new fix still
            // becomes the baseline.
            if (dt > 0 && dt <= 10)
            {
                var dist = Geo.GeoMath.DistanceNm(p.Lat, p.Lon, lat, lon);
                if (!_rmcSpeed)
                {
                    // Example: 0.05 NM in 2 s gives 0.025 NM/s, which is 90 kt.
                    GroundSpeedKt = dist / dt * 3600;
                }
                // Below 0.002 NM of movement the bearing is too noisy, so the last track is kept.
                if (!_rmcTrack && dist > 0.002)
                {
                    TrackDeg = Geo.GeoMath.BearingDeg(p.Lat, p.Lon, lat, lon);
                }
            }
        }
        _lastFix = (lat, lon, t);
    }

    bool Rmc(string[] f)
    {
        if (f.Length < 9)
        {
            return false;
        }
        // Only status V rejects the sentence. Any other status is accepted.
        if (f[2].Equals("V", StringComparison.OrdinalIgnoreCase)) // status: void
        {
            return false;
        }
        // A bad or missing position does not reject the sentence. Speed, track and time are still
        // taken.
        if (Coordinate(f[3], f[4]) is { } lat && Coordinate(f[5], f[6]) is { } lon
            && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180)
        {
            Latitude = lat;
            Longitude = lon;
        }
        if (Num(f[7]) is { } sog)
        {
            GroundSpeedKt = sog;
            _rmcSpeed = true;
        }
        if (Num(f[8]) is { } cog)
        {
            TrackDeg = Geo.GeoMath.NormalizeDeg(cog);
            _rmcTrack = true;
        }
        if (Time(f[1]) is { } t)
        {
            TimeSec = t;
        }
        return true;
    }

    // LX Navigation's proprietary sentence is the one we chose to implement.
    bool Lxwp0(string[] f)
    {
        // Fields that are missing or unparseable leave the previous values in place.
        if (f.Length < 4)
        {
            return false;
        }
        // LX versions differ in how many fields they send; be tolerant.
        if (Num(At(f, 2)) is { } ias) AirspeedKmh = ias;
        if (Num(At(f, 3)) is { } baro) BaroAltitudeM = baro;
        // The first field in 4–9 that parses wins. Later fields are ignored.
        for (int i = 4; i <= 9; i++) // vario has been in fields 4–9
        {
            if (Num(At(f, i)) is { } vario)
            {
                VarioMs = vario;
                break;
            }
        }
        if (Num(At(f, 10)) is { } hdg) HeadingDeg = Geo.GeoMath.NormalizeDeg(hdg);
        if (Num(At(f, 11)) is { } wdir) WindDirDeg = Geo.GeoMath.NormalizeDeg(wdir);
        if (Num(At(f, 12)) is { } wspd) WindKmh = wspd;
        return true;
    }

    // ---- assembling a simulator state -------------------------------------

    /// <summary>Convert what's been seen into the common state, or null if
    /// there's no position yet.</summary>
    public Model.AircraftState ToState(Func<double, double, double?> groundFt = null)
    {
        if (Latitude is not { } lat || Longitude is not { } lon)
        {
            return null;
        }

        // MSL prefers GPS altitude and indicated prefers baro, each falling back to the other,
        // then to 0.
        double altMsl = (AltitudeMslM ?? BaroAltitudeM ?? 0) * FeetPerM;
        double altInd = (BaroAltitudeM ?? AltitudeMslM ?? 0) * FeetPerM;
        double speed = GroundSpeedKt ?? 0;
        // Example: 1 m/s × 3.2808 × 60 ≈ 197 ft/min.
        double vs = (VarioMs ?? 0) * FeetPerM * 60;
        double track = TrackDeg ?? HeadingDeg ?? 0;
        double hdg = HeadingDeg ?? track;

        // Track is meaningless when standing still — use the heading.
        if (speed < 2)
        {
            // Below 2 kt the track is replaced by the heading, or by the earlier fallback when
            // there is no heading.
            track = hdg;
        }

        double? ground = null;
        // If the terrain callback throws, ground stays null, so AGL is 0 and the height part of
        // the on-ground test is skipped.
        try
        { ground = groundFt?.Invoke(lat, lon); }
        catch { /* no terrain this frame */ }
        double agl = ground is { } g ? Math.Max(0, altMsl - g) : 0;

        // Airspeed arrives in km/h and ÷1.852 converts it to knots. Time is -1 when no time has
        // been seen.
        var s = new Model.AircraftState
        {
            Latitude = lat,
            Longitude = lon,
            AltitudeMslFt = altMsl,
            AltitudeAglFt = agl,
            IndicatedAltitudeFt = altInd,
            HeadingTrueDeg = hdg,
            HeadingMagDeg = hdg,
            TrackDeg = track,
            IndicatedAirspeedKt = IndicatedFromTrue((AirspeedKmh ?? 0) / 1.852, altMsl),
            GroundSpeedKt = speed,
            VerticalSpeedFpm = vs,
            TransponderCode = 7000,
            ZuluTimeSec = TimeSec ?? -1,
            // On the ground at very low speed and rate.
            OnGround = speed < 30 && Math.Abs(vs) < 200 && (ground is null || agl < 150),
        };
        return s;
    }

    // ---- indicated airspeed ------------------------------------------------

    /// <summary>True airspeed → indicated airspeed, ISA model, SI troposphere:
    /// the pressure factor is `1 − 6.87559e−6 h`.</summary>
    public static double IndicatedFromTrue(double tasKt, double altitudeFt)
    {
        double h = Math.Clamp(altitudeFt, -2000, 60000);
        double factor = 1 - 6.87559e-6 * h;
        // The square root of the density ratio. Example: at 10000 ft the factor is 0.9312, the
        // ratio is 0.7385 and the root is 0.859, so 100 kt TAS gives about 86 kt IAS.
        return tasKt * Math.Sqrt(Math.Pow(factor, 4.2559));
    }

    // ---- transport ---------------------------------------------------------

    /// <summary>Validate <c>*hh</c> against the XOR of the bytes between $ and *.</summary>
    public static bool ChecksumOk(string line)
    {
        // The last '*' is used. Any characters after the two hex digits are ignored.
        int star = line.LastIndexOf('*');
        if (star < 0)
        {
            return true; // some sentences aren't checksummed
        }
        if (star + 3 > line.Length ||
            !int.TryParse(line.AsSpan(star + 1, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out int want))
        {
            return false;
        }
        int sum = 0;
        for (int i = 1; i < star; i++)
        {
            sum ^= line[i];
        }
        // Characters above 0xFF would widen the XOR, so only the low byte is compared.
        return (sum & 0xFF) == want;
    }

    /// <summary>Append the checksum to a body (the part between $ and *).</summary>
    public static string WithChecksum(string body)
    {
        int sum = 0;
        foreach (char c in body)
        {
            sum ^= c;
        }
        // Two uppercase hex digits. The result passes ChecksumOk.
        return "$" + body + "*" + (sum & 0xFF).ToString("X2");
    }

    // ---- parsing helpers ---------------------------------------------------

    static string At(string[] f, int i) => i < f.Length ? f[i] : "";

    /// <summary>
    /// Empty, NaN and infinite inputs all give null.
    /// </summary>
    static double? Num(string s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture,
                out double v) && double.IsFinite(v)
            ? v
            : null;

    /// <summary>NMEA DDDMM.MMMM + hemisphere → signed decimal degrees.</summary>
    public static double? Coordinate(string value, string hemisphere)
    {
        if (Num(value) is not { } raw || raw < 0)
        {
            return null;
        }
        // Example: 4807.038 splits into d=48 and m=7.038, giving 48.1173°. Minutes of 60 or more
        // and negative values are rejected.
        double d = Math.Floor(raw / 100);
        double m = raw - d * 100;
        if (m >= 60)
        {
            return null;
        }
        double v = d + m / 60;
        return hemisphere.Trim().ToUpperInvariant() switch
        {
            "N" or "E" => v,
            "S" or "W" => -v,
            _ => null,
        };
    }

    static double? Time(string s)
    {
        // Example: 123519.5 gives 12·3600 + 35·60 + 19.5 = 45319.5 s. Seconds up to 60.x are
        // allowed.
        if (s.Length < 6 || Num(s) is not { } t)
        {
            return null;
        }
        double hh = Math.Floor(t / 10000);
        double mm = Math.Floor((t - hh * 10000) / 100);
        double ss = t - hh * 10000 - mm * 100;
        return hh < 24 && mm < 60 && ss < 61
            ? hh * 3600 + mm * 60 + ss
            : null;
    }
}
