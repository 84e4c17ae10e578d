using System.Globalization;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Sources;
using Microsoft.Extensions.Logging;
using static DORMETOR.Core.Sources.SimulatedSource;
namespace DORMETOR.Core.Flights
{
    /// <summary>Ground procedures, auto-route planning and replanning, and the taxi, line-up,
    /// take-off, vacate and taxi-to-parking commands of simulated flights.</summary>
    public sealed partial class FlightManager
    {
        /// <summary>Per-aerodrome ground procedures (taxi routes, holding points, departure and
        /// arrival routes); <c>null</c> when the file is absent.</summary>
        public ProcedureStore? Procedures { get; set; }

        /// <summary>
        /// The builder of the auto-routes (departure, arrival and vacate paths) over the
        /// procedures store and the ground charts; rebuilt when either of them changes and
        /// <c>null</c> without both.
        /// </summary>
        public AutoRouteBuilder? AutoBuilder
        {
            get
            {
                // The AI services' procedures take precedence over this manager's own.
                var procedures = AiServices?.Procedures ?? Procedures;
                if (procedures is null || GroundCharts is null) return null;
                // The cache is keyed by reference. A new store or chart object rebuilds the
                // builder, but changes inside the same objects do not.
                if (_autoBuilder is null || !ReferenceEquals(_autoBuilderKey.procedures, procedures)
                    || !ReferenceEquals(_autoBuilderKey.charts, GroundCharts))
                {
                    _autoBuilder = new AutoRouteBuilder(procedures, _aerodromes, GroundCharts);
                    _autoBuilderKey = (procedures, GroundCharts);
                }
                return _autoBuilder;
            }
        }

        /// <summary>
        /// Plan the arrival to <paramref name="dest"/> on the runway in use (or the one the wind
        /// favours), drop the route's inbound legs it replaces and append it to the route.
        /// Returns the landing heading, or <c>null</c> where no arrival could be planned.
        /// </summary>
        private double? AutoArrivalPart(AutoRouteBuilder b, AutoRoutePlan auto, SimStartRequest req,
            Aerodromes.Aerodrome dest, List<SimWaypoint> route, (double lat, double lon) prev,
            double cruise, double windDir, double windKt, Func<string, double?> inUse)
        {
            var sim = _settings.Simulation;
            var toward = GeoMath.BearingDeg(prev.lat, prev.lon, dest.Lat, dest.Lon);
            string icao = dest.Icao;
            var hdg = SnapToProcedureRunway(icao, inUse(dest.Icao) ?? _aerodromes.RunwayHeadingFor(dest.Icao, toward, windDir, windKt), wanted: true);
            if (hdg is not double wanted) return null;
            var runwayId = b.RunwayIdFor(icao, wanted);
            if (runwayId is null || b.Runway(icao, runwayId) is null) return null;
            var arr = b.BuildArrival(icao, runwayId, req.ArrivalParking, prev,
                req.ArrivalVia, cruise, ChartTouchdown(dest.Icao, wanted), $"{icao} {dest.Name}", auto.Notes);
            if (arr is null) return null;
            // The arrival replaces the flight plan's inbound legs. Those end at the points it
            // names, and where they did not line up the remainder is left in the route as-is.
            auto.Arrival = arr;
            // A leg counts as replaced when the last space-separated word of its name matches an
            // inbound point's name, or when it lies within 1 NM of one. Touch-and-go legs are
            // always kept.
            route.RemoveAll(w => !w.TouchGo && arr.Inbound.Any(p =>
                p.Name.Equals(w.Name.Split(' ').Last(), StringComparison.OrdinalIgnoreCase)
                || GeoMath.DistanceNm(p.Lat, p.Lon, w.Lat, w.Lon) < 1));
            var end = route.Count > 0 ? (lat: route[^1].Lat, lon: route[^1].Lon) : prev;
            var first = arr.Inbound[0];
            // The distance here is in nautical miles, from the last remaining route point (or prev
            // when none is left) to the arrival's first fix.
            double runwayKm = GeoMath.DistanceNm(end.lat, end.lon, first.Lat, first.Lon);
            // Where the route comes in well above the arrival's first fix and far enough from
            // it, add a top-of-descent point before that fix: as far out as the descent takes
            // at cruise speed, but no more than half the way there.
            if (cruise > first.AltFt + 300 && runwayKm > 4)
            {
                // Distance the descent takes at cruise speed, plus 1 NM and at least 2 NM. For
                // example, from 9000 ft to a 3000 ft fix at 500 fpm and 240 kt: 6000 / 500 = 12
                // min, 12 × 240 / 60 = 48, so 49 NM. The floor of 100 fpm keeps a zero or negative
                // rate from dividing by zero.
                double legNm = Math.Max(2, (cruise - first.AltFt) / Math.Max(100, sim.DescentRateFpm)
                    * sim.CruiseSpeedKt / 60.0 + 1);
                // The point lies on the line from the first fix back toward the route's end,
                // capped at half that distance: with 60 NM to go, a 49 NM descent is placed 30 NM
                // out.
                var (tLat, tLon) = GeoMath.Destination(first.Lat, first.Lon,
                    GeoMath.BearingDeg(first.Lat, first.Lon, end.lat, end.lon), Math.Min(legNm, runwayKm / 2));
                route.Add(new SimWaypoint("TOD", tLat, tLon, cruise, sim.CruiseSpeedKt, false, false));
            }
            route.AddRange(arr.Inbound.Concat(arr.Circuit).Select(p => p.ToWaypoint()));
            return wanted;
        }

