using System.Text.RegularExpressions;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Drives the AI side of a simulated flight — the ATC units and solo-circuit pilots of an AI or
/// solo room.
/// </summary>
public sealed partial class AiController
{
    /// <summary>The places worth naming when reading a chart points list back — every reporting
    /// point and transit the sim has, and the aerodromes. Cached; rebuilt when the aerodrome load,
    /// procedures cache or reporting-point index changes size (<c>___ai_chartPlaces</c>).</summary>
    private List<PositionPlace> ChartPlaces()
    {
        var rps = _aerodromes.AllReportingPoints.ToList();
        var aeros = _aerodromes.All;
        var procs = _s.Procedures.All;
        // The cache is keyed only on the three counts, so a change that keeps every count the same
        // reuses the old list.
        if (_chartPlaces is { } cp && cp.Item1 == rps.Count && cp.Item2 == aeros.Count && cp.Item3 == procs.Count)
            return cp.Item4;
        var places = new List<PositionPlace>();
        foreach (var rp in rps)
        {
            // Designated points, helicopter points and holdings are not read back as places.
            if (DesignatorRx.IsMatch(rp.Name) || rp.Kind is "hel" or "holding") continue;
            if (SectorWord.IsMatch(rp.Name) || SectorWord.IsMatch(rp.FullName ?? "")) continue;
            places.Add(new(PositionCheck.Spoken(rp.FullName ?? rp.Name), rp.Lat, rp.Lon, "reporting"));
            // The short name is added as a second place only when its key differs from the full
            // name's key, so no place is listed twice.
            if (rp.FullName != null && PositionCheck.Key(rp.FullName) != PositionCheck.Key(rp.Name))
                places.Add(new(PositionCheck.Spoken(rp.Name), rp.Lat, rp.Lon, "reporting"));
        }
        foreach (var proc in procs.Values)
            foreach (var route in proc.TransitRoutes ?? [])
                foreach (var p in route.Points ?? [])
                {
                    // A point at exactly 0,0 is treated as having no position.
                    if (p.Lat == 0 && p.Lon == 0) continue;
                    if (!DesignatorRx.IsMatch(p.Name))
                        places.Add(new(PositionCheck.Spoken(p.FullName ?? p.Name), p.Lat, p.Lon, "transit"));
                }
        foreach (var ad in aeros)
            if (ad.HasPosition && !ad.IsHeliport)
            {
                // Drops a trailing "Aerodrome", "Airport" or "Airfield", so "Sandy Airport" is
                // placed as "Sandy".
                var nm = Regex.Replace(SpokenAerodrome(ad.Icao), @"\s+(Aerodrome|Airport|Airfield)$", "", RegexOptions.IgnoreCase);
                places.Add(new(nm, ad.Lat, ad.Lon, "aerodrome"));
            }
        _chartPlaces = (rps.Count, aeros.Count, procs.Count, places);
        return places;
    }

    /// <summary>The position check for a flight — the shared chart places plus its own route and
    /// the designated points of the aerodromes it deals with.</summary>
    internal PositionCheck PositionCheckFor(Flight f, UnitAgent? agent = null)
    {
        // Copy the cached list so that adding this flight's route and designated points never
        // changes the shared chart places.
        var places = new List<PositionPlace>(ChartPlaces());
        foreach (var wp in f.Route)
        {
            if (wp.Land || wp.Name.StartsWith("TOD", StringComparison.Ordinal)
                || AutoRouteBuilder.IsCircuitName(wp.Name) || IcaoPrefixRx.IsMatch(wp.Name)) continue;
            places.Add(new(PositionCheck.Spoken(wp.Name), wp.Lat, wp.Lon, "route"));
        }
        // Nulls are dropped and duplicates removed case-insensitively, so each aerodrome's points
        // are added once. Only designated points are added here, because the chart places leave
        // them out.
        foreach (var airport in new[] { agent?.Icao, IcaoOf(f.Departure), IcaoOf(f.Destination) }
                     .Where(i => i != null).Select(i => i!).Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var rp in _aerodromes.ReportingPointsOf(airport))
                if (DesignatorRx.IsMatch(rp.Name)) places.Add(new(rp.Name, rp.Lat, rp.Lon, "reporting"));
        var ac = f.State;
        return new PositionCheck(places, ac?.Latitude, ac?.Longitude);
    }

