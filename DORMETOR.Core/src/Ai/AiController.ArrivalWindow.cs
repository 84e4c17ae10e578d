using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Model;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Ai;

/// <summary>
/// The radio driver: turns flight state (and the player's words) into AI agent transmissions through the
/// shared <see cref="Radio"/>. Sim-agnostic, one instance per <see cref="Room"/>.
/// <para>
/// An automatic call goes out only when something is about to happen: a unit able to control/inform
/// someone is touched (the <b>nearest ahead</b> one, so an Establishment does not barge in over a Frankfurt TMA
/// or an arrival consulting the ATIS), a crossing clearance is about to lapse
/// (the hard maximum <i>and</i> the lead time the clearance was given on), the arrival turns onto a STAR, or
/// the sequence slows the descent by <b>speed</b> (waiting-at has been retired from the published flow).
/// Everything else is left to TWR: aerodrome airspace is CTR (TWR's canvas) with TMA
/// above, so an arrival touches the arrival unit only once it is beyond TWR / above the CTR. Each position is
/// called up once per touch (<c>Touched</c>), and a crossing departure is re-called only when its clearance
/// lapses. Answers arrive on the shared <c>FlightHost</c> after the operator's response time.
/// </para>
/// </summary>
public sealed partial class AiController
{
    /// <summary>
    /// A cover call renders the cover's own key (<c>EGCH</c>), a human's shift renders the staffing key
    /// (<c>EGCH DEL</c>), and a frequency-pool member renders its own frequency. The tower report must say
    /// which delivery wording fits, so it compares the key itself rather than the member that went on air.
    /// </summary>
    private static bool DepartureCoverKey(RadioLife life, string key) =>
        key is not null && life.DepartureTmaCover is { } cover
        && cover.Equals(key, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The unit a fighter's airframe answers to, or null when the flight dropped anywhere real.
    /// <para>
    /// Its own unit when the set still sits on it: a human's shift is its own unit with no frequency
    /// of its own, and a cover call floats on the node's COM1. A pilot left on the default open COM1
    /// that nobody instructed is advance briefing, not a complaint. Left on someone else's COM1, the
    /// frequency answers instead: a tower that knows it sent the flight there is not suspicious
    /// and before the pilot tunes in nothing has been delivered (v0.8.8).
    /// </para>
    /// </summary>
    private (UnitAgent Agent, string Outcome)? BustCaller(Flight f, string agentKey)
    {
        var agent = Agent(agentKey);
        var onAir = AgentOnCom1(f);
        // No unit owns COM1. A set tuned to a frequency above zero hears nobody and gets no call.
        // An untuned set is answered by this flight's own unit.
        if (onAir is null) return f.Com1Mhz > 0 ? null : (agent, "WATCH.bust");
        // Same key, same aerodrome or the same non-blank frequency all mean the own unit is on
        // air, so it answers directly rather than by relay.
        if (onAir.Key.Equals(agent.Key, StringComparison.OrdinalIgnoreCase)
            || SameAerodromeUnit(onAir.Key, agent.Key)
            || (!string.IsNullOrWhiteSpace(onAir.Freq) && onAir.Freq == agent.Freq))
            return (agent, "WATCH.bust");
        // A stale answer is not a driver: nobody on air, a human, or ground holding this aerodrome in
        // any role. On an active aerodrome a cover owns the tower even while the named aircraft still
        // shows someone else's transmission, and the human says the same words.
        var silent = onAir.Blind || IsHuman(onAir.Key) || (UnitResolver.IsGroundKey(onAir.Key)
            && onAir.Role is not ("AFIS" or "INFO"));
        // Otherwise the unit on COM1 answers with the relay wording, unless it is blind, a human,
        // or a ground key outside an AFIS/INFO role.
        return silent ? null : (onAir, "WATCH.bust.relay");
    }

    /// <summary>
    /// An unsolicited call the pilot cannot hear: the set is tuned to another unit, neither this one nor
    /// a unit of the same aerodrome, and not to this unit's frequency.
    /// </summary>
    private bool NotHeardOnBoard(Flight f, UnitAgent agent, Decision d)
    {
        // Only unsolicited calls can go unheard; an answer to the pilot always reaches the set.
        if (!d.Unsolicited) return false;
        var onAir = AgentOnCom1(f);
        // An unknown COM1 unit counts as heard, so the call is not suppressed.
        if (onAir is null) return false;
        if (onAir.Key.Equals(agent.Key, StringComparison.OrdinalIgnoreCase)
            || SameAerodromeUnit(onAir.Key, agent.Key)) return false;
        // A unit on air with no frequency never matches, so the call counts as unheard.
        return string.IsNullOrWhiteSpace(onAir.Freq) || onAir.Freq != agent.Freq;
    }

    /// <summary>True when the crossing contact is this unit, by key or by its frequency.</summary>
    private static bool SameStation(UnitAgent agent, AiContact xing) =>
        xing.Unit.Equals(agent.Key, StringComparison.OrdinalIgnoreCase)
        || (!string.IsNullOrWhiteSpace(agent.Freq) && xing.Freq == agent.Freq);

    /// <summary>
    /// A pilot moving on left the controlled service, and the Information now owns the strip: it
    /// clears the route at a safe level and keeps the flight (rulebook §7.3). This is deliberately
    /// not the move-on descriptor, that one says the unit I talked to is no longer in charge, which
    /// is a lie here: the unit handed the flight over and keeps the ATC board answering for it.
    /// </summary>
    private Decision InformationClears(Flight f, RadioLife life, UnitAgent agent)
    {
        // Without a crossing key, the phrase uses the TMA wording.
        var volume = life.CrossingKey is { } key ? Regions.Split(key).Unit : "TMA";
        var lvl = f.State?.AltitudeMslFt ?? 0;
        // The pending request, report point, exit point and transit are dropped, so no later call
        // asks for or reports a crossing the Information has already cleared.
        life.CrossingRequested = false;
        life.ReportPoint = null;
        life.ExitPoint = null;
        life.Transit = null;
        // Marks both CTR and TMA of the crossing aerodrome as warned, so its unit does not call
        // over the clearance just given.
        if (life.CrossingKey is { } warned) WarnAerodrome(life, Regions.Split(warned).Airport);
        Log.Write(Room.Code, "crossing", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State),
            note: $"{life.CrossingKey}: the Information is the crossing unit: it clears and keeps the flight (rulebook §7.3)");
        // The level is rounded to the nearest 100 ft: 4 549 ft gives 4 500, 4 551 gives 4 600. A
        // flight with no state is cleared at 0.
        return Build(f, life, agent, "FIS.tma.cleared", new() { ["volume"] = VolumeWord(volume), ["level"] = LevelText(lvl) },
            "request", null, null, null, null, null, null, Math.Round(lvl / 100d) * 100, "maintain", null, null, null,
            life.CrossingKey, null);
    }

