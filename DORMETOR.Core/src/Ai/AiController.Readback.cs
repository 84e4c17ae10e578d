using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Ai;

/// <summary>One per virtual-ATC room with the AI switched on. It ties the pieces
/// together: the grader, the per-aircraft staff, the human-timing deadlines and the
/// voice sidecar. Every judgment is recorded and – when training is on – offered back
/// to the room's controller as a correction.</summary>
public sealed partial class AiController
{
    /// <summary>
    /// Did THIS pilot say an intent the pending instruction did not carry? A read-back
    /// names exactly the changed items, so a call whose intent words are a subset of
    /// them (or has none – "unable", "affirm") is a cue, not a new request; a
    /// level/heading/squawk word outside them is. "mayday"/"pan" never count here.
    /// </summary>
    private bool IsOwnRequest(NormalizedCall call, Decision pending)
    {
        // This is an ordinal set of every word the controller said, spoken text and read-back
        // items alike. An intent word found here is a cue, not a new request.
        var said = _grader.Normalizer.Tokenize(
                pending.Spoken + " " + string.Join(" ", pending.Readback))
            .ToHashSet(StringComparer.Ordinal);
        return call.Tokens.Any(t =>
            IntentWords.Contains(t) && t != "mayday" && t != "pan" &&
            !said.Contains(t));
    }

    /// <summary>Is this call a request to "say again" (or "repeat")? A pilot's own
    /// "I say again" is not.</summary>
    private static bool IsSayAgain(NormalizedCall call)
    {
        if (!call.SayAgain) return false;
        var at = Normalizer.IndexOfSequence(call.Tokens, "say", "again");
        // With no "say again" in the tokens the flag alone is not enough, and only "repeat" makes
        // it a request. At index 0 there is no word before it that could be "i".
        return at < 0 ? call.Tokens.Contains("repeat") :
            at == 0 || call.Tokens[at - 1] != "i"; // "I say again" is not a question
    }

    private bool IsAcknowledgement(NormalizedCall call)
    {
        var unit = call.Unit is null ? new HashSet<string>()
            : _grader.Normalizer.Tokenize(call.Unit).ToHashSet();
        // The token at the callsign index, the unit's own words and fillers are ignored.
        var words = call.Tokens.Where((t, i) => i != call.CallsignIndex && !unit.Contains(t)
                                                && !_grader.Normalizer.IsFiller(t)).ToList();
        // At least one of these key words must be present, so a call of only fillers or numbers is
        // not an acknowledgement.
        if (words.Count == 0 || !words.Any(w =>
                w is "wilco" or "roger" or "readability" or "squawking" or "reading"))
            return false;
        // Every other word must be an acknowledgement word or a number.
        return words.All(w => AckWords.Contains(w) || char.IsDigit(w[0]));
    }