    /// <summary>For a position-request template: does this one carry the place the position
    /// checks against, and is it present? (<c>___ai_positionSlot</c>).</summary>
    private static (bool Is, string? Present) PositionSlotOf(string templateId, string pilotTemplate, IReadOnlyDictionary<string, string> values)
    {
        if (pilotTemplate.Contains("{position}", StringComparison.Ordinal))
            return (true, values.TryGetValue("position", out var p) ? p : null);
        if (templateId == "FIS.position")
            return (true, values.TryGetValue("point", out var p) ? p : null);
        return (false, null);
    }

    /// <summary>The on-route point the aircraft is at or past, or just short of, for a position
    /// call that came up short of naming one (<c>___ai_routePointPosition</c>).</summary>
    private string? RoutePointPosition(Flight f)
    {
        bool Usable(SimWaypoint w) => !w.Land && !w.TouchGo
            && !w.Name.StartsWith("TOD", StringComparison.Ordinal)
            && !AutoRouteBuilder.IsCircuitName(w.Name) && !IcaoPrefixRx.IsMatch(w.Name)
            && !DesignatorRx.IsMatch(w.Name);
        var ac = f.State;
        if (ac is null) return null;
        var route = f.Route;
        // Clamping keeps ni - 1 and ni in range. A NextIndex past the end searches back from the
        // last waypoint.
        var ni = Math.Clamp(f.NextIndex, 0, route.Count);
        for (var i = ni - 1; i >= 0; i--)
            if (Usable(route[i]))
            {
                if (GeoMath.DistanceNm(ac.Latitude, ac.Longitude, route[i].Lat, route[i].Lon) <= 6)
                    return PositionCheck.Spoken(route[i].Name);
                // Only the nearest usable point behind is tried. If it is over 6 nm away, no
                // earlier point is considered.
                break;
            }
        // Ahead, only the first usable point is tried, and it must be within 3 nm.
        for (var i = ni; i < route.Count; i++)
            if (Usable(route[i]))
                return GeoMath.DistanceNm(ac.Latitude, ac.Longitude, route[i].Lat, route[i].Lon) <= 3
                    ? PositionCheck.Spoken(route[i].Name) : null;
        return null;
    }

    /// <summary>
    /// True only for FIS.position when the aircraft climbs or descends faster than 300 fpm and the
    /// level said is within 300 ft of its present altitude.
    /// </summary>
    private static bool PresentLevelInTransition(Flight f, string template, double saidFt) =>
        template == "FIS.position" && f.State is { } ac
        && Math.Abs(ac.VerticalSpeedFpm) > 300 && Math.Abs(ac.AltitudeMslFt - saidFt) <= 300;

    /// <summary>A place the controller named, by fix name or call-name spelling, for a Leaving
    /// check (<c>___ai_placeNamed</c>).</summary>
    private (double Lat, double Lon)? PlaceNamed(Flight f, string name, string? icao)
    {
        // The lookup scoped to the aerodrome is tried first, then any aerodrome.
        var rp = _aerodromes.FindReportingPoint(name, icao) ?? _aerodromes.FindReportingPoint(name);
        if (rp is not null) return (rp.Lat, rp.Lon);
        var key = PositionCheck.Key(name);
        foreach (var wp in f.Route)
        {
            if (wp.Land) continue;
            var rname = IcaoPrefixRx.IsMatch(wp.Name) ? wp.Name[5..] : wp.Name;
            if (PositionCheck.Key(rname) == key) return (wp.Lat, wp.Lon);
        }
        foreach (var proc in _s.Procedures.All.Values)
            foreach (var route in proc.TransitRoutes ?? [])
                foreach (var p in route.Points ?? [])
                    if (PositionCheck.Key(p.Name) == key
                        || (p.FullName != null && PositionCheck.Key(p.FullName) == key))
                        return (p.Lat, p.Lon);
        return null;
    }

    /// <summary>When the last carrier on the aircraft's frequency ended, if it was this aircraft's
    /// and has already ended (<c>___ai_speechEndOf</c>).</summary>
    internal DateTime? SpeechEndOf(Flight f, DateTime now)
    {
        // A COM1 frequency of zero or less is passed as null.
        var cap = _s.LastCarrierEnd?.Invoke(Room.Id, f.Com1Mhz > 0 ? f.Com1Mhz : null);
        return cap is not null && cap.FlightId == f.Id && cap.EndUtc <= now ? cap.EndUtc : null;
    }

