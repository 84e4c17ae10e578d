/*
 * Chooses the arrival and departure routes for AI flights, builds spoken position and altitude
 * text for radio templates, and keeps a radio life per flight that holds its current radio state.
 * LifeFor creates a life the first time a flight is seen and sets its starting state from the
 * ground model, landing status or airborne status. Move is the one path for changing state
 * afterwards. Both LifeFor and Move call SetUnitForState, which sets the unit key and clearance
 * key for the new state and then recomputes the handover through HandoverFor. EnsureArrival writes
 * the landing runway and arrival route name onto the life with ??=, so later calls keep the values
 * chosen first.
 */
namespace DORMETOR.Core.Ai;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Sources;

public sealed partial class AiController
{
    /// <summary>Taxi has been cleared: the flight is taxiing or at the holding point, a taxi clearance
    /// is pending, or its ground model still has a holding point to stop at.</summary>
    private static bool TaxiCleared(Flight f, RadioLife life) =>
        life.State is RadioState.Taxiing or RadioState.HoldingPoint
        || life.Pending?.Template == "GND.taxi"
        || f.Model?.Ground?.HoldingPointId != null;

    /// <summary>Arrivals: the landing runway and the arrival route, each chosen once.</summary>
    private PublishedRoute EnsureArrival(Flight f, RadioLife life)
    {
        // Without an arrival ICAO there is nothing to choose, and neither ArrivalRunway nor
        // ArrivalRoute is touched.
        var arr = ArrIcao(f, life);
        if (arr is null) return null;
        var plan = (f.Source as SimulatedSource)?.Plan;
        // The runway is fixed on first use. The aerodrome card's runway comes first; otherwise
        // RunwayFor gets the simulated plan's landing heading, or -1 when the source is not
        // simulated or has no heading.
        life.ArrivalRunway ??= CardOf(arr).Runway ?? RunwayFor(arr, plan?.LandingHeadingDeg ?? -1);
        // The route is chosen again on every call and can follow the aircraft's current bearing,
        // but the name stored on the life keeps its first value.
        var arrival = ArrivalRouteOf(f, arr, life.ArrivalRunway);
        life.ArrivalRoute ??= arrival?.Name;
        return arrival;
    }

    private string DepartureRouteOf(Flight f, string icao, string runway)
    {
        // Returns the name of a departure route for the field, or null when the field has no
        // procedures or no departures.
        var p = _s.Procedures.For(icao);
        if (p is null) return null;
        // Routes published for the given runway are preferred. Otherwise all departures are
        // flattened into one list, and a null Departures map gives an empty list, which returns
        // null just below.
        var named = runway is not null && p.DeparturesFor(runway).Count > 0
            ? p.DeparturesFor(runway)
            : p.Departures?.Values.SelectMany(x => x).ToList() ?? new List<PublishedRoute>();
        if (named.Count == 0) return null;
        var field = Field(icao);
        // Points whose names start with TOD are removed before the route is matched against the
        // plan.
        var wps = f.Route.Where(w => !w.Name.StartsWith("TOD", StringComparison.Ordinal)).ToList();
        // Each route is paired with its last fix, called the anchor, and with the reporting point
        // found for that anchor at this field. Rp stays null when the route has no last fix or no
        // point is found.
        var seen = named.Select(r => (Route: r, Anchor: LastFix(r), Rp: LastFix(r) is { } a ? _aerodromes.FindReportingPoint(a, [icao]) : null)).ToList();

        // the first planned point within 20 nm of the field that names a route, its anchor or the anchor's reporting point
        foreach (var wp in wps.Where(w => !w.Land))
        {
            // Only points within 20 nm of the field can name a route. When the field is unknown,
            // every non-landing point is tried.
            if (field is not null && GeoMath.DistanceNm(wp.Lat, wp.Lon, field.Lat, field.Lon) > 20) continue;
            // A route matches on its anchor name, its own name, its reporting point's full name,
            // or a reporting point lying within 1 nm of the waypoint. A route without an anchor
            // never matches, even by its own name.
            var whole = seen.FirstOrDefault(x => x.Anchor is not null
                && (x.Anchor.Equals(wp.Name, StringComparison.OrdinalIgnoreCase)
                    || x.Route.Name.Equals(wp.Name, StringComparison.OrdinalIgnoreCase)
                    || x.Rp?.FullName?.Equals(wp.Name, StringComparison.OrdinalIgnoreCase) == true
                    || (x.Rp is not null && GeoMath.DistanceNm(x.Rp.Lat, x.Rp.Lon, wp.Lat, wp.Lon) <= 1)));
            // When nothing matches, FirstOrDefault returns a default tuple whose Route is null, so
            // the loop goes on to the next waypoint.
            if (whole.Route is not null) return whole.Route.Name;
        }

        // else the route whose anchor lies nearest the bearing the plan leaves the field on
        if (field is not null)
        {
            // The first waypoint at least 2 nm out marks the direction the plan leaves in. Landing
            // points are not filtered out here, unlike in the loop above.
            var farPast = wps.FirstOrDefault(w => GeoMath.DistanceNm(w.Lat, w.Lon, field.Lat, field.Lon) >= 2);
            if (farPast is not null)
            {
                var planBearing = GeoMath.BearingDeg(field.Lat, field.Lon, farPast.Lat, farPast.Lon);
                // Only routes that have a reporting point are ranked, by the absolute
                // GeoMath.DeltaDeg between the bearing to that point and the plan's bearing.
                var best = seen.Where(x => x.Rp is not null)
                    .OrderBy(x => Math.Abs(GeoMath.DeltaDeg(GeoMath.BearingDeg(field.Lat, field.Lon, x.Rp.Lat, x.Rp.Lon), planBearing)))
                    .FirstOrDefault();
                // The nearest route is accepted only within TransitMaxAngleDeg. A route that is
                // closest but too far off falls through to the first route.
                if (best.Route is not null && Math.Abs(GeoMath.DeltaDeg(GeoMath.BearingDeg(field.Lat, field.Lon, best.Rp.Lat, best.Rp.Lon), planBearing)) <= TransitMaxAngleDeg)
                    return best.Route.Name;
            }
        }
        // The last fallback is the first route in the list, which can be the first of all
        // departures when the runway has none of its own.
        return named[0].Name;
    }