        // ---------------------------------------------------- auto-routes

        /// <summary>The auto-routes of a plan in one line.</summary>
        public static string AutoText(AutoRoutePlan a)
        {
            var parts = new List<string>();
            if (a.Departure is { } d)
                parts.Add($"{d.Icao} RWY {d.Runway}"
                    + (d.Taxi is { } t ? $" {d.Parking} via {string.Join(" ", t.Via)} to {t.HoldingPoint}" : "")
                    + (d.Route is { } r ? ", " + r : ""));
            if (a.Arrival is { } x)
                parts.Add($"{x.Icao} {x.Route}{(x.Overfly ? ", overfly" : "")}, join {x.Join} RWY {x.Runway}" +
                    (x.Vacate is { } v ? $", vacate {v.Exit} to {v.Stand}" : ""));
            return "auto routes: " + string.Join("; ", parts);
        }

        /// <summary>
        /// The runway in use at an aerodrome as the room's ATIS picks it; <c>null</c> where the
        /// room has neither running automation nor weather.
        /// </summary>
        private string? RoomRunwayInUse(string roomId, string icao)
        {
            var room = FindRoom(roomId);
            // A runway needs either running automation with AI services, or the room's weather.
            if (room is null || ((!room.Ai.Enabled || AiServices is null) && room.Weather is null)) return null;
            return Ai.Atis.RunwayInUse(room, icao, AiServices?.Procedures ?? Procedures, _aerodromes, Clock()).Runway;
        }

        // -------------------------------------------- runway in use changes

