using System.Text.RegularExpressions;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Sources;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    private Decision Effect(Decision d, Action effect)
    {
        _effects.AddOrUpdate(d, effect);
        return d;
    }

    private void RunEffect(Flight f, Decision d)
    {
        if (d is null || !_effects.TryGetValue(d, out var effect))
            return;
        _effects.Remove(d);
        try { effect(); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "AI ground effect failed for {Callsign}", f.Callsign);
        }
        var g = f.Model?.Ground;
        Log.Write(Room.Code, "ground", f.Id, f.Callsign, d.Unit,
            LifeOf(f.Id) is { } life ? RadioLife.Name(life.State) : null, d.Template,
            note: "effect applied" + (g is null ? "" : $": {g.Text()}"
                + (g.RunwayHint is null ? "" : $" ({g.RunwayHint})")));
    }

    /// <summary>
    /// Taxi clearance on request: the runway is the flight's departure runway (taken from
    /// the ground model when not yet set) or the card's. The ground controller's plan is
    /// used when there is one; otherwise the chart's stand route and holding point. The
    /// clearance carries the route so the flight model walks it and stops where told.
    /// </summary>
    private Decision TaxiClearance(Flight f, RadioLife life, UnitAgent agent)
    {
        var icao = IcaoOf(f.Departure);
        var g = f.Model?.Ground;
        if (g?.Departure is { } dep)
            life.DepartureRunway ??= dep.Runway;
        var card = CardOf(icao, life.DepartureRunway);
        var rwy = life.DepartureRunway ?? card.Runway;
        if (rwy != null && g?.Departure is { } gd && !gd.Runway.Equals(rwy, StringComparison.OrdinalIgnoreCase))
            _s.Ground?.UseRunway(f, rwy);
        if (rwy != null && _s.Ground?.Plan(f, rwy) is { } plan)
        {
            var holdAt = plan.CrossRunway != null ? plan.CrossAt ?? plan.CrossTaxiway : null;
            var taxi = Build(f, life, agent, "GND.taxi",
                new()
                {
                    ["qnh"] = card.Qnh.ToString(), ["rwy"] = rwy, ["hp"] = plan.HoldingPoint,
                    ["taxiway"] = plan.Via.Count > 0 ? SpokenVia(plan.Via) : null,
                    ["crossRwy"] = plan.CrossRunway, ["holdAt"] = holdAt
                },
                "request", card.Qnh, null, rwy, null, null, null, null, null, null, null, null, "~");
            life.CrossRunway = plan.CrossRunway;
            life.CrossAt = holdAt;
            return Effect(taxi, () => _s.Ground?.Taxi(f, plan.Via, plan.HoldingPoint, plan.CrossRunway));
        }
        var proc = icao is null ? null : _s.Procedures.For(icao);
        var route = StandRoute(f, proc, rwy);
        var hp = route?.HoldingPoint
                 ?? proc?.HoldingPoints?.FirstOrDefault(h => rwy != null && h.Serves(rwy))?.Id;
        var d = Build(f, life, agent, "GND.taxi",
            new()
            {
                ["qnh"] = card.Qnh.ToString(), ["rwy"] = rwy, ["hp"] = hp,
                ["taxiway"] = route?.Via is { Count: > 0 } via ? SpokenVia(via) : null,
                ["crossRwy"] = route?.HoldShort
            },
            "request", card.Qnh, null, rwy, null, null, null, null, null, null, null, null, "~");
        life.CrossRunway = route?.HoldShort?.Split('/')[0];
        life.CrossAt = null;
        if (route != null && hp != null)
            return Effect(d, () => _s.Ground?.Taxi(f, route.Via ?? [], hp, route.HoldShort));
        return d;
    }

    /// <summary>
    /// A departure holding at the holding point of another runway than the one in use:
    /// the runway in use is taken, the aircraft is told which holding point it stands at
    /// and is cleared to the right one.
    /// </summary>
    private Decision WrongHoldingPoint(Flight f, RadioLife life, UnitAgent agent, string rwy, CardValues c)
    {
        var g = f.Model?.Ground;
        if (g is null || g.AfterLanding || g.Departure is null
            || g.State != GroundState.Holding || g.HoldingPointId is null)
            return null;
        var right = g.WrongHoldingPointFor(rwy);
        if (right is null)
            return null;
        _s.Ground?.UseRunway(f, rwy);
        var plan = _s.Ground?.Plan(f, rwy);
        var hp = plan?.HoldingPoint
                 ?? g.Departure.Procedures.HoldingPoints?.FirstOrDefault(h => h.Serves(rwy))?.Id;
        var d = Build(f, life, agent, "TWR.departure.wrongHoldingPoint",
            new()
            {
                ["wrongHp"] = g.HoldingPointId, ["wrongRwy"] = right,
                ["rwy"] = rwy, ["hp"] = hp, ["taxiway"] = plan?.Via is { Count: > 0 } via ? SpokenVia(via) : null,
                ["crossRwy"] = plan?.CrossRunway
            },
            "wrong_place", null, null, rwy, null, null, null, null, null, null, null,
            $"holding point {g.HoldingPointId} is the holding point of runway {right}; runway in use {rwy}: taxi to holding point {hp} [N.5]",
            "~");
        Log.Write(Room.Code, "ground", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State),
            note: $"ready at {g.HoldingPointId} (runway {right}), runway in use {rwy}: to {hp}");
        return plan is null ? d : Effect(d, () => _s.Ground?.Taxi(f, plan.Via, plan.HoldingPoint, plan.CrossRunway));
    }

    /// <summary>
    /// The stand route to the runway: from the departure's parking position when ground
    /// has one, otherwise the first of the aerodrome's routes to that runway.
    /// </summary>
    private static TaxiRoute StandRoute(Flight f, AerodromeProcedures proc, string rwy)
    {
        if (proc is null || rwy is null) return null;
        var src = f.Model?.Ground?.Departure;
        return src != null
            ? proc.TaxiRoutesFrom(src.Parking.Id, rwy).FirstOrDefault()
            : proc.TaxiRoutes?.FirstOrDefault(r => r.Runway == rwy);
    }

    /// <summary>Via list as one speakable filler: "A, B and C".</summary>
    private static string SpokenVia(IReadOnlyList<string> via) =>
        via.Count > 1 ? string.Join(", ", via.Take(via.Count - 1)) + " and " + via[^1]
                      : string.Concat(via);

    /// <summary>Everything GroundRules.Check needs about the flight and its aerodrome as it stands now.</summary>
    private GroundRuleContext GroundContext(Flight f, RadioLife life, GroundModel g)
    {
        var icao = g.Current?.Icao ?? IcaoOf(g.AfterLanding ? f.Destination : f.Departure);
        var unitAtHa = g.AfterLanding ? GroundUnitAt(icao) : DepartureGroundUnit(icao, life);
        var role = RoleAt(icao);
        var kind = g.Limit()?.Kind;
        var aheadHolding = kind == "holdShort" ? g.Limit()?.Runway : null;
        var loc = g.HoldingPointId
                  ?? (g.AfterLanding || g.Current?.Runway is not { } curRwy ? null : _s.Ground?.Plan(f, curRwy)?.HoldingPoint);
        return new GroundRuleContext(
            GroundRole: unitAtHa is null ? role : Regions.Split(unitAtHa).Item1,
            TowerRole: role,
            HoldingPoint: loc,
            Runway: g.Current?.Runway,
            CrossRunway: g.HoldingShortOf ?? aheadHolding,
            PathCrosses: aheadHolding != null,
            At: g.HoldShortAt ?? g.Limit()?.Name,
            Parking: g.AfterLanding ? (g.WantedParking ?? g.ParkingTarget ?? g.Arrival?.Parking.Id)
                                          : g.Departure?.Parking.Id,
            Cleared: g.HasClearance
                && g.ClearanceKind is "taxi" or "taxiIn",
            TakeOffCleared: g.TakeOffCleared,
            Stands: null);
    }

    /// <summary>
    /// A ground request from a flight on the ground at a towered aerodrome: classified,
    /// checked against where the aircraft is and which unit was called, and answered with a
    /// refusal, a request to say the position again, a redirect, or the clearance itself.
    /// </summary>
    private Decision GroundDecision(Flight f, RadioLife life, UnitAgent agent, string text, DateTime now)
    {
        var g = f.Model?.Ground;
        if (g is null || !g.OnGroundPhase || agent.Role is "FIS" or "ALPS" or "ATIS" or "AFIS"
            or "INFO" or "AD")
            return null;
        var icao = g.Current?.Icao ?? IcaoOf(g.AfterLanding ? f.Destination : f.Departure);
        if (RoleAt(icao) != "TWR")
            return null;
        GroundRequest? r;
        if (!g.AfterLanding && life.State == RadioState.Taxiing && g.HasClearance
            && TaxiingRx.IsMatch(text))
        {
            r = GroundRules.Classify(text);
            if (r is null)
                return Build(f, life, agent, "GND.taxi.position", null, "position_report");
        }
        r = g.AfterLanding ? GroundRules.ClassifyAfterLanding(text) : GroundRules.Classify(text);
        if (r is null or GroundRequest.None)
            return null;
        if (r == GroundRequest.HoldingShortReport)
        {
            var hs = HoldShortReport(f, life, agent, _grader.Normalizer.Normalize(text, ContextFor(f, agent)));
            if (hs != null) { Log.Write(Room.Code, "ground", f.Id, f.Callsign, agent.Key,
                RadioLife.Name(life.State), text: text, note: $"holding short report: {hs.Verdict}"); hs.Then?.Invoke(); return hs.Decision; }
        }
        var place = GroundRules.PlaceOf(g);
        var ctx = GroundContext(f, life, g);
        var v = GroundRules.Check(place, r.Value, agent.Role, ctx);
        var icao2 = g.Current?.Icao ?? IcaoOf(f.Departure);
        Log.Write(Room.Code, "ground", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), text: text,
            note: $"{GroundRules.Name(r.Value)} at {place}: {v.Kind}{(v.Reason == null ? "" : " (" + v.Reason + ")")}");
        switch (v.Kind)
        {
            case GroundVerdictKind.Negative:
                return Build(f, life, agent, "GND.negative", new() { ["reason"] = v.Reason },
                    "wrong_place", feedback: $"not possible here ({PlaceText(place)}): {v.Reason} [N.5]");
            case GroundVerdictKind.SayAgainPosition:
                return Build(f, life, agent, "GND.sayagain.position", null,
                    "wrong_place", feedback: "your call does not match where the aircraft is (" + PlaceText(place)
                        + (g.NodeName == null ? "" : " at " + g.NodeName) + ") [N.5]");
            case GroundVerdictKind.Contact:
            {
                var contact = ContactOf(v.ContactRole + "|" + icao2);
                if (place == GroundPlace.HoldingPoint && v.ContactRole == RoleAt(icao2))
                {
                    life.TowerHandoverSaid = true;
                    return Build(f, life, agent, "GND.taxi.tower", null, "wrong_unit",
                        contact: contact) with { NextState = RadioLife.Name(RadioState.HoldingPoint) };
                }
                return Build(f, life, agent, "MISC.wrongUnit", null, "wrong_unit",
                    feedback: $"{agent.Name} is not in charge of that here: contact {contact.Name} {contact.Freq}",
                    contact: contact);
            }
            default:
                switch (r.Value)
                {
                    case GroundRequest.Taxi when place == GroundPlace.Stand:
                        if (life.State != RadioState.TaxiRequest) Move(f, life, RadioState.TaxiRequest, now, "taxi request");
                        return TaxiClearance(f, life, agent);
                    case GroundRequest.HoldingShortReport or GroundRequest.Crossing when place is
                        GroundPlace.HoldShort or GroundPlace.Vacated or GroundPlace.TaxiingIn:
                    {
                        var cr = g.HoldingShortOf ?? ctx.CrossRunway;
                        var plan = g.AfterLanding ? null : _s.Ground?.Plan(f, g.Departure?.Runway ?? "");
                        var d = Build(f, life, agent, "GND.cross",
                            new()
                            {
                                ["crossRwy"] = cr, ["holdAt"] = g.HoldShortAt,
                                ["hp"] = g.AfterLanding ? null : g.HoldingPointId,
                                ["rwy"] = g.AfterLanding ? null : g.Departure?.Runway,
                                ["parking"] = g.AfterLanding ? g.ParkingTarget : null,
                                ["taxiway2"] = plan?.ViaAfterCross is { Count: > 0 } x
                                                 ? string.Join(", ", x) : null,
                                ["onward"] = g.AfterLanding ? null : Onward(plan?.ViaAfterCross, g.HoldingPointId, g.Departure?.Runway)
                            },
                            "request", null, null, cr, null, null, null, null, null, null, null, null, "~");
                        return Effect(d, () => _s.Ground?.Cross(f, cr));
                    }
                    case GroundRequest.Taxi or GroundRequest.RunwayVacated or GroundRequest.TaxiToStand
                        when place == GroundPlace.Vacated:
                        return ArrivalTaxi(f, life, agent, text, now);
                    case GroundRequest.ReadyForDeparture or GroundRequest.TakeOff
                        when place is GroundPlace.HoldingPoint or GroundPlace.LinedUp:
                        if (life.State != RadioState.HoldingPoint) Move(f, life, RadioState.HoldingPoint, now, "ready at the holding point");
                        return null;
                    default:
                        return null;
                }
        }
    }

    /// <summary>
    /// Taxi-in after the runway is vacated: to the stand the request names, otherwise the
    /// one ground assigns for the arrival, a GA stand of the chart or the GA apron. The
    /// chart route and any runway to hold short of are shown and remembered, and the taxi
    /// is applied once the answer is delivered.
    /// </summary>
    private Decision ArrivalTaxi(Flight f, RadioLife life, UnitAgent agent, string text, DateTime now)
    {
        if (life.State != RadioState.Vacate)
            Move(f, life, RadioState.Vacate, now, "runway vacated");
        var icao = IcaoOf(f.Destination);
        var proc = icao is null ? null : _s.Procedures.For(icao);
        var (route, arrRwy) = _s.Ground?.Arrival(f) ?? (null, null);
        var parking = StandNamed(text, proc) ?? arrRwy
                      ?? proc?.Parking?.FirstOrDefault(p => p.Kind is null or "GA")?.Id
                      ?? "the GA apron";
        var plan = _s.Ground?.ArrivalPlan(f, parking);
        var holdAt = plan?.CrossRunway is not null ? plan.CrossAt ?? plan.CrossTaxiway : null;
        var d = Build(f, life, agent, "GND.taxi.parking",
            new()
            {
                ["parking"] = parking, ["taxiway"] = route,
                ["taxiIn"] = plan?.Via is { Count: > 0 } via ? SpokenVia(via) : null,
                ["crossRwy"] = plan?.CrossRunway, ["holdAt"] = holdAt
            },
            "request", null, null, null, null, null, null, null, null, null, null,
            StandNamed(text, proc) == null
                     && !Regex.IsMatch(text, @"\b(stand|parking)\b", RegexOptions.IgnoreCase)
                ? $"no stand requested: Ground assigned {parking} (say \"request taxi to {parking}\")"
                : null,
            "~");
        life.CrossRunway = plan?.CrossRunway;
        life.CrossAt = holdAt;
        if (plan != null)
            _s.Ground?.ShowPlan(f, plan);
        var gsArr = f.Model?.Ground;
        if (gsArr != null && gsArr.OnGroundPhase)
            d = d with { NextState = "stay" };
        Log.Write(Room.Code, "ground", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State),
            note: $"taxi to {parking}" + (plan is null ? " (no chart route)"
                : " via " + string.Join(" ", plan.Via)
                  + (plan.CrossRunway is null ? "" : ", hold short of runway " + plan.CrossRunway
                                                     + " at " + holdAt)));
        return Effect(d, () => _s.Ground?.TaxiTo(f, parking));
    }

    /// <summary>The parking position the request names, when the request names one, by its
    /// id or its spoken name; the longest matching name wins.</summary>
    private static string StandNamed(string text, AerodromeProcedures proc)
    {
        string found = null;
        var best = 0;
        foreach (var p in proc?.Parking ?? [])
            foreach (var name in new[] { p.Id, p.Spoken }.Where(n => !string.IsNullOrWhiteSpace(n)))
                if (name.Length > best && NamesPoint(text, name))
                { found = p.Id; best = name.Length; }
        return found;
    }

    private static string PlaceText(GroundPlace p) => p switch
    {
        GroundPlace.Stand => "at the stand",
        GroundPlace.Taxiing => "taxiing",
        GroundPlace.HoldShort => "holding short of a runway",
        GroundPlace.Intermediate => "stopped on a taxiway",
        GroundPlace.HoldingPoint => "at the holding point",
        GroundPlace.LinedUp => "on the runway",
        GroundPlace.Runway => "on the runway after landing",
        GroundPlace.Vacated => "off the runway",
        GroundPlace.TaxiingIn => "taxiing to the stand",
        _ => "airborne",
    };

    /// <summary>
    /// The unit holding the flight, when the pilot called another unit on a different
    /// frequency; none for emergency traffic, a blind unit, a unit of the same aerodrome,
    /// or ALPS while the flight is with FIS.
    /// </summary>
    private AiContact WrongService(RadioLife life, UnitAgent com1, string text)
    {
        if (life.UnitKey is not { } held || com1.Blind || life.Emergency is not null
            || text is not null && IsEmergencyText(text))
            return null;
        if (com1.Key.Equals(held, StringComparison.OrdinalIgnoreCase)
            || SameAerodromeUnit(com1.Key, held))
            return null;
        if (com1.Role == "ALPS" && life.WithFis) return null;
        var units = ContactOf(held);
        return SameFrequency(units.Freq, com1.Freq) ? null : units;
    }

    private static bool SameFrequency(string a, string b) =>
        double.TryParse(a, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var x)
        && double.TryParse(b, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var y)
        && Math.Abs(x - y) < 0.006;

    /// <summary>
    /// Redirect: the called unit names the unit responsible and the frequency to use;
    /// the answer is queued, shown as feedback and recorded for the debrief.
    /// </summary>
    private Decision Redirect(Flight f, RadioLife life, UnitAgent com1, AiContact right, DateTime now)
    {
        const string rule = "E-C8";
        var text = $"{com1.Name} is not responsible for you now: contact {right.Name} {right.Freq} [{rule}]";
        var d = Build(f, life, com1, "MISC.wrongUnit",
            new() { ["nextUnit"] = right.Name, ["nextFreq"] = right.Freq }, "wrong_unit",
            contact: right, feedback: text);
        Queue(f, life, com1, d, now, 0);
        SetFeedback(life, text, now);
        RecordDebrief(f, life, "event", $"called {com1.Name} instead of {right.Name}", text,
            ["E-C8"], "MISC.wrongUnit", com1.Key);
        Log.Write(Room.Code, "wrongunit", f.Id, f.Callsign, com1.Key,
            RadioLife.Name(life.State), note: $"responsible: {right.Unit}");
        return d;
    }

    /// <summary>Whether the aircraft has reached the point where it holds short of a runway.</summary>
    private bool CrossingReportDue(Flight f, RadioLife life) =>
        HoldShortOf(f, life) is { Reached: true };

    /// <summary>
    /// The unit a taxiing or holding departure is handed over to from the given unit, as
    /// the departure aerodrome's procedures name it; none when there is no such other unit.
    /// </summary>
    private AiContact GroundHandoverFor(Flight f, RadioLife life, string unitKey)
    {
        if (unitKey is null || life.State is not (RadioState.Taxiing or RadioState.HoldingPoint))
            return null;
        var icao = IcaoOf(f.Departure);
        if (icao is null || _s.Procedures.For(icao) is not { } proc) return null;
        var (role, _) = Regions.Split(unitKey);
        var target = proc.HandoverTarget(role, HoldShortOf(f, life) != null);
        if (target is null
            || target.Equals(role, StringComparison.OrdinalIgnoreCase)
            || proc.Unit(target) is null) return null;
        return ContactOf(target + "|" + icao);
    }

    /// <summary>The onward taxi instruction after a crossing, ending at the holding point.</summary>
    private static string Onward(IReadOnlyList<string> after, string hp, string rwy)
    {
        if (hp is null) return null;
        var go = "to holding point " + hp + (rwy is null ? "" : " runway " + rwy);
        after = after?.Where(t => !t.Equals(hp, StringComparison.OrdinalIgnoreCase)).ToList();
        return after is { Count: > 0 } ? "taxi via taxiway " + SpokenVia(after) + " " + go : "taxi " + go;
    }

    /// <summary>Whether the call says the aircraft is holding short.</summary>
    private static bool SaysHoldShort(NormalizedCall call) =>
        call.HoldingShort || Normalizer.IndexOfSequence(call.Tokens, ["hold", "short"]) >= 0;
}