    /// <summary>Is a transcript of the pilot's call still on its way? — the pilot is transmitting,
    /// or the aircraft's speech ended within the listening window and no hear has landed since
    /// (<c>___ai_transcriptInFlight</c>).</summary>
    internal bool TranscriptInFlight(Flight f, DateTime now)
    {
        if (_s.PilotTransmitting?.Invoke(f) == true) return true;
        if (Ears && SpeechEndOf(f, now) is { } e && now - e < TranscriptInFlightMax)
        {
            var h = HeardUtc(f.Id);
            // A hear stamped exactly at the speech end counts as landed. Only one before it leaves
            // the transcript pending.
            return h is null || h.Value < e;
        }
        return false;
    }

    /// <summary>
    /// The decision must be the life's latest one and must have been made strictly after the speech
    /// ended.
    /// </summary>
    private static bool DecidedAfter(RadioLife life, Decision? d, DateTime? speechEnd) =>
        d is not null && speechEnd is { } e && ReferenceEquals(d, life.LastDecision)
        && life.LastDecisionUtc is { } u && u > e;

    /// <summary>A call that is only the aircraft's callsign and the frequency it holds, with
    /// nothing else beyond filler (<c>___ai_isFrequencyOnly</c>).</summary>
    private bool IsFrequencyOnly(NormalizedCall call, Flight f)
    {
        if (call.Frequency is null) return false;
        // A call with no heard callsign is allowed, but a heard one must match the flight's.
        if (call.Callsign is not null && Normalizer.Plain(call.Callsign) != Normalizer.Plain(f.Callsign ?? "")) return false;
        var spare = false;
        for (var i = 0; i < call.Tokens.Count; i++)
        {
            var t = call.Tokens[i];
            if (i == call.CallsignIndex || _grader.Normalizer.IsFiller(t) || FrequencyOnlyWords.Contains(t)) continue;
            // Only the first token that parses to the call's frequency is allowed. A second one
            // falls through and fails the call unless the next check lets it pass.
            if (!spare && Normalizer.FrequencyOf(t) == call.Frequency) { spare = true; continue; }
            // Short tokens (up to four characters) within two places after the callsign pass when
            // the plain callsign contains them, so a callsign split over several tokens still
            // counts.
            if (call.CallsignIndex >= 0 && i > call.CallsignIndex && i <= call.CallsignIndex + 2 && t.Length <= 4
                && Normalizer.Plain(f.Callsign ?? "").Contains(t, StringComparison.Ordinal)) continue;
            return false;
        }
        return spare;
    }

    /// <summary>The frequency the controller last handed this aircraft within the last three
    /// minutes, with the unit that said it and that unit's latest decision
    /// (<c>___ai_handedFrequency</c>).</summary>
    private (string Mhz, string Unit, Decision? Prior)? HandedFrequency(RadioLife life, DateTime now)
    {
        RadioExchange? hit = null;
        lock (life.Exchanges)
            for (var i = life.Exchanges.Count - 1; i >= 0; i--)
            {
                var x = life.Exchanges[i];
                // The scan runs newest first, so the first exchange older than three minutes ends
                // the search.
                if (now - x.Utc > TimeSpan.FromMinutes(3)) break;
                if (x.Who == "ATC" && FreqInText.IsMatch(x.Text)) { hit = x; break; }
            }
        if (hit is null) return null;
        // The frequency to read back is the last one the controller gave in that call: a call can
        // name more than one, and the first is often the one already given.
        var m = FreqInText.Matches(hit.Text).Select(m => Normalizer.FrequencyOf(m.Groups[1].Value)).LastOrDefault(x => x is not null);
        if (m is null) return null;
        // Preference order is the last decision, then the late readback, then the last substantive
        // one, taking the first from the same unit.
        var prior = new[] { life.LastDecision, life.LateReadback, life.LastSubstantive }
            .FirstOrDefault(d => d is not null && d.Unit.Equals(hit.Unit, StringComparison.OrdinalIgnoreCase));
        return (m, hit.Unit, prior);
    }