        /// <summary>
        /// Plan the departure and the arrival circuit again when the runway they were planned
        /// for is no longer the one to use, at most once per <c>AutoReplanInterval</c>. The
        /// departure is replaced only on the ground before take-off clearance, the arrival
        /// circuit only before landing; the rest of the route is untouched.
        /// </summary>
        public void ReplanAutoRoutes(Flight f, DateTime now)
        {
            if (f.Model is not { } m
                || (f.Source as SimulatedSource)?.Plan is not { Auto: { } auto } fp
                || AutoBuilder is not { } b) return;
            // The second test makes a check time that lies ahead of now (the clock went back) run
            // the check at once instead of waiting out the interval.
            if (now - f.AutoCheckedUtc < AutoReplanInterval && f.AutoCheckedUtc <= now) return;
            // The check time is stamped before any work, so a replan that fails also waits a full
            // interval before it is tried again.
            f.AutoCheckedUtc = now;
            var route = m.Route.ToList();

            // The departure: on the ground, before take-off clearance and not yet on the runway,
            // while the ground phase's runway is not the one the departure was planned for.
            if (auto.Departure is { } d && !m.Airborne
                && m.Ground is { AfterLanding: false, TakeOffGiven: false, Departure: { } leg } g
                && g.State is not (GroundState.LiningUp or GroundState.LinedUp or GroundState.TakeOffRoll)
                && !leg.Runway.Equals(d.Runway, StringComparison.OrdinalIgnoreCase)
                && RouteHolds(route, 0, d.Points))
            {
                // The new departure joins the route at its first point after the old departure,
                // or starts at the aerodrome.
                var resume = route.Skip(d.Points.Count).FirstOrDefault();
                // The new departure starts from the first point after the old one, or from the
                // aerodrome reference point when nothing follows it.
                var from = resume is not null ? (resume.Lat, resume.Lon) : (leg.ArpLat, leg.ArpLon);
                var plan = b.BuildDeparture(d.Icao, leg.Runway, d.Parking, from, d.Route, fp.CruiseAltFt, auto.Notes);
                // The plan is only recorded once the splice succeeds. Otherwise the old departure
                // stays in place and is tried again after the interval.
                if (plan is not null && plan.Points is { Count: > 0 }
                    && m.SpliceRoute(0, d.Points.Count, plan.Points.Select(p => p.ToWaypoint()).ToList()))
                {
                    auto.Departure = plan;
                    f.AddEvent("AUTO", $"runway {leg.Runway} in use: departure {plan.Route} and taxi to {plan.Taxi?.HoldingPoint} planned again", null);
                    // The splice changed the route, so the arrival step below must work on a fresh
                    // copy.
                    route = m.Route.ToList();
                }
            }

            // The arrival: the runway the flight's AI asked for, else the room's runway in use.
            if (auto.Arrival is { Circuit.Count: > 0 } a && !f.Landed)
            {
                // The runway the AI asked for takes precedence over the room's ATIS runway.
                string? want = AiOf(f)?.LifeOf(f.Id)?.ArrivalRunway ?? RoomRunwayInUse(f.RoomId, a.Icao);
                if (want is null || want.Equals(a.Runway, StringComparison.OrdinalIgnoreCase)) return;
                int from = route.FindIndex(x => !x.TouchGo && a.Inbound.Any(p =>
                    p.Name.Equals(x.Name.Split(' ').Last(), StringComparison.OrdinalIgnoreCase)));
                if (!RouteHolds(route, from, a.Circuit)) return;
                if (b.Runway(a.Icao, want) is not { } rwy) return;
                // The published arrival to the new runway from the arrival's first inbound
                // point; without one the arrival stays as it was.
                var join = b.ArrivalFor(a.Icao, want, a.Inbound[0].Lat, a.Inbound[0].Lon, a.Inbound[0].Name);
                if (join is null) return;
                var (_, circuit, joinName) = b.ArrivalPoints(a.Icao, want, join, fp.CruiseAltFt,
                    ChartTouchdown(a.Icao, rwy.HeadingDeg), a.Circuit[^1].Name);
                if (circuit.Count == 0) return;
                // The charted runway's length and true heading where the aerodrome data has the
                // runway; the landing heading falls back to the procedure runway's.
                var lengthM = (_aerodromes.ExtraFor(a.Icao)?.Runways ?? new List<Aerodromes.Runway>()).FirstOrDefault(r => r.Id.Equals(want, StringComparison.OrdinalIgnoreCase))?.LengthM;
                var landingHeading = (_aerodromes.ExtraFor(a.Icao)?.Runways ?? new List<Aerodromes.Runway>()).FirstOrDefault(r => r.Id.Equals(want, StringComparison.OrdinalIgnoreCase))?.TrueDeg ?? rwy.HeadingDeg;
                if (!m.SpliceRoute(from, a.Circuit.Count, circuit.Select(p => p.ToWaypoint()).ToList(), landingHeading,
                        (want, landingHeading, lengthM))) return;
                // The vacate path from the new runway to the arrival stand.
                var vacate = a.Parking is { } stand ? b.Vacate(a.Icao, want, stand) : null;
                // The `with` copy keeps the inbound points, route and overfly flag. Without a
                // parking stand the vacate path is cleared rather than kept for the old runway.
                auto.Arrival = a with { Runway = want, Circuit = circuit, Join = joinName, Vacate = vacate };
                f.AddEvent("AUTO", $"runway {want} in use: circuit, landing and vacate " +
                    (vacate?.Exit is { } e ? $"via {e} " : "") + "planned again", null);
            }
        }

