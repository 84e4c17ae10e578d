using System.Globalization;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    /// <summary>
    /// Watches an aircraft in the circuit as it reaches short final. A landing clearance already
    /// given ends the watch. Within a mile and a half of the landing point and still without a
    /// clearance, the tower either clears the landing, when a final report was heard in the last
    /// three minutes, or asks the aircraft to report final.
    /// </summary>
    private void FinalWatch(Flight f, RadioLife life, DateTime now)
    {
        // Leaving the circuit resets the final request, so a later circuit can ask for the final
        // report again.
        if (life.State != RadioState.Circuit)
        {
            life.FinalNetSaid = false;
            return;
        }
        var arrIcao = ArrIcao(f, life);
        // Only an AI tower at the arrival aerodrome acts here. A human-held tower, an airborne
        // state that is missing or an aircraft without a model ends the watch.
        if (RoleAt(arrIcao) != "TWR" || IsHuman($"TWR|{arrIcao}") ||
            f.State is not { OnGround: false } st || f.Model is not { } model) return;

        if (!model.OnFinal)
        {
            // Off final: a final report older than three minutes no longer holds the clearance.
            life.FinalNetSaid = false;
            // The landing clearance is withdrawn only when the final report is more than three
            // minutes old. A fresh report keeps it through a brief excursion off final.
            if (life.FinalCallUtc is { } final && now - final > TimeSpan.FromMinutes(3)) life.LandingCleared = false;
            return;
        }
        // Once the request is made, the landing is cleared or a go-around has been said, nothing
        // more is done on this final.
        if (life.FinalNetSaid || life.LandingCleared || life.Watch.GoAroundSaid) return;

        var next = f.NextIndex < f.Route.Count ? f.Route[f.NextIndex] : null;
        // The next route point must be a landing or touch and go, and the aircraft must be
        // strictly under 1.5 NM from it.
        if (next is not { } circuitEnd || !circuitEnd.Land && !circuitEnd.TouchGo
            || GeoMath.DistanceNm(st.Latitude, st.Longitude, circuitEnd.Lat, circuitEnd.Lon) >= 1.5) return;

        bool clearedLanding;
        // The lock on the flight's clearances guards the read of the last decision.
        lock (f.Clearances)
        {
            var last = life.LastDecision?.Template;
            clearedLanding = last is "TWR.arrival.final" or "TWR.arrival.final.lowapproach" or "TWR.arrival.final.touchgo";
        }
        // A final clearance already given counts as cleared, so the tower stays silent and the
        // watch ends.
        if (clearedLanding)
        {
            life.LandingCleared = true;
            return;
        }

        // This is set before anything is queued, so the request or clearance is issued at most
        // once per final even if the call is still pending.
        life.FinalNetSaid = true;
        var agent = Agent($"TWR|{arrIcao}");
        // A final report counts only if heard strictly less than three minutes ago.
        if (life.FinalCallUtc is { } heard && now - heard < TimeSpan.FromMinutes(3))
        {
            var wind = CardOf(arrIcao, life.ArrivalRunway);
            // With no arrival runway chosen, the runway from the wind card is used.
            var runway = life.ArrivalRunway ?? wind.Runway;
            // An explicit intention decides the template. Without one, a touch and go still
            // pending at some aerodrome selects the touch-and-go clearance.
            var template = (life.Intention ?? (life.TouchGoIcao != null && !life.TouchGoDone ? "touch and go" : null)) switch
            {
                "touch and go" => "TWR.arrival.final.touchgo",
                "low approach" => "TWR.arrival.final.lowapproach",
                _ => "TWR.arrival.final",
            };
            // This is marked cleared before queueing, so the next pass returns early even though
            // the call is not yet spoken.
            life.LandingCleared = true;
            Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), template,
                note: "short final without a landing clearance after a final report: the Tower clears",
                llm: null);
            Unsolicited(f, life, agent, template, now,
                extra: new Dictionary<string, string> { ["rwy"] = runway, ["wind"] = wind.Wind },
                squawk: null, priority: 3);
        }
        else
        {
            Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State),
                "TWR.arrival.reportfinal", note: "short final, no final report heard: report final", llm: null);
            Unsolicited(f, life, agent, "TWR.arrival.reportfinal", now, priority: 3);
        }
    }

    /// <summary>
    /// The airspace keys the FIS unit at the aircraft's position warns for with the Geneva TMA
    /// horizon. Without a position or a FIS configuration, the Geneva TMA itself.
    /// </summary>
    private IReadOnlyList<string> GenevaWarnKeys(Flight f)
    {
        var st = f.State;
        var fis = _s.Procedures.Fis;
        // No position or no FIS configuration falls back to the Geneva TMA. A position outside
        // every FIS gives an empty list, so only the plain warning horizon applies.
        return st is null || fis is null ? new[] { "TMA|LSGG" } : fis.FisFor(st.Latitude, st.Longitude)?.WarnFor ?? [];
    }

    private Quantity WarnHorizon(Flight f, string airspaceKey) =>
        GenevaWarnKeys(f).Contains(airspaceKey, StringComparer.OrdinalIgnoreCase)
            ? TunableSettings.FisWarnGenevaTma(_fm.Tunables)
            : TunableSettings.FisWarn(_fm.Tunables);

    /// <summary>
    /// The horizon at which entry into an airspace is announced. The destination's units and
    /// those of the next touch and go use the arrival window; any other airspace uses the
    /// warning horizon.
    /// </summary>
    private Quantity EntryHorizon(Flight f, string airspaceKey, string dest)
    {
        var (_, unit) = Regions.Split(airspaceKey);
        // The unit comparison here is case-sensitive, unlike the key lookup in WarnHorizon.
        return unit == dest || unit == NextTouchGo(f) ? ArrivalWindowFor(unit) : WarnHorizon(f, airspaceKey);
    }

    /// <summary>
    /// Every horizon the current scan needs, recomputed on each pass. The Geneva TMA horizon
    /// appears only while one of its keys is still unwarned, and the arrival window only while
    /// the destination has not been warned.
    /// </summary>
    private IEnumerable<Settings.Quantity> HorizonsNeeded(Flight f, RadioLife life, string? arrIcao)
    {
        yield return TunableSettings.FisWarn(_fm.Tunables);
        var calls = GenevaWarnKeys(f);
        if (calls is { Count: > 0 } && calls.Any(k => !life.Warned.Contains(k)))
            yield return TunableSettings.FisWarnGenevaTma(_fm.Tunables);
        if (arrIcao is not null && !life.Warned.Contains("DEST|" + arrIcao))
            yield return ArrivalWindowFor(arrIcao);
    }

    /// <summary>
    /// The warning time, spoken in minutes. A time horizon gives its own value. A distance
    /// horizon gives the airspace's ETA when one is known, else its reference minutes.
    /// </summary>
    private string WarnMinutesSpoken(Flight f, AirspaceHit? hit, Quantity? horizon = null)
    {
        var h = horizon ?? (hit is null ? TunableSettings.FisWarn(_fm.Tunables) : WarnHorizon(f, hit.UnitKey));
        // A distance horizon with no positive ETA speaks its reference minutes instead.
        return MinutesWord(h.IsDistance ? (hit is not null && hit.EtaSec > 0 ? hit.EtaSec / 60 : h.ReferenceMinutes) : h.Value);
    }

    /// <summary>
    /// Spoken word for a minute count, at least one. Counts inside the table are written out;
    /// a count outside it still speaks its numeral.
    /// </summary>
    public static string MinutesWord(double minutes)
    {
        // The count is rounded half away from zero and floored at one. 2.5 gives 3, 0.2 gives 1,
        // and a negative value gives 1. Index 0 of the table is therefore never used.
        var m = (int)Math.Max(1, Math.Round(minutes, MidpointRounding.AwayFromZero));
        return m < SmallNumbers.Length ? SmallNumbers[m] : m.ToString(CultureInfo.InvariantCulture);
    }

    private ReportingPoint? FirstCallPoint(Flight f, RadioLife life, string icao)
    {
        var first = _s.Procedures.For(icao)?.FirstCall;
        if (first is null || first.Count == 0) return null;
        var ctx = CardOf(icao);
        var route = ArrivalRouteOf(f, icao, life.ArrivalRunway ?? ctx.Runway);
        string? code = null;
        // The first-call table is keyed by arrival route name. A blank entry counts as no
        // first-call point.
        if (route is not null && first.TryGetValue(route.Name, out var c) && !string.IsNullOrWhiteSpace(c)) code = c;
        if (code is null) return null;
        return _aerodromes.FindReportingPoint(code, icao);
    }

    /// <summary>
    /// Has the aircraft passed the point it was to report? This is true when it is inside the
    /// crossing's airspace or less than a minute from entering it, or when it is within a mile
    /// and a half of the named report point.
    /// </summary>
    private bool ReportPointPassed(Flight f, RadioLife life, IReadOnlySet<string> insideNow)
    {
        if (f.State is not { } st) return false;
        if (life.CrossingKey is { } ck)
        {
            if (insideNow.Contains(ck)) return true;
            // An entry less than 60 seconds ahead already counts as passed.
            if (f.Situation.Ahead.Any(h => h.UnitKey.Equals(ck, StringComparison.OrdinalIgnoreCase) && h.EtaSec < 60)) return true;
        }
        var near = life.CrossingAgent is { } ca ? Regions.Split(ca).Airport : null;
        // This is inclusive at 1.5 NM, whereas the short-final test is strict.
        return life.ReportPoint is { } rp && PlaceNamed(f, rp, near) is (var la, var lo) && GeoMath.DistanceNm(st.Latitude, st.Longitude, la, lo) <= 1.5;
    }

    /// <summary>The arrival aerodrome takes the flight: it counts as announced, and one that is not the
    /// destination is flown as a touch and go.</summary>
    private static void TakeArrival(RadioLife life, string arr, string? dest)
    {
        // The destination and the arrival CTR and TMA are marked warned, so no entry warning
        // follows for them after the handover.
        life.Warned.Add("DEST|" + arr);
        foreach (var key in new[] { "CTR|" + arr, "TMA|" + arr }) life.Warned.Add(key);
        // For an intermediate aerodrome, the arrival runway, route and inbound points are cleared.
        // They are then chosen afresh for the touch and go.
        if (arr != dest)
        {
            life.TouchGoIcao = arr;
            life.TouchGoDone = false;
            life.ArrivalRunway = null;
            life.ArrivalRoute = null;
            life.Intention = "touch and go";
            life.InboundPoints.Clear();
            life.InboundIndex = 0;
        }
    }

    /// <summary>
    /// Hands the flight from the FIS to its arrival aerodrome. An arrival that is not the
    /// destination is flown as a touch and go. An aerodrome without a unit gets a blind
    /// arrival. Otherwise the FIS hands over to the AFIS or the tower.
    /// </summary>
    private void HandToArrival(Flight f, RadioLife life, string fisKey, string arr, string dest, DateTime now, string why)
    {
        TakeArrival(life, arr, dest);
        var role = RoleAt(arr);
        Log.Write(Room.Code, "handover", f.Id, f.Callsign, fisKey, RadioLife.Name(life.State), note: $"to {arr}: {why}");
        // An aerodrome without a unit gets no handover call. The flight goes straight to blind
        // arrival.
        if (role == "AD") Move(f, life, RadioState.BlindArrival, now, why);
        else
        {
            FirstCallDue(f, life, now, AudioOf(PilotCall));
            // A handover to an AFIS leads to AfisArrival, and one to a tower leads to ArrivalCall.
            Unsolicited(f, life, Agent(fisKey), "FIS.handover.arrival", now, ContactOf(role == "AFIS" ? "AFIS|" + arr : "TWR|" + arr), nextState: role == "AFIS" ? RadioState.AfisArrival : RadioState.ArrivalCall);
        }
    }

    /// <summary>
    /// The nearest named point ahead of the aircraft. It looks first at the aerodrome's own
    /// reporting points within 15 miles, then at any reporting point within 10, then at the
    /// nearest aerodrome within 15 that is not a heliport.
    /// </summary>
    private string? ReportPointFor(Flight f, string? icao, AirspaceHit? ahead)
    {
        var st = f.State;
        if (icao is { Length: 4 })
        {
            // Only points ahead are ranked, so the 15 NM test applies to the nearest point ahead,
            // not the nearest overall.
            var pattern = _aerodromes.ReportingPointsOf(icao)
                .Where(p => p.Kind is null or "reporting" or "entry" && Ahead(f, p.Lat, p.Lon))
                .OrderBy(p => GeoMath.DistanceNm(p.Lat, p.Lon, st.Latitude, st.Longitude))
                .FirstOrDefault();
            if (pattern is not null && GeoMath.DistanceNm(pattern.Lat, pattern.Lon, st.Latitude, st.Longitude) < 15)
                return PointName(pattern);
        }
        var reporting = _aerodromes.NearestReportingPoints(st.Latitude, st.Longitude, 10, 4)
            .Select(t => t.Item1).FirstOrDefault(p => Ahead(f, p.Lat, p.Lon));
        if (reporting is not null) return PointName(reporting);
        var towards = _aerodromes.Nearest(st.Latitude, st.Longitude, 15, 4).Select(t => t.Item1)
            .FirstOrDefault(a => !a.IsHeliport && Ahead(f, a.Lat, a.Lon));
        return towards is null ? null : SpokenAerodrome(towards.Icao);
    }

    /// <summary>
    /// The way out of a unit's airspace: the boundary point nearest the aircraft, taken over
    /// the unit's volumes that contain it.
    /// </summary>
    private (double, double)? NearestExit(Flight f, string unitKey)
    {
        var st = f.State;
        (double, double)? best = null;
        var bd = double.MaxValue;
        foreach (var unit in (_s.Airspaces?.Invoke() ?? []).Where(a => a.UnitKey.Equals(unitKey, StringComparison.OrdinalIgnoreCase) && a.ContainsPoint(st.Latitude, st.Longitude)))
        {
            var (d, la, lo) = unit.NearestBoundary(st.Latitude, st.Longitude);
            // Strict comparison keeps the first of equally near boundaries. The result is null
            // when no volume of the unit contains the aircraft.
            if (d >= bd) continue;
            bd = d;
            best = (la, lo);
        }
        return best;
    }

    /// <summary>
    /// Queues an unsolicited call. When the same call is already pending for the flight, the
    /// pending decision is returned instead. Silent (7500) flights and units held by a human
    /// have the call advanced without it being spoken.
    /// </summary>
    private Decision? Unsolicited(Flight f, RadioLife life, UnitAgent agent, string templateId, DateTime now, AiContact? contact = null,
        Dictionary<string, string>? extra = null, int? squawk = null, RadioState? nextState = null, int priority = 1,
        string? clearanceUnit = "~", double? altFt = null, string? altLimit = null)
    {
        // A call matching flight and template is not queued twice, but a pending say-again does
        // not block a new call.
        if (agent.Pending.FirstOrDefault(q => q.Flight.Id == f.Id && q.Decision.Unsolicited
                                   && q.Decision.Template == templateId && q.Decision.Intent != "say_again") is { } pending) return pending.Decision;
        var d = Build(f, life, agent, templateId, extra, "unsolicited", squawk: squawk, contact: contact, clearanceUnit: clearanceUnit, altFt: altFt, altLimit: altLimit) with { Unsolicited = true };
        if (nextState is not null) d = d with { NextState = RadioLife.Name(nextState.Value) };
        // Emergency templates are still spoken after 7500.
        if (life.Silent && !templateId.StartsWith("EMERG.", StringComparison.Ordinal))
        {
            Log.Write(Room.Code, "silent", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), templateId, note: "7500: unsolicited call not made");
            // The call is advanced even when not spoken, so the flight's state moves on as if it
            // had been said.
            Advance(f, life, d, now, $"{templateId} (silent after 7500)");
            return null;
        }
        // Never speak where a human holds the unit: the call is advanced as though it was said.
        if (IsHuman(agent.Key))
        {
            Log.Write(Room.Code, "human", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), templateId, note: "unsolicited call left to the human controller", spoken: d.Spoken);
            Advance(f, life, d, now, $"{templateId} (human unit)");
            return null;
        }
        Queue(f, life, agent, d, now, priority);
        return d;
    }

    /// <summary>The unit reached on this frequency, when it is the one tuned on COM1.</summary>
    public UnitAgent? AgentOnFrequency(Flight f, double mhz)
    {
        // The negated test also rejects NaN. Frequencies within 0.006 MHz match, so 118.105
        // matches a COM1 of 118.100.
        if (!(mhz > 0) || !(Math.Abs(mhz - f.Com1Mhz) < 0.006)) return null;
        return AgentOnCom1(f);
    }

    /// <summary>
    /// The words the normaliser should recognise for this flight: the room's callsigns, the
    /// unit names, the chart's names and the chart identifiers.
    /// </summary>
    public NormalizerContext ContextFor(Flight f, UnitAgent? agent = null)
    {
        var life = LifeOf(f.Id);
        // The room's own aircraft.
        var callsigns = _fm.FlightsIn(Room.Id).Select(o => o.Callsign)
            .Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The pilot's own callsign is put first when the room list lacks it.
        if (!callsigns.Contains(f.Callsign, StringComparer.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(f.Callsign))
            callsigns.Insert(0, f.Callsign);       // the pilot's own name, by definition
        var units = Units().Select(u => u.Name).Concat(_agents.Values.Select(a => a.Name));
        var names = (agent is null ? units : units.Append(agent.Name))
            .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var chart = new List<string>();
        foreach (var icao in new[] { agent?.Icao, IcaoOf(f.Departure), IcaoOf(f.Destination) }
                     .Where(i => i is not null).Distinct())
        {
            foreach (var r in _aerodromes.ReportingPointsOf(icao!))
            {
                // The spoken designator first, then the name and the full name.
                chart.Add(PointName(r));
                chart.Add(r.Name);
                if (r.FullName is { } full) chart.Add(full);
            }
            var proc = _s.Procedures.For(icao!);
            foreach (var r in proc?.Departures?.Values.SelectMany(x => x) ?? Enumerable.Empty<PublishedRoute>())
            {
                chart.Add(r.Name);
                foreach (var p in r.Points ?? new List<string>()) chart.Add(p);
            }
            foreach (var r in proc?.Arrivals?.Values.SelectMany(x => x) ?? Enumerable.Empty<PublishedRoute>())
            {
                chart.Add(r.Name);
                foreach (var p in r.Points ?? new List<string>()) chart.Add(p);
            }
            foreach (var h in proc?.HoldingPoints ?? new List<HoldingPoint>()) chart.Add(h.Id);
            foreach (var p in proc?.Parking ?? new List<ParkingPosition>())
            {
                chart.Add(p.Id);
                if (p.Spoken is { } sp) chart.Add(sp);
            }
            chart.Add(SpokenAerodrome(icao!));
        }
        // The plan's waypoints, except landings, top of descent and circuit legs.
        foreach (var p in f.Route)
            if (!p.Land && !p.Name.StartsWith("TOD", StringComparison.Ordinal)
                        && !p.Name.Contains(" final", StringComparison.Ordinal) && !p.Name.EndsWith(" base", StringComparison.Ordinal))
            {
                if (IcaoPrefixRx.IsMatch(p.Name))
                {
                    // This relies on IcaoPrefixRx matching only names of at least five characters.
                    // A shorter name would make the slice throw.
                    chart.Add(p.Name[5..]);        // an aerodrome-prefixed name: by the bare fix
                }
                else
                {
                    chart.Add(p.Name);
                    // A multi-word name outside the circuit is also heard in its spoken form.
                    if (p.Name.Contains(' ') && !AutoRouteBuilder.IsCircuitName(p.Name)) chart.Add(PositionCheck.Spoken(p.Name));
                }
            }
        if (life is not null)
        {
            chart.AddRange(life.InboundPoints);
            if (life.ReportPoint is { } rp) chart.Add(rp);
            if (life.ExitPoint is { } ep) chart.Add(ep);
        }
        // Blanks are dropped and duplicates removed ignoring case. The first occurrence is kept,
        // so the order of additions above decides which spelling survives.
        return new NormalizerContext(callsigns, names, chart.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            ChartIdsFor(f, agent));
    }

    /// <summary>
    /// The chart identifiers of the flight's aerodromes and its ground chart: taxiways, taxi
    /// route vias, holding points and parking positions. They are upper-cased and kept only
    /// where they match the chart identifier pattern.
    /// </summary>
    public IReadOnlyList<string> ChartIdsFor(Flight f, UnitAgent? agent = null)
    {
        var words = new List<string>();
        foreach (var icao in new[] { agent?.Icao, IcaoOf(f.Departure), IcaoOf(f.Destination) }.Where(i => i is not null).Distinct())
        {
            var proc = _s.Procedures.For(icao!);
            if (proc is null) continue;
            words.AddRange(proc.Taxiways?.Keys ?? Enumerable.Empty<string>());
            foreach (var route in proc.TaxiRoutes ?? new List<TaxiRoute>())
            {
                words.AddRange(route.Via ?? new List<string>());
                if (route.HoldingPoint is { } h) words.Add(h);
            }
            foreach (var h in proc.HoldingPoints ?? new List<HoldingPoint>()) words.Add(h.Id);
            foreach (var p in proc.Parking ?? new List<ParkingPosition>()) words.Add(p.Id);
        }
        // The ground model's own chart: its taxiways, runway edges excluded.
        if (f.Model?.Ground?.Chart is { } gc)
            foreach (var e in gc.Edges)
                if (e.Taxiway is { } tw && !e.OnRunway) words.Add(tw);
        // Values are trimmed and upper-cased before the pattern test, so duplicates differing only
        // in case or padding collapse to one.
        return words.Select(i => i.Trim().ToUpperInvariant()).Where(i => ChartIdRx.IsMatch(i)).Distinct(StringComparer.Ordinal).ToList();
    }
}
