using System.Text.RegularExpressions;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;

public sealed partial class AiController
{
    // a crossing asked straight from a tower or approach station instead of through Information:
    // taken up, and debriefed as a minor departure from §7.1
    private bool DirectCrossing(Flight f, RadioLife life, UnitAgent com1, string text, DateTime now)
    {
        if (!IsCrossingRequest(text) || com1.Blind || com1.Role is not ("TWR" or "APP"))
            return false;
        // Relies on the declared order of RadioState: every state from FisInitial through
        // Inside passes, plus FisChange, so reordering the enum changes which states may cross
        // directly.
        if (life.State is not (>= RadioState.FisInitial and <= RadioState.Inside or RadioState.FisChange))
            return false;
        string dest = IcaoOf(f.Destination);
        string? named = life.CrossingAgent;
        // With a usable named crossing, the existing crossing key and points are kept and only the
        // station answering changes.
        if (named == null || !FingerprintNames(named))
        {
            // Volumes he is already inside are not a crossing ahead.
            var inside = f.Situation.Inside.Select(h => h.UnitKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // the nearest alert volume ahead that he is not inside and that is not the destination's own
            var hit = f.Situation.Ahead.Concat(_fm.LookAhead(f, 900, TransitEntryMaxNm).Ahead).Where(h =>
                h.Severity == "alert" && h.Type is "CTR" or "TMA" or "FIZ" && !inside.Contains(h.UnitKey)
                && Regions.Split(h.UnitKey).Item2 != dest).OrderBy(h => h.EtaSec).FirstOrDefault();
            if (hit == null)
                return false;
            life.Warned.Add(hit.UnitKey);
            life.CrossingKey = hit.UnitKey;
            CrossingPoints(f, life, com1.Key, hit);
        }
        life.CrossingAgent = com1.Key;
        life.CrossingRequested = false;
        // Without an Information key the debrief falls back to a generic name.
        string by = life.FisKey is { } ? Agent(life.FisKey).Name : "the Information";
        RecordDebrief(f, life, "event", $"crossing requested directly from {com1.Name}",
            $"by the book, answer {by} first and ask it for the hand-over to {com1.Name} [§7.1] (minor)",
            null, "XING.request", com1.Key);
        Move(f, life, RadioState.CrossingCall, now, $"crossing requested directly from {com1.Name}");
        return true;

        // A named crossing is usable when a crossing volume is set and the unit named is the one
        // called, or of the same aerodrome.
        bool FingerprintNames(string key) => life.CrossingKey != null && SameUnitOrAerodrome(key, com1.Key);
    }

    // a pilot with Information and no crossing arranged yet: take the nearest alert volume ahead
    // (within TransitEntryMaxNm) as the crossing, with the unit that serves it at his level; nothing close, stay.
    private bool CrossingAheadForFis(Flight f, RadioLife life)
    {
        string dest = IcaoOf(f.Destination), dep = IcaoOf(f.Departure);
        var inside = f.Situation.Inside.Select(h => h.UnitKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // not one he is inside, not the destination's own, and not the departure's while still near it
        var hit = f.Situation.Ahead.Concat(_fm.LookAhead(f, 900, TransitEntryMaxNm).Ahead).Where(h =>
            h.Severity == "alert" && h.Type is "CTR" or "TMA" or "FIZ"
            && !inside.Contains(h.UnitKey) && Regions.Split(h.UnitKey).Item2 != dest
            && (Regions.Split(h.UnitKey).Item2 != dep || !NearDeparture(f))).OrderBy(h => h.EtaSec).FirstOrDefault();
        if (hit == null)
            return false;
        // The unit is picked for his level, so it may be the aerodrome's tower or approach rather
        // than the volume's own.
        string com1 = CrossingUnitFor(f, hit.UnitKey, hit.Frequency);
        life.Warned.Add(hit.UnitKey);
        life.CrossingKey = hit.UnitKey;
        life.CrossingAgent = com1;
        CrossingPoints(f, life, com1, hit);
        life.CrossingRequested = false;
        return true;
    }

    // the unit that clears a crossing of a volume at the aircraft's level: an approach unit hands to
    // the tower at or below its crossing threshold, a tower to the approach above it
    private string CrossingUnitFor(Flight f, string airspaceKey, string? frequency)
    {
        string key = AgentKeyOf(airspaceKey, frequency);
        var (role, icao) = Regions.Split(key);
        // Only a four-letter aerodrome part can be looked up; any other key is returned unchanged.
        if (icao.Length != 4)
            return key;
        var chart = _s.Procedures.For(icao)?.Units;
        if (chart is null)
            return key;
        // Prefers the selected altitude, then the actual one; with neither it is 0, so an approach
        // key always goes to the tower when the aerodrome has one.
        double alt = f.AltitudeSelFt ?? f.State?.AltitudeMslFt ?? 0;
        // Inclusive at the threshold: with CrossingAboveFt 2500, 2500 ft goes to the tower and
        // 2501 ft stays with approach.
        if (role == "APP" && chart.TryGetValue("APP", out var app) && app.CrossingAboveFt is { } upThres && alt <= upThres
            && chart.ContainsKey("TWR"))
            return "TWR|" + icao;
        // Needs only an APP entry in the chart, not an APP role of the key itself.
        if (role == "TWR" && chart.TryGetValue("APP", out var appU) && appU.CrossingAboveFt is { } downThres && alt > downThres)
            return "APP|" + icao;
        return key;
    }

    // "cleared to cross": the units of the other volumes on the way that the pilot holds no clearance
    // for (the destination's own volumes aside)
    private IReadOnlyList<AiContact>? UnclearedOnPath(Flight f, UnitAgent agent, Decision d)
    {
        // Null means the line is not a crossing clearance; an empty list means one with nothing
        // left uncleared.
        if (!Regex.IsMatch(d.Spoken, @"\bcleared to cross\b", RegexOptions.IgnoreCase) || d.ClearanceUnit is null)
            return null;
        var units = new List<AiContact>();
        string dest = IcaoOf(f.Destination);
        foreach (var vk in CrossedVolumes(f, null, d.Action.AltFt, d.ClearanceUnit))
        {
            // The clearing unit's own volume and the destination's volumes need no other
            // clearance.
            if (vk.Equals(d.ClearanceUnit, StringComparison.OrdinalIgnoreCase) || Regions.Split(vk).Item2 == dest)
                continue;
            bool crossable;
            // f.Clearances is read under its own lock, the same object other writers are expected
            // to lock.
            lock (f.Clearances)
                crossable = f.Clearances.TryGetValue(vk, out var cl) && cl.Kind is "CLEARED" or "ACK";
            if (crossable)
                continue;
            var (vr, vi) = Regions.Split(vk);
            // a volume of the station's own aerodrome that its crossing line already covers
            if (vi.Equals(agent.Icao, StringComparison.OrdinalIgnoreCase)
                && (d.Template.StartsWith("XING.", StringComparison.Ordinal) || d.Spoken.Contains(VolumeWord(vr), StringComparison.OrdinalIgnoreCase)))
                continue;
            var unit = Agent(CrossingUnitFor(f, vk, null));
            // Several volumes served by one unit give one contact.
            if (!units.Any(x => x.Unit == unit.Key))
                units.Add(new AiContact(unit.Key, unit.Name, unit.Freq ?? ""));
        }
        return units;
    }

    // every controlled volume (CTR/TMA at the level) the path ahead crosses, up to
    // FisSearchNm along it, or until it leaves the volume untilExitOf
    private IReadOnlyList<string> CrossedVolumes(Flight f, string? icao, double? altFt, string? untilExitOf = null)
    {
        var st = f.State;
        var pts = f.PathAhead();
        if (st is null || pts is not { Count: > 0 })
            return [];
        double alt = altFt ?? st.AltitudeMslFt, groundFt = st.AltitudeMslFt - st.AltitudeAglFt;
        var volumes = (_s.Airspaces?.Invoke() ?? []).Where(a => Regions.Split(a.UnitKey).Item1 is "CTR" or "TMA"
            && (icao == null || Regions.Split(a.UnitKey).Item2.Equals(icao, StringComparison.OrdinalIgnoreCase))).ToList();
        var found = new List<string>();
        if (volumes.Count == 0)
            return found;
        var named = new PathPoint(st.Latitude, st.Longitude, st.AltitudeMslFt);
        double acc = 0;
        var until = untilExitOf is null ? null : (_s.Airspaces?.Invoke() ?? []).Where(a => a.UnitKey.Equals(untilExitOf, StringComparison.OrdinalIgnoreCase)).ToList();
        bool inUntil = false, done = false;
        void Observe(double lat, double lon)
        {
            if (until is { Count: > 0 })
            {
                var it = until.FirstOrDefault(v => v.ContainsPoint(lat, lon));
                // Done only after an inside sample is followed by an outside one; if the path
                // never enters untilExitOf, this never stops the search.
                if (inUntil && it is null)
                    done = true;
                inUntil |= it is not null;
            }
            foreach (var vol in volumes)
            {
                if (!vol.ContainsPoint(lat, lon) || found.Contains(vol.UnitKey)
                    || !vol.ContainsAltitude(alt, Math.Max(0, alt - groundFt), st.QnhHpa))
                    continue;
                found.Add(vol.UnitKey);
            }
        }
        // The present position is sampled first, so a volume he is already in is listed and
        // inUntil can start true.
        Observe(named.Lat, named.Lon);
        foreach (var p in pts)
        {
            double dist = GeoMath.DistanceNm(named.Lat, named.Lon, p.Lat, p.Lon);
            // Samples the leg about every half mile so a narrow volume is not stepped over. A 2.2
            // NM leg gives ceil(4.4) = 5 samples 0.44 NM apart, and a zero-length leg still gets
            // one.
            int steps = Math.Max(1, (int)Math.Ceiling(dist / 0.5));
            for (int s = 1; s <= steps && !done; s++)
                Observe(named.Lat + (p.Lat - named.Lat) * s / steps, named.Lon + (p.Lon - named.Lon) * s / steps);
            acc += dist;
            // The leg that carries the sum past FisSearchNm has already been sampled in full, so
            // the search can reach up to one leg beyond the limit.
            if (acc > FisSearchNm || done)
                break;            // only controlled volumes within FIS reach worth asking for
            named = p;
        }
        return found;
    }

    /// <summary>
    /// The spoken name of what a crossing covers: both CTR and TMA when the path crosses both, else
    /// the one crossed, else the generic word for the type.
    /// </summary>
    private string CrossedVolumeWord(Flight f, string? crossingKey, string? type, double? altFt)
    {
        string icao = crossingKey is null ? "" : Regions.Split(crossingKey).Item2;
        if (icao.Length != 4)
            return VolumeWord(type);
        var types = CrossedVolumes(f, icao, altFt).Select(k => Regions.Split(k).Item1).ToHashSet();
        return types.Contains("CTR") && types.Contains("TMA") ? "control zone and TMA"
            : types.Contains("CTR") ? "control zone" : types.Contains("TMA") ? "TMA" : VolumeWord(type);
    }

    // the unit and frequency of the Information service whose volume the (lat, lon) point lies in
    // (radar volumes aside), else the configured west/east split
    // (null = not known: no Information configured, or no unit for the point)
    private (string Key, string Unit, string Freq, int WarnMin)? FisAtPoint(double lat, double lon)
    {
        var fs = _s.Procedures.Fis;
        if (fs is null)
            return null;
        FisUnit? unit = null;
        var hit = (_s.Airspaces?.Invoke() ?? []).FirstOrDefault(a => a.Type == "FIS" && !a.Name.Contains("RADAR", StringComparison.OrdinalIgnoreCase) && a.ContainsPoint(lat, lon));
        if (hit is not null)
        {
            string des = Regions.Split(hit.UnitKey).Item2;
            // Only a designator matching the West or East unit is used; anything else falls
            // through to the configured split.
            unit = new[] { fs.West, fs.East }.FirstOrDefault(x => x?.Designator?.Equals(des, StringComparison.OrdinalIgnoreCase) == true);
        }
        unit ??= fs.FisFor(lat, lon);
        if (unit is null)
            return null;
        bool west = unit == fs.West;
        // Reference equality picks the side; a unit without a designator gets that side's fixed
        // key.
        return ("FIS|" + (unit.Designator ?? (west ? "LSAG" : "LSAZ")), unit.Unit, unit.Freq, unit.WarnMin);
    }

    // an aircraft with Information follows the Information region it is flying in
    private void FollowFisRegion(Flight f, RadioLife life, UnitAgent? com1)
    {
        if (!life.WithFis || life.State == RadioState.TouchGoAway || f.State is null)
            return;
        var here = FisAt(f);
        // A pilot already on an Information frequency that is still here or ahead is measured
        // against the one ahead, so he is not sent back.
        if (com1 is { Role: "FIS" } && !com1.Key.Equals(here.Key, StringComparison.OrdinalIgnoreCase) && IsFisHereOrAhead(f, com1.Key))
            here = FisAhead(f);
        bool onFis = com1 is { Role: "FIS" } && com1.Key.Equals(here.Key, StringComparison.OrdinalIgnoreCase);
        if (life.UnitKey is { } && IsFisHereOrAhead(f, life.UnitKey) && !onFis)
            return;           // still this Information service's own region
        if (!onFis && life.State == RadioState.FisInitial
            && life.HandedFisKey is { } && life.HandedFisKey.Equals(life.UnitKey, StringComparison.OrdinalIgnoreCase))
            return;           // already handed over in this region
        if (life.UnitKey is { } && life.UnitKey.Equals(here.Key, StringComparison.OrdinalIgnoreCase))
            return;
        if (!onFis && life.State is not (RadioState.FisInitial or RadioState.FisChange))
            return;
        Log.Write(Room.Code, "handover", f.Id, f.Callsign, here.Key, RadioLife.Name(life.State),
            note: $"the region's Information: {life.UnitKey} -> {here.Key}");
        // All three keys move together so later calls and clearances go to the new region.
        life.FisKey = life.UnitKey = life.ClearanceKey = here.Key;
    }

    // the names a unit's clearance may use: reporting points, SID/STAR names and fixes, transits and
    // their points, first-call points, sectors, and the aircraft's own route points and position
    private HashSet<string>? ClearancePointsFor(Flight f, RadioLife life, UnitAgent agent)
    {
        string? icao = agent.Icao;
        var proc = icao is null ? null : _s.Procedures.For(icao);
        // Null, not an empty set, when the unit has no aerodrome or no procedures.
        if (icao is null || proc is null)
            return null;
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names with spaces are also stored hyphenated, so "BETA ROMEO" matches "BETA-ROMEO";
        // matching ignores case.
        void Add(string? s) { if (!string.IsNullOrWhiteSpace(s)) set.Add(s); if (s?.Contains(' ') == true) set.Add(s.Replace(' ', '-')); }
        foreach (var p in _aerodromes.ReportingPointsOf(icao))
        {
            Add(PointName(p));
            Add(p.Name);
            Add(p.FullName);
        }
        foreach (var r in (proc.Departures?.Values.SelectMany(x => x) ?? []).Concat(proc.Arrivals?.Values.SelectMany(x => x) ?? []))
        {
            Add(r.Name);                                 // SOFIA5M / ARNA1A
            foreach (var fix in r.Points ?? []) Add(fix);
            foreach (var fix in r.Legs ?? []) Add(fix);  // SIDs/STARs publish named fixes as Legs, not always Points
        }
        foreach (var (name, _) in proc.Crossing?.Transits ?? [])
        {
            Add(name);
            Add("TRANSIT " + name);
            // Crossing is non-null here, because the loop only runs over its Transits.
            foreach (var from in proc.Crossing!.Transits[name])
                Add(from);
        }
        foreach (var t in proc.TransitRoutes ?? [])      // BETA ROMEO etc. + their points
        {
            Add(t.Id); Add(t.Name); Add("TRANSIT " + t.Id);
            Add("transit route"); Add("the transit route");
            foreach (var pt in t.Points ?? [])
            {
                Add(pt.Name); Add(pt.FullName); Add(TransitName(pt));
            }
        }
        foreach (var id in proc.FirstCall?.Keys ?? Enumerable.Empty<string>()) Add(id);
        foreach (var sp in proc.FirstCall?.Values ?? Enumerable.Empty<string>()) Add(sp);
        foreach (var b in proc.AfisSectors ?? [])
        {
            Add(b.Name);
            Add(b.Spoken);               // "arrival sector One One"
        }
        // the aircraft's own route points
        foreach (var fix in life.InboundPoints) Add(fix);
        Add(life.ReportPoint);
        Add(life.ExitPoint);
        Add(life.DepartureRoute);
        Add(life.ArrivalRoute);
        if (life.Transit is { } hub) { Add(TransitName(hub.Entry)); Add(TransitName(hub.Exit)); }
        if (life.CrossingKey is { } ck)
            Add(ExitPointOf(f, ck, icao));   // where the pilot leaves a crossed volume
        Add(PositionOf(f, null));
        return set;
    }

    // the runways of the unit's aerodrome and of the flight's departure and destination
    private HashSet<string>? RunwaysFor(Flight f, UnitAgent agent)
    {
        HashSet<string>? set = null;
        foreach (var icao in new[] { agent.Icao, IcaoOf(f.Departure), IcaoOf(f.Destination) }.Where(i => i != null).Distinct())
        {
            var rwys = _s.Procedures.For(icao!)?.Runways;
            if (rwys is not { Count: > 0 })
                continue;
            set ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rwys)
                set.Add(r.Trim());
        }
        // Null when none of the aerodromes publishes runways.
        return set;
    }

    // a checker problem saying a clearance names points beyond the unit's own
    public static bool IsClearancePointProblem(string problem) =>
        problem.Contains("a clearance names only the unit's own points", StringComparison.Ordinal);

    // a failed utterance on a crossing or arrival call whose clearance's only problems are points
    // beyond the station's own: rule the clearance
    private static bool RulesClearanceInstead(UtteranceClass c, Decision d, IReadOnlyList<string> problems) =>
        d.Action.Kind == "CLEARED" && problems.Count > 0
        && problems.All(IsClearancePointProblem)
        && c.Best is not null && c.Com1 is not null
        && c.Path == UtterancePath.Fail
        && c.Life.State is RadioState.CrossingCall or RadioState.ArrivalCall;

    /// <summary>
    /// Null text is never a say-again.
    /// </summary>
    public static bool IsSayAgainText(string? spoken)
        => spoken != null && SayAgainRx.IsMatch(spoken);

    /// <summary>A decision's spoken line is a say-again: a SAY_AGAIN action, or a generated information/standby line that says "say again".</summary>
    private static bool IsSayAgainDecision(Decision d)
        => !d.Unsolicited && d.Intent != "say_again"
        && (d.Action.Kind == "SAY_AGAIN"
            || (d.Template == "LLM" && d.Action.Kind is "INFORMATION" or "STANDBY"
                && IsSayAgainText(d.Spoken)));

    /// <summary>How many say-agains in a row an aircraft has drawn from this unit since its last understood call — the watchdog (see <see cref="GuardSayAgain"/>).</summary>
    public int SayAgainsInARow(Flight f, string unitKey)
    {
        lock (_gate)
        {
            var life = LifeOf(f.Id);
            // Zero when the aircraft has no life, no streak, or a streak with another station.
            return life is not null && _sayAgainRuns.TryGetValue(life, out var run) && string.Equals(run.Unit, unitKey, StringComparison.OrdinalIgnoreCase) ? run.Count : 0;
        }
    }

    /// <summary>The decision to actually act on: a guard swap replaced its say-again with the expected call; otherwise the decision itself.</summary>
    private Decision? SaidFor(Decision? d) => d is not null && _sayAgainSwap.TryGetValue(d, out var said) ? said : d;

    /// <summary>Say-again watchdog: after two say-agains in a row from one station, the third is replaced by a prompt naming the call the station expects from the pilot next, or by a request for one full call.</summary>
    private Decision? GuardSayAgain(Flight f, RadioLife life, UnitAgent agent, Decision d)
    {
        if (d.Unsolicited || d.Intent == "say_again" || life.Pending is { } p && SameUnitOrAerodrome(p.Unit, agent.Key))
            return d;   // answered a call, or still owes him one on this station: not a loop
        if (d.Spoken.StartsWith("Station calling", StringComparison.OrdinalIgnoreCase))
            return d;   // answered a call from a station he cannot make out — that is not a loop either
        // the streak is kept per aircraft and per station
        var run = _sayAgainRuns.GetValue(life, static _ => new SayAgainRun());
        // Changing station starts a new streak.
        if (!string.Equals(run.Unit, agent.Key, StringComparison.OrdinalIgnoreCase))
        {
            run.Unit = agent.Key;
            run.Count = 0;
        }
        if (!IsSayAgainDecision(d))
        {
            run.Count = 0;       // it understood something this time
            return d;
        }
        // Counts 0 and 1 pass through: the first and second say-agains go out, and the third,
        // seeing 2, is replaced.
        if (run.Count < SayAgainsBeforePrompt)
        {
            run.Count++;
            return d;
        }
        // Reset so the replaced call starts a fresh streak.
        run.Count = 0;
        // the call the station expects from him next; when none is expected, ask for one full call
        string? expected = ExpectedCalls(f, life, agent).FirstOrDefault(e => SameUnitOrAerodrome(e.Item3, agent.Key)
            && (e.Item1 != "GND.taxi.crossing" || CrossingReportDue(f, life))).Item2;
        // Expected calls longer than 220 characters fall back to asking for one full call.
        var use = expected is { Length: > 0 } && expected.Length <= 220
            ? Build(f, life, agent, "MISC.sayagain.prompt", new() { ["call"] = expected.TrimEnd('.') }, "unintelligible",
                kindOverride: "SAY_AGAIN",
                feedback: $"two say-agains in a row: make the standard call, \"{expected}\"")
            : Build(f, life, agent, "MISC.sayagain.full", null, "unintelligible", kindOverride: "SAY_AGAIN",
                feedback: "two say-agains in a row: make one full call: the station, your call sign, position, level and request");
        SetFeedback(life, use.Feedback, Clock.Invoke());
        Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State),
            use.Template, spoken: use.Spoken,
            note: $"say again #3 in a row replaced by the expected call ({d.Template}: \"{d.Spoken}\")");
        // Recorded so SaidFor returns the replacement when the original decision is acted on.
        if (!ReferenceEquals(use, d))
            _sayAgainSwap.AddOrUpdate(d, use);
        return use;
    }

    private static bool SameUnitOrAerodrome(string a, string b)
    {
        if (a.Equals(b, StringComparison.OrdinalIgnoreCase))
            return true;
        string x = Regions.Split(a).Item2, y = Regions.Split(b).Item2;
        // A tower and an approach key of one aerodrome match; an aerodrome part that is not four
        // letters never matches.
        return x.Length == 4 && x.Equals(y, StringComparison.OrdinalIgnoreCase);
    }
}