        /// <summary>
        /// Whether the route still holds the auto-route points from <paramref name="from"/> on, by
        /// name (their levels may have been raised for terrain), so a splice replaces exactly them.
        /// </summary>
        private static bool RouteHolds(List<SimWaypoint> route, int from, IReadOnlyList<AutoRoutePoint> points)
            => from >= 0 && from + points.Count <= route.Count
               && points.Select((p, i) => route[from + i].Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)).All(x => x);

        /// <summary>
        /// The ground phase at an aerodrome with a procedure file: its chart, the stand (the one
        /// named, by id or sector; an arrival without one takes the first published stand) and the
        /// runway nearest to <paramref name="runwayHdg"/>. <c>null</c> without procedures, stand or runway.
        /// </summary>
        private GroundAerodrome? GroundFor(Aerodromes.Aerodrome ad, string? parking, double? runwayHdg, bool arrival)
        {
            var proc = (AiServices?.Procedures ?? Procedures)?.For(ad.Icao);
            if (proc is null || runwayHdg is not double hdg) return null;
            var stand = string.IsNullOrWhiteSpace(parking)
                ? arrival ? proc.Parking?.FirstOrDefault() : null
                : proc.ParkingById(parking.Trim())
                  ?? proc.Parking?.FirstOrDefault(pk => string.Equals(pk.Sector, parking.Trim(), StringComparison.OrdinalIgnoreCase));
            if (stand is null) return null;
            // The charted runway nearest to the heading; else the procedures' designator whose
            // number is nearest to it.
            var rwy = (_aerodromes.ExtraFor(ad.Icao)?.Runways ?? new List<Aerodromes.Runway>())
                .Where(r => proc.Runways is not { Count: > 0 } ids || ids.Contains(r.Id, StringComparer.OrdinalIgnoreCase))
                .OrderBy(r => Math.Abs(GeoMath.DeltaDeg(r.TrueDeg, hdg))).FirstOrDefault();
            var id = rwy?.Id ?? proc.Runways?
                .Where(r => r.Length >= 2 && int.TryParse(r[..2], out _))
                .OrderBy(r => Math.Abs(GeoMath.DeltaDeg(int.Parse(r[..2]) * 10, hdg))).FirstOrDefault();
            if (id is null) return null;
            var chart = GroundCharts?.For(ad.Icao);
            var node = chart is null ? null
                : chart.ByName(stand.Id) is { Kind: "stand" } named ? named
                : chart.Nearest(stand.Lat, stand.Lon, 250, new[] { "stand" })?.Node;
            return new GroundAerodrome
            {
                Icao = ad.Icao, Procedures = proc, Runway = id, RunwayHeadingDeg = rwy?.TrueDeg ?? hdg,
                RunwayLengthM = rwy?.LengthM ?? 1000, ArpLat = ad.Lat, ArpLon = ad.Lon, Parking = stand,
                ElevationFt = ad.ElevationFt, Chart = chart, StandNode = node?.Id,
            };
        }

        /// <summary>A COM frequency in MHz, or <c>null</c> where the text is none or not a valid one.</summary>
        private static double? ParseMhz(string? s)
        {
            // The invariant culture makes "118.5" parse the same on every locale.
            if (s is null || !double.TryParse(s, CultureInfo.InvariantCulture, out var mhz) || !IsValidCom(mhz))
                return null;
            return mhz;
        }