    /// <summary>Is this call only a readability report — "loud and clear", "reading you five"
    /// (<c>___ai_isReadabilityReply</c>)?</summary>
    public bool IsReadabilityReply(NormalizedCall call)
    {
        var unitSet = call.Unit is null ? new HashSet<string>()
            : _grader.Normalizer.Tokenize(call.Unit).ToHashSet();
        var words = call.Tokens
            .Where((t, i) => (i != call.CallsignIndex && !unitSet.Contains(t)
                && !_grader.Normalizer.IsFiller(t)) || t is "you" or "and").ToList();
        // An empty remainder or more than seven words is not a readability report.
        if (words.Count is 0 or > 7) return false;
        if (!words.All(w => ReadabilityWords.Contains(w)
            || w is "1" or "2" or "3" or "4" or "5" or "55")) return false;
        var longForm = Normalizer.IndexOfSequence(words, ["loud", "and", "clear"]) >= 0
            || Normalizer.IndexOfSequence(words, ["loud", "clear"]) >= 0;
        // The short form needs both a number and a reading word. For example, "reading you five"
        // has "five" and "reading".
        var shortForm = words.Any(w => w is "55" or "five" or "four" or "three" or "two" or "one"
            or "1" or "2" or "3" or "4" or "5")
            && words.Any(w => w is "radio" or "readability" or "reading" or "read" or "by" or "you");
        return longForm || shortForm;
    }

    /// <summary>Is this call a radio check request, with at most one word beyond the callsign,
    /// the unit, the check words and frequencies (<c>___ai_isRadioCheckRequest</c>)?</summary>
    public bool IsRadioCheckRequest(NormalizedCall call)
    {
        if (!RadioCheckRx.IsMatch(call.Text) || call.Callsign is null) return false;
        var unitSet = call.Unit is null ? new HashSet<string>()
            : _grader.Normalizer.Tokenize(call.Unit).ToHashSet();
        // At most one word may remain after removing the callsign, the unit, filler, the check
        // words and frequencies.
        return call.Tokens.Where((t, i) => i != call.CallsignIndex && !unitSet.Contains(t)
            && !_grader.Normalizer.IsFiller(t) && t is not ("radio" or "check" or "how" or "do" or "read" or "frequency")
            && Normalizer.FrequencyOf(t) is null).Count() <= 1;
    }

    /// <summary>States in which the unit is waiting on the aircraft's next call
    /// (<c>___ai_awaitsPilotsCall</c>).</summary>
    private static bool AwaitsPilotsCall(RadioLife life) => life.State is
        RadioState.TaxiRequest or RadioState.FisInitial or RadioState.CrossingCall
        or RadioState.FisChange or RadioState.ArrivalCall or RadioState.AfisArrival;