    /// <summary>
    /// The read-back deadline gave up without a candidate at all: the pilot moved on,
    /// so the clearance stands – the pending decision is kept only as a late read-back
    /// for another minute.
    /// </summary>
    private void StandWithoutReadback(RadioLife life, Decision pending, DateTime now)
    {
        // This must run before CorrectedItems is cleared below, or the late read-back would keep
        // nothing.
        life.LateCorrectedItems = life.CorrectedItems;
        life.Pending = null;
        life.PendingSinceUtc = null;
        life.ReadbackAttempts = 0;
        life.ReadbackNags = 0;
        life.CorrectedItems = null;
        life.LateReadback = pending;
        // The late read-back window is 60 s from now.
        life.LateReadbackUntilUtc = now + TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// Was THIS a runway clearance – one whose template asks for the runway to be read
    /// back, or whose remembered readback names the runway. Derived, not recorded, so a
    /// persisted decision is judged the same way.
    /// </summary>
    internal bool IsRunwayClearance(Decision d) =>
        _s.Templates.Get(d.Template)?.RunwayReadback == true
        || d.Readback.Any(r => RunwayItems.IsMatch(r));

    /// <summary>
    /// A runway clearance only stands once it has been READ BACK, and he has not done
    /// that. So the clearance is restated, slowly, up to <see cref="RunwayRestateMax"/>
    /// times; after that the unit waits and the aircraft holds.
    /// </summary>
    private void RunwayNoReadback(Flight f, RadioLife life, Decision p, DateTime now)
    {
        // Said once, on the FIRST restate, so the fact is established in the log and the
        // debrief before the repeats begin – after <see cref="RunwayRestateMax"/> the wait
        // ends and the watchdog's line must still be there to explain why the aircraft holds.
        life.RunwayRestates++;
        if (life.RunwayRestates == 1)
        {
            f.AddEvent("AI", "NO READBACK of a runway clearance: the aircraft holds",
                p.ClearanceUnit ?? life.ClearanceKey);
            RecordDebrief(f, life, "readback", $"NO READBACK of the runway clearance \"{p.Spoken}\"",
                $"a runway clearance is always read back: {string.Join(", ", p.Readback)} [E-R1]", new[] { "E-R1" },
                template: p.Template, unit: p.Unit);
        }
        SetFeedback(life, $"read back the runway clearance: {string.Join(", ", p.Readback)}; the aircraft holds until you do [E-R1]",
            now);
        // With RunwayRestateMax at N, restates 1 to N are sent and the call after that lands here.
        // Clearing PendingSinceUtc stops the read-back deadline, so nothing more is restated.
        if (life.RunwayRestates > RunwayRestateMax)
        {
            life.PendingSinceUtc = null;
            Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, p.Unit, RadioLife.Name(life.State),
                p.Template, problems: new[] { "E-R1" },
                note: "no readback of a runway clearance: the clearance does not stand, the aircraft holds; the unit waits");
            return;
        }
        Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, p.Unit, RadioLife.Name(life.State),
            p.Template,
            problems: new[] { "E-R1" },
            note: $"no readback of a runway clearance: the clearance does not stand, the aircraft holds; restated ({life.RunwayRestates}/{RunwayRestateMax})");
        // The restate is unsolicited but carries the say_again intent, so IsAnswer still counts it
        // as an answer and a newer call from him drops it. It changes no state, hands to no FIS
        // and carries no feedback of its own.
        var restate = p with { Unsolicited = true, NextState = null, HandsToFis = false,
                               Feedback = null, Intent = "say_again" };
        Agent(p.Unit).Enqueue(new UnitAgent.Transmission(restate, SpokenSpeed.Slow,
            now + Delay(f), f, 1, now));
        life.ReadbackNags = 0;
        // The read-back deadline restarts from now plus the length of the slow audio, so the next
        // check does not come while the restate is still being said.
        life.PendingSinceUtc = now + AudioOf(UnitAgent.EstimateDuration(p.Spoken, SpokenSpeed.Slow));
    }

    /// <summary>
    /// For a call that passed: the part of what he said from the first request word
    /// that the expected templates' pilot texts (and the matched one) do not already
    /// account for – or null when every request word is accounted for.
    /// </summary>
    public string ExtraRequestOf(UtteranceClass c)
    {
        // Only a passed call with a matched template is checked; anything else gives null.
        if (c.Path != UtterancePath.Pass || c.Best?.Template is not { } answer)
            return null;
        // Per word, the allowance is the highest count in any one template text, not the sum. A
        // word that appears twice in one expected text and once in another may be said twice.
        var need = new Dictionary<string, int>();
        foreach (var id in c.Life.Rule.Expected.Append(answer).Distinct())
            foreach (var g in RequestWords.Matches(_s.Templates.Get(id)?.Pilot ?? "")
                                          .Select(m => m.Value.ToLowerInvariant()).GroupBy(x => x))
                need[g.Key] = Math.Max(need.GetValueOrDefault(g.Key), g.Count());
        var text = c.Call.Text;
        foreach (System.Text.RegularExpressions.Match m in RequestWords.Matches(text))
        {
            string w = m.Value.ToLowerInvariant();
            if (need.TryGetValue(w, out int k) && k > 0) { need[w] = k - 1; continue; }
            // The first request word the templates cannot account for starts the extra request,
            // and everything from there to the end is returned. If the templates allow a word once
            // and he says it twice, the text from the second occurrence on comes back.
            return text[m.Index..].Trim();
        }
        return null;
    }

    /// <summary>Does the tower take this request now: it carries an intent, the
    /// aircraft is on the tower, and he is at the holding point, lining up or ready.</summary>
    private static bool RulesTakeRequest(UtteranceClass c, string request)
    {
        var intent = IntentionOf(request);
        return intent != null && c.Com1?.Role == "TWR" && c.Life.State
            is RadioState.HoldingPoint;
    }

    /// <summary>Build the result of a read-back judgment, commit the decision,
    /// record everything for the ATCO, and hand back what the host should do next.</summary>
    private UtteranceResult Graded(Flight f, Transcript t, RadioLife life, UnitAgent com1, NormalizedCall call,
        string verdict, string feedback, Decision decision, string template,
        IReadOnlyList<string> ids, string sev, DateTime now, string note = null)
    {
        // Present the statement that finished the exchange, never the grader's
        // normalisation.
        var said = SaidFor(decision);
        // The statement that finished the exchange replaces the decision. Its feedback wins, and
        // the grader's is used when it has none.
        if (said is not null && !ReferenceEquals(said, decision))
        { decision = said; feedback = said.Feedback ?? feedback; }
        var shown = Spoken.Display(t.Text);
        // Confidence is kept to two decimals.
        var heard = new HeardCall(shown, Math.Round(t.Confidence, 2), verdict,
            feedback, now.ToString("HH:mm:ss"), template, Normalized: call.Text);
        life.LastHeard = heard;
        Log.Write(Room.Code, "grade", f.Id, f.Callsign, com1?.Key, RadioLife.Name(life.State),
            template, shown, note: $"{verdict} · confidence {t.Confidence:0.00} · severity {sev} · {t.Engine} · \"{call.Text}\"" +
                      (note is null ? "" : " · " + note),
            action: verdict, problems: ids is { Count: > 0 } ? ids : null, feedback: feedback,
            ms: t.Ms);
        f.AddEvent("GRADE", verdict + ": \"" + shown + "\"" +
                   (feedback is null ? "" : " — " + feedback), life.ClearanceKey);
        RecordGrade(f, shown, life, com1, verdict, feedback, template, ids, sev);
        return new UtteranceResult(verdict, feedback, decision, heard);
    }

    /// <summary>Record the judgment for the debrief, item by item.</summary>
    private void RecordGrade(Flight f, string shown, RadioLife life, UnitAgent com1, string verdict,
        string feedback, string template, IReadOnlyList<string> ids, string sev = null)
    {
        RecordGradeItem(f, shown, life, com1, verdict, feedback, template, ids, sev);
    }

    /// <summary>A correction for this room, snapshotting the flight's radio life and
    /// what the AI last said to it.</summary>
    public Correction NewCorrection(string kind, string session, Flight f,
        string unitKey, CorrectionStore store, List<string> queued = null, string text = null)
    {
        var life = f == null ? null : LifeOf(f.Id);
        // The unit is the one given, else the life's, else the agent on COM1.
        var unit = unitKey ?? life?.UnitKey ?? (f == null ? null : AgentOnCom1(f)?.Key);
        var said = life?.LastDecision;
        return new Correction
        {
            Id = store.NextId(Room.Code), Utc = Clock(), Room = Room.Code,
            RoomId = Room.Id, Label = Room.Label, Kind = kind, Session = session,
            Unit = unit, UnitName = unit is not null ? (AgentOf(unit)?.Name ?? NameOf(unit)) : null,
            FlightId = f?.Id, Callsign = f?.Callsign,
            State = life is not null ? RadioLife.Name(life.State) : null,
            LastTemplate = said?.Template, LastKind = said?.Action.Kind, LastSpoken = said?.Spoken,
            LastSpokenUtc = life?.LastDecisionUtc, PilotTranscript = life?.LastHeard?.Transcript,
            PilotCall = life?.LastCall,
            Queued = queued, Text = text,
        };
    }

    /// <summary>A human takes a position over: while training, a takeover correction
    /// is filed listing what the AI had queued for that unit.</summary>
    public void OnUnitHuman(string agentKey, bool human)
    {
        lock (_gate) OnUnitHumanLocked(agentKey, human);
    }

    private void OnUnitHumanLocked(string agentKey, bool human)
    {
        // Only a switch to human files anything, and only with a correction store and training on.
        if (!human || _s.Corrections is not { } store || !Room.Ai.Training) return;
        var agent = AgentOf(agentKey);
        // An unknown agent gives an empty list, and blank texts are left out.
        var queued = agent?.Pending.Select(q => q.Decision.Spoken)
                         .Where(x => !string.IsNullOrWhiteSpace(x)).ToList()
                     ?? new List<string>();
        // A flight whose radio life is on this unit is preferred, then one with it on COM1. Either
        // may be missing, and then the correction is filed with no flight.
        var f = _fm.FlightsIn(Room.Id).FirstOrDefault(o =>
                    LifeOf(o.Id)?.UnitKey?.Equals(agentKey, StringComparison.OrdinalIgnoreCase) == true)
                ?? _fm.FlightsIn(Room.Id).FirstOrDefault(o =>
                    AgentOnCom1(o)?.Key.Equals(agentKey, StringComparison.OrdinalIgnoreCase) == true);
        var name = agent?.Name ?? NameOf(agentKey);
        var correction = store.Add(NewCorrection("takeover", null, f, agentKey, store, queued,
            "human took " + name + " over" +
            (queued.Count > 0 ? "; the AI had queued: " + string.Join(" | ", queued) : "")), null, null);
        Log.Write(Room.Code, "correction", f?.Id, f?.Callsign, agentKey, null, null,
            note: $"takeover logged as {correction.Id}: {queued.Count} queued transmission(s)");
    }

    /// <summary>The flight has left: drop its radio life, its queued transmissions
    /// and its debrief.</summary>
    public void Forget(string flightId)
    {
        // The life, the queued transmissions and the debrief go together under the gate.
        lock (_gate)
        {
            _lives.TryRemove(flightId, out _);
            foreach (var agent in _agents.Values)
                agent.Forget(flightId);
            CloseDebrief(flightId);
        }
    }

    /// <summary>How far past the predicted exit to look for the next information
    /// service: the distance flown in <see cref="FisMarginTime"/>, 5 to 10 NM.</summary>
    private static double FisMarginNm(Flight f) =>
        Math.Clamp(Math.Max(5, (f.State?.GroundSpeedKt ?? 0) * FisMarginTime.TotalHours), 5, 10);

    /// <summary>Points every <see cref="FisStepNm"/> along the route ahead (then
    /// straight on), up to <paramref name="maxNm"/>.</summary>
    private List<(double Lat, double Lon, double Nm, double AltFt)> TrackAhead(Flight f, double maxNm)
    {
        var st = f.State;
        // The first point is where he is, at 0 NM. Every point carries the current altitude; no
        // climb or descent is projected.
        var track = new List<(double Lat, double Lon, double Nm, double AltFt)>
        {
            (st.Latitude, st.Longitude, 0, st.AltitudeMslFt),
        };
        double lat = st.Latitude, lon = st.Longitude, along = 0, bearing = st.TrackDeg;
        var path = f.PathAhead();
        if (path is { Count: > 0 })
        {
            foreach (var point in path)
            {
                var leg = GeoMath.DistanceNm(lat, lon, point.Lat, point.Lon);
                // A waypoint on top of the current point has no bearing, so it is skipped.
                if (leg < 1e-6) continue;
                bearing = GeoMath.BearingDeg(lat, lon, point.Lat, point.Lon);
                // There is at least one step, and none is longer than FisStepNm. A 12 NM leg with
                // a 5 NM step gives 3 points 4 NM apart.
                var steps = Math.Max(1, (int)Math.Ceiling(leg / FisStepNm));
                for (var i = 1; i <= steps; i++)
                {
                    var nm = along + leg * i / steps;
                    // Returning here skips the straight-on extension, because the route alone
                    // already reaches maxNm.
                    if (nm > maxNm) return track;
                    track.Add((lat + (point.Lat - lat) * i / steps, lon + (point.Lon - lon) * i / steps,
                        nm, st.AltitudeMslFt));
                }
                along += leg;
                lat = point.Lat;
                lon = point.Lon;
            }
        }
        else if (st.GroundSpeedKt < 30 && st.OnGround)
        {
            // Barely moving on the ground with no route, the track angle is not used; the heading
            // gives the direction for the straight-on points.
            bearing = st.HeadingTrueDeg;
        }
        // Past the last route point, or from where he is, the track goes on along the last
        // bearing. The final point may fall short of maxNm by up to one step.
        for (var d = FisStepNm; along + d <= maxNm; d += FisStepNm)
        {
            var (nextLat, nextLon) = GeoMath.Destination(lat, lon, bearing, d);
            track.Add((nextLat, nextLon, along + d, st.AltitudeMslFt));
        }
        return track;
    }

    /// <summary>The information service to hand over to: the one at the predicted
    /// exit, or a different one shortly beyond it; where he is when nothing is known.</summary>
    private (string, string, string, int) InformationAhead(Flight f, string fromIcao)
    {
        // Without a state or FIS data there is nothing to predict from.
        if (f.State is null || _s.Procedures.Fis is null)
            return FisAt(f);
        var margin = FisMarginNm(f);
        var track = TrackAhead(f, FisSearchNm + margin);
        if (PredictedExit(f, fromIcao, track) is not { } exit)
            return FisAt(f);
        // This is the service at the exit point, or the one where he is now when none covers it.
        var atExit = FisAtPoint(exit.Item1, exit.Item2) ?? FisAt(f);
        foreach (var point in track)
        {
            // Only points strictly past the exit and no more than the margin beyond it are looked
            // at. The first one with a different key wins over the service at the exit.
            if (point.Nm <= exit.Item3) continue;
            if (point.Nm > exit.Item3 + margin) break;
            if (FisAtPoint(point.Lat, point.Lon) is { } next &&
                !next.Item1.Equals(atExit.Item1, StringComparison.OrdinalIgnoreCase))
                return next;
        }
        return atExit;
    }

    private List<string> FisKeysAhead(Flight f)
    {
        var keys = new List<string>();
        if (f.State is null) return keys;
        // Keys are kept distinct, ignoring case, in the order met from his position out to the
        // margin.
        foreach (var point in TrackAhead(f, FisMarginNm(f)))
        {
            if (FisAtPoint(point.Lat, point.Lon) is { } fis &&
                !keys.Contains(fis.Item1, StringComparer.OrdinalIgnoreCase))
                keys.Add(fis.Item1);
        }
        return keys;
    }

    private bool IsFisHereOrAhead(Flight f, string key) =>
        key.Equals(FisAt(f).Item1, StringComparison.OrdinalIgnoreCase)
        || FisKeysAhead(f).Contains(key, StringComparer.OrdinalIgnoreCase);

    private (string, string, string, int) FisAhead(Flight f) => InformationAhead(f, null);

    /// <summary>The aerodrome whose volume the aircraft is leaving: the departure
    /// aerodrome while departing, the crossed one while crossing.</summary>
    private string VolumeLeftBy(Flight f, RadioLife life) => life.State switch
    {
        RadioState.Departure or RadioState.AfisDeparture => DepIcao(f, life),
        RadioState.CrossingCall or RadioState.Inside
            when life.CrossingKey is { } key => Regions.Split(key).Item2,
        _ => null,
    };

    private AiContact InformationContact(Flight f, RadioLife life) =>
        ContactOf(InformationAhead(f, VolumeLeftBy(f, life)).Item1);

    internal static bool Reminder(string template) =>
        template is "MISC.readback" or "WATCH.radioCheck" or "WATCH.callUp";

    public DateTime? HeardUtc(string flightId) =>
        _heardUtc.TryGetValue(flightId, out var at) ? at : null;

    public DateTime? CallUtc(string flightId) =>
        _callUtc.TryGetValue(flightId, out var at) ? at : null;

    /// <summary>Does this decision answer a pilot's call (or repeat on request)?</summary>
    internal static bool IsAnswer(Decision d) => !d.Unsolicited || d.Intent == "say_again";

    /// <summary>Something was heard from the flight. A real call supersedes queued
    /// answers to his older calls; any reminder for him on air is cancelled, as is an
    /// answer on air to an older call.</summary>
    public void NoteHeard(Flight f, string transcript = null)
    {
        var now = Clock();
        // Anything heard stamps the heard time; only a non-blank transcript counts as a call.
        _heardUtc[f.Id] = now;
        var isCall = !string.IsNullOrWhiteSpace(transcript);
        if (isCall)
        {
            _callUtc[f.Id] = now;
            lock (_gate)
            {
                foreach (var agent in _agents.Values)
                {
                    // Only answers stamped with an older call time are dropped. Answers with no
                    // call time, and unsolicited transmissions other than restates, stay queued.
                    foreach (var dropped in agent.Drop(q => q.Flight.Id == f.Id && IsAnswer(q.Decision)
                                                            && q.CallUtc is { } queuedCall && queuedCall < now))
                    {
                        var life = LifeOf(f.Id);
                        Log.Write(Room.Code, "dropped", f.Id, f.Callsign, agent.Key,
                            life is null ? null : RadioLife.Name(life.State), dropped.Decision.Template,
                            null, dropped.Decision.Spoken,
                            ms: (now - dropped.QueuedUtc).TotalMilliseconds, note: SupersededNote);
                    }
                }
            }
        }
        foreach (var onAir in new[] { _onAir, _answersOnAir })
        {
            foreach (var (id, sent) in onAir)
            {
                // This covers every flight, not just this one: anything sent more than 40 s ago
                // leaves the map without a cancel.
                if (now - sent.SentUtc > TimeSpan.FromSeconds(40))
                {
                    onAir.TryRemove(id, out _);
                    continue;
                }
                var stale = isCall && IsAnswer(sent.Decision) && sent.CallUtc is { } sentCall && sentCall < now;
                // The bitwise | evaluates both sides. A reminder is cancelled on anything heard,
                // even with no transcript; an answer only when a real call is newer than the call
                // it answers. TryRemove lets only one caller take the entry; with no speaker the
                // entry is still removed but nothing is cancelled.
                if (sent.Flight.Id == f.Id && (Reminder(sent.Decision.Template) | stale)
                    && onAir.TryRemove(id, out _) && _s.Speaker is { } speaker)
                    _ = CancelOnAirAsync(speaker, id, sent, stale && !Reminder(sent.Decision.Template));
            }
        }
    }

    private async Task CancelOnAirAsync(IAiSpeaker sp, string id, OnAir a, bool answer = false)
    {
        bool cancelled;
        try
        {
            // Any failure counts as not cancelled and is logged as a watchdog line rather than a
            // drop.
            cancelled = await sp.CancelAsync(Room, a.Agent.Key, id, default);
        }
        catch
        {
            cancelled = false;
        }
        var life = LifeOf(a.Flight.Id);
        var status = answer
            ? cancelled
                ? "dropped: superseded by a newer call (it waited on the sidecar: cancelled before it went on air)"
                : "the pilot made a newer call; the answer to his older one was already on air"
            : cancelled
                ? "the pilot called while the reminder waited for the frequency on the sidecar: cancelled before it went on air"
                : "the pilot called; the reminder was already on air";
        Log.Write(Room.Code, cancelled ? "dropped" : "watchdog", a.Flight.Id, a.Flight.Callsign, a.Agent.Key,
            life is null ? null : RadioLife.Name(life.State), a.Decision.Template, null, a.Decision.Spoken,
            ms: (Clock() - a.SentUtc).TotalMilliseconds, note: status);
    }

    /// <summary>Stamp a transmission with the pilot call it answers and, when the
    /// sidecar renders ahead, start preparing its audio.</summary>
    internal UnitAgent.Transmission StampTransmission(UnitAgent agent, UnitAgent.Transmission t)
    {
        // Only a transmission without its own call time takes the flight's latest call time, as of
        // stamping.
        if (t.CallUtc is null && CallUtc(t.Flight.Id) is { } call)
            t = t with { CallUtc = call };
        if (t.PrepareId is not null || !PrepareRenders)
            return t;
        var d = t.Decision;
        // Nothing is prepared for a no-action decision, empty text or a unit held by a human, nor
        // when over budget or when the speaker is unavailable.
        if (d.Action.Kind == "NONE" || string.IsNullOrWhiteSpace(d.Spoken) || IsHuman(agent.Key)
            || OverBudget || _s.Speaker is not { Available: true } speaker)
            return t;
        // The id is "p" plus the first 12 hex digits of a new GUID.
        var id = "p" + Guid.NewGuid().ToString("N")[..12];
        // This is not awaited. A failed prepare is only logged at debug, and the transmission
        // keeps the id regardless.
        _ = PrepareAsync(speaker, agent, d.Spoken, t.Speed, id);
        return t with { PrepareId = id };
    }

    private async Task PrepareAsync(IAiSpeaker sp, UnitAgent agent, string text, SpokenSpeed speed, string id)
    {
        try
        {
            await sp.PrepareAsync(Room, agent.Key, text, speed, id, default);
        }
        catch (Exception ex)
        {
            _log.LogDebug("AI voice prepare failed: {Error}", ex.Message);
        }
    }

    internal void Unprepare(UnitAgent.Transmission t)
    {
        if (t.PrepareId is { } id && _s.Speaker is { } speaker)
            _ = UnprepareAsync(speaker, id);
    }

    private async Task UnprepareAsync(IAiSpeaker sp, string id)
    {
        try
        {
            await sp.UnprepareAsync(Room, id, default);
        }
        catch (Exception ex)
        {
            _log.LogDebug("AI voice unprepare failed: {Error}", ex.Message);
        }
    }

    public void FirstCallDue(Flight f, RadioLife life, DateTime now, TimeSpan lead)
    {
        var due = now + lead;
        // With HumanTimers the last argument is PilotCall + HumanFloor past the due time; without
        // them it equals the due time.
        var timer = new HumanDeadline(due, FirstCallWait, Scale(f),
            HumanTimers ? due + PilotCall + HumanFloor : due);
        life.FirstCallTimer = timer;
        life.FirstCallDueUtc = timer.DueUtc;
    }

    /// <summary>The time factor changed: the running first-call wait is rescaled.</summary>
    private void RescaleHumanTimers(Flight f, RadioLife life, DateTime now)
    {
        var timer = life.FirstCallTimer;
        if (timer is null) return;
        // The due time was changed outside this timer. If it was cleared, the timer is dropped;
        // otherwise it is left untouched.
        if (life.FirstCallDueUtc != timer.DueUtc)
        {
            if (life.FirstCallDueUtc is null)
                life.FirstCallTimer = null;
            return;
        }
        var scale = Scale(f);
        // An unchanged factor, within 1e-9, leaves the timer and its due time as they are.
        if (Math.Abs(timer.Scale - scale) < 1e-9) return;
        var rescaled = timer.Rescale(scale, now);
        life.FirstCallTimer = rescaled;
        life.FirstCallDueUtc = rescaled.DueUtc;
        Log.Write(Room.Code, "timer", f.Id, f.Callsign, life.UnitKey, RadioLife.Name(life.State),
            note: FormattableString.Invariant(
                $"time factor x{timer.Scale:0.##} -> x{scale:0.##}: the first-call wait rescaled, due in {(rescaled.DueUtc - now).TotalSeconds:0} s"));
    }
}