    /// <summary>The named route an arrival follows: the requested one, else the one the plan names near
    /// the field, else the one whose first known fix lies nearest the aircraft's bearing from the field.</summary>
    private PublishedRoute ArrivalRouteOf(Flight f, string icao, string runway)
    {
        // Fallback order: the requested route, then a route the plan names near the field, then
        // the last route point's route, then the nearest bearing, and finally the first route.
        var p = _s.Procedures.For(icao);
        if (p is null) return null;
        var routes = runway != null && p.ArrivalsFor(runway).Count > 0
            ? p.ArrivalsFor(runway)
            : p.Arrivals?.Values.SelectMany(x => x).ToList() ?? new List<PublishedRoute>();
        if (routes.Count == 0) return null;
        // a requested route wins outright
        var requested = RequestedArrivalOf(f, icao, routes);
        if (requested is not null) return requested;
        var dField = Field(icao);
        // These are names of planned points that are neither landing nor touch-and-go and lie
        // within 20 nm. When the field has no position, every such point is kept.
        var remaining = f.Route
            .Where(w => !w.Land && !w.TouchGo && (dField == null || !dField.HasPosition || GeoMath.DistanceNm(w.Lat, w.Lon, dField.Lat, dField.Lon) <= 20))
            .Select(w => w.Name)
            .ToList();
        var byPlan = AutoRouteBuilder.ArrivalByPlan(routes, remaining);
        if (byPlan is not null) return byPlan;
        // The last point that is not a landing, touch-and-go, circuit or TOD point is taken as the
        // arrival entry. It must lie within 20 nm of the field before a route can be matched to
        // it.
        var arrival = f.Route.LastOrDefault(w => !w.Land && !w.TouchGo && !AutoRouteBuilder.IsCircuitName(w.Name) && !w.Name.StartsWith("TOD", StringComparison.Ordinal));
        if (arrival is not null && dField is not null && GeoMath.DistanceNm(arrival.Lat, arrival.Lon, dField.Lat, dField.Lon) <= 20)
        {
            // A route matches when the point's name appears in its points or equals the route's
            // name, ignoring case. Null point lists count as empty.
            var named = routes.FirstOrDefault(r => (r.Points ?? []).Any(x => x.Equals(arrival.Name, StringComparison.OrdinalIgnoreCase))
                || r.Name.Equals(arrival.Name, StringComparison.OrdinalIgnoreCase));
            if (named is not null) return named;
        }
        var state = f.State;
        var field = Field(icao);
        // Without a position for the aircraft or the field, no bearing can be worked out, so the
        // first route is used.
        if (state is null || field is null) return routes[0];
        // This is the bearing from the field out to the aircraft, so the route whose entry lies in
        // that direction from the field is picked.
        var rawBearing = GeoMath.BearingDeg(field.Lat, field.Lon, state.Latitude, state.Longitude);
        PublishedRoute best = null;
        var bestDelta = double.MaxValue;
        foreach (var r in routes)
        {
            // The first point of the route that resolves to a reporting point at this field stands
            // for the route's direction. Routes where no point resolves are skipped.
            var fix = (r.Points ?? new List<string>()).Select(x => _aerodromes.FindReportingPoint(x, [icao])).FirstOrDefault(x => x is not null);
            if (fix is null) continue;
            var delta = Math.Abs(GeoMath.DeltaDeg(GeoMath.BearingDeg(field.Lat, field.Lon, fix.Lat, fix.Lon), rawBearing));
            // The comparison is strict, so on a tie the earlier route in the list is kept.
            if (delta < bestDelta) { bestDelta = delta; best = r; }
        }
        return best ?? routes[0];
    }

