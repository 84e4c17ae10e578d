using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;

namespace DORMETOR.Core.Ai;

/// <summary>
/// The dispatcher of one room's AI units: here the trainer's strip buttons, the transit routes
/// across a unit's airspace and the flights' debriefs.
/// </summary>
public sealed partial class AiController
{
    /// <summary>The trainer's typed say, tidied (no "?" or "!", ";" and ":" become commas, one space
    /// between words) and validated once so the strip and the API refuse alike: it must speak, fit
    /// <see cref="TrainerSayMax"/> and carry only radio characters.</summary>
    public static (string? SayText, string? Error) TrainerSayText(string? text)
    {
        // The steps run in this order so that commas are trimmed only after the spaces. For
        // example, "; climb?" becomes ", climb", then " climb", then "climb".
        string said = Regex.Replace(Regex.Replace(Regex.Replace(text ?? "", "[?!]+", ""), "\\s*[;:]+\\s*", ", "), "\\s+", " ")
            .Trim().Trim(',').Trim();
        if (said.Length == 0) return (null, "text required");
        if (said.Length > TrainerSayMax) return (null, $"text longer than {TrainerSayMax} characters");
        var bad = Validator.SpokenChars.Match(said);
        // A say lands in the voice's input, which only carries pronounceable characters.
        if (bad is { Success: true }) return (null, $"character '{bad.Value}' is not radio text (letters, figures, space , . - ' / only)");
        return (said, null);
    }

    /// <summary>Act on a strip button the trainer pressed: accept, say, repeat or note.</summary>
    /// <param name="into">The inbox record to act on (updated in place). Null files a new one.</param>
    public TrainerOutcome Trainer(string kind, Flight? f, string? unitKey, string? text, string? session, CorrectionStore store, Correction? into = null)
    {
        kind = (kind ?? "").Trim().ToLowerInvariant();
        if (!Correction.TrainerKinds.Contains(kind))
            return new TrainerOutcome(400, "kind: accept, say, repeat or note", null, null, null, null, 0);
        // Whitespace-only text counts as none, so a note of spaces is refused.
        text = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        if (kind == "note")
        {
            if (text is null) return new TrainerOutcome(400, "text required", null, null, null, null, 0);
            if (text.Length > TrainerNoteMax)
                return new TrainerOutcome(400, $"text longer than {TrainerNoteMax} characters", null, null, null, null, 0);
        }
        // A say is validated before the flight is looked at, so a refused text is never filed.
        string? sayText = null;
        if (kind == "say")
        {
            var (said, sayError) = TrainerSayText(text);
            if (sayError is not null) return new TrainerOutcome(400, sayError, null, null, null, null, 0);
            sayText = said;
        }
        // Only a note may be filed without a flight.
        if (kind != "note" && f is null)
            return new TrainerOutcome(404, "unknown flight (select the aircraft on the strip)", null, null, null, null, 0);
        // The unit key is uppercased here so lookups under the lock see one spelling.
        lock (_gate) return TrainerLocked(kind, f, unitKey?.Trim().ToUpperInvariant(), text, sayText, session, store, into);
    }

