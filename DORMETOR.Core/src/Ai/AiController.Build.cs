using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Sources;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    // Where the path ahead first leaves the unit's airspace, sampled densely along each leg so a
    // crossing mid-leg is found. Without such a crossing the path's last point stands in; null
    // when there is no path at all.
    private (double Lat, double Lon)? PathExitOf(Flight f, string airspaceKey)
    {
        var chain = (_s.Airspaces?.Invoke() ?? []).Where(a => a.UnitKey.Equals(airspaceKey, StringComparison.OrdinalIgnoreCase)).ToList();
        var path = f.PathAhead();
        (double Lat, double Lon)? exit = null;
        if (chain.Count > 0 && path is { Count: > 0 })
        {
            var inside = false;
            // Anchored at the aircraft, not the path's first waypoint: the path's near leg has
            // already flown and must not be rescanned here, or the "exit" lands behind the aircraft
            // and the pilot is cleared out the way he came.
            var prev = f.State is { } st ? new PathPoint(st.Latitude, st.Longitude, st.AltitudeMslFt) : path[0];
            inside = chain.Any(v => v.ContainsPoint(prev.Lat, prev.Lon));
            foreach (var pt in path)
            {
                // Dense samples: a long oceanic leg with the airspace ending mid-leg is otherwise
                // stepped over entirely, leaving exit null and the FIR a blind spot to the aircraft.
                var leg = GeoMath.DistanceNm(prev.Lat, prev.Lon, pt.Lat, pt.Lon);
                // Samples lie no more than 0.5 NM apart and there is at least one per leg, so a
                // zero-length leg still tests its endpoint. For example, a 2.3 NM leg gets
                // ceil(4.6) = 5 samples about 0.46 NM apart.
                var n = Math.Max(1, (int)Math.Ceiling(leg / 0.5));
                for (var k = 1; k <= n; k++)
                {
                    // k starts at 1, so the point the leg starts from is never tested itself.
                    // Samples step in a straight line in latitude and longitude, not along a great
                    // circle.
                    var lat = prev.Lat + (pt.Lat - prev.Lat) * k / n;
                    var lon = prev.Lon + (pt.Lon - prev.Lon) * k / n;
                    var now = chain.Any(v => v.ContainsPoint(lat, lon));
                    // The exit is the first sample found outside after any sample inside. A path
                    // that never enters the unit's volumes yields no crossing here.
                    if (now) inside = true;
                    else if (inside) { exit = (lat, lon); break; }
                }
                if (exit != null) break;
                prev = pt;
            }
        }
        // No crossing found: the end of the path stands in for the exit.
        if (exit == null)
        {
            // The path may be null or empty here even when the scan was skipped; both return null.
            // With no matching airspace, a non-empty path gives its last point.
            var last = path?.LastOrDefault();
            if (last == null) return null;
            exit = (last.Lat, last.Lon);
        }
        return exit;
    }

    // The agreed join for a decided arrival, for the call where the position is already reported — with the
    // point's name and how the runway is joined, and the level to cross at when the route overflies.
    private Decision JoinDecision(Flight f, RadioLife life, UnitAgent agent, string dest, string rwy, string reported)
    {
        // Without a destination there is no route, so the join is "downwind" and the call is never
        // the overfly one.
        var route = dest == null ? null : ArrivalRouteOf(f, dest, rwy);
        var join = route?.Join ?? "downwind";
        if (route is { Cross: true })
        {
            // The minimum altitude takes precedence over the route altitude, and 3000 ft applies
            // when neither is set.
            var level = route.MinAltFt ?? route.AltFt ?? 3000;
            // The level is rounded to whole feet in the invariant culture, so 2499.6 is spoken as
            // "2500", with no separators or decimal comma.
            var cross = ((long)Math.Round(level)).ToString(CultureInfo.InvariantCulture);
            return Build(f, life, agent, "TWR.arrival.join.overfly", new Dictionary<string, string>
            {
                { "point", reported }, { "rwy", rwy }, { "join", join }, { "crossAlt", cross },
            }, "position_report", runway: rwy);
        }
        return Build(f, life, agent, "TWR.arrival.join", new Dictionary<string, string>
        {
            { "point", reported }, { "rwy", rwy }, { "join", join },
        }, "position_report", runway: rwy);
    }

    // The inbound list index of a routing the pilot named in a position report, or null when it named
    // none of it. A point may repeat; the last mention is where he says he is.
    private static int? ReportedInboundIndex(RadioLife life, string text)
    {
        int? at = null;
        for (var i = 0; i < life.InboundPoints.Count; i++)
            if (NamesPoint(text, life.InboundPoints[i])) at = i;
        return at;
    }

    // True when the utterance names the point, as a standalone word - so "OE" does not hit inside
    // another point's spelling.
    private static bool NamesPoint(string text, string point) =>
        point.Length > 0 &&
        Regex.IsMatch(text, "(?<![A-Za-z0-9])" + Regex.Escape(point) + "(?![A-Za-z0-9])", RegexOptions.IgnoreCase);

    // The initial call to the destination's unit. The runway is the one already committed to for the
    // arrival, or else the one the field is using.
    private Decision ArrivalDecision(Flight f, RadioLife life, UnitAgent agent)
    {
        var dest = ArrIcao(f, life);
        // The published arrival procedure, when one is chosen; its points become the inbound list.
        var proc = EnsureArrival(f, life);
        var card = CardOf(dest, life.ArrivalRunway);
        var runway = life.ArrivalRunway ?? card.Runway;
        // The inbound list starts afresh from the procedure's points, each named as the reporting point
        // it matches at the destination, or as written when none does.
        life.InboundPoints.Clear();
        life.InboundIndex = 0;
        var legPoints = proc?.Points;
        if (legPoints is { Count: > 0 })
            life.InboundPoints.AddRange(legPoints.Select(p =>
            {
                var point = _aerodromes.FindReportingPoint(p, new[] { dest });
                return point == null ? p : PointName(point);
            }));
        // With no procedure points, no point and no report list are sent.
        var report = life.InboundPoints.FirstOrDefault();
        // && binds tighter than ||, so this reads (a touch-and-go field is set and not yet done)
        // or the stated intention is "touch and go"; either one picks the touch-and-go call.
        var key = life.TouchGoIcao != null && !life.TouchGoDone
                  || life.Intention == "touch and go" ? "TWR.arrival.initial.touchgo" : "TWR.arrival.initial";
        return Build(f, life, agent, key, new Dictionary<string, string>
        {
            { "rwy", runway }, { "qnh", card.Qnh.ToString() }, { "route", proc?.Name }, { "point", report }, { "atis", card.Atis },
        }, "initial_call", qnh: card.Qnh, runway: runway, via: proc?.Name, report: report == null ? null : [report]);
    }

    private Decision Build(Flight f, RadioLife life, UnitAgent agent, string templateId,
                           Dictionary<string, string> extra, string intent,
                           int? qnh = null, int? squawk = null, string runway = null, string via = null,
                           IReadOnlyList<string> report = null, AiContact contact = null,
                           double? altFt = null, string altLimit = null, int? expectMin = null,
                           string kindOverride = null, string feedback = null, string clearanceUnit = "~",
                           string frequency = null)
    {
        // A template missing from the set falls back to a plain standby.
        var t = _s.Templates.Get(templateId)
                ?? new RtfTemplate(templateId, agent.Role, null, null, "{callsign}, {unit}, standby",
                                   new(), false, "STANDBY", "stay", null, false);
        var values = ValuesFor(f, life, agent, templateId);
        // Caller values override the computed ones with the same key.
        foreach (var (k, v) in extra ?? new())
            values[k] = v;
        // A given contact overrides both next-unit values, including any passed in extra.
        if (contact != null) { values["nextUnit"] = contact.Name; values["nextFreq"] = contact.Freq; }
        var atc = RtfTemplates.Fill(t.Atc ?? "", values);
        // A readback line is kept only when every placeholder it uses has a non-blank value. Lines
        // that fill to nothing are dropped as well.
        var readback = (t.Readback ?? new List<string>())
            .Where(r => RtfTemplates.PlaceholdersOf(r).All(ph => values.TryGetValue(ph, out var v) && !string.IsNullOrWhiteSpace(v)))
            .Select(r => RtfTemplates.Fill(r, values))
            .Where(r => r.Length > 0).ToList();
        var kind = kindOverride ?? t.KindOrNone;
        // The handover is used as the contact only when no contact is given and the kind is
        // CONTACT.
        var action = new AiAction(kind, Via: via, AltFt: altFt, AltLimit: altLimit, Qnh: qnh, Squawk: squawk,
            Report: report, ExpectMin: expectMin, Contact: contact ?? (kind == "CONTACT" ? life.Handover : null), Runway: runway,
            Frequency: contact?.Freq ?? frequency);
        // Unless the caller names who owns the clearance now, it stays with whoever holds it, or else this agent.
        var clearedBy = clearanceUnit == "~" ? life.ClearanceKey ?? agent.Key : clearanceUnit;
        return new Decision(intent, action, atc, feedback, templateId, agent.Key, clearedBy, f.Id,
                            f.Callsign, readback, t.MustReadBack && kind != "NONE",
                            t.NextState, false, 1.0, "rules", t.HandsToFis);
    }

    private Dictionary<string, string> ValuesFor(Flight f, RadioLife life, UnitAgent agent, string templateId)
    {
        var values = BaseValues(f, agent);
        var dep = IcaoOf(f.Departure);
        var dest = ArrIcao(f, life);
        EnsureDeparture(f, life);   // chosen from the flight and stored, so a replay decides on it everywhere
        // The state test relies on the declared order of RadioState, with every value from Inbound
        // to BlindArrival counted as arriving.
        var arriving = templateId.Contains("arrival", StringComparison.Ordinal)
                       || life.State is >= RadioState.Inbound and <= RadioState.BlindArrival;
        if (arriving) EnsureArrival(f, life);
        // Arrival calls and the taxi to parking speak for the destination; everything else for the departure.
        var airspace = templateId.StartsWith("TWR.arrival", StringComparison.Ordinal) ||
                       templateId.StartsWith("AFIS.arrival", StringComparison.Ordinal) ||
                       templateId.StartsWith("BLIND.arrival", StringComparison.Ordinal) ||
                       templateId.StartsWith("GND.taxi.parking", StringComparison.Ordinal)
            ? dest : dep;
        if (airspace != null)
        {
            if (templateId.StartsWith("TWR.", StringComparison.Ordinal) ||
                templateId.StartsWith("AFIS.", StringComparison.Ordinal) ||
                templateId.StartsWith("GND.", StringComparison.Ordinal) ||
                templateId.StartsWith("DEL.", StringComparison.Ordinal) ||
                templateId.StartsWith("BLIND.", StringComparison.Ordinal))
            {
                // Where departure and destination are the same field, as on a circuit, only an
                // "arrival" template id makes this the arrival side.
                var arrivalDir = airspace == dest && airspace != dep || templateId.Contains("arrival", StringComparison.Ordinal);
                var card = CardOf(airspace, arrivalDir ? life.ArrivalRunway : life.DepartureRunway);
                values["rwy"] = arrivalDir ? life.ArrivalRunway ?? card.Runway : life.DepartureRunway ?? card.Runway;
                values["qnh"] = card.Qnh.ToString();
                values["wind"] = card.Wind;
                values["atis"] = card.Atis;
                values["route"] = arrivalDir ? life.ArrivalRoute : life.DepartureRoute;
                // An aerodrome whose taxi request carries no route gets none in the taxi call.
                if (templateId == "GND.taxi" && !arrivalDir
                    && _s.Procedures.For(airspace) is { TaxiRequestIncludesRoute: false })
                    values["route"] = null;
                // Departing without a separate ground unit, the tower gives the route itself.
                values["toTower"] = arrivalDir ? null
                    : _s.Procedures.For(airspace) is { TowerOnly: false } && GroundUnitAt(airspace) != null ? null
                    : values["to"];
                // Exactly one of these carries the route: the tower's when it gives the route,
                // else the ground unit's.
                values["towerRoute"] = values["toTower"] != null ? values["route"] : null;
                values["groundRoute"] = values["toTower"] == null ? values["route"] : null;
                // The first published GA or untyped parking spot, else a plain reference to the apron.
                var apt = _s.Procedures.For(airspace);
                values["parking"] = apt?.Parking?.FirstOrDefault(p => p.Kind is null or "GA")?.Spoken ?? "the GA apron";
                // The runway holding point: the stand route's own, else the first one serving the runway in use.
                var rt = StandRoute(f, apt, values["rwy"]);
                // With no runway value there is no holding point from the aerodrome list.
                values["hp"] = rt?.HoldingPoint ?? apt?.HoldingPoints?.FirstOrDefault(h => values["rwy"] is { } rw && h.Serves(rw)
                                                                                          )?.Id;
                // Departing, the taxiways of the stand route; arriving, the way off the runway.
                values["taxiway"] = !arrivalDir
                    ? rt?.Via is { Count: > 0 } v ? SpokenVia(v) : null
                    : apt?.VacateFor(values["rwy"] ?? "");
                values["groundTime"] = "2 hours";
                // Arriving, the current inbound point; departing, the last point of the chosen departure
                // route, else the first named point of the filed route.
                values["point"] = arrivalDir
                    ? life.InboundPoints.Count > 0
                        ? life.InboundPoints[Math.Clamp(life.InboundIndex, 0, life.InboundPoints.Count - 1)] : null
                    : life.DepartureRoute is { } dpr &&
                      _s.Procedures.For(airspace) is { } sid &&
                      sid.DeparturesFor(values["rwy"] ?? "").FirstOrDefault(r => r.Name == dpr) is { Points: { } leg } &&
                      leg.LastOrDefault() is { } sidExit
                        ? sidExit
                        : f.Route.FirstOrDefault(w => !w.Name.StartsWith("TOD", StringComparison.Ordinal) && !w.Land)?.Name;
            }
        }
        if (templateId.StartsWith("FIS.", StringComparison.Ordinal) || templateId.StartsWith("XING.", StringComparison.Ordinal))
        {
            // The regional pressure rides every FIS and crossing call unless one is already set.
            Default(values, "qnh", RegionalQnh(f).ToString());
            var hitNow = life.CrossingKey == null ? null :
                f.Situation.Inside.Concat(f.Situation.Ahead).FirstOrDefault(h => h.UnitKey.Equals(life.CrossingKey, StringComparison.OrdinalIgnoreCase));
            values["minutes"] = WarnMinutesSpoken(f, hitNow,
                life.CrossingKey != null && hitNow == null ? WarnHorizon(f, life.CrossingKey) : null);
            if (life.CrossingKey != null)
            {
                if (hitNow is { } named) { values["airspace"] = AirspaceName(named); values["volume"] = VolumeWord(named.Type); }
                values["point"] = life.ReportPoint;
                values["exitPoint"] = life.ExitPoint ?? f.NextWaypoint;
                if (life.CrossingAgent != null)
                {
                    var c = ContactOf(life.CrossingAgent);
                    Default(values, "nextUnit", c.Name);
                    Default(values, "nextFreq", c.Freq);
                }
            }
            // Without a route yet, the first four named points of the filed route, leaving out landings,
            // touch-and-goes, TOD marks, circuit points and all but the last point of the planned departure.
            var zonePoints = f.AutoPlan?.Departure?.Points is { Count: > 1 } aaLeg
                ? aaLeg.Take(aaLeg.Count - 1).Select(p => p.Name).ToHashSet()
                : null;
            // A route already set, such as by a tower or ground call, is kept.
            if (!values.TryGetValue("route", out var rtLine) || rtLine == null)
                values["route"] = string.Join(" – ", f.Route
                    .Where(w => !w.Land && !w.TouchGo && !w.Name.StartsWith("TOD", StringComparison.Ordinal)
                                && !AutoRouteBuilder.IsCircuitName(w.Name) && zonePoints?.Contains(w.Name) != true)
                    .Select(w => w.Name).Take(4));
            if (!values.TryGetValue("point", out var ptNow) || ptNow == null)
            {
                var own = new[] { IcaoOf(f.Departure), IcaoOf(f.Destination) }
                    .Where(i => i != null).Select(i => i).ToList();
                // Without a state, the search runs from 0,0.
                var pos = _aerodromes.NearestReportingPoints(f.State?.Latitude ?? 0, f.State?.Longitude ?? 0, 6, 8)
                                     .Select(x => x.Item1).FirstOrDefault(p => PositionPoint(p, own));
                // The position along the route, else the nearest suitable reporting point.
                values["point"] = RoutePointPosition(f) ?? (pos == null ? null : PointName(pos));
            }
        }
        // The unit the pilot is being handed to fills in any next unit still open.
        var handover = life.Handover;
        if (handover != null) { Default(values, "nextUnit", handover.Name); Default(values, "nextFreq", handover.Freq); }
        if (life != null && life.TouchGoDone && templateId.StartsWith("TWR.departure", StringComparison.Ordinal))
            values["point"] = PositionOf(f);       // the touch-and-go name was for the scripted arrival
        // On the ground, the ground model's stand, holding point, runway and crossings take precedence.
        if (f.Model is { Ground: { } g })
        {
            if (templateId.StartsWith("GND.", StringComparison.Ordinal) || templateId.StartsWith("TWR.departure.ready", StringComparison.Ordinal) ||
                templateId.StartsWith("TWR.arrival.vacate", StringComparison.Ordinal))
            {
                // Before landing, the stand the aircraft departs from.
                if (!g.AfterLanding && g.Departure is { } dep2)
                {
                    values["parking"] = dep2.Parking.Spoken ?? dep2.Parking.Id;
                    if (g.HoldingPointId is { } hp) values["hp"] = hp;
                    values["rwy"] = dep2.Runway;
                }
                if (g.HoldingShortOf is { } cross)
                {
                    values["crossRwy"] = cross;
                    values["holdAt"] = g.HoldShortAt;
                }
                if (g.AfterLanding)
                {
                    var (taxiway, stand) = _s.Ground?.Arrival(f) ?? (null, null);
                    if (stand != null) values["parking"] = stand;
                    // A crossing call keeps its own taxiway, not the one toward the stand.
                    if (taxiway != null && templateId != "GND.taxi.crossing") values["taxiway"] = taxiway;
                }
            }
        }
        if (templateId.StartsWith("TWR.arrival", StringComparison.Ordinal) &&
            _s.Ground?.ExitPlan(f, values.GetValueOrDefault("rwy")) is { } exitPlan2)
        {
            values["vacateSide"] = exitPlan2.Side;
            if (templateId == "TWR.arrival.final" && exitPlan2.Taxiway is { } ex) values["vacateExpect"] = ex;
        }
        if (templateId.StartsWith("TWR.arrival.vacate", StringComparison.Ordinal))
            values["vacateWay"] = values.GetValueOrDefault("vacateSide") ?? "the runway";
        // These ids take the hold-short from HoldShortOf, over the ground model's values set
        // above.
        if (templateId == "GND.taxi.crossing" || templateId == "GND.cross" ||
            templateId.StartsWith("GND.holdshort", StringComparison.Ordinal))
            if (HoldShortOf(f, life) is { } hs)
            {
                values["crossRwy"] = hs.Runway;
                values["holdAt"] = hs.At;
            }
        return values;
    }
    // The count of controller ticks run — the liveness signal the replay waits on and the host
    // checks before reporting the AI as performing. Zero with AI on means the loop never fired,
    // however good the numbers look.
    public long Ticks => Interlocked.Read(ref _ticks);

    // Called every tick with the flights currently on the map: moves the timers on past a pause,
    // drops flights that are gone, watches each flight and lets every unit speak what is due.
    public void Tick(DateTime now, IReadOnlyList<Flight> flights, bool paused = false)
    {
        // This is counted before the lock and before the pause test, so paused ticks still show as
        // liveness.
        Interlocked.Increment(ref _ticks);
        lock (_gate)
        {
            // ??= keeps the first paused tick, so the whole pause is measured from its start. A
            // paused tick drops no flights and speaks nothing.
            if (paused) { _pausedSince ??= now; return; }
            if (_pausedSince is { } was)
            {
                // The length of the pause moves every flight, agent and pilot timer on. For
                // example, a pause resumed 45 s later shifts each deadline by 45 s, so nothing
                // falls due at once on resume.
                var delta = now - was;
                _pausedSince = null;
                foreach (var life in _lives.Values) life.Shift(delta);
                foreach (var a in _agents.Values) a.Shift(delta);
                ShiftPilotPauses(delta);
            }
            Budget.Roll(now);
            HumanUnitsBack(now);
            // Flights no longer on the map are dropped from every unit.
            var ids = flights.Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Ids are matched ignoring case. The stale keys are listed first, so the dictionary is
            // not changed while it is being enumerated.
            foreach (var stale in _lives.Keys.Where(k => !ids.Contains(k)).ToList())
            {
                { _lives.TryRemove(stale, out _); foreach (var a in _agents.Values) a.Forget(stale); CloseDebrief(stale); }
            }
            foreach (var f in flights)
            {
                // A flight without a state is neither watched nor dropped; it keeps its radio
                // life.
                if (f.State is null) continue;
                FreezeIfPilotPaused(f, now);
                NoteCom1(f, now);
                RescaleHumanTimers(f, LifeFor(f), now);
                // A failure while watching one flight is logged, and the loop goes on with the
                // next flight.
                try { Watch(f, LifeFor(f), now); }
                catch (Exception ex) { _log.LogWarning(ex, "AI watchdog failed for {Callsign}", f.Callsign);
                    Log.Write(Room.Code, "error", f.Id, f.Callsign, null, null, null, null, null, null, null, null, null, null, $"watchdog: {ex.GetType().Name}: {ex.Message} {ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim()}"); }
            }
            // Then speak what is due; a transmission held back is queued again two seconds on.
            foreach (var a in _agents.Values)
            {
                // Held transmissions go back on the queue only after the drain, so each one is
                // judged at most once per tick.
                var deferred = new List<UnitAgent.Transmission>();
                while (a.Next(now) is { } out_)
                {
                    // When the gate refuses, this transmission is passed over and the next one is
                    // tried; when it also sets stop, this agent sends nothing more this tick.
                    if (!PassGate(a, out_, now, out var stop)) { if (!stop) continue; break; }
                    if (Deferred(a, out_)) deferred.Add(out_); else Speak(a, out_, now);
                }
                // The record is copied with only its due time moved two seconds on.
                foreach (var d in deferred) a.Enqueue(d with { DueUtc = now + TimeSpan.FromSeconds(2) });
            }
        }
    }
}