    /// <summary>Position report: leaving the departure field, a route point, a nearby reporting point,
    /// distance from the nearest aerodrome, else lat/lon.</summary>
    private string PositionOf(Flight f, string unitIcao = null)
    {
        // Checks run in order, and the first one that gives text wins.
        var state = f.State;
        if (state is null) return "position unknown";
        var dep = IcaoOf(f.Departure);
        if (dep is not null)
        {
            var field = Field(dep);
            // Within 3 nm of the departure field the report is "leaving" that field, whatever
            // route point or reporting point is nearby.
            if (field is not null && field.HasPosition && GeoMath.DistanceNm(state.Latitude, state.Longitude, field.Lat, field.Lon) < 3)
                return "leaving " + SpokenAerodrome(dep);
        }
        var filed = RoutePointPosition(f);
        if (filed is not null) return filed;
        // The unit's, departure's and destination's ICAOs, with nulls left out, decide through
        // PositionPoint whether a reporting point may be named.
        var prompt = new List<string> { unitIcao, dep, IcaoOf(f.Destination) }.Where(i => i is not null).ToList();
        foreach (var (rp, _, _) in _aerodromes.NearestReportingPoints(state.Latitude, state.Longitude, radiusNm: 6))
        {
            // The loop stops at the first point of another kind rather than skipping it, so any
            // acceptable points listed after it are never tried.
            if (rp.Kind is not (null or "reporting" or "entry" or "town")) break;
            if (PositionPoint(rp, prompt)) return PointName(rp);
        }
        // Heliports are skipped. Item2 is used as the distance in nm, and Item3 is turned by 180
        // degrees before it becomes the direction word.
        var nearby = _aerodromes.Nearest(state.Latitude, state.Longitude, radiusNm: 15).FirstOrDefault(t => !t.Item1.IsHeliport);
        if (nearby.Item1 is not null)
        {
            // The distance is rounded but never below 1. Under 1.5 nm the report is "overhead".
            // For example, 1.4 gives "overhead" and 2.6 gives "3 miles … of".
            var miles = Math.Max(1, (int)Math.Round(nearby.Item2));
            if (nearby.Item2 >= 1.5)
                return $"{miles} miles {Cardinal(GeoMath.NormalizeDeg(nearby.Item3 + 180))} of {SpokenAerodrome(nearby.Item1.Icao)}";
            return "overhead " + SpokenAerodrome(nearby.Item1.Icao);
        }
        // This is the last fallback: raw coordinates with two decimals.
        return $"{state.Latitude:0.00} north {state.Longitude:0.00} east";
    }

    /// <summary>
    /// The angle is first brought into the 0–360 range, then split into 45-degree sectors. For
    /// example, 350 gives 7.78, rounded to 8, and 8 mod 8 is 0, so "north". 100 gives 2.22, rounded
    /// to 2, so "east".
    /// </summary>
    private static string Cardinal(double deg) =>
        new[] { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" }[
            (int)Math.Round(((deg % 360 + 360) % 360) / 45) % 8];