    /// <summary>A spoken trainer line that opens with "say" (but not "say again") is a say of the
    /// rest of the line; any other line is a note. "says", "saying" and the like are not the
    /// command.</summary>
    public static (string Kind, string Text) SpokenTrainerKind(string transcript)
    {
        // "say: climb" gives a say of "climb". "say again", "says hello" and a bare "say" stay
        // notes, because at least one non-space must follow. Singleline lets the rest span line
        // breaks.
        var command = Regex.Match(transcript ?? "", "^\\s*say\\b\\s*[:,.]?\\s*(?!again\\b)(?<rest>\\S.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return command.Success ? ("say", command.Groups["rest"].Value.Trim()) : ("note", transcript);
    }

    private TrainerOutcome TrainerLocked(string kind, Flight? f, string? unitKey, string? text, string? sayText, string? session, CorrectionStore store, Correction? into)
    {
        // Acting on an inbox record updates it in place; otherwise a new one is filed.
        Correction Save(Correction ad)
        {
            if (into is null) return store.Add(ad);
            store.Update(ad);
            return ad;
        }

        var now = Clock();
        if (kind == "note")
        {
            // Acting on an existing record turns it into a note and marks it not acted on.
            var ad = into ?? NewCorrection("note", session, f, unitKey, store, null, text);
            ad.Kind = "note";
            ad.Acted = false;
            // ??= keeps the awaited readback captured when the record was first filed.
            ad.Awaited ??= f is null ? null : LifeOf(f.Id)?.Pending?.Readback.ToList();
            Save(ad);
            Log.Write(Room.Code, "trainer", f?.Id, f?.Callsign, ad.Unit, ad.State, text: text,
                feedback: $"note {ad.Id}");
            return new TrainerOutcome(200, null, ad, null, ad.Unit, ad.UnitName, 0);
        }
        // Non-note kinds reach here only with a flight, because Trainer refuses a missing one
        // first.
        var life = LifeFor(f!);
        var expected = life.Pending;
        UnitAgent? unit;
        switch (kind)
        {
            // The unit of the awaited readback; failing that, the unit on the pilot's COM 1, then
            // the unit the flight was last with.
            case "accept":
                if (expected is null && life.LastHeard is null && life.LastCall is null)
                    return new TrainerOutcome(409, "nothing to accept: no readback awaited and no call from the pilot",
                        null, null, null, null, 0);
                unit = expected is not null
                    ? Agent(expected.Unit)
                    : AgentOnCom1(f!) ?? (life.UnitKey is not null ? Agent(life.UnitKey) : null);
                break;
            // The unit that made the transmission to be repeated.
            case "repeat":
                // This is checked before a record is filed, so a refused repeat leaves nothing
                // behind. The second switch relies on this check again.
                if (RepeatOf(life) is not { } last)
                    return new TrainerOutcome(409, "nothing to repeat: the unit has not spoken to this flight",
                        null, null, null, null, 0);
                unit = Agent(last.Unit);
                break;
            default:
                if (unitKey is { Length: > 0 })
                {
                    // Case is ignored, and both the session's units and the agents already running
                    // count.
                    if (!Units().Select(u => u.Key).Concat(_agents.Keys).Contains(unitKey, StringComparer.OrdinalIgnoreCase))
                        return new TrainerOutcome(400, $"{unitKey} is no unit of this session's AI", null, null, null, null, 0);
                    // An existing agent is taken first, else the one under the key AgentKeyOf
                    // gives.
                    unit = AgentOf(unitKey) ?? Agent(AgentKeyOf(unitKey));
                }
                else
                {
                    // Whoever answers the pilot: the unit on COM 1, then the unit the flight was
                    // last with.
                    unit = AgentOnCom1(f!) ?? (life.UnitKey is not null ? Agent(life.UnitKey) : null);
                }
                if (unit is null)
                    return new TrainerOutcome(409, "no unit on the pilot's frequency: name the unit", null, null, null, null, 0);
                if (unit.Blind)
                    return new TrainerOutcome(409, $"{unit.Name} is a blind frequency: nobody speaks on it", null, null, null, null, 0);
                break;
        }

        // The record is filed under the resolved unit's key, and under the typed key only when no
        // unit was found.
        var d = into ?? NewCorrection(kind, session, f, unit?.Key ?? unitKey, store, null, text);
        d.Kind = kind;
        // An awaited readback already recorded on an inbox record is kept, not overwritten.
        d.Awaited ??= expected?.Readback.ToList();
        d.Acted = true;
        string? spoken = null;
        var queued = new List<string>();
        switch (kind)
        {
            // The trainer accepts the pilot's readback (or, with none awaited, the pilot's last
            // call): the AI's queued answers go and the unit confirms it as correct.
            case "accept":
                // Dropping comes first, so the AI's answer never goes out next to the trainer's.
                queued = DropQueued(f!);
                if (expected is not null)
                    AcceptReadback(f!, life, expected, now, "trainer");
                else
                {
                    // With no readback awaited, the grading and nag counters are cleared here
                    // directly.
                    life.GradeFeedback = null;
                    life.ReadbackNags = 0;
                    life.ReadbackAttempts = 0;
                    life.CorrectedItems = null;
                    Log.Write(Room.Code, "readback", f!.Id, f.Callsign, unit?.Key, RadioLife.Name(life.State),
                        text: life.LastHeard?.Transcript ?? life.LastCall, feedback: "trainer accepted the last call");
                }
                SetFeedback(life, "trainer: accepted", now);
                f!.AddEvent("AI", "trainer: accepted" + (expected is not null ? " (" + string.Join(", ", expected.Readback) + ")" : ""),
                    expected?.ClearanceUnit ?? life.ClearanceKey);
                var correct = _s.Templates.Get("MISC.correct");
                // A missing template falls back to "{callsign}, correct". A template with blank
                // ATC wording speaks nothing.
                var wording = correct is null ? "{callsign}, correct" : correct.Atc;
                // The unit can be null when nothing was awaited and no unit is known. The accept
                // is still recorded, but nothing is said.
                if (unit is not null && !unit.Blind && !string.IsNullOrWhiteSpace(wording))
                {
                    spoken = RtfTemplates.Fill(wording, new Dictionary<string, string>
                    {
                        ["callsign"] = f.Callsign,
                        ["unit"] = unit.Name
                    });
                    TrainerEnqueue(f, life, unit, spoken, "TRAINER.accept", "trainer: accepted", now);
                }
                break;
            case "repeat":
                {
                    var repeat = RepeatOf(life)!;
                    // The first repeat is slow; from the second on, slower still.
                    var speed = ++life.SayAgainCount >= 2 ? SpokenSpeed.Slower : SpokenSpeed.Slow;
                    // The readback clock restarts after the repeat has been heard. Without this,
                    // the wait would run while the repeat is still being spoken. It only applies
                    // when a readback is pending.
                    if (life.PendingSinceUtc is not null)
                        life.PendingSinceUtc = now + AudioOf(UnitAgent.EstimateDuration(repeat.Spoken, speed));
                    // Any transmission other than the unread one goes out again as an unsolicited
                    // say-again that moves the flight nowhere.
                    var repeated = !ReferenceEquals(repeat, life.Unread)
                        ? repeat with { Unsolicited = true, NextState = null, HandsToFis = false, Feedback = null, Intent = "say_again" }
                        : repeat;
                    unit!.Enqueue(new UnitAgent.Transmission(repeated, speed, now, f!, 5, now));
                    f!.AddEvent("AI", $"trainer: repeat ({Spoken.SpeedName(speed)})", repeat.ClearanceUnit ?? life.ClearanceKey);
                    Log.Write(Room.Code, "sayagain", f.Id, f.Callsign, repeat.Unit, RadioLife.Name(life.State),
                        repeat.Template, feedback: $"trainer: {Spoken.SpeedName(speed)}");
                    spoken = repeat.Spoken;
                    break;
                }
            // SAY: the AI's queued answers go, and what is said next is the trainer's own text.
            default:
                queued = DropQueued(f!);
                spoken = sayText;
                // sayText is never null here, because a say with a refused text returned in
                // Trainer.
                TrainerEnqueue(f!, life, unit!, spoken!, "TRAINER.say", null, now);
                break;
        }
        life.LastContactUtc = now;
        // A record that is updated keeps its earlier queued list when nothing was dropped this
        // time.
        if (queued.Count > 0) d.Queued = queued;
        if (spoken is not null) d.HumanSaid = [spoken];
        Save(d);
        Log.Write(Room.Code, "trainer", f!.Id, f.Callsign, unit?.Key, RadioLife.Name(life.State),
            null, text: text, spoken,
            feedback: $"{kind} {d.Id}{(queued.Count > 0 ? "; dropped the AI's queued: " + string.Join(" | ", queued) : "")}");
        return new TrainerOutcome(200, null, d, spoken, unit?.Key, unit?.Name, queued.Count);
    }

    /// <summary>Whatever the AI had queued for the aircraft, removed: one answer per call, and the
    /// trainer's answer is the one now. Emergency steps are owed on their own clock, so they are
    /// never dropped.</summary>
    private List<string> DropQueued(Flight f)
    {
        var dropped = new List<string>();
        // Every agent is searched, because the flight's queued answers may sit with any unit.
        foreach (var agent in _agents.Values)
            dropped.AddRange(agent.Drop(q =>
                    q.Flight.Id == f.Id && !q.Decision.Template.StartsWith("EMERG.", StringComparison.Ordinal))
                .Select(q => q.Decision.Spoken).Where(s => !string.IsNullOrWhiteSpace(s)));
        return dropped;
    }

    private void TrainerEnqueue(Flight f, RadioLife life, UnitAgent agent, string spoken, string template, string? feedback, DateTime now)
    {
        var decision = new Decision("trainer",
            new AiAction("INFORMATION", null, null, null, null, null, null, null, null, null, null, null, null),
            spoken, feedback, template,
            agent.Key, life.ClearanceKey ?? agent.Key, f.Id, f.Callsign, Array.Empty<string>(),
            false, null, true, 1.0, "trainer", false);
        agent.Enqueue(new UnitAgent.Transmission(decision, SpokenSpeed.Normal, now, f, 5, now));
    }

    /// <summary>The report and exit points of the aircraft's crossing of the unit's airspace:
    /// those of a transit route when it is on one, else the airspace's own.</summary>
    private void CrossingPoints(Flight f, RadioLife life, string agentKey, AirspaceHit ahead)
    {
        // The ICAO code in the unit's key, when it is a four-letter one.
        var icao = Regions.Split(agentKey).Airport;
        // A code that is not four letters finds no transit route. The report point then falls back
        // to the raw code.
        icao = icao is { Length: 4 } ? icao : null;
        var transit = icao is null ? null : TransitFor(f, icao, ahead.UnitKey);
        life.Transit = transit;
        if (transit is not null)
        {
            // A passed entry is no longer reported; the exit is the route's own when it reports one.
            life.ReportPoint = transit.EntryPassed ? null : TransitName(transit.Entry);
            life.ExitPoint = transit.Route.ReportExit
                ? TransitName(transit.Exit)
                : ExitPointOf(f, ahead.UnitKey, icao);
            Log.Write(Room.Code, "transit", f.Id, f.Callsign, agentKey, RadioLife.Name(life.State),
                feedback: $"{icao} {transit.Route.Name ?? transit.Route.Id}: {TransitName(transit.Entry)} to {TransitName(transit.Exit)}" +
                          (transit.EntryPassed ? " (entry passed)" : ""));
            return;
        }
        life.ReportPoint = ReportPointFor(f, icao ?? Regions.Split(agentKey).Airport, ahead);
        life.ExitPoint = ExitPointOf(f, ahead.UnitKey, icao);
    }

    // A short charted identifier (one or two letters, maybe a digit) is said as it is; any other
    // point by its full name in title case.
    private static string TransitName(TransitPoint p) =>
        Regex.IsMatch(p.Name, @"^[A-Z]{1,2}\d?$") ? p.Name : TitleCase(p.FullName ?? p.Name);

    /// <summary>The transit route this aircraft is on or about to take through the airspace: one
    /// flown in a direction it is charted for, whose entry is within reach and nearer than its
    /// exit, that runs the way to where the aircraft's path leaves the airspace, and whose entry,
    /// when not yet passed and not close, does not lie off behind it. The lowest combined angle,
    /// detour and entry distance wins.</summary>
    internal TransitChoice? TransitFor(Flight f, string icao, string airspaceKey)
    {
        var routes = _s.Procedures.For(icao)?.TransitRoutes;
        if (routes is not { Count: > 0 } || f.State is not { } state) return null;
        // Without a point where the path leaves the airspace, there is nothing to aim a route at.
        if (PathExitOf(f, airspaceKey) is not (double xLat, double xLon)) return null;
        var toExit = GeoMath.BearingDeg(state.Latitude, state.Longitude, xLat, xLon);
        TransitChoice? best = null;
        var bestScore = double.MaxValue;
        foreach (var route in routes)
        {
            var points = route.Points;
            if (points is null || points.Count < 2) continue;
            // Both ways round, each only where the route may be flown that way.
            foreach (var forward in new[] { true, false })
            {
                // Each direction is tried only where the route's own flag allows it.
                if (forward ? !route.Forward : !route.Reverse) continue;
                // LINQ's Reverse is used on a copy, so the route's stored points keep their
                // charted order for the forward pass and for later routes.
                var ordered = forward ? points : points.AsEnumerable().Reverse().ToList();
                var entry = ordered[0];
                var exit = ordered[^1];
                var dEntry = GeoMath.DistanceNm(state.Latitude, state.Longitude, entry.Lat, entry.Lon);
                var dExit = GeoMath.DistanceNm(state.Latitude, state.Longitude, exit.Lat, exit.Lon);
                // The entry must be within reach and nearer than the exit. A route whose far end
                // is nearer was flown the other way, or is already behind the aircraft.
                if (dEntry > TransitEntryMaxNm || dEntry >= dExit) continue;
                // This compares the route's overall bearing, entry to exit, with the bearing to
                // where the path leaves the airspace.
                var angle = Math.Abs(GeoMath.DeltaDeg(
                    GeoMath.BearingDeg(entry.Lat, entry.Lon, exit.Lat, exit.Lon),
                    toExit));
                if (angle > TransitMaxAngleDeg) continue;
                // How far the route strays from where the aircraft's path leaves the airspace.
                var detour = Math.Min(DistanceToLineNm(xLat, xLon, ordered),
                    DistanceToLineNm(exit.Lat, exit.Lon,
                        [new TransitPoint("P", null, state.Latitude, state.Longitude, null),
                         new TransitPoint("X", null, xLat, xLon, null)]) * TransitExitMaxNm / TransitFarEndMaxNm);
                if (detour > TransitExitMaxNm) continue;
                // Each term is 1 at its own limit, so a score runs from 0 to 3. For example, an
                // angle at half the limit, a detour of 4 and an entry at a quarter of the reach
                // give 0.5 + 0.5 + 0.25 = 1.25.
                var score = angle / TransitMaxAngleDeg + detour / TransitExitMaxNm + dEntry / TransitEntryMaxNm;
                // A tie keeps the route found first. The score is checked before the entry test,
                // so a route that cannot win costs no more work.
                if (score >= bestScore) continue;
                var entryPassed = EntryPassed(state.Latitude, state.Longitude, ordered);
                // An entry not yet passed, more than three miles off and turned away from the
                // aircraft's way out is a route already missed.
                if (!entryPassed && dEntry > 3 && Math.Abs(GeoMath.DeltaDeg(
                        toExit, GeoMath.BearingDeg(state.Latitude, state.Longitude, entry.Lat, entry.Lon))) > 90) continue;
                bestScore = score;
                best = new TransitChoice(icao, route, forward, entry, exit, entryPassed);
            }
        }
        return best;
    }

    /// <summary>The aircraft is past the entry and on the first leg: more than a mile from the
    /// entry, within three miles of the route, and bearing from the entry within 60° of the
    /// leg.</summary>
    private static bool EntryPassed(double lat, double lon, IReadOnlyList<TransitPoint> ordered)
    {
        var entry = ordered[0];
        // Only the first leg decides. Routes reach here with at least two points.
        var exit = ordered[1];
        // Within a mile of the entry, the entry counts as not yet passed. Distance off the route
        // is taken to its nearest leg, not only the first.
        if (GeoMath.DistanceNm(lat, lon, entry.Lat, entry.Lon) <= 1 || DistanceToLineNm(lat, lon, ordered) > 3) return false;
        var onLeg = GeoMath.BearingDeg(entry.Lat, entry.Lon, exit.Lat, exit.Lon);
        return Math.Abs(GeoMath.DeltaDeg(onLeg, GeoMath.BearingDeg(entry.Lat, entry.Lon, lat, lon))) < 60;
    }

    /// <summary>Miles from the point to the nearest leg of the line, on a flat projection centred
    /// on the point.</summary>
    private static double DistanceToLineNm(double lat, double lon, IReadOnlyList<TransitPoint> line)
    {
        // Longitude degrees shrink by cos(lat), and a degree is 60 miles. At latitude 60°, one
        // degree of longitude is 30 miles.
        var k = Math.Cos(lat * Math.PI / 180);
        var best = double.MaxValue;
        for (var i = 1; i < line.Count; i++)
        {
            var (ax, ay) = Project(line[i - 1].Lat, line[i - 1].Lon);
            var (bx, by) = Project(line[i].Lat, line[i].Lon);
            var dx = bx - ax;
            var dy = by - ay;
            var len2 = dx * dx + dy * dy;
            // This projects the point, which is the origin, onto the leg, clamped to the leg's
            // ends. A leg of zero length measures to its start. A line with fewer than two points
            // gives double.MaxValue.
            var along = len2 <= 0 ? 0 : Math.Clamp(-(ax * dx + ay * dy) / len2, 0, 1);
            var px = ax + along * dx;
            var py = ay + along * dy;
            best = Math.Min(best, Math.Sqrt(px * px + py * py));
        }
        return best;

        (double X, double Y) Project(double pLat, double pLon) => ((pLon - lon) * k * 60, (pLat - lat) * 60);
    }

    /// <summary>The wording for a transit: the airspace's own where it authored one, else a plain
    /// "via the transit route from ... to ...".</summary>
    private string TransitVia(TransitChoice t) =>
        (_s.Procedures.For(t.Icao)?.Crossing?.TransitWording ??
         "via the transit route from {entry} to {exit}")
            .Replace("{entry}", TransitName(t.Entry))
            .Replace("{exit}", TransitName(t.Exit))
            .Replace("{id}", t.Route.Id)
            .Replace("{name}", t.Route.Name ?? t.Route.Id);

    /// <summary>Debrief rules as the services carry them, else the defaults.</summary>
    private RtfRules RulesSet => _s.Rules ?? RtfRules.Default;

    private FlightDebrief DebriefFor(Flight f)
    {
        if (_debriefs.TryGetValue(f.Id, out var db)) return db;
        db = new FlightDebrief(f, Room.Id, Clock());
        // Another thread may have added this flight's debrief since the lookup. The winner's
        // record is returned, and only the winner is registered with the flight manager.
        if (!_debriefs.TryAdd(f.Id, db)) return _debriefs[f.Id];
        _fm.Debriefs.Add(db, RulesSet);
        return db;
    }

    /// <summary>Book one item on the flight's debrief: its rule ids (blank ones and duplicates
    /// dropped), its severity (the given one, else the rules' own) and, for an item with rules,
    /// the waiver that applies.</summary>
    private void RecordDebrief(Flight f, RadioLife? life, string kind, string text, string? feedback = null,
        IReadOnlyList<string>? rules = null, string? template = null, string? unit = null, string? verdict = null, string? severity = null)
    {
        // Duplicates are matched case-insensitively, and the first spelling is kept.
        var ids = (rules ?? Array.Empty<string>()).Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // An item with no rules has neither a severity nor a waiver.
        var sev = ids.Count > 0 ? severity ?? DebriefScoring.SeverityOf(RulesSet, ids, feedback) : null;
        var db = DebriefFor(f);
        db.Callsign = f.Callsign;
        var at = Clock();
        db.Add(new DebriefItem(at.ToString("HH:mm:ss"), kind, life is null ? null : RadioLife.Name(life.State),
            unit, text, feedback, ids, sev, template, verdict,
            ids.Count == 0 ? null : DebriefScoring.WaiverFor(f, DateTime.UtcNow, DebriefJumpGrace), at));
    }

    /// <summary>The grader's verdict on a call, filed as a debrief item with the rules and severity
    /// the scoring gives it. For a model-graded call, rule ids the rules do not know are listed as
    /// missing.</summary>
    private void RecordGradeItem(Flight f, string shown, RadioLife? life, UnitAgent? com1, string verdict,
        string? feedback, string? template, IReadOnlyList<string>? ids, string gradedSeverity)
    {
        // "silence" is never filed as a debrief item.
        if (verdict == "silence") return;
        var (rules, severity) = DebriefScoring.Graded(RulesSet, verdict, template, ids ?? Array.Empty<string>(), feedback, gradedSeverity);
        // Only model-graded calls list rule ids the rules lack. For example, with ids R1 and X9,
        // where only R1 is known, the text ends " (missing: X9)".
        var structurePenalty = template == "LLM"
            ? (ids ?? []).Where(id => RulesSet.Get(id) is null).ToList() : [];
        var penalty = structurePenalty is [] ? "" : " (missing: " + string.Join(", ", structurePenalty) + ")";
        RecordDebrief(f, life, "grade", $"{verdict}: \"{shown}\"{penalty}", feedback, rules, template, com1?.Key,
            verdict: verdict, severity: severity);
    }

    /// <summary>The finished page, or null before a debrief exists.</summary>
    public DebriefView? DebriefOf(string flightId)
    {
        return _debriefs.TryGetValue(flightId, out var db) ? db.View(RulesSet) : null;
    }

    /// <summary>True when the flight has a debrief.</summary>
    public bool HasDebrief(string flightId) => _debriefs.ContainsKey(flightId);

    /// <summary>End the flight's debrief once, log its summary, and forget debriefs that ended
    /// longer ago than they are kept.</summary>
    private void CloseDebrief(string flightId)
    {
        // A missing or already ended debrief is left alone, so the summary is logged once.
        if (!_debriefs.TryGetValue(flightId, out var db) || db.EndedUtc is not null) return;
        var now = Clock();
        db.EndedUtc = now;
        var view = db.View(RulesSet);
        var rules = view.Rules.Select(r => $"{r.Id}×{r.Count}").ToList();
        var summary = $"score {view.Score}: {view.Critical} C, {view.Major} M, {view.Minor} m; {view.Graded} graded calls, " +
                      $"{view.Watchdog} watchdog calls, {view.Clearances} clearances, {view.Emergencies} emergency steps";
        var phases = view.Phases;
        summary += (phases is { Count: > 0 } ? "; phases " + string.Join(", ", phases.Select(p => $"{p.Name} {p.Score}")) : "") +
                   (view.Struck > 0 ? $"; {view.Struck} struck" : "");
        Log.Write(Room.Code, "debrief", flightId, db.Callsign, null, null, null, null, null, null, null, rules,
            feedback: summary);
        // Pruning runs only when a debrief closes, and the one closing now is never pruned. The
        // keys are copied before removal.
        foreach (var key in _debriefs
                     .Where(kv => kv.Value.EndedUtc is { } ended && now - ended > DebriefKeep)
                     .Select(kv => kv.Key).ToList())
            _debriefs.TryRemove(key, out _);
    }

    // ---------- helpers ----------

    private static bool Has(string t, string pattern) => Regex.IsMatch(t, pattern, RegexOptions.IgnoreCase);

    /// <summary>The kind of another flight's active emergency on this unit's frequency, or null: a
    /// control has ONE current emergency.</summary>
    private string? QuietFor(Flight f, UnitAgent agent)
    {
        foreach (var (fid, other) in _lives)
        {
            if (fid.Equals(f.Id, StringComparison.OrdinalIgnoreCase)) continue;
            if (other.Emergency is { } e && e.Unit.Equals(agent.Key, StringComparison.OrdinalIgnoreCase))
                return e.Kind;
        }
        return null;
    }

    /// <summary>Another known flight with an active emergency on this unit's frequency, or null.</summary>
    private (Flight Flight, Ai.EmergencyState Emergency)? DistressOn(UnitAgent agent, string exceptFlight)
    {
        foreach (var (fid, other) in _lives)
        {
            if (fid.Equals(exceptFlight, StringComparison.OrdinalIgnoreCase)) continue;
            // A life whose flight is no longer known is passed over.
            if (other.Emergency is { } e && e.Unit.Equals(agent.Key, StringComparison.OrdinalIgnoreCase) &&
                _fm.Find(fid) is { } of)
                return (of, e);
        }
        return null;
    }
}