        /// <summary>
        /// Turn a wanted heading to the true heading of the nearest runway the aerodrome's
        /// procedures name, when that runway is within 45 degrees of it; otherwise the heading
        /// as given.
        /// </summary>
        private double? SnapToProcedureRunway(string icao, double? hdg, bool wanted)
        {
            // The heading passes through unchanged when it is null or the procedures name no
            // runway for the aerodrome.
            if (!wanted || hdg is not double h || Procedures?.For(icao)?.Runways is not { Count: > 0 } rwys)
                return hdg;
            // Only runways that appear both in the aerodrome data and in the procedures' runway
            // list can be chosen.
            var nearest = (_aerodromes.ExtraFor(icao)?.Runways ?? new List<Aerodromes.Runway>())
                .Where(r => rwys.Contains(r.Id))
                .OrderBy(r => Math.Abs(GeoMath.DeltaDeg(r.TrueDeg, h)))
                .FirstOrDefault();
            // The test is inclusive and written negated, so a NaN difference also leaves the
            // heading as given. For example, a wanted 100° snaps to a runway at 92.7°, while a
            // runway 50° off is not used.
            if (nearest is null || !(Math.Abs(GeoMath.DeltaDeg(nearest.TrueDeg, h)) <= 45)) return hdg;
            return nearest.TrueDeg;
        }

        /// <summary>The parking positions at an aerodrome, bar those of the towed kind.</summary>
        public IReadOnlyList<ParkingPosition> ParkingOptions(string icao)
            => Procedures?.For(icao)?.Parking?.Where(p => p.Kind != "towed").ToList() ?? new List<ParkingPosition>();

        /// <summary>Taxi routes between the flight's parking position and runway.</summary>
        public IReadOnlyList<TaxiRoute> TaxiOptions(Flight f)
        {
            var g = f.Model?.Ground;
            if (g is not { AfterLanding: false, Departure: { } d })
                return System.Array.Empty<TaxiRoute>();
            // Chart-based taxi routes take precedence over the procedure file's routes.
            if (d.Chart is not null) return ChartTaxiOptions(f, g);
            return d.Procedures.TaxiRoutesFrom(d.Parking.Id, d.Runway);
        }