    /// <summary>
    /// A departure whose TMA opens over its own aerodrome gets the CTR as well: the volume the pilot
    /// first touched belongs to exactly one Information, and Frankfurt's own Information — not Arrival Approach
    /// — is the unit that hands a CTR clearance. One request, one instruction, one readback.
    /// </summary>
    private void PreferTowerForAerodrome(Flight f, RadioLife life, string fisKey, AirspaceHit ahead)
    {
        var (volume, icao) = Regions.Split(ahead.UnitKey);
        // Only a TMA of a four-letter aerodrome qualifies, and only while the pending crossing is
        // held by this Information's station.
        if (volume != "TMA" || icao.Length != 4 || life.CrossingAgent is not { } crossing
            || !SameStation(Agent(fisKey), ContactOf(crossing))) return;
        var control = $"CTR|{icao}";
        // The path must cross that aerodrome's CTR at the current altitude; otherwise the TMA
        // request stands.
        if (!CrossedVolumes(f, icao, f.State?.AltitudeMslFt).Contains(control, StringComparer.OrdinalIgnoreCase)) return;
        var controlAgent = CrossingUnitFor(f, control, null);
        life.CrossingKey = control;
        life.CrossingAgent = controlAgent;
        life.Transit = null;
        // When the CTR yields no exit point, the previous one is kept.
        life.ExitPoint = ExitPointOf(f, control, icao) ?? life.ExitPoint;
        Log.Write(Room.Code, "crossing", f.Id, f.Callsign, fisKey, RadioLife.Name(life.State),
            note: $"{ahead.UnitKey} ahead, the path meets {control} too: one request to {Agent(controlAgent).Name} (the Information is the TMA's unit)");
    }