    /// <summary>
    /// Short codes are kept exactly as they are, such as one or two capitals with an optional
    /// digit, for example "N" or "S1". Any other name is title-cased from its full name when there
    /// is one.
    /// </summary>
    private static string PointName(ReportingPoint p) => Regex.IsMatch(p.Name, "^[A-Z]{1,2}\\d?$") ? p.Name : TitleCase(p.FullName ?? p.Name);

    /// <summary>
    /// At or above 7500 ft the text is a flight level, so 8500 gives "flight level 85". Below that,
    /// the value is rounded to the nearest hundred, so 4460 gives "4500 feet".
    /// </summary>
    private static string LevelText(double altFt) => altFt >= 7500
        ? $"flight level {(int)Math.Round(altFt / 100f)}"
        : $"{Math.Round(altFt / 100f) * 100:0} feet";

    /// <summary>
    /// Builds the template values. The keys ignore case, and a value can be null when its source is
    /// missing, for example no state, no destination or no squawk.
    /// </summary>
    private Dictionary<string, string> BaseValues(Flight f, UnitAgent unit)
    {
        var state = f.State;
        var dep = IcaoOf(f.Departure);
        var dest = IcaoOf(f.Destination);
        var plan = f.Source as SimulatedSource;
        // The cruise level is the simulated plan's cruise altitude. For other sources it is the
        // highest altitude among non-landing, non-touch-and-go points, then the current altitude,
        // then 0 when the route is empty.
        var cruise = plan?.Plan.CruiseAltFt
            ?? (f.Route.Where(w => !w.Land && !w.TouchGo).Select(w => w.AltFt).DefaultIfEmpty(state?.AltitudeMslFt ?? 0).Max());
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["callsign"] = f.Callsign,
            ["unit"] = unit.Name,
            ["type"] = f.AircraftType,
            ["from"] = dep is null ? null : SpokenAerodrome(dep),
            ["to"] = dest is null ? null : SpokenAerodrome(dest),
            ["position"] = PositionOf(f, unit.Icao),
            ["altitude"] = state is null ? null : (Math.Round(state.AltitudeMslFt / 100.0) * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            ["level"] = LevelText(cruise),
            ["squawk"] = f.AssignedSquawk?.ToString("D4"),
            ["minutes"] = WarnMinutesSpoken(f, null)
        };
        return values;
    }

    /// <summary>The radio life tracked for a flight, created on first sight.</summary>
    private RadioLife LifeFor(Flight f) => _lives.GetOrAdd(f.Id, _ =>
    {
        // This factory runs only when no life exists yet for the flight id. Later calls return the
        // stored life unchanged.
        var now = Clock();
        var dep = IcaoOf(f.Departure);
        var role = RoleAt(dep);
        RadioLife life;
        // on the ground at a towered field the radio state follows the ground model
        if (f.Model?.Ground is { OnGroundPhase: true } ground && role == "TWR")
        {
            // On the ground at a tower field, the radio state is derived from the ground state.
            // Taxiing or stopped after a landing counts as vacating, not as taxiing out.
            life = new RadioLife(f.Id, ground.State switch
            {
                GroundState.Parked => RadioState.TaxiRequest,
                GroundState.Taxiing or GroundState.HoldPosition or GroundState.Stopped => ground.AfterLanding ? RadioState.Vacate : RadioState.Taxiing,
                GroundState.Holding or GroundState.LiningUp or GroundState.LinedUp => RadioState.HoldingPoint,
                GroundState.RollOut or GroundState.Vacating => RadioState.Landed,
                GroundState.Vacated or GroundState.TaxiingIn => RadioState.Vacate,
                _ => RadioState.Ended
            }, now);
        }
        else if (f.Landed) life = new RadioLife(f.Id, RadioState.Landed, now);
        else if (!Airborne(f))
            // not yet airborne: the departure the field's service expects
            life = new RadioLife(f.Id, role switch
            {
                "AFIS" => RadioState.AfisDeparture,
                "AD" => RadioState.BlindDeparture,
                _ => RadioState.HoldingPoint
            }, now);
        else life = new RadioLife(f.Id, role == "TWR" && NearDeparture(f) ? RadioState.Departure : RadioState.FisInitial, now);
        // Whether the flight was airborne at creation is recorded, along with the FIS unit where
        // it is now.
        life.WasAirborne = Airborne(f);
        life.FisKey = FisAt(f).Item1;
        // Units are set before logging, so the log line shows the unit the life starts on.
        SetUnitForState(f, life);
        Log.Write(Room.Code, "life", f.Id, f.Callsign, life.UnitKey, RadioLife.Name(life.State), note: "radio life started");
        return life;
    });