        /// <summary>Taxiway or bay ids to vacate the flight's landing runway by at its arrival aerodrome.</summary>
        public IReadOnlyList<string> VacateOptions(Flight f)
        {
            var g = f.Model?.Ground;
            if (g is not { AfterLanding: true } || g.Arrival is not { } a)
                return System.Array.Empty<string>();
            var proc = a.Procedures;
            var list = new List<string>();
            // The published exit comes first, then the candidates. All taxiways are offered only
            // when neither gives any.
            if (proc.Vacate is not null && proc.Vacate.TryGetValue(a.Runway, out var exit) && !string.IsNullOrWhiteSpace(exit))
                list.Add(exit);
            if (proc.VacateCandidates is not null && proc.VacateCandidates.TryGetValue(a.Runway, out var cands))
                list.AddRange(cands);
            if (list.Count == 0 && proc.Taxiways is not null) list.AddRange(proc.Taxiways.Keys);
            // Duplicates are dropped case-insensitively, and the first occurrence keeps its place.
            return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Apply a ground command to a flight's ground model; a flight without a model or without a ground phase is rejected.</summary>
        private bool GroundCommand(string flightId, string kind, Func<FlightModel, bool> cmd, Func<GroundModel, string> text, out string? reason)
        {
            reason = null;
            var f = Find(flightId);
            if (f?.Model is not { } m) { reason = "only a simulated flight has a ground phase"; return false; }
            if (m.Ground is not { } g) { reason = "no ground phase at this aerodrome (no procedure file)"; return false; }
            // The refusal names the ground state the flight is still in.
            if (!cmd(m)) { reason = kind + " does not apply while " + g.Text().ToLowerInvariant(); return false; }
            // The text is built after the command ran, so it describes the new ground state.
            f.AddEvent(kind, text(g));
            _log.LogInformation("{Id} ({Callsign}): {Kind}: {Text}", f.Id, f.Callsign, kind, text(g));
            return true;
        }

        public bool Taxi(string flightId, string? holdingPoint, IReadOnlyList<string>? via, string? holdShort, out string? reason)
        {
            var f = Find(flightId);
            if (f?.Model?.Ground is not { Departure: { } d }) { reason = "no ground phase at this aerodrome (no procedure file)"; return false; }
            var options = d.Chart is not null ? TaxiOptions(f) : d.Procedures.TaxiRoutesFrom(d.Parking.Id, d.Runway);
            // First choice is a published route matching the holding point and the exact taxiway
            // sequence, each only when given. Next comes any route to that holding point, whatever
            // its taxiways.
            var route = options.FirstOrDefault(r =>
                      (holdingPoint is null || string.Equals(r.HoldingPoint, holdingPoint, StringComparison.OrdinalIgnoreCase))
                      && (via is null || via.Count == 0 || (r.Via ?? new()).SequenceEqual(via, StringComparer.OrdinalIgnoreCase)))
                  ?? options.FirstOrDefault(r => holdingPoint is not null && string.Equals(r.HoldingPoint, holdingPoint, StringComparison.OrdinalIgnoreCase));
            // No published route fits the one given: take the given taxiways and holding point
            // as the route; the holding point is checked below.
            if (route is null && (via is { Count: > 0 } || holdingPoint is not null))
                route = new TaxiRoute(d.Parking.Id, d.Runway, via?.ToList(), holdingPoint, holdShort, false, null);
            // When neither a holding point nor taxiways are given, the first published route is
            // used.
            route ??= options.FirstOrDefault();
            if (route is null) { reason = "no taxi route from " + d.Parking.Id + " to RWY " + d.Runway; return false; }
            var hp = route.HoldingPoint;
            // An unknown holding point is refused only when the route names no taxiways to follow.
            if (hp is not null && (d.Chart is not null
                ? d.Chart.ByName(hp) is null
                : d.Procedures.HoldingPointById(hp) is null) && (route.Via is null || route.Via.Count == 0))
            { reason = "unknown holding point " + hp; return false; }
            // A hold-short given in the command also overrides the one on a published route.
            if (!string.IsNullOrWhiteSpace(holdShort)) route = route with { HoldShort = holdShort };
            return GroundCommand(flightId, "TAXI", m => m.Taxi(route), g => g.Text().ToLowerInvariant(), out reason);
        }

        public bool LineUp(string flightId, out string? reason)
        {
            var ok = GroundCommand(flightId, "LINEUP", m => m.LineUp(), g => "lining up RWY " + g.Departure?.Runway, out reason);
            return RunwayGated(flightId, ok, ref reason);
        }

        public bool TakeOff(string flightId, out string? reason)
        {
            var ok = GroundCommand(flightId, "TAKEOFF", m => m.TakeOff(), g => "cleared for take-off RWY " + g.Departure?.Runway, out reason);
            return RunwayGated(flightId, ok, ref reason);
        }

        /// <summary>
        /// Where the command was refused, the ground model's runway refusal, if it has one,
        /// becomes the reason given.
        /// </summary>
        private bool RunwayGated(string flightId, bool ok, ref string? reason)
        {
            // The reason is replaced only on a refusal, and only when the ground model names a
            // runway reason.
            if (!ok && Find(flightId)?.Model?.Ground is { } g && g.RunwayRefusal() is { } why)
                reason = why;
            return ok;
        }

        public bool Vacate(string flightId, string taxiway, out string? reason)
            => GroundCommand(flightId, "VACATE", m => m.Vacate(taxiway), g => "vacating RWY " + g.Arrival?.Runway + " via " + taxiway, out reason);

        /// <summary>
        /// The model's chosen parking target is reported in preference to the one asked for.
        /// </summary>
        public bool TaxiToParking(string flightId, string parking, out string? reason)
            => GroundCommand(flightId, "PARK", m => m.TaxiTo(parking), g => "taxi to " + (g.ParkingTarget ?? parking), out reason);

        public GroundChart? GroundCharts { get; set; }
    }
}
