/*
 * Handles the answers a language model gives for this controller, with the rules path still in
 * place when the model is off. ToDecision turns the model's LlmDecision into a Decision: it trims
 * the action's fields and resolves the contact unit's name, then collects the spoken items it can
 * find into an ordered, de-duplicated list. ModelContext then gathers what the validators check
 * that answer against: the allowed QNH values, unit frequencies, place names, taxi elements,
 * runways and aircraft state. LlmOff reports a brain shutdown once for each new reason, and
 * FreeSquawks lists codes not held by other flights in the room.
 */
using System.Text.RegularExpressions;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;
using Microsoft.Extensions.Logging;
namespace DORMETOR.Core.Ai;
public sealed partial class AiController
{
    void LlmOff(Flight f, RadioLife life, UnitAgent agent, string reason, DateTime now)
    {
        // "no key" is never reported, and a reason is reported only when it differs from the last
        // one reported, so a repeated failure does not flood the log or the radio.
        if (reason == "no key" || _llmOffSaid == reason) return;
        _llmOffSaid = reason;
        Log.Write(Room.Code, "budget", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), note: "brain off: " + reason + ": rules path only");
        _log.LogWarning("AI brain off in room {Room}: {Reason}", Room.Code, reason);
        // A reason starting with "server" is reported under the "server" scope; any other reason
        // is reported under this room's code.
        _s.Brain?.NotifyStop(reason.StartsWith("server", StringComparison.Ordinal) ? "server" : Room.CodeText, reason + ": the rules answer alone");
        // The log and notices above still happen for a unit held by a human, but only an AI-held
        // unit speaks the notice.
        if (IsHuman(agent.Key)) return;
        // The notice is an unsolicited MISC.advancedOff message, queued at normal speed after this
        // flight's usual delay.
        var d = Build(f, life, agent, "MISC.advancedOff", null, "other") with { Unsolicited = true };
        agent.Enqueue(new UnitAgent.Transmission(d, SpokenSpeed.Normal, now + Delay(f), f, 1, now));
    }

    /// <summary>
    /// Turn what the model returned into a Decision for the speech layer.
    /// </summary>
    Decision ToDecision(Flight f, RadioLife life, UnitAgent agent, LlmDecision m, string model)
    {
        var act = m.Action;
        AiContact? contact = null;
        if (act.Contact is { Unit: { Length: > 0 } u})
        {
            var key = u.Trim().ToUpperInvariant();
            // A unit already granted in _agents supplies its name first; otherwise the first room
            // unit whose key matches, ignoring case, supplies it.
            var cs = _agents.TryGetValue(key, out var granted) ? granted.Name : Units().FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase))?.Name;
            // With no name found, NameOf is used when the second part of Regions.Split is
            // non-empty, else the key itself; a missing frequency becomes an empty string.
            contact = new AiContact(key, cs ?? (Regions.Split(key).Item2.Length > 0 ? NameOf(key) : key), (act.Contact.Freq ?? "").Trim());
        }
        AiTaxi? taxi = act.Taxi is { } tx
            ? new AiTaxi((tx.Via ?? []).Select(x => x.Trim()).Where(x => x.Length > 0).ToList(), tx.HoldingPoint?.Trim(), tx.HoldShort?.Trim()) : null;
        string? via = string.IsNullOrWhiteSpace(act.Via) ? null : act.Via.Trim();
        // An empty report list is stored as null, as are a blank via, runway or parking.
        var instruction = new AiAction(act.Kind, via, act.AltFt, act.AltLimit, act.Qnh, act.Squawk, act.Report is { Count: > 0 } r ? r : null, act.ExpectMin, contact,
            string.IsNullOrWhiteSpace(act.Runway) ? null : act.Runway.Trim().ToUpperInvariant(), contact?.Freq, taxi,
            string.IsNullOrWhiteSpace(act.Parking) ? null : act.Parking.Trim()
        );
        // Each PlaceItem call gets items and spoken by ref, so it can add an (Order, Text) pair
        // and can change the spoken text that later calls see.
        var (spoken, items) = (m.Spoken, new List<(int Order, string Text)>());
        if (instruction.Via is { } q) PlaceItem(q, null, ref items, ref spoken);
        if (taxi is not null)
        {
            foreach (var vi in taxi.Via) PlaceItem("taxiway " + vi, vi, ref items, ref spoken);
            // A taxi with no holding point still makes this call, with null text and a null key.
            PlaceItem(taxi.HoldingPoint is null ? null : "holding point " + taxi.HoldingPoint, taxi.HoldingPoint, ref items, ref spoken);
        }
        if (instruction.Runway is { } rwy) PlaceItem("runway " + rwy, null, ref items, ref spoken);
        // At 7500 ft or above the key is "flight level", and the text is a flight level only if
        // the spoken text says one: 8500 gives "flight level 85", else "8500 feet".
        if (instruction.AltFt is double ad)
            PlaceItem(ad >= 7500 && spoken.Contains("flight level", StringComparison.OrdinalIgnoreCase) ? $"flight level {(int)Math.Round(ad / 100)}" : $"{ad:0} feet",
                ad >= 7500 ? "flight level" : $"{ad:0}", ref items, ref spoken);
        if (instruction.Qnh is int qh) PlaceItem($"QNH {qh}", null, ref items, ref spoken);
        // The squawk is padded to four digits, so 123 is placed as "squawk 0123".
        if (instruction.Squawk is int sq) PlaceItem($"squawk {sq:D4}", null, ref items, ref spoken);
        if (contact?.Freq is { Length: > 0 } fr) PlaceItem(fr, null, ref items, ref spoken);
        // The two clearance phrases are placed only when the model's own spoken text contains
        // them, with or without the hyphen in take-off.
        if (Regex.IsMatch(spoken, @"\bcleared for take-?off\b", RegexOptions.IgnoreCase)) PlaceItem("cleared for take-off", null, ref items, ref spoken);
        if (Regex.IsMatch(spoken, @"\bcleared to land\b", RegexOptions.IgnoreCase)) PlaceItem("cleared to land", null, ref items, ref spoken);
        // Items are sorted by their Order, not by the order of the PlaceItem calls above. Repeated
        // texts, such as a taxiway named twice, are kept once.
        var said = items.OrderBy(x => x.Order).Select(x => x.Text).Distinct().ToList();
        // A readback is expected only when at least one item was placed and the kind is none of
        // these six non-instruction kinds.
        var honest = said.Count > 0 && act.Kind != "INFORMATION" && act.Kind != "STANDBY" && act.Kind != "SAY_AGAIN" && act.Kind != "REFUSED" && act.Kind != "EMERGENCY" && act.Kind != "READBACK_CORRECTION";
        // Only a clearance is given this unit's word: anything else settles
        // no clearance for the aircraft.
        var settles = AiAction.ClearanceKinds.Contains(act.Kind) ? (life.ClearanceKey ?? agent.Key) : null;
        // An intent outside the known set becomes "other", blank feedback becomes null, and
        // confidence is clamped, so 1.4 becomes 1.
        return new Decision(LlmDecision.Intents.Contains(m.Intent) ? m.Intent : "other", instruction, spoken, string.IsNullOrWhiteSpace(m.Feedback) ? null : m.Feedback.Trim(),
            "LLM", agent.Key, settles, f.Id, f.Callsign, said, honest, NextState: null,
            Unsolicited: false, Confidence: Math.Clamp(m.Confidence, 0, 1), Source: "llm:" + Brain.AliasOf(model));
    }

    /// Every kind the model may use: the rule's legal kinds plus the model's
    /// own, minus the internal "NONE".
    static HashSet<string> ModelLegalKinds(RadioLife life)
    {
        // Matching ignores case, and the seven model kinds are added on top of the rule's kinds.
        var kinds = new HashSet<string>(life.Rule.LegalKinds, StringComparer.OrdinalIgnoreCase)
            { "EMERGENCY", "SAY_AGAIN", "STANDBY", "INFORMATION", "INSTRUCTION", "READBACK_CORRECTION", "REFUSED" };
        // NONE is removed after the merge, so it is excluded even when the rule lists it.
        kinds.Remove("NONE");
        return kinds;
    }

    /// <summary>
    /// Everything the checks need to validate an answer written by a model.
    /// </summary>
    ValidationContext ModelContext(Flight f, RadioLife life, UnitAgent agent, Decision d)
    {
        var ctx = ContextOf(f, life, agent, d);
        var st = f.State;
        // The set starts with the regional QNH, then adds the card QNH of the unit's, departure
        // and destination aerodromes; equal values collapse into one.
        var allowedQnh = new HashSet<int> { RegionalQnh(f) };
        foreach (var icao in new[] { agent.Icao, IcaoOf(f.Departure), IcaoOf(f.Destination) }.Where(i => i is not null)) allowedQnh.Add(CardOf(icao!).Qnh);
        // Every room unit's frequency, and a handover's own frequency on top.
        var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Later writes win: a granted agent's frequency replaces a room unit's, and the handover
        // frequency replaces both.
        foreach (var u in Units()) if (u.Freq is { Length: > 0 } uf) known[u.Key] = uf;
        foreach (var r in _agents.Values) if (r.Freq is { Length: > 0 } rf) known[r.Key] = rf;
        if (life.Handover is { Freq.Length: > 0 } ho) known[ho.Unit] = ho.Freq;
        var c = ctx with
        {
            LegalKinds = ModelLegalKinds(life), FromModel = true, Role = agent.Role, UnitIcao = agent.Icao, ClearanceKey = d.ClearanceUnit,
            Towns = TownsFor(f, life, agent),
            AllowedQnh = allowedQnh
        };
        // The track has 3 subtracted and is wrapped into 0–359, so a track of 1° gives (−2 % 360 +
        // 360) % 360 = 358.
        return c with
        {
            TrackMagDeg = st is not null ? ((st.TrackDeg - 3) % 360 + 360) % 360 : null,
            AglFt = st?.AltitudeAglFt,
            CurrentAltFt = st?.AltitudeMslFt,
            KnownUnits = known,
            TaxiElements = TaxiElementsOf(agent.Icao ?? (life.OnGround ? IcaoOf(f.Departure) : null)),
            ClearancePoints = d.Action.Kind == "CLEARED" ? ClearancePointsFor(f, life, agent) : null,
            Runways = RunwaysFor(f, agent)
        };
    }

    /// <summary>
    /// Whether the aircraft is holding short of something on the ground;
    /// null when it has no ground model or is in the air.
    /// </summary>
    static bool? HoldShortDue(Flight f)
    {
        // The ground model's answer is null when there is no ground model or the aircraft is
        // airborne.
        var g = f.Model?.Ground;
        if (g is null || g.State == GroundState.Airborne) return null;
        // True only when the aircraft is holding position and has something it is holding short
        // of.
        return g.State == GroundState.HoldPosition && g.HoldingShortOf is not null;
    }

    /// <summary>
    /// The readback items the grade found no problem with, or null when
    /// there is no graded readback.
    /// </summary>
    static IReadOnlyList<string>? RightItems(UtteranceClass c)
    {
        if (c.Readback is not { } r || c.ReadbackGrade is not { } rg) return null;
        // Items are matched by equality, so a readback item equal to any problem's item is left
        // out.
        var wrong = rg.Problems.Select(p => p.Item).ToHashSet();
        return r.Readback.Where(i => !wrong.Contains(i)).ToList();
    }

    /// <summary>The QNH on the given aerodrome's card.</summary>
    public int QnhOf(string icao) => CardOf(icao).Qnh;

    /// <summary>The regional QNH for this flight.</summary>
    public int RegionalQnhOf(Flight f) => RegionalQnh(f);

    /// <summary>
    /// Builds a case-insensitive set of every place name the model may use: names near the
    /// aircraft, names of the unit's, departure and destination aerodromes and their procedures,
    /// the flight's route, and the radio life's points and routes.
    /// </summary>
    private HashSet<string> TownsFor(Flight f, RadioLife life, UnitAgent agent)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (f.State is { } st)
        {
            // Nearby names are looked up only when the flight has a state; the search passes
            // FisSearchNm with a limit of 400 for reporting points and 60 for aerodromes.
            foreach (var (w, _, _) in _aerodromes.NearestReportingPoints(st.Latitude, st.Longitude, FisSearchNm, 400))
            {
                AddAreaName(PointName(w), ref set);
                AddAreaName(w.Name, ref set); AddAreaName(w.FullName, ref set);
            }

            foreach (var (a, _, _) in _aerodromes.Nearest(st.Latitude, st.Longitude, FisSearchNm, 60))
            {
                AddAreaName(SpokenAerodrome(a.Icao), ref set);
                AddAreaName(a.Name, ref set); AddAreaName(a.Icao, ref set);
            }
        }

        // Distinct keeps an aerodrome that is both the unit's and, say, the departure from being
        // walked twice.
        foreach (var icao in new[] { agent.Icao, IcaoOf(f.Departure), IcaoOf(f.Destination) }.Where(i => i is not null).Distinct())
        {
            AddAreaName(SpokenAerodrome(icao!), ref set);
            foreach (var w in _aerodromes.ReportingPointsOf(icao!))
            {
                AddAreaName(PointName(w), ref set);
                AddAreaName(w.Name, ref set); AddAreaName(w.FullName, ref set);
            }
            if (_s.Procedures.For(icao!) is { } pr)
            {
                foreach (var r in (pr.Departures?.Values.SelectMany(x => x) ?? Enumerable.Empty<PublishedRoute>())
                              .Concat(pr.Arrivals?.Values.SelectMany(x => x) ?? Enumerable.Empty<PublishedRoute>()))
                {
                    AddAreaName(r.Name, ref set);
                    foreach (var id in r.Points ?? []) AddAreaName(id, ref set);
                }
                // Each crossing transit is added by its name, as "TRANSIT " plus the name, and by
                // every entry in its list.
                foreach (var (name, lst) in pr.Crossing?.Transits ?? [])
                {
                    AddAreaName(name, ref set); AddAreaName("TRANSIT " + name, ref set);
                    foreach (var x in lst) AddAreaName(x, ref set);
                }
                // Each published transit route and every point along it.
                foreach (var tr in pr.TransitRoutes ?? [])
                {
                    AddAreaName(tr.Id, ref set); AddAreaName(tr.Name, ref set);
                    AddAreaName("TRANSIT " + tr.Id, ref set); AddAreaName("transit route", ref set);
                    foreach (var p in tr.Points ?? []) { AddAreaName(p.Name, ref set); AddAreaName(p.FullName, ref set); AddAreaName(TransitName(p), ref set); }
                }
                // First-call wordings and the aerodrome's AFIS sectors.
                foreach (var v in pr.FirstCall?.Values ?? Enumerable.Empty<string>()) AddAreaName(v, ref set);
                foreach (var sc in pr.AfisSectors ?? []) { AddAreaName(sc.Name, ref set); AddAreaName(sc.Spoken, ref set); }
            }
        }

        foreach (var w in f.Route)
        {
            AddAreaName(w.Name, ref set);
            // The last word of a waypoint name is added too, so "A B" also adds "B".
            AddAreaName(w.Name.Split(' ').Last(), ref set);
        }

        foreach (var n in life.InboundPoints) AddAreaName(n, ref set);
        AddAreaName(life.ReportPoint, ref set); AddAreaName(life.ExitPoint, ref set);
        AddAreaName(life.DepartureRoute, ref set); AddAreaName(life.ArrivalRoute, ref set);
        return set;
    }

    /// <summary>
    /// Every surface element this aerodrome's procedures name: taxiways,
    /// holding points, runways, parking, taxi routes and vacate points.
    /// Null where the aerodrome has no procedures.
    /// </summary>
    HashSet<string>? TaxiElementsOf(string? icao)
    {
        // A null ICAO or an aerodrome without procedures gives null rather than an empty set.
        var pr = icao is null ? null : _s.Procedures.For(icao);
        if (pr is null) return null;
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var k in pr.Taxiways?.Keys ?? Enumerable.Empty<string>()) AddAreaName(k, ref set);
        foreach (var hp in pr.HoldingPoints ?? []) AddAreaName(hp.Id, ref set);
        // Each runway is added bare and as "runway " plus its designator.
        foreach (var rw in pr.Runways ?? []) { AddAreaName(rw, ref set); AddAreaName("runway " + rw, ref set); }
        foreach (var pp in pr.Parking ?? []) { AddAreaName(pp.Id, ref set); AddAreaName(pp.Spoken, ref set); }
        foreach (var tr in pr.TaxiRoutes ?? [])
        {
            foreach (var t in tr.Via ?? []) AddAreaName(t, ref set);
            AddAreaName(tr.HoldingPoint, ref set); AddAreaName(tr.HoldShort, ref set);
        }
        foreach (var v in pr.Vacate?.Values ?? Enumerable.Empty<string>()) AddAreaName(v, ref set);
        foreach (var lst in pr.VacateCandidates?.Values ?? Enumerable.Empty<List<string>>()) foreach (var v in lst) AddAreaName(v, ref set);
        // This name is added for every aerodrome that has procedures.
        AddAreaName("the GA apron", ref set);
        return set;
    }

    /// Squawks the room has not handed out: each active aerodrome's crossing
    /// squawk first, then assignable octal codes from the spec's ALPS range
    /// (3400 to 3477 without one), until there are two more than
    /// <paramref name="n"/>.
    List<int> FreeSquawks(Flight f, int n = 4)
    {
        var spec = _s.Procedures.Fis?.Squawks;
        // This flight's own squawk is not counted as taken, so it can be offered to it again.
        var taken = _fm.FlightsIn(Room.Id).Where(o => o.Id != f.Id).Select(o => o.AssignedSquawk).OfType<int>().ToHashSet();
        var free = new List<int>();
        // Crossing squawks of the active aerodromes come first, each once and only when no other
        // flight holds it.
        foreach (var icao in ActiveAerodromes())
            if (_s.Procedures.For(icao)?.Crossing?.Squawk is { } x && !taken.Contains(x) && !free.Contains(x)) free.Add(x);
        // The ALPS range is used only when it has at least two entries; otherwise 3400 to 3477.
        var (lo, hi) = spec?.Ranges is { } rg && rg.TryGetValue("ALPS", out var alps) && alps.Count >= 2 ? (alps[0], alps[1]) : (3400, 3477);
        // The loop stops once the list holds n + 2 codes, 6 for the default n of 4; crossing
        // squawks count toward that, and if they alone exceed n + 2 none are added here.
        for (var c = lo; c <= hi && free.Count < n + 2; c++)
        if ((spec?.IsAssignable(c) ?? c % 100 != 0) && !taken.Contains(c) && $"{c:D4}".All(ch => ch <= '7')) free.Add(c);
        return free;
    }

}