    private bool NearDeparture(Flight f)
    {
        // "Near" means strictly less than 6 nm from a departure field with a known position.
        var d = Field(IcaoOf(f.Departure));
        var st = f.State;
        return d != null && d.HasPosition && st != null && GeoMath.DistanceNm(st.Latitude, st.Longitude, d.Lat, d.Lon) < 6;
    }

    /// <summary>Sets the unit the life is talking to and the one its clearances come from, for its state.</summary>
    private void SetUnitForState(Flight f, RadioLife life)
    {
        var dep = IcaoOf(f.Departure);
        var dest = IcaoOf(f.Destination);
        // Keys take the form ROLE|ICAO. When the ICAO is null, string concatenation leaves just
        // the role and the bar.
        switch (life.State)
        {
            case RadioState.Delivery:
                life.UnitKey = "DEL|" + dep;
                life.ClearanceKey = life.UnitKey;
                break;
            case RadioState.TaxiRequest:
            case RadioState.Taxiing:
                // The departure's ground unit is used when there is one; otherwise the tower takes
                // taxi calls.
                life.UnitKey = DepartureGroundUnit(dep, life) ?? "TWR|" + dep;
                life.ClearanceKey = life.UnitKey;
                break;
            case RadioState.HoldingPoint:
                life.UnitKey = "TWR|" + dep;
                // At the holding point the pilot talks to the tower, while clearances are keyed to
                // the field's control zone.
                life.ClearanceKey = "CTR|" + dep;
                break;
            case RadioState.Departure:
                // The departure state uses DepIcao from the flight and life, not the filed
                // departure used by the other departure states.
                var outbound = DepIcao(f, life);
                life.UnitKey = "TWR|" + outbound;
                life.ClearanceKey = "CTR|" + outbound;
                break;
            case RadioState.AfisDeparture:
                life.UnitKey = "AFIS|" + dep;
                life.ClearanceKey = "FIZ|" + dep;
                break;
            case RadioState.BlindDeparture:
                life.UnitKey = "AD|" + dep;
                life.ClearanceKey = life.UnitKey;
                break;
            case RadioState.FisInitial:
            case RadioState.EnRoute:
            case RadioState.Warning:
            case RadioState.TouchGoAway:
                // an active FIS leg that is here or ahead keeps the unit; else the FIS where the aircraft is
                var here = FisAt(f);
                var active = life.FisKey;
                var lifeUnit = active is not null && IsFisHereOrAhead(f, active) ? active : here.Item1;
                life.UnitKey = lifeUnit;
                life.ClearanceKey = lifeUnit;
                break;
            case RadioState.FisChange:
                // FisChange relies on FisKey being set already, and a null FisKey leaves the
                // flight with no unit.
                life.UnitKey = life.FisKey;
                life.ClearanceKey = life.FisKey;
                break;
            case RadioState.CrossingCall:
            case RadioState.Inside:
                life.UnitKey = life.CrossingAgent;
                life.ClearanceKey = life.CrossingKey;
                break;
            case RadioState.Alps:
                var alps = AlpsUnitOf(f, life);
                life.UnitKey = alps;
                // The clearance key is derived from whichever Alps unit was chosen, and AlpsCtaKey
                // handles the value.
                life.ClearanceKey = AlpsCtaKey(alps);
                break;
            case RadioState.ArrivalCall:
            case RadioState.Inbound:
            case RadioState.Circuit:
            case RadioState.Landed:
                var arr = ArrIcao(f, life);
                life.UnitKey = "TWR|" + arr;
                life.ClearanceKey = "CTR|" + arr;
                break;
            case RadioState.AfisArrival:
                life.UnitKey = "AFIS|" + dest;
                life.ClearanceKey = "FIZ|" + dest;
                break;
            case RadioState.BlindArrival:
                life.UnitKey = "AD|" + dest;
                life.ClearanceKey = life.UnitKey;
                break;
            case RadioState.Vacate:
                life.UnitKey = GroundUnitAt(dest) ?? "TWR|" + dest;
                life.ClearanceKey = life.UnitKey;
                break;
            // Any other state, including Ended, clears both keys.
            default:
                life.UnitKey = null;
                life.ClearanceKey = null;
                break;
        }
        // The handover is computed after the keys are set, because the Taxiing case reads the new
        // UnitKey.
        life.Handover = HandoverFor(f, life);
    }