    /// <summary>An early but unambiguous "holding short" call (<c>___ai_looseHoldShort</c>).</summary>
    private bool LooseHoldShort(Flight f, RadioLife life, NormalizedCall call)
    {
        if (!call.Tokens.Contains("holding")) return false;
        var hs = HoldShortOf(f, life);
        if (hs is null) return false;
        if (!new[] { call.RunwayRoles?.Select(r => r.Item2) ?? [], new[] { call.Runway ?? "" } }
                .SelectMany(r => r).Where(r => r.Length > 0)
                .Any(r => SameRunwayAs(r, hs.Runway))) return false;
        // With no named holding point, a matching runway is enough.
        return string.IsNullOrEmpty(hs.At)
            || call.Taxiways.Concat(call.Points).Append(call.HoldingPoint ?? "")
                .Any(x => x.Equals(hs.At, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>"the aircraft type, the squawk and QNH" from the failed essentials — a say-list,
    /// never the internal problem phrase (<c>___ai_sayItems</c>).</summary>
    public static string? SayItems(CallGrade g)
    {
        var items = new List<string>();
        void add(string s) { if (!items.Contains(s)) items.Add(s); }
        // Atis problems are included even when not blocking.
        foreach (var p in g.Problems.Where(p => p.Blocking || p.Role == "atis"))
            switch (p.Role)
            {
                case "type": add("aircraft type"); break;
                case "qnh": add("QNH"); break;
                case "runway": add("runway"); break;
                case "squawk": add("squawk"); break;
                case "frequency": add("frequency"); break;
                case "level": add(p.Item.Contains("flight level", StringComparison.OrdinalIgnoreCase) ? "level" : "altitude"); break;
                case "holdingPoint": add("position"); break;
                case "atis": if (p.Heard is null) add("information"); break;
            }
        // Returns null unless some blocking problem other than "words" exists, so non-blocking
        // atis problems alone never produce a say-list.
        if (items.Count == 0 || !g.Problems.Any(p => p.Blocking && p.Role != "words")) return null;
        // For example, ["aircraft type", "squawk", "QNH"] gives "aircraft type, squawk and QNH".
        return items.Count == 1 ? items[0]
            : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1];
    }

    /// <summary>Which aerodrome's reporting-point set a point comes from — the first set that
    /// lists it (<c>___atc_positionPoint</c>'s <c>$ownerOf</c>).</summary>
    private string? OwnerOf(ReportingPoint p)
    {
        // Built once and never rebuilt. A point listed by several sets belongs to the first set in
        // enumeration order.
        _pointOwner ??= _aerodromes.ReportingPointSets
            .SelectMany(kv => (kv.Value.Points ?? []).Select(pt => (Point: pt, Icao: kv.Key)))
            .GroupBy(x => x.Point).ToDictionary(g => g.Key, g => g.First().Icao);
        return _pointOwner.TryGetValue(p, out var icao) ? icao : null;
    }

    /// <summary>Is a chart place a point this unit's position check counts? — a point with no
    /// owner or in its own airspace, or another's point that is neither a short designator nor a
    /// sector name (<c>___atc_positionPoint</c>).</summary>
    private bool PositionPoint(ReportingPoint p, IReadOnlyCollection<string> own)
    {
        var owner = OwnerOf(p);
        if (owner is null || own.Contains(owner, StringComparer.OrdinalIgnoreCase)) return true;
        // Another unit's point named by one or two letters and an optional digit is not counted.
        if (Regex.IsMatch(p.Name, @"^[A-Z]{1,2}\d?$")) return false;
        return !SectorWord.IsMatch(p.Name) && !SectorWord.IsMatch(p.FullName ?? "");
    }

    /// <summary>Note the route points named in a call before any route, via, towards, direction or
    /// estimating word, keyed by waypoint name (<c>___ai_notePointsNamed</c>).</summary>
    private void NotePointsNamed(Flight f, RadioLife life, NormalizedCall call, DateTime now)
    {
        if (call.Callsign is null) return;
        // When no stop word is present, the default tuple gives index 0, and a stop word that is
        // the first token also gives 0. Both cases search the whole call.
        var stop = call.Tokens.Select((t, i) => (t, i))
            .FirstOrDefault(x => x.t is "route" or "via" or "towards" or "direction" or "estimating").i;
        var limit = stop > 0 ? stop : call.Tokens.Count;
        var hay = call.Tokens.Take(limit).ToList();
        foreach (var wp in f.Route)
        {
            var name = IcaoPrefixRx.IsMatch(wp.Name) ? wp.Name[5..] : wp.Name;
            if (name.Length < 2 || wp.Land || wp.TouchGo) continue;
            var nt = _grader.Normalizer.Tokenize(name);
            if (nt.Count == 0) continue;
            // The time is stored under the full waypoint name, prefix included.
            if (Normalizer.IndexOfSequence(hay, nt) >= 0) life.Watch.Named[wp.Name] = now;
        }
    }

    /// <summary>Key terms for a flight — its route's fixes, by their chart names
    /// (<c>___ai_routeKeyterms</c>).</summary>
    internal IEnumerable<(string Term, double W)> RouteKeyterms(Flight f)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var wp in f.Route)
        {
            if (wp.Land || wp.TouchGo || wp.Name.StartsWith("TOD", StringComparison.Ordinal)
                || wp.Name.StartsWith("GA ", StringComparison.Ordinal) || AutoRouteBuilder.IsCircuitName(wp.Name)) continue;
            // Drops a leading four-uppercase-letter word, so "ABCD Mill" becomes "Mill".
            var name = wp.Name.Contains(' ') && wp.Name.Split(' ')[0].Length == 4
                && wp.Name.Split(' ')[0].All(char.IsUpper) ? wp.Name.Split(' ', 2)[1] : wp.Name;
            name = name.Trim();
            if (name.Length == 0 || Regex.IsMatch(name, @"^\d")) continue;
            // Short designators such as "AB12" stay as written. Other names take their chart
            // spelling, or title case when no reporting point is found.
            var term = Regex.IsMatch(name, @"^[A-Z]{1,2}\d{0,2}$")
                ? name
                : _aerodromes.FindReportingPoint(name) is { } p ? PointName(p) : TitleCase(name);
            // Each term is yielded once, at its first occurrence, with a fixed weight of 0.5.
            if (seen.Add(term)) yield return (term, 0.5);
        }
    }
}
