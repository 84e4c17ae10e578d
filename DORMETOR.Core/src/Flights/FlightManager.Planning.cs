/*
 * Turns a start request and the configured simulation profile into a simulated flight plan, and
 * supplies the helpers that plan needs: a suggested cruise altitude, a semicircular level
 * rounding, flight IDs, callsign cleaning and de-duplication, and via point lookup. BuildPlan
 * first copies the settings profile, then overlays the departure, via points and destination,
 * resolves runway headings, optionally splices in an auto-built departure and arrival, and finally
 * puts the flight on a stand when a departure parking is given. The departure runway heading uses
 * -1 as "unresolved" while BuildPlan runs, and later steps check for it with ">= 0". NewId and
 * UniqueCallsign both read the shared _flights collection to avoid clashes.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Sources;
using DORMETOR.Core.Settings;

namespace DORMETOR.Core.Flights;

public sealed partial class FlightManager : IAsyncDisposable
{
    private AirspaceSituation WithFrequencies(AirspaceSituation s)
    {
        // Hits that already carry a frequency are kept; others get a copy through "with" whose
        // frequency comes from the aerodrome data by designator and type, so the input situation
        // is not changed and four new lists are returned.
        AirspaceHit Fill(AirspaceHit h) => h.Frequency != null ? h : h with { Frequency = _aerodromes.FrequencyFor(h.Designator, h.Type) };
        return new AirspaceSituation(s.Inside.Select(Fill).ToList(), s.Ahead.Select(Fill).ToList(),
            s.Vertical.Select(Fill).ToList(), s.Abeam.Select(Fill).ToList());
    }

    /// <summary>Minimum cruise over the route: the highest terrain along the points plus 1000 ft, or
    /// the fields plus 2000 ft, whichever is higher, raised to the semicircular level for the track.</summary>
    public async Task<(double? MaxTerrainFt, double Suggested, double MinFt)> SuggestCruiseAsync(
        IReadOnlyList<(double lat, double lon)> points, double trackDeg, double fieldsFt, CancellationToken ct)
    {
        // Stays null without a terrain service, without points, or when no elevation comes back,
        // and then only the field rule decides.
        double? maxTerrain = null;
        if (_terrain != null && points.Count > 0)
        {
            var m = await _terrain.MaxElevationMAsync(points, 1.0, ct);
            // Converts metres to feet.
            if (m is double v) maxTerrain = v * 3.28084;
        }
        // Example: 600 m of terrain is about 1968 ft, giving 2968 ft, while fields at 1500 ft give
        // 3500 ft, so minFt is 3500; on track 090 that is already an odd thousand plus 500 and is
        // suggested unchanged.
        var minFt = Math.Max((maxTerrain ?? 0) + 1000, fieldsFt + 2000);
        return (maxTerrain, SemicircularLevelAbove(minFt, trackDeg), minFt);
    }

    /// <summary>Lowest level at or above <paramref name="minFt"/> on the semicircular rule: odd
    /// thousands plus 500 ft for tracks below 180°, even thousands plus 500 ft otherwise. Below
    /// 3500 ft the rounded minimum is returned as is.</summary>
    public static double SemicircularLevelAbove(double minFt, double trackDeg)
    {
        // True for tracks below 180°, and in that case the check further down requires an odd
        // thousand.
        var even = GeoMath.NormalizeDeg(trackDeg) < 180;
        // Rounds up to the next 500 ft with a floor of 2500 ft; for example 1200 ft becomes 2500
        // ft and is returned by the next line.
        var ft = Math.Max(2500, Math.Ceiling(minFt / 500) * 500);
        if (ft < 3500) return ft;
        // Steps up in 500 ft until the rule holds. When nothing matches by 19500 ft the loop
        // returns 20000 ft, and a minimum already above 19500 ft comes back only rounded.
        while (ft <= 19500)
        {
            var fl = (int)Math.Floor(ft / 1000);
            // Parses as (fl is odd) == even. Example: 4200 ft on track 090 starts at 4500 (fl 4,
            // rejected), then 5000 (not a 500 step), then 5500 (fl 5, accepted); on track 270,
            // 4500 is accepted at once.
            if (Math.Abs(ft - fl * 1000 - 500) < 1 && fl % 2 == 1 == even) return ft;
            ft += 500;
        }
        return ft;
    }

    /// <summary>
    /// Four characters from a 32-letter alphabet give 1,048,576 IDs; a new one is drawn until it is
    /// not already a key in _flights.
    /// </summary>
    private string NewId()
    {
        // Unambiguous alphabet (no O/0/I/1).
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string id;
        do
        {
            id = new string(Enumerable.Range(0, 4)
                .Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
        } while (_flights.ContainsKey(id));
        return id;
    }

    /// <summary>
    /// Callsigns are compared without case and only within one room, with a null room counted as
    /// the default room. If "DABCD" is taken the result is "DABCD-2", then "DABCD-3", and so on.
    /// </summary>
    private string UniqueCallsign(string cs, string? roomId)
    {
        var result = cs;
        var room = roomId ?? DefaultRoomId;
        var suffix = 2;
        while (_flights.Values.Any(f => RoomIdOf(f) == room &&
                                       f.Callsign.Equals(result, StringComparison.OrdinalIgnoreCase)))
        {
            result = $"{cs}-{suffix}";
            suffix++;
        }
        return result;
    }

    /// <summary>
    /// Upper-cases the input, keeps only ASCII letters, digits and hyphens, and cuts to 10
    /// characters; " d-ab cd!" becomes "D-ABCD". Returns null when the input is blank or nothing
    /// survives.
    /// </summary>
    public static string? CleanCallsign(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var cleaned = new string(s.ToUpperInvariant().Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
        return cleaned.Length == 0 ? null : cleaned[..Math.Min(10, cleaned.Length)];
    }

    /// <summary>Where a via point lies: the aerodrome its ICAO names, its own coordinates, or the reporting
    /// point its name names (those of the destination first, then the departure's). Null when unknown.</summary>
    private (string Name, double Lat, double Lon, Aerodrome? Aerodrome)? ResolveVia(SimViaPoint v, SimStartRequest req)
    {
        // An ICAO takes precedence: if it names no positioned aerodrome the result is null, even
        // when the point carries its own coordinates.
        if (!string.IsNullOrWhiteSpace(v.Icao))
            return _aerodromes.Find(v.Icao) is { HasPosition: true } ad ? (ad.Icao, ad.Lat, ad.Lon, ad) : null;
        // An unnamed coordinate point is labelled from its position with four decimals.
        if (v.Lat is double lat && v.Lon is double lon)
            return (string.IsNullOrWhiteSpace(v.Name) ? $"{lat:0.0000}/{lon:0.0000}" : v.Name, lat, lon, null);
        return !string.IsNullOrWhiteSpace(v.Name) && _aerodromes.FindReportingPoint(v.Name, req.To, req.From) is { } rp
            ? (rp.Name, rp.Lat, rp.Lon, null) : null;
    }

    /// <summary>Builds a simulated flight plan from the configured simulation profile with an
    /// optional departure, via points and destination. Without a destination the aircraft flies a
    /// loop around the departure field; with one it descends into an arrival (auto-built where
    /// supported, otherwise an entry with base turn, final and touchdown). A departure stand
    /// places the flight on the ground at that stand.</summary>
    public SimulatedFlightPlan BuildPlan(SimStartRequest req, double timeFactor,
        out string? departure, out string? destination, Func<string, string?>? runwayInUse = null)
    {
        // Reads the runway in use as a heading number using the invariant culture; a missing or
        // non-numeric answer yields null, so callers fall back to the aerodrome's own runway
        // choice.
        double? GetRwy(string icao) =>
            runwayInUse?.Invoke(icao) is string rwy && double.TryParse(rwy, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var hdg) ? hdg : null;

        var baseFromSettings = _settings.Simulation;
        var c = new SimulatedFlightPlan
        {
            DepartureName = baseFromSettings.DepartureName, DepartureLat = baseFromSettings.DepartureLat,
            DepartureLon = baseFromSettings.DepartureLon, DepartureElevationFt = baseFromSettings.DepartureElevationFt,
            RunwayHeadingDeg = baseFromSettings.RunwayHeadingDeg,
            CruiseAltFt = baseFromSettings.CruiseAltFt, CruiseSpeedKt = baseFromSettings.CruiseSpeedKt,
            ClimbSpeedKt = baseFromSettings.ClimbSpeedKt, ClimbRateFpm = baseFromSettings.ClimbRateFpm,
            ClimbRateFpmAt10000 = baseFromSettings.ClimbRateFpmAt10000,
            DescentRateFpm = baseFromSettings.DescentRateFpm, TurnRateDegPerSec = baseFromSettings.TurnRateDegPerSec
        };
        // QNH outside 950 to 1060 hPa, or missing, keeps the profile value.
        c.QnhHpa = req.QnhHpa is >= 950 and <= 1060 ? req.QnhHpa.Value : baseFromSettings.QnhHpa;
        c.Com1Mhz = baseFromSettings.Com1Mhz;
        c.Com1StandbyMhz = baseFromSettings.Com1StandbyMhz;
        c.Transponder = baseFromSettings.Transponder;
        c.TimeFactor = timeFactor;
        c.Route = baseFromSettings.Route.ToList();
        c.Loop = true;
        c.MagneticVariationDeg = baseFromSettings.MagneticVariationDeg;
        // A requested wind speed is capped at 60 kt; a negative or missing speed keeps the profile
        // value.
        c.WindDirDeg = req.WindDirDeg is double wd ? GeoMath.NormalizeDeg(wd) : baseFromSettings.WindDirDeg;
        c.WindKt = req.WindKt is double wk && wk >= 0 ? Math.Min(wk, 60) : baseFromSettings.WindKt;

        departure = baseFromSettings.DepartureName;
        destination = null;
        var dep = string.IsNullOrWhiteSpace(req.From) ? null : _aerodromes.Find(req.From);
        var dest = string.IsNullOrWhiteSpace(req.To) ? null : _aerodromes.Find(req.To);
        if (dest is { HasPosition: false }) dest = null;   // a destination without a position is not a field

        // Intermediate via points; those that cannot be resolved to a position are dropped.
        var viaEnroute = (req.Via ?? new List<SimViaPoint>())
            .Select(v => ResolveVia(v, req) is { } r
                ? ((string Name, double Lat, double Lon, Aerodrome? Aerodrome)?)(r.Name, r.Lat, r.Lon, r.Aerodrome)
                : null)
            .Where(x => x.HasValue).Select(x => x!.Value).ToList();

        if (dep is { HasPosition: true })
        {
            c.DepartureName = dep.Icao + " " + dep.Name;
            c.DepartureLat = dep.Lat; c.DepartureLon = dep.Lon;
            // A field whose elevation is zero or below is treated as 1500 ft.
            c.DepartureElevationFt = dep.ElevationFt > 0 ? dep.ElevationFt : 1500;
            // Unresolved until a route point gives the departure runway.
            c.RunwayHeadingDeg = -1;
            // The departure's CTR frequency, when it parses, becomes the initial active COM1.
            if (dep.FrequencyFor("CTR") is { } ctrF && double.TryParse(ctrF,
                    System.Globalization.CultureInfo.InvariantCulture, out var ctrD)) c.Com1Mhz = ctrD;
            departure = c.DepartureName;
        }

        // True when no departure was found or when the configured departure name already contains
        // its ICAO.
        var atSettingsDeparture = dep is null ||
                                  baseFromSettings.DepartureName.Contains(dep.Icao, StringComparison.OrdinalIgnoreCase);
        // This early return keeps the profile route and loop, but any positioned departure has
        // already overwritten the departure fields.
        if (dest is null && viaEnroute.Count == 0 && atSettingsDeparture)
            return c;   // nothing to route: the configured plan stays as it is

        var depElevation = c.DepartureElevationFt;

        var destElevation = dest is { ElevationFt: > 0 } ? dest.ElevationFt : depElevation;
        double cruise;
        if (req.CruiseAltFt is > 0) cruise = req.CruiseAltFt.Value;
        else cruise = Math.Ceiling((Math.Max(depElevation, destElevation) + 2000) / 500) * 500;
        c.CruiseAltFt = cruise;

        var speed = baseFromSettings.CruiseSpeedKt;
        var pts = new List<SimWaypoint>();

        // Via points are added in request order, before any departure or arrival points.
        foreach (var (vName, vLat, vLon, vAd) in viaEnroute)
        {
            if (vAd is null)
            {
                // a positioned fix becomes an enroute waypoint at cruise.
                pts.Add(new SimWaypoint(vName, vLat, vLon, cruise, speed, false, false));
            }
            else
            {
                // an aerodrome on the route gets a descent, a 3 NM final and a touch & go.
                var prev = pts.Count > 0 ? (pts[^1].Lat, pts[^1].Lon) : (Lat: c.DepartureLat, Lon: c.DepartureLon);
                // Falls back to the departure elevation, mirroring the destination rule.
                var elevV = vAd.ElevationFt > 0 ? vAd.ElevationFt : depElevation;
                var bearV = GeoMath.BearingDeg(prev.Lat, prev.Lon, vAd.Lat, vAd.Lon);
                var landV = runwayInUse?.Invoke(vAd.Icao) is string r && double.TryParse(r,
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dd)
                    ? dd
                    : _aerodromes.RunwayHeadingFor(vAd.Icao, bearV, c.WindDirDeg, c.WindKt) ?? bearV;
                // The final point lies 3 NM out on the reciprocal of the landing heading.
                var (dpLat, dpLon) = GeoMath.Destination(vAd.Lat, vAd.Lon, GeoMath.NormalizeDeg(landV + 180), 3);
                var circV = _aerodromes.CircuitAltitudeFor(vAd.Icao) ?? (elevV + 1000);
                // Example: elevation 1000 ft and no circuit altitude give a circuit of 2000 ft and
                // a pattern of max(1700, 1700) = 1700 ft.
                var pattV = Math.Max(circV - 300, elevV + 700);
                var dist = GeoMath.DistanceNm(prev.Lat, prev.Lon, dpLat, dpLon);
                // A top of descent is added only when the cruise is over 300 ft above the pattern
                // and the leg is longer than 4 NM.
                if (cruise > pattV + 300 && dist > 4)
                {
                    // Minutes of descent times ground speed plus 1 NM, at least 2 NM: cruise 4500
                    // ft, pattern 1700 ft, 500 fpm and 120 kt give 5.6 min, 11.2 NM and then 12.2
                    // NM; the next call caps it at half the leg.
                    var todNm = Math.Max(2.0, (cruise - pattV) / Math.Max(100, baseFromSettings.DescentRateFpm) * speed / 60.0 + 1);
                    var (todLat, todLon) = GeoMath.Destination(dpLat, dpLon,
                        GeoMath.NormalizeDeg(GeoMath.BearingDeg(prev.Lat, prev.Lon, dpLat, dpLon) + 180), Math.Min(todNm, dist / 2));
                    pts.Add(new SimWaypoint($"TOD {vAd.Icao}", todLat, todLon, cruise, speed, false, false));
                }
                pts.Add(new SimWaypoint($"{vAd.Icao} final 3 NM", dpLat, dpLon, pattV, 80, false, false));
                pts.Add(new SimWaypoint($"{vAd.Icao} touch & go", vAd.Lat, vAd.Lon, elevV, 65, false, true));
            }
        }

        // Reference point for the departure runway: the first route point, else the destination.
        (double lat, double lon)? arrivalRefMid =
            pts.Count > 0 ? (pts[0].Lat, pts[0].Lon) :
            dest is not null ? (dest.Lat, dest.Lon) : null;
        // Without a reference point the departure runway stays at -1.
        if (dep is not null && arrivalRefMid is { } am)
        {
            // An explicit runway in use wins; otherwise the aerodrome data picks one from the
            // bearing toward the reference point and the wind.
            var depHdg = GetRwy(dep.Icao) ??
                         _aerodromes.RunwayHeadingFor(dep.Icao, GeoMath.BearingDeg(c.DepartureLat, c.DepartureLon, am.lat, am.lon), c.WindDirDeg, c.WindKt);
            if (depHdg is double q)
                c.RunwayHeadingDeg = SnapToProcedureRunway(dep.Icao, q, req.Parking != null) ?? q;
        }

        // Auto-built departure: its points replace the route points they cover.
        var builder = AutoBuilder;
        // The auto plan exists only when a builder is set and the request, together with exam
        // mode, enables auto routes.
        var auto = builder != null && AutoRouteBuilder.Effective(req.AutoRoutes, ExamMode) ? new AutoRoutePlan() : null;
        // The auto departure needs a resolved runway, so it is skipped while the heading is still
        // -1.
        if (auto != null && dep is { HasPosition: true } && builder!.Supports(dep.Icao) && c.RunwayHeadingDeg >= 0)
        {
            var depRwyId = builder.RunwayIdFor(dep.Icao, c.RunwayHeadingDeg);
            if (depRwyId != null)
            {
                // Skips points named after the departure field itself so that the target is the
                // first real route fix; without one it aims at the destination, or 10 NM along the
                // runway.
                var firstFix = pts.FirstOrDefault(w => !w.Name.StartsWith(dep.Icao + " ", StringComparison.OrdinalIgnoreCase));
                var depTarget = firstFix is not null ? (firstFix.Lat, firstFix.Lon)
                    : dest is not null ? (dest.Lat, dest.Lon)
                    : GeoMath.Destination(dep.Lat, dep.Lon, c.RunwayHeadingDeg, 10);
                var exitFix = pts.FirstOrDefault(w => !w.Name.StartsWith(dep.Icao + " ", StringComparison.OrdinalIgnoreCase))?.Name;
                auto.Departure = builder.BuildDeparture(dep.Icao, depRwyId, req.Parking, depTarget, exitFix, cruise, auto.Notes);
                if (auto.Departure?.Points is { Count: > 0 } depPoints)
                {
                    // Drops route points that the departure procedure already flies, matched by
                    // the last word of the name (such as a field ICAO after "TOD") or by lying
                    // within 1 NM; touch-and-go points are always kept.
                    pts.RemoveAll(w => !w.TouchGo && depPoints.Any(p =>
                        p.Name.Equals(w.Name.Split(' ').Last(), StringComparison.OrdinalIgnoreCase) ||
                        GeoMath.DistanceNm(p.Lat, p.Lon, w.Lat, w.Lon) < 1));
                    pts.InsertRange(0, depPoints.Select(p => p.ToWaypoint()));
                }
            }
        }

        if (dest is null)
        {
            var here = c.DepartureLat; var hereLon = c.DepartureLon;
            // Without a destination the route ends with a box of four points 8 NM east, north,
            // west and south at cruise, then the departure overhead at field plus 1000 ft, flown
            // as a loop.
            foreach (var (brg, axlbl) in new[] { (90.0, "8 NM E"), (0, "8 NM N"), (270, "8 NM W"), (180, "8 NM S") })
            {
                var (lat, lon) = GeoMath.Destination(here, hereLon, brg, 8);
                pts.Add(new SimWaypoint(axlbl, lat, lon, cruise, speed, false, false));
            }
            pts.Add(new SimWaypoint($"{departure!.Split(' ')[0]} overhead", here, hereLon, depElevation + 1000, 90, false, false));
            c.Loop = true;
        }
        else
        {
            // Where the cruise leg ended = where the destination approach picks up.
            var apr = pts.Count > 0 ? (pts[^1].Lat, pts[^1].Lon) : (c.DepartureLat, c.DepartureLon);
            // A non-null result is the auto-built arrival's landing heading; null falls through to
            // the hand-built arrival below.
            double? autoLanding = auto != null && builder!.Supports(dest.Icao)
                ? AutoArrivalPart(builder, auto, req, dest, pts, apr, cruise, c.WindDirDeg, c.WindKt, GetRwy)
                : null;
            if (autoLanding is double landing)
            {
                c.LandingHeadingDeg = landing;
                destination = dest.Icao + " " + dest.Name;
                c.Loop = false;
                c.GroundArrival = GroundFor(dest, req.ArrivalParking, landing, true);
            }
            else
            {
                var circuitAlt = _aerodromes.CircuitAltitudeFor(dest.Icao) ?? (destElevation + 1000);
                // An arrival point, when the data gives one, is chosen using the requested arrival
                // via and the position where cruise ended.
                var arrivalPoint = _aerodromes.ArrivalPointFor(dest.Icao, req.ArrivalVia, apr.Item1, apr.Item2);
                var pattern = Math.Max(circuitAlt - 300, destElevation + 700);
                if (arrivalPoint is not null)
                {
                    // Missing altitude on the arrival point means the circuit altitude.
                    var arrivalAlt = arrivalPoint.AltitudeFt ?? circuitAlt;
                    var distToPoint = GeoMath.DistanceNm(apr.Item1, apr.Item2, arrivalPoint.Lat, arrivalPoint.Lon);
                    var descNm = Math.Max(2.0, (cruise - arrivalAlt) / Math.Max(100, baseFromSettings.DescentRateFpm) * speed / 60.0 + 1);
                    if (cruise > arrivalAlt + 300 && distToPoint > 4)
                    {
                        var bearArrInLG = GeoMath.BearingDeg(apr.Item1, apr.Item2, arrivalPoint.Lat, arrivalPoint.Lon);
                        var todLG = GeoMath.Destination(arrivalPoint.Lat, arrivalPoint.Lon, GeoMath.NormalizeDeg(bearArrInLG + 180), Math.Min(descNm, distToPoint / 2));
                        pts.Add(new SimWaypoint("TOD", todLG.Item1, todLG.Item2, cruise, speed, false, false));
                    }
                    pts.Add(new SimWaypoint(arrivalPoint.Name, arrivalPoint.Lat, arrivalPoint.Lon, arrivalAlt, 90, false, false));
                    // The approach and base geometry below are measured from the arrival point
                    // rather than the end of cruise.
                    apr = (arrivalPoint.Lat, arrivalPoint.Lon);
                }
                var approachBearing = GeoMath.BearingDeg(apr.Item1, apr.Item2, dest.Lat, dest.Lon);
                var runway = SnapToProcedureRunway(dest.Icao, GetRwy(dest.Icao) ?? _aerodromes.RunwayHeadingFor(dest.Icao, approachBearing, c.WindDirDeg, c.WindKt),
                    req.ArrivalParking != null);
                var landingHeading = runway ?? approachBearing;
                // With an arrival stand the chart touchdown point is used when one exists;
                // otherwise the field's reference position.
                var (faceLat, faceLon) = req.ArrivalParking != null && (ChartTouchdown(dest.Icao, runway) is var tdLW && tdLW != null)
                    ? tdLW.Value : (dest.Lat, dest.Lon);
                // Final is laid along the landing runway, 3 NM out from the touchdown point.
                var (thrLat, thrLon) = GeoMath.Destination(faceLat, faceLon, GeoMath.NormalizeDeg(landingHeading + 180), 3.0);
                // Only without an arrival point does a top of descent go in here, since the
                // descent toward the arrival point was already planned above.
                if (arrivalPoint is null)
                {
                    var distN = GeoMath.DistanceNm(apr.Item1, apr.Item2, thrLat, thrLon);
                    var descNm = Math.Max(2.0, (cruise - pattern) / Math.Max(100, baseFromSettings.DescentRateFpm) * speed / 60.0 + 1);
                    if (cruise > pattern + 300 && distN > 4)
                    {
                        var (todLat, todLon) = GeoMath.Destination(thrLat, thrLon,
                            GeoMath.NormalizeDeg(approachBearing + 180), Math.Min(descNm, distN / 2));
                        pts.Add(new SimWaypoint("TOD", todLat, todLon, cruise, speed, false, false));
                    }
                }
                // A base point swings the aircraft onto final when the incoming leg is more than
                // 60° off the landing runway.
                if (runway is not null && Math.Abs(GeoMath.DeltaDeg(approachBearing, runway.Value)) > 60)
                {
                    // The sign of the runway-versus-approach difference picks which side base lies
                    // on; the point is 3.5 NM from the field, 70° off the reciprocal of the
                    // landing heading.
                    var turn = GeoMath.DeltaDeg(runway.Value, approachBearing) > 0 ? -70 : 70;
                    var (baseLat, baseLon) = GeoMath.Destination(dest.Lat, dest.Lon,
                        GeoMath.NormalizeDeg(landingHeading + 180 + turn), 3.5);
                    pts.Add(new SimWaypoint($"{dest.Icao} base", baseLat, baseLon, Math.Max(circuitAlt, pattern), 85, false, false));
                }
                pts.Add(new SimWaypoint($"{dest.Icao} final 3 NM", thrLat, thrLon, pattern, 80, false, false));
                pts.Add(new SimWaypoint(dest.Icao + " " + dest.Name, faceLat, faceLon, destElevation, 65, true, false));
                // -1 means no runway was resolved and the landing heading is unknown.
                c.LandingHeadingDeg = runway ?? -1;
                destination = dest.Icao + " " + dest.Name;
                c.Loop = false;
                c.GroundArrival = GroundFor(dest, req.ArrivalParking, runway, true);
            }
        }
        c.Route = pts;

        // The auto plan is kept only when it produced a departure or an arrival.
        c.Auto = auto is not null && (auto.Departure is not null || auto.Arrival is not null) ? auto : null;

        // A departure stand puts the flight on the ground: tower (or ATIS first) on COM1, squawk 7000 on standby.
        if (dep is { HasPosition: true } && !string.IsNullOrWhiteSpace(req.Parking))
        {
            // Reuses the resolved departure runway; otherwise one is derived toward the first
            // route point, and with no route points there is none.
            double? standRwy = c.RunwayHeadingDeg >= 0
                ? c.RunwayHeadingDeg
                : pts.Count > 0
                    ? SnapToProcedureRunway(dep.Icao, GetRwy(dep.Icao) ?? _aerodromes.RunwayHeadingFor(dep.Icao,
                        GeoMath.BearingDeg(dep.Lat, dep.Lon, pts[0].Lat, pts[0].Lon), c.WindDirDeg, c.WindKt), true)
                    : null;
            var ground = GroundFor(dep, req.Parking, standRwy, false);
            if (ground != null)
            {
                c.GroundDeparture = ground;
                // The stand's ground data sets the runway heading that departures will use.
                c.RunwayHeadingDeg = ground.RunwayHeadingDeg;
                // Tower frequency is taken from the first of TWR, AFIS, AD and INFO that has one.
                var towerFreq = ground.Procedures.Unit("TWR")?.Freq ?? ground.Procedures.Unit("AFIS")?.Freq ??
                                ground.Procedures.Unit("AD")?.Freq ?? ground.Procedures.Unit("INFO")?.Freq;
                var atisFreq = ground.Procedures.Atis?.Freq ?? ground.Procedures.Unit("ATIS")?.Freq;
                // With ATIS the active COM1 gets ATIS and the standby gets the tower; without ATIS
                // the tower goes to COM1 and the standby keeps the profile value.
                if (ParseMhz(atisFreq ?? towerFreq) is double com1) c.Com1Mhz = com1;
                if (atisFreq != null && ParseMhz(towerFreq) is double standby) c.Com1StandbyMhz = standby;
                c.Transponder = 7000;
                c.TransponderStandby = true;
            }
        }
        return c;
    }
}