    // the unit the pilot is handed on to from the current state
    private AiContact HandoverFor(Flight f, RadioLife life)
    {
        var arr = IcaoOf(f.Destination);
        switch (life.State)
        {
            case RadioState.Alps:
                return AlpsHandover(f, life);
            case RadioState.Departure:
            case RadioState.AfisDeparture:
            case RadioState.BlindDeparture:
            case RadioState.Inside:
                // Only an Inside flight within 20 nm of a tower-controlled destination goes
                // straight to that tower. Every other case goes to the information unit ahead.
                if (arr is not null && life.State == RadioState.Inside && NearDestination(f, 20) && RoleAt(arr) == "TWR")
                    return ContactOf("TWR|" + arr);
                var staff = InformationAhead(f, VolumeLeftBy(f, life));
                return new AiContact(staff.Item1, staff.Item2, staff.Item3);
            case RadioState.Landed:
                var ground = GroundUnitAt(arr);
                return ground is null ? null : ContactOf(ground);
            // delivery hands on to the departure tower
            case RadioState.Delivery:
                return ContactOf("TWR|" + IcaoOf(f.Departure));
            case RadioState.Taxiing:
                // Taxiing hands on to the ground unit's next contact when there is one, else to
                // the departure tower.
                return GroundHandoverFor(f, life, life.UnitKey) ?? ContactOf("TWR|" + IcaoOf(f.Departure));
            default:
                return null;
        }
    }

    private bool NearField(string icao, double nm, Flight f)
    {
        var field = Field(icao);
        var st = f.State;
        // The distance check includes the limit itself.
        return field != null && field.HasPosition && st != null && GeoMath.DistanceNm(st.Latitude, st.Longitude, field.Lat, field.Lon) <= nm;
    }

    /// <summary>The flight has flown past its touch-and-go at the field.</summary>
    private static bool TouchGoPassed(Flight f, string icao) =>
        f.Route.ToList().FindIndex(w => w.TouchGo && w.Name.StartsWith(icao, StringComparison.OrdinalIgnoreCase)) is var i
        && i >= 0 && f.NextIndex > i;

    private bool NearDestination(Flight f, double nm)
    {
        var ar = Field(IcaoOf(f.Destination));
        var st = f.State;
        // The limit here is included, unlike in NearDeparture.
        return ar != null && ar.HasPosition && st != null && GeoMath.DistanceNm(st.Latitude, st.Longitude, ar.Lat, ar.Lon) <= nm;
    }

    private void Move(Flight f, RadioLife life, RadioState state, DateTime now, string why)
    {
        // Moving to the current state does nothing: there is no log, no event, and no reset of the
        // watches.
        if (life.State == state) return;
        var previous = life.State;
        life.MoveTo(state, now);
        // A new state always starts with the pilot back on frequency and the off-route watch
        // cleared.
        life.AwayFromFrequency = false;
        life.AwaySinceUtc = null;
        // Only these states reset the altitude watch. The others keep their existing watch.
        if (state is RadioState.FisInitial or RadioState.EnRoute or RadioState.FisChange or RadioState.BlindArrival or RadioState.Vacate or RadioState.Ended)
            life.Watch.Alt = null; // a fresh altitude watch for the new state
        life.Watch.OffRouteSince = null; life.Watch.OffRouteSaid = false;
        // Units are reassigned after MoveTo, so the log and the flight event carry the new state's
        // unit and clearance keys.
        SetUnitForState(f, life);
        Log.Write(Room.Code, "state", f.Id, f.Callsign, life.UnitKey, RadioLife.Name(state),
            note: $"{RadioLife.Name(previous)} -> {RadioLife.Name(state)}: {why}");
        f.AddEvent("AI", $"radio: {RadioLife.Name(state)} ({why})", life.ClearanceKey);
    }
}