    /// <summary>True when the Information already asked for this crossing volume itself: its
    /// Decision told the pilot to stand by, and the clearance is on its way whether the player speaks or not.</summary>
    private bool InformationClearsHere(RadioLife life, UnitAgent agent) =>
        life.State is RadioState.Warning
        or RadioState.CrossingCall && life.CrossingAgent is { } c && SameStation(agent, ContactOf(c));

    /// <summary>
    /// A clearance out of the Information names the aerodrome, and naming it stops the aerodrome
    /// call: the Information already told the pilot which volume belongs here, so the unit might
    /// call. Marks the Information volume and every same-aerodrome volume the way a call
    /// marks its own, and so lets the unit call again once the moment passes.
    /// </summary>
    private static void WarnAerodrome(RadioLife life, string unit)
    {
        // Keys that are not four-letter aerodrome codes mark nothing.
        if (unit.Length != 4) return;
        foreach (var key in new[] { $"CTR|{unit}", $"TMA|{unit}" }) life.Warned.Add(key);
    }

    /// <summary>
    /// The CTR and TMA are one aerodrome's volumes, so either owns its clearance, but a Decision may only speak for the
    /// volume is actually flying in: sequence, recognition and the relay marker all gate on the fighter's
    /// current volume, never on a sibling. When the flight lands the Information's Decision after moving on, it is
    /// about the unit it talked to, not the next unit's crossing (v0.8.8, a TWR sequence answered as the Centre).
    /// </summary>
    private void ForgetAerodromeSiblings(Flight f, RadioLife life)
    {
        // With no recorded volume, nothing is cleared.
        if (!_warnedVolume.TryGetValue(f.Id, out var inside)) return;
        var icao = Regions.Split(inside).Airport;
        if (icao.Length != 4) return;
        foreach (var sibling in new[] { $"CTR|{icao}", $"TMA|{icao}" })
            if (!sibling.Equals(inside, StringComparison.OrdinalIgnoreCase)) life.Warned.Remove(sibling);
    }

    /// <summary>Within a waypoint (1 nm) or due ahead of it, never behind or way off it.</summary>
    private static bool Ahead(Flight f, double lat, double lon)
    {
        // A fix within 1 nm of any waypoint already passed (before NextIndex) is never ahead, even
        // while the aircraft is still close to it. This runs before the distance tests.
        if (f.Route.Take(f.NextIndex).Any(w => GeoMath.DistanceNm(w.Lat, w.Lon, lat, lon) <= 1d)) return false;
        var state = f.State;
        if (state is null) return true;
        var d = GeoMath.DistanceNm(state.Latitude, state.Longitude, lat, lon);
        // Within 1.5 nm the fix counts as ahead whatever the bearing, so a fix being overflown is
        // not dropped.
        if (d <= 1.5) return true;
        // Addressed as a fix ahead, flown only overhead: the standard reply when one is unmoved
        // would otherwise walk along this aircraft's own leg (v0.8.8, seen in live operation).
        // DistanceNm above is great-circle distance to a point and already clears zero along the
        // leg, so the fix is ahead-lateral behind the aircraft along its own track.
        var along = d * Math.Cos(GeoMath.DeltaDeg(state.TrackDeg, GeoMath.BearingDeg(state.Latitude, state.Longitude, lat, lon)) * Math.PI / 180d);
        // Beyond 5 nm a fix always counts as ahead. Closer in, it is rejected only when it lies
        // more than 1 nm behind along the track. Example: 4 nm away on a bearing 180° off the
        // track gives along = 4 × cos 180° = −4, so it is behind. The same fix 90° off gives along
        // ≈ 0 and stays ahead.
        return !(d <= 5d && along < -1d);
    }

    /// <summary>
    /// The reporting point to hold where the leg crosses the controlled volume: the published point on the
    /// fighter's own remaining route, nearest the actual entry. Held and re-asked, so holding the hard maximum
    /// a little early is the safe side of the safe/punctual trade.
    /// </summary>
    private ReportingPoint? ExitPointOnTheWay(
        Flight f, IReadOnlyList<ReportingPoint> candidates, (double Lat, double Lon) exit)
    {
        if (candidates.Count == 0) return null;
        // Landing waypoints and names starting with "TOD" (case-sensitive) are never treated as
        // points a hold can be named on.
        var ahead = f.Route.Skip(f.NextIndex).Where(w => !w.Land && !w.Name.StartsWith("TOD", StringComparison.Ordinal)).ToList();
        // The point the plan flies up to first is the hold: naming a later one across a turn would be
        // pattern work the release form does not ask for.
        var due = candidates.Where(p => ahead.Any(w => w.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)
            || w.Name.EndsWith(" " + p.Name, StringComparison.OrdinalIgnoreCase)
            || GeoMath.DistanceNm(w.Lat, w.Lon, p.Lat, p.Lon) <= 1d))
            .OrderBy(p => GeoMath.DistanceNm(p.Lat, p.Lon, exit.Lat, exit.Lon)).FirstOrDefault();
        if (due is not null) return due;
        // The published entry ring is a traverse, not an end point: national IFR entries run from an
        // ESTARN-style approach vertex onto the boundary with the station in the middle, and a reporting
        // point ON that traverse was never ahead of anyone. Reject a hold the aircraft already crossed and
        // take the fix it is still flying to, else it files entry = exit, a zero-length crossing, and the
        // pilot asks the station to clear a hold it never held.
        var path = f.PathAhead();
        // The line starts at the aircraft's present position, so points are judged against the leg
        // still to fly.
        if (path is not null && path.Count >= 1 && f.State is { } st)
        {
            var line = new List<(double Lat, double Lon)> { (st.Latitude, st.Longitude) };
            line.AddRange(path.Select(p => (p.Lat, p.Lon)));
            // Candidates rank by cross-track distance rounded to the nearest half nm. So 0.1 and
            // 0.2 nm both rank as 0, and the distance to the exit breaks the tie; 0.3 nm ranks as
            // 0.5. A point with no cross-track result ranks as 99 nm, behind every measured one.
            if (line.Count >= 2)
                return candidates.OrderBy(p => Math.Round((CrossTrack(p.Lat, p.Lon, line)?.Nm ?? 99) * 2) / 2)
                    .ThenBy(p => GeoMath.DistanceNm(p.Lat, p.Lon, exit.Lat, exit.Lon)).First();
        }
        // With no path or no state, take the candidate nearest the exit.
        return candidates.OrderBy(p => GeoMath.DistanceNm(p.Lat, p.Lon, exit.Lat, exit.Lon)).First();
    }

    /// <summary>
    /// The fighter's first-choice arrival route, as the pilot's request line carries it:
    /// requesting a route is the declaration. Establishes with NO route: it files the
    /// destination in an AFIS leg without naming a STAR, so the answer ("enter via SKL") is a real
    /// choice a monitoring controller cannot contradict, and FirstCallPoint picks that entry up
    /// instead of the pinned route's first point.
    /// </summary>
    private void NoteRequestedArrival(Flight f, RadioLife life, string text)
    {
        var icao = ArrIcao(f, life);
        if (icao is null || string.IsNullOrWhiteSpace(text)) return;
        var procs = _s.Procedures.For(icao);
        var rwy = life.ArrivalRunway ?? CardOf(icao).Runway;
        var routes = rwy is not null ? procs?.ArrivalsFor(rwy) : null;
        // When there is no runway, or no routes for it, every arrival of the aerodrome across all
        // runways is searched.
        routes = routes?.Count > 0 ? routes : procs?.Arrivals?.Values.SelectMany(x => x).ToList();
        if (routes is not { Count: > 0 }) return;
        // The keyword and "via" must sit in one clause, with no comma or full stop between them.
        // The capture is one word plus an optional second: "entry via the ABC 1A" captures "ABC
        // 1A".
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text,
            @"\b(?:entry|enter|arrival|inbound|join(?:ing)?)\b[^,.]*?\bvia\s+(?:the\s+)?([a-z]+(?:\s+[a-z0-9]+)?)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            var words = m.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The two-word form is tried before the first word alone, so a route named "ABC 1A"
            // wins over one named "ABC".
            foreach (var cand in new[] { string.Join(" ", words), words[0] })
            {
                // A route name wins over a route whose first point carries the word. When several
                // routes start at that point, the first listed is taken.
                var route = routes.FirstOrDefault(x => x.Name.Equals(cand, StringComparison.OrdinalIgnoreCase))
                    ?? routes.FirstOrDefault(x => x.Points is { Count: > 0 }
                           && x.Points[0].Equals(cand, StringComparison.OrdinalIgnoreCase));
                if (route is not null)
                {
                    // Stored as "ICAO|route", the form RequestedArrivalOf splits on the first '|'.
                    life.RequestedArrivalRoute = $"{icao}|{route.Name}";
                    if (!string.Equals(life.ArrivalRoute, route.Name, StringComparison.OrdinalIgnoreCase))
                        Log.Write(Room.Code, "arrival", f.Id, f.Callsign, null, RadioLife.Name(life.State), note:
                            $"the pilot asks for {route.Name} (was {life.ArrivalRoute ?? "none"})");
                    // Whatever the pilot declared, the arrival flies it.
                    life.ArrivalRoute = route.Name;
                    // The first match in the text wins; later mentions are ignored.
                    return;
                }
            }
        }
    }

    /// <summary>
    /// "Cleared to enter ... via X" changes the charted arrival: the answer to a descent request is the
    /// route decision itself, and the arrival follows the named route from there. The spoken part must be the
    /// entry clearance — a level band can still name "an approach route", which is not a route change. An
    /// inbound whose requested route the answer did not grant keeps the route the pilot declared.
    /// </summary>
    private void AdoptClearedArrival(Flight f, RadioLife life, Decision d)
    {
        // Acts only in an arrival state and only when the spoken text carries "cleared to enter".
        if (life.State is not (RadioState.ArrivalCall or RadioState.AfisArrival)
            || !System.Text.RegularExpressions.Regex.IsMatch(d.Spoken, @"\bcleared to enter\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return;
        var dest = ArrIcao(f, life);
        // The fallback capture takes letters only, so "via ABC1A" yields "ABC". The structured Via
        // always takes precedence.
        var via = System.Text.RegularExpressions.Regex.Match(d.Spoken, @"\bvia\s+([A-Za-z]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // The structured descriptor names the route exactly: the free-text regex fails the moment a
        // station phrases the entry any other way, and every answer below relayed an entry nobody cleared.
        var name = d.Action.Via ?? (via.Success ? via.Groups[1].Value : null);
        if (dest is null || name is null) return;
        var procs = _s.Procedures.For(dest);
        var rwy = life.ArrivalRunway ?? CardOf(dest).Runway;
        var routes = rwy is not null ? procs?.ArrivalsFor(rwy) : null;
        routes = routes?.Count > 0 ? routes : procs?.Arrivals?.Values.SelectMany(x => x).ToList();
        var route = routes?.FirstOrDefault(x => x.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
        // When the route is already the one flown, nothing is logged and the inbound points and
        // index are kept.
        if (route is null || string.Equals(life.ArrivalRoute, route.Name, StringComparison.OrdinalIgnoreCase)) return;
        Log.Write(Room.Code, "arrival", f.Id, f.Callsign, d.Unit, RadioLife.Name(life.State),
            note: $"cleared via {route.Name} (was {life.ArrivalRoute ?? "none"}): the arrival follows it");
        life.RequestedArrivalRoute = dest + "|" + route.Name;
        life.ArrivalRoute = route.Name;
        // The inbound list is rebuilt from the granted route and restarts at its first point. A
        // point not found as a reporting point at the destination keeps its raw name.
        life.InboundPoints.Clear();
        life.InboundIndex = 0;
        if (route.Points is { Count: > 0 } pts)
            life.InboundPoints.AddRange(pts.Select(p => _aerodromes.FindReportingPoint(p, new[] { dest }) is { } rp ? PointName(rp) : p));
    }

    /// <summary>
    /// The arrival this flight declared (reporting the STAR is a charted-route request like
    /// any other, the answer is the routing a monitor can hear back and act on), matched against the
    /// routes the arrival is currently being asked about. Null when the pilot named no route at this aerodrome.
    /// </summary>
    private PublishedRoute? RequestedArrivalOf(Flight f, string icao, IReadOnlyList<PublishedRoute> routes)
    {
        if (LifeOf(f.Id)?.RequestedArrivalRoute is not { } token) return null;
        // A token without '|', or one for another aerodrome, gives null, so a route requested
        // elsewhere is never matched here.
        var cut = token.IndexOf('|');
        if (cut < 0 || !token[..cut].Equals(icao, StringComparison.OrdinalIgnoreCase)) return null;
        var name = token[(cut + 1)..];
        return routes.FirstOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The route the arrival is flying, for the state labels.</summary>
    public string? ArrivalRouteNameOf(Flight f, string icao, string runway)
    {
        lock (_gate) return ArrivalRouteOf(f, icao, runway)?.Name;
    }

    /// <summary>
    /// The minutes-out the arrival's clock starts at two notches out. One setting for the fallback here, the
    /// sim timeline and the Options screen, so they cannot disagree. Resolution order: the aerodrome file,
    /// then this aerodrome's runway (timeline and catalogue), then the generic setting. The value is the notch-0
    /// window plus the configured lead, so whatever window an aerodrome carries the descent already
    /// begun still gets its slot earlier, and the clock still reaches the setting itself at the first line.
    /// </summary>
    public Quantity ArrivalWindowFor(string icao) => TunableSettings.ArrivalWindow(_fm.Tunables, icao);

    /// <summary>
    /// Only alert-severity hits of type CTR, TMA or FIZ count.
    /// </summary>
    private static bool IsControlledVolume(AirspaceHit h) =>
        h.Severity == "alert" && h.Type is "CTR" or "TMA" or "FIZ";

    /// <summary>
    /// Time and distance to the nearest of the aerodrome's arrival volumes ahead: zero when the flight is
    /// already inside one, otherwise the nearest one on the situation ahead or, with none there, within the
    /// arrival window along the path. Null when none lies ahead.
    /// </summary>
    public (double EtaSec, double DistM)? ArrivalAhead(Flight f, string icao)
    {
        var claimed = f.Situation.Inside.Any(h => IsArrivalVolume(h, icao));
        // Already inside an arrival volume gives zero time and distance, not null.
        if (claimed) return (0, 0);
        var ahead = f.Situation.Ahead;
        var window = ArrivalWindowFor(icao);
        var areas = ahead.Where(h => IsArrivalVolume(h, icao)).ToList();
        // The wider search along the path runs only when the situation ahead shows none and the
        // flight has a state.
        if (areas.Count == 0 && f.State is not null)
            areas.AddRange(_fm.AheadWithin(f, window, 60, 1).Where(h => IsArrivalVolume(h, icao)));
        // The nearest by distance is chosen, not the soonest by ETA.
        var area = areas.OrderBy(h => h.DistanceNm).FirstOrDefault();
        if (area is not null) return (area.EtaSec, area.DistanceNm);
        return default((double EtaSec, double DistM)?);
    }

    /// <summary>Seconds to the arrival volume of <paramref name="icao"/> ahead; null when none lies ahead.</summary>
    public double? ArrivalEtaSec(Flight f, string icao) => ArrivalAhead(f, icao)?.EtaSec;

    /// <summary>True from two notches before the controlled volume ahead: inside it, or in its area. The
    /// arrival from the controlled volume and the arrival from its own area are the same start.</summary>
    public bool InArrivalWindow(Flight f, string icao) =>
        ArrivalAhead(f, icao) is (var s, var d) ? ArrivalWindowFor(icao).Covers(s, d)
            : NearField(icao, (_s.Procedures.For(icao)?.FirstCallNm ?? 8) + 2, f);

    /// <summary>
    /// True when the volume ahead belongs to the destination (or the next touch-and-go aerodrome) and the
    /// first-call window for it has not opened yet, neither at that volume nor for the flight as a whole.
    /// </summary>
    private bool ArrivalTooEarly(Flight f, AirspaceHit h, string dest)
    {
        var icao = Regions.Split(h.UnitKey).Airport;
        // Only the destination or the next touch-and-go aerodrome can be too early; any other
        // volume is never held back.
        if (icao != dest && icao != NextTouchGo(f)) return false;
        // Too early needs both: the window does not cover this volume's ETA and distance, and the
        // flight as a whole is not in its window.
        return !ArrivalWindowFor(icao).Covers(h.EtaSec, h.DistanceNm) && !InArrivalWindow(f, icao);
    }

    /// <summary>
    /// True when an arrival call to the destination's own unit comes before its arrival window opens;
    /// a flight with a first-call point is left to that point.
    /// </summary>
    private bool OutsideArrivalWindow(Flight f, RadioLife life, UnitAgent agent)
    {
        if (life.State is not (RadioState.ArrivalCall or RadioState.AfisArrival)) return false;
        // Only a call from a unit of the arrival aerodrome itself is checked.
        if (ArrIcao(f, life) is not { } icao || !string.Equals(Regions.Split(agent.Key).Airport, icao, StringComparison.OrdinalIgnoreCase)) return false;
        // A first-call point takes over the timing, so the window never holds such a flight back.
        if (FirstCallPoint(f, life, icao) is not null) return false;
        return !InArrivalWindow(f, icao);
    }
}
