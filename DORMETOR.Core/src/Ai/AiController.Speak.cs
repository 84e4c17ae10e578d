/*
 * Puts the AI controller's queued transmissions on the air and applies what each one does to the
 * flight's radio life. Flush drains every unit's queue and holds back deferred calls. Speak checks
 * each transmission, writes the clearance, handles emergencies and feedback, sets up any awaited
 * readback and then advances the life. Voice is rendered in the background by SayAsync, counted in
 * _speaking and tracked in _onAir, and it takes _gate again after each await. A failure or the
 * budget limit goes through VoiceDown, which sets _noticePending so that a later voiced
 * transmission announces that the voice is back. HumanUnitsBack returns units to the AI after a
 * grace period with no controller online, and AdvanceBlind moves blind lives on keywords in the
 * pilot's text.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    /// <summary>Hands the human controller's units back to the AI after the
    /// grace with nobody of the room on line.</summary>
    private void HumanUnitsBack(DateTime now)
    {
        List<string> loose;
        // The set is copied under its own lock, so the loop below does not walk a collection that
        // other threads change.
        lock (Room.Ai.UnitsHuman) loose = Room.Ai.UnitsHuman.ToList();
        // With nothing to hand back, or a controller online, the timer is cleared, so a later
        // absence starts a new grace period.
        if (loose.Count == 0 || _fm.ControllersOnlineIn(Room.Id) > 0) { _noControllerSince = null; return; }
        // The first empty tick starts the clock, and later ticks keep that first time.
        _noControllerSince ??= now;
        // The units stay human while the time since the first empty tick is under HumanUnitsGrace.
        if (now - _noControllerSince < HumanUnitsGrace) return;
        // The timer is reset so the next absence is timed from scratch.
        _noControllerSince = null;
        foreach (var key in loose)
        {
            _fm.SetUnitHuman(Room.Id, key, false);
            Log.Write(Room.Code, "human", null, null, key, null, null, null, null, null, null, null, null, null,
                "no controller in the room for 60 s: the unit is back with the AI");
            // Only flights whose life is with this unit (compared without case) get the cockpit
            // event.
            foreach (var f in _fm.FlightsIn(Room.Id))
                if (LifeOf(f.Id)?.UnitKey?.Equals(key, StringComparison.OrdinalIgnoreCase) == true)
                    f.AddEvent("AI", $"{NameOf(key)}: the AI controller answers again (the human controller left)");
        }
    }

    /// <summary>Speaks now everything that is queued; what has to wait goes
    /// back in the queue.</summary>
    public int Flush()
    {
        // This counts only the transmissions actually spoken, not those put back in the queue.
        var count = 0;
        lock (_gate)
            foreach (var agent in _agents.Values)
            {
                // Deferred items are re-enqueued after the loop. Re-enqueueing inside it would let
                // the while loop pull them again without end.
                var gone = new List<UnitAgent.Transmission>();
                while (agent.Pending.Count > 0)
                {
                    // DateTime.MaxValue makes every queued item due now, so scheduled waits are
                    // ignored. A null ends this agent's drain.
                    var t = agent.Next(DateTime.MaxValue);
                    if (t is null) break;
                    if (Deferred(agent, t)) gone.Add(t);
                    else { Speak(agent, t, Clock.Invoke()); count++; }
                }
                foreach (var t in gone) agent.Enqueue(t);
            }
        return count;
    }

    /// <summary>An unsolicited, non-emergency transmission to a flight whose
    /// pilot is not to be disturbed yet waits.</summary>
    private bool Deferred(UnitAgent agent, UnitAgent.Transmission t)
        => t.Decision.Unsolicited && !t.Decision.Template.StartsWith("EMERG.", StringComparison.Ordinal)
        && QuietFor(t.Flight, agent) is not null;

    /// <summary>Puts one transmission on the air: the cockpit log, the voice
    /// when there is one, the clearance, the awaited readback and the next
    /// state of the life.</summary>
    private void Speak(UnitAgent agent, UnitAgent.Transmission t, DateTime now)
    {
        var f = t.Flight;
        var d = t.Decision;
        var life = LifeFor(f);
        // The unit is under a human controller. The AI then voices only its own unsolicited calls
        // and leaves answers to the human.
        var human = IsHuman(agent.Key);

        // Each early return calls Unprepare(t) so that nothing stays held for this transmission.
        if (human && !d.Unsolicited)
        {
            Unprepare(t);
            return;
        }

        if (d.Action.Kind == "NONE" || string.IsNullOrWhiteSpace(d.Spoken))
        {
            Unprepare(t);
            return;
        }
        // A hand-off that no longer describes the flight's state is not spoken.
        if (StaleHandover(life, d) is { } stale)
        {
            Unprepare(t);
            // The drop is logged with the reason StaleHandover built, naming the life's current
            // state and the expected one.
            Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), d.Template,
                null, null, null, null, null, null, null,
                $"dropped before speaking: {stale}");
            return;
        }
        // Say-again repeats are excluded as trigger and as candidates, so a repeat neither removes
        // the real hand-off nor is removed by it.
        if (d.Action.Kind == "CONTACT" && d.Intent != "say_again")
        {
            // The climb clearance's "contact the approach" and leaving the
            // square's "contact the TMA" can be two queued hand-offs at once;
            // the second is not said to a flight that already left.
            foreach (var dup in agent.Drop(q => q.Flight.Id == f.Id
                && q.Decision.Unsolicited && q.Decision.Action.Kind == "CONTACT"
                && q.Decision.Intent != "say_again" && !ReferenceEquals(q.Decision, d)))
                Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State),
                    dup.Decision.Template, null, null, null, null, null, null, null,
                    $"dropped: {d.Template} hands the flight over now");
        }
        // In strict mode a clearance kind that needs a readback (an answer or a repeat) is not
        // written until read back. WriteClearance below is skipped for it.
        var strict = Room.Ai.Level == "strict" && d.MustReadBack
            && (!d.Unsolicited || d.Intent == "say_again")
            && AiAction.ClearanceKinds.Contains(d.Action.Kind);

        agent.LastStartUtc = now;
        // The link is drawn with Rng. The same quality gives both the on-board readability and the
        // RF level handed to the voice.
        var link = LinkOf(f, agent.Key, Rng);
        var ok = Coverage.Heard(link.Quality, CoverageNow);
        var level = Coverage.LevelFor(link.Quality, Room.RfLevel, CoverageNow);
        // Any unreadable transmission sets the flag, and a readable new one clears it. A readable
        // repeat leaves the flag as it was.
        if (d.Intent != "say_again" || !ok) life.LastUnreadable = !ok;
        f.AddEvent("AI", agent.Name + ": " + d.Spoken + (ok ? "" : " (unreadable on board: out of range)"),
            unit: d.ClearanceUnit ?? life.ClearanceKey);
        if (!ok)
        {
            Log.Write(Room.Code, "coverage", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), d.Template,
                null, null, null, null, null, null, null,
                $"unreadable on board: q {link.Quality:0.00} ({link.DistanceNm:0.0} NM, site {link.Site})");
        }
        // The text goes into the life's history even when it was unreadable on board.
        life.Remember(now, agent.Key, "ATC", d.Spoken);

        // A say-again counts as readable whatever the coverage, so its effects below run and it
        // never becomes a new Unread.
        var readable = ok || d.Intent == "say_again";

        if (readable)
        {
            // Only a free-text emergency opens one: MAYDAY when the whole word appears, otherwise
            // PAN. ??= keeps an emergency that is already open.
            if (d.Template == "LLM" && d.Action.Kind == "EMERGENCY" && d.Intent == "emergency")
                life.Emergency ??= new(Regex.IsMatch(d.Spoken, @"\bMAYDAY\b", RegexOptions.IgnoreCase) ? "MAYDAY" : "PAN", agent.Key, now);
            if (d.Template == "LLM" && Regex.IsMatch(d.Spoken, @"\b(PAN PAN cancelled|distress traffic ended|MAYDAY cancelled)\b", RegexOptions.IgnoreCase))
                life.Emergency = null;

            // In strict mode the clearance is not written here.
            if (!strict)
                WriteClearance(f, d, now);
            KeepAltitude(life, d, now);

            // Only first transmissions of these kinds go to the debrief, not repeats.
            if (d.Action.Kind is "CLEARED" or "HOLD" or "REFUSED" or "TAXI" && d.Intent != "say_again")
                RecordDebrief(f, life, "clearance", d.Spoken, null, null, d.Template, agent.Key, null, null);
            if (d.Action.Kind == "CONTACT" && d.Action.Contact is { } contact)
                f.Advise("handover", "contact " + contact.Name + " " + contact.Freq, 120);

            // Squawk 7000 releases an assigned code instead of assigning 7000. Other codes are
            // assigned only on CLEARED or EMERGENCY.
            if (d.Action.Squawk is { } squawk && squawk != 7000 && d.Action.Kind is "CLEARED" or "EMERGENCY")
                _fm.AssignSquawk(f.Id, squawk);
            else if (d.Action.Squawk == 7000 && f.AssignedSquawk is not null)
                _fm.AssignSquawk(f.Id, null);

            // The decision that was unread is cleared only when this same object now gets through.
            if (ReferenceEquals(life.Unread, d)) life.Unread = null;
        }
        // Repeats leave the last decision, the substantive decision and the feedback as they were.
        if (d.Intent != "say_again")
        {
            life.LastDecision = d; life.LastDecisionUtc = now;
            if (Substantive(d)) life.LastSubstantive = d;
            if (!readable)
            {
                // The unread decision is kept until the same object gets through readable (see
                // above).
                life.Unread = d;
                SetFeedback(life, "(unreadable transmission from " + agent.Name + "): say again, or climb / wait for a better position", now);
            }
            else if (!d.Unsolicited || d.Feedback is not null)
            {
                // The decision's own feedback wins. Otherwise the waiting grade feedback is shown,
                // and it is used up either way.
                SetFeedback(life, d.Feedback ?? life.GradeFeedback, now);
                life.GradeFeedback = null;
            }
        }

        // The unit stays busy for the estimated speaking time even when no voice is rendered.
        var duration = UnitAgent.EstimateDuration(d.Spoken, t.Speed);
        agent.SetBusy(now + duration);
        var notHeard = NotHeardOnBoard(f, agent, d);
        if (notHeard)
        {
            Log.Write(Room.Code, "watchdog", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), d.Template,
                null, null, null, null, null, null, null,
                $"not heard on board (COM1 {f.Com1Mhz:0.000}): no readback awaited");
        }
        // A readback is awaited only when the transmission is readable and heard, and then only
        // for a readback clearance with items, or in strict mode. Example: a heard CLEARED with
        // MustReadBack and two readback items sets awaits.
        var awaits = readable && !notHeard && (!d.Unsolicited || d.Intent != "say_again")
            && (d.MustReadBack && d.Action.Kind is not ("INFORMATION" or "READBACK_CORRECTION") && d.Readback.Count > 0 || strict);
        // At the "basic" level no readback is tracked.
        if (awaits && Room.Ai.Level != "basic")
        {
            life.Pending = d;
            // The readback timer starts after the audio. SayAsync may later move it to the real
            // end of the audio.
            life.PendingSinceUtc = now + AudioOf(duration);
            life.PendingAudio = duration;
            // All readback counters restart for the new pending decision.
            life.ReadbackNags = 0;
            life.RunwayRestates = 0;
            life.ReadbackAttempts = 0;
            life.CorrectedItems = null;
            life.LateReadback = null;
            life.LateReadbackUntilUtc = null;
        }

        var voiced = false;
        // Voice is used only for AI units, with a speaker available and the budget not exceeded.
        // Rendering runs in the background, and _speaking goes up here and down in SayAsync's
        // finally.
        if (!human && _s.Speaker is { Available: true } sp && !OverBudget)
        {
            voiced = true;
            Interlocked.Increment(ref _speaking);
            // The voice-back notice is handed to this one render and cleared, so only one
            // transmission announces it.
            var notice = _noticePending;
            _noticePending = false;
            _ = SayAsync(sp, agent, f, d, t.Speed, notice, now, level, t);
        }
        else Unprepare(t);

        // Over budget the room is told once. VoiceDown sets _noticePending, which skips this on
        // later calls, and passes false so VoiceAvailable stays set.
        if (!voiced && !human && _s.Speaker is { Available: true } && OverBudget && !_noticePending)
        {
            Log.Write(Room.Code, "budget", f.Id, f.Callsign, agent.Key, null, null, null, null, null, null, null, null, null,
                $"over budget: {Budget.CallsThisHour} calls, {Budget.TtsSecThisHour:0} s TTS this hour");
            VoiceDown(f, agent, "voice budget exhausted: text only", false);
        }
        // The log records how long the transmission waited in the queue and how it went out.
        Log.Write(Room.Code, "spoken", f.Id, f.Callsign, agent.Key, RadioLife.Name(life.State), d.Template, null,
            d.Spoken, d.Intent, d.Action.Kind, null, d.Feedback, (now - t.QueuedUtc).TotalMilliseconds,
            voiced ? Spoken.SpeedName(t.Speed)
            : human ? "human unit, text only"
            : OverBudget ? "over budget, text only"
            : "no voice, text only");

        // A repeat, an unreadable transmission or a strict readback still awaited does not advance
        // the life here.
        if (d.Unsolicited && d.Intent == "say_again") return;
        if (!readable) return;
        if (awaits && strict) return;
        // When this decision is now the pending readback, its effect is not run here.
        if (!ReferenceEquals(life.Pending, d)) RunEffect(f, d);
        Advance(f, life, d, now, "answer");
    }

    /// <summary>Renders one transmission on the voice and keeps the channel
    /// audible while it plays; a voice that fails leaves the room on text.</summary>
    private async Task SayAsync(IAiSpeaker sp, UnitAgent agent, DORMETOR.Core.Flights.Flight f, Decision d, SpokenSpeed speed,
        bool notice, DateTime now, int? rf = null, UnitAgent.Transmission? t = null)
    {
        // The id ("x" plus 12 hex digits) tracks this render in _onAir and goes to the speaker.
        var id = "x" + Guid.NewGuid().ToString("N").Substring(0, 12);
        try
        {
            try
            {
                // The transmission is registered on air and kept audible while it renders.
                _onAir[id] = new OnAir(agent, f, d, Clock.Invoke(), t?.CallUtc);
                KeepAudible(f, agent, Clock.Invoke() + AudibleWhileRendering, id);
                var sent = Stopwatch.StartNew();
                // No RF level is sent when the coverage mode is "off".
                var spoken = await sp.SpeakAsync(Room, agent.Key, d.Spoken, speed,
                    CoverageNow.Mode == "off" ? null : rf, id, ChannelOf(agent, f), t?.PrepareId, CancellationToken.None);
                var renderMs = sent.Elapsed.TotalMilliseconds;
                // No duration means the speaker did not accept the transmission: the entry is
                // removed and the voice goes down.
                if (spoken?.DurationMs is not { } durationMs)
                {
                    _onAir.TryRemove(id, out _);
                    lock (_gate)
                        VoiceDown(f, agent, "sidecar did not accept the transmission: text only until it comes back", true);
                    return;
                }
                // Once rendered, the entry leaves _onAir, and only answers that are not reminders
                // move to _answersOnAir.
                if (!Reminder(d.Template) && _onAir.TryRemove(id, out var onAir) && IsAnswer(d))
                    _answersOnAir[id] = onAir;
                // The remaining audio is the duration minus the part already played, clamped.
                // Example: with 4000 ms and 1500 played, 2.5 s remain, and a negative played value
                // leaves the full 4 s.
                var left = TimeSpan.FromMilliseconds(durationMs) - TimeSpan.FromMilliseconds(Math.Clamp(spoken.PlayedMs, 0, durationMs));
                var pilotTalking = _s.PilotTransmitting?.Invoke(f) ?? false;
                // The channel stays audible to the end of the audio plus the tail, longer while
                // the pilot is transmitting.
                KeepAudible(f, agent, Clock.Invoke() + left + AudibleTail + (pilotTalking ? AudibleWhileRendering : TimeSpan.Zero), null);
                bool back;
                lock (_gate)
                {
                    // back is true when the voice was marked down before this success.
                    back = !VoiceAvailable;
                    VoiceAvailable = true;
                    Budget.TtsSecThisHour += durationMs / 1000d;
                    Budget.TtsSecTotal += durationMs / 1000d;
                    var endUtc = Clock.Invoke() + left;
                    // The busy window ends 300 ms after the end of the audio.
                    agent.SetBusyAudio(now + UnitAgent.EstimateDuration(d.Spoken, speed), endUtc + TimeSpan.FromMilliseconds(300));
                    // With HumanTimers the readback timer moves to the real end of the audio, but
                    // only while this decision is still the pending one.
                    if (HumanTimers && LifeOf(f.Id) is { } life && ReferenceEquals(life.Pending, d))
                    {
                        life.PendingSinceUtc = endUtc;
                        life.PendingAudio = left;
                    }
                }
                Log.Write(Room.Code, "timing", f.Id, f.Callsign, agent.Key, null, d.Template, null, null, null, null, null, null,
                    durationMs, TimingNote(t, now, renderMs, spoken, speed) + HearNote(f, agent, pilotTalking));
                // Either a pending notice or a recovery leads to a single "voice back" call.
                if (notice || back)
                {
                    var text = RtfTemplates.Fill(_s.Templates.Get("MISC.voiceBack")?.Atc ?? "{callsign}, voice service restored",
                        new Dictionary<string, string> { ["callsign"] = f.Callsign });
                    f.AddEvent("AI", agent.Name + ": " + text, d.ClearanceUnit);
                    await sp.SayAsync(Room, agent.Key, text, SpokenSpeed.Normal, CancellationToken.None);
                    Log.Write(Room.Code, "notice", f.Id, f.Callsign, agent.Key, null, null, null, text, null, null, null, null, null,
                        "voice back");
                    // The voice is back: every life left with the notice loses it.
                    lock (_gate)
                        foreach (var flight in _fm.FlightsIn(Room.Id))
                        {
                            var l = LifeOf(flight.Id);
                            // Only feedback that begins with the unavailable notice is cleared,
                            // and other feedback stays.
                            if (l?.Feedback is { } fb && fb.StartsWith(UnavailableNotice, StringComparison.Ordinal))
                                SetFeedback(l, null, DateTime.UtcNow);
                        }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including in the voice-back call, leaves the room on text.
                _log.LogWarning(ex, "AI say failed");
                lock (_gate)
                    VoiceDown(f, agent, "say failed: " + ex.GetType().Name, true);
            }
        }
        finally
        {
            // This always balances the increment made in Speak before the render started.
            Interlocked.Decrement(ref _speaking);
        }
    }

    private void VoiceDown(DORMETOR.Core.Flights.Flight f, UnitAgent agent, string why, bool sidecarDown = true)
    {
        // && binds before ||. A first sidecar failure, or any first down with no notice pending,
        // announces. Repeated failures while down stay silent.
        var announce = VoiceAvailable && sidecarDown || !_noticePending;
        // The budget path passes false, so VoiceAvailable stays true.
        if (sidecarDown) VoiceAvailable = false;
        // Speak hands this flag to the next voiced render, which announces that the voice is back.
        _noticePending = true;
        Log.Write(Room.Code, "voice", f.Id, f.Callsign, agent.Key, null, null, null, null, null, null, null, null, null, why);
        if (!announce) return;
        var now = Clock.Invoke();
        // Every flight with a life gets the text notice and the unavailable feedback.
        foreach (var flight in _fm.FlightsIn(Room.Id))
        {
            var life = LifeOf(flight.Id);
            if (life is null) continue;
            var text = RtfTemplates.Fill(_s.Templates.Get("MISC.unavailable")?.Atc ?? "{callsign}, AI controller unavailable, continue with the call button",
                new Dictionary<string, string> { ["callsign"] = flight.Callsign });
            flight.AddEvent("AI", text, life.ClearanceKey);
            SetFeedback(life, UnavailableNotice, now);
        }
        Log.Write(Room.Code, "notice", f.Id, f.Callsign, agent.Key, null, null, null, UnavailableNotice, null, null, null, null, null,
            "voice down");
        // The notice is also tried on the voice, in the background.
        if (_s.Speaker is { } sp)
            _ = TryNotice(sp, agent, f);
    }

    /// <summary>
    /// Any exception is discarded, since the voice itself may be what failed.
    /// </summary>
    private async Task TryNotice(IAiSpeaker sp, UnitAgent agent, DORMETOR.Core.Flights.Flight f)
    {
        try
        {
            await sp.SayAsync(Room, agent.Key,
                RtfTemplates.Fill(_s.Templates.Get("MISC.unavailable")?.Atc ?? "{callsign}, AI controller unavailable, continue with the call button",
                    new Dictionary<string, string> { ["callsign"] = f.Callsign }),
                SpokenSpeed.Normal, CancellationToken.None);
        }
        catch { }
    }

    /// <summary>
    /// A blind unit always counts as heard; otherwise the coverage of a freshly drawn link decides.
    /// </summary>
    private bool Heard(DORMETOR.Core.Flights.Flight f, UnitAgent unit)
        => unit.Blind || Coverage.Heard(LinkOf(f, unit.Key, Rng).Quality, CoverageNow);

    /// <summary>Writes a clearance on the unit it names and on the volumes of
    /// the same field the flight is in, ahead of or crossing.</summary>
    private void WriteClearance(DORMETOR.Core.Flights.Flight f, Decision d, DateTime now)
    {
        // Only clearance kinds that name a unit are written.
        if (!AiAction.ClearanceKinds.Contains(d.Action.Kind) || d.ClearanceUnit is null) return;
        var units = new List<string> { d.ClearanceUnit };
        var (kind, icao) = Regions.Split(d.ClearanceUnit);
        // Tower departure and arrival clearances also go on the same field's CTR and TMA when the
        // flight's situation lists them as inside, ahead or vertical.
        if (kind is "CTR" or "TMA" && icao.Length == 4
            && (d.Template.StartsWith("TWR.departure", StringComparison.Ordinal) || d.Template.StartsWith("TWR.arrival", StringComparison.Ordinal)))
        {
            var around = f.Situation.Inside.Concat(f.Situation.Ahead).Concat(f.Situation.Vertical)
                .Select(h => h.UnitKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var key in new[] { "CTR|" + icao, "TMA|" + icao })
                if (!units.Contains(key, StringComparer.OrdinalIgnoreCase) && around.Contains(key))
                    units.Add(key);
        }
        else if (kind is "CTR" or "TMA" && icao.Length == 4 && d.Template.StartsWith("XING.", StringComparison.Ordinal))
        {
            // Crossing clearances add every volume of the field crossed at the cleared altitude.
            foreach (var key in CrossedVolumes(f, icao, d.Action.AltFt, null))
                if (!units.Contains(key, StringComparer.OrdinalIgnoreCase))
                    units.Add(key);
        }
        // A CTR departure clearance starts the departure cover, and it adds the TMA when
        // DepartureCoverKey accepts it.
        if (kind == "CTR" && icao.Length == 4 && d.Template.StartsWith("TWR.departure", StringComparison.Ordinal)
            && LifeOf(f.Id) is { } life)
        {
            StartDepartureCover(f, life, d);
            if (DepartureCoverKey(life, "TMA|" + icao) && !units.Contains("TMA|" + icao, StringComparer.OrdinalIgnoreCase))
                units.Add("TMA|" + icao);
        }
        // A transit path is written only for crossing clearances whose transit is at the same
        // field.
        var path = d.Template.StartsWith("XING.", StringComparison.Ordinal)
            && LifeOf(f.Id)?.Transit is { } transit && transit.Icao.Equals(icao, StringComparison.OrdinalIgnoreCase)
            ? transit.Path : null;
        // ALPS clearances are written without an altitude.
        double? altFt = d.Template.StartsWith("ALPS.", StringComparison.Ordinal) ? null : d.Action.AltFt;
        foreach (var unit in units)
        {
            var report = d.Action.Report;
            // Report points are joined with ", ", or null when there are none.
            _fm.Clearance(f.Id, unit, d.Action.Kind, d.Action.Via, altFt,
                report is { Count: > 0 } ? string.Join(", ", report) : null, d.Spoken, path);
        }
    }

    /// <summary>
    /// False for an unknown unit; otherwise true when that unit's queue holds this template for
    /// this flight.
    /// </summary>
    private bool Queued(DORMETOR.Core.Flights.Flight f, string unitKey, string templateId)
        => _agents.TryGetValue(unitKey, out var agent)
        && agent.Pending.Any(q => q.Flight.Id == f.Id && q.Decision.Template == templateId);

    /// <summary>Why an unsolicited hand-off no longer fits the life it was
    /// queued for, or null when it still does.</summary>
    private static string? StaleHandover(RadioLife life, Decision d)
    {
        // Answers and repeats are never stale.
        if (!d.Unsolicited || d.Intent == "say_again") return null;
        // Only these four templates expect a state, and any other template is never stale.
        RadioState? expected = d.Template switch
        {
            "TWR.departure.handover" => RadioState.Departure,
            "XING.exit.handover" => RadioState.Inside,
            "AFIS.departure.exit" => RadioState.AfisDeparture,
            "GND.taxi.tower" => RadioState.Taxiing,
            _ => null,
        };
        // Example: a "GND.taxi.tower" queued while Taxiing, with the life since moved on, returns
        // the reason.
        if (expected is { } state && life.State != state)
            return "the life is in " + RadioLife.Name(life.State) + ", no longer in " + RadioLife.Name(state);
        return null;
    }

    private void Advance(DORMETOR.Core.Flights.Flight f, RadioLife life, Decision d, DateTime now, string why)
    {
        if (d.HandsToFis)
        {
            // Touch-and-go state is wiped so that the next approach starts clean.
            if (life.TouchGoDone)
            {
                // Close pattern after touch and go: the cycle is over, the next approach is a new one.
                life.TouchGoIcao = null; life.TouchGoDone = false; life.Intention = null;
                life.ArrivalRunway = null; life.ArrivalRoute = null; life.InboundPoints.Clear(); life.InboundIndex = 0; life.VacateSaid = false; life.FirstCallDueUtc = null;
            }
            // The information unit the order names wins; otherwise the one
            // ahead of the flight.
            life.FisKey = d.Action.Contact is { } c && Regions.Split(c.Unit).Item1 == "FIS"
                ? c.Unit : InformationAhead(f, null).Item1;
            // HandedFisKey is set only when the order names a FIS unit, and unlike FisKey it has
            // no fallback.
            life.HandedFisKey = d.Action.Contact is { } h && Regions.Split(h.Unit).Item1 == "FIS"
                ? h.Unit : null;
            // The crossing, reporting and transit state ends with the hand-off to information.
            life.Watch.Alt = null;
            life.CrossingKey = null;
            life.CrossingAgent = null;
            life.ReportPoint = null;
            life.ExitPoint = null;
            life.Transit = null;
            // A hand-off to the tower of the flight's own destination is the
            // arrival call.
            var arrivalIcao = IcaoOf(f.Destination);
            // Example: destination ICAO X with contact "TWR|X" gives ArrivalCall, and any other
            // contact gives FisInitial.
            if (arrivalIcao != null && d.Action.Contact is { } arrivalC && arrivalC.Unit.StartsWith("TWR|", StringComparison.Ordinal)
                && arrivalC.Unit.EndsWith(arrivalIcao, StringComparison.OrdinalIgnoreCase))
            {
                Move(f, life, RadioState.ArrivalCall, now, why);
                return;
            }
            Move(f, life, RadioState.FisInitial, now, why);
            return;
        }
        // Otherwise the life moves only when NextState parses, and an unknown name leaves it
        // unchanged.
        if (d.NextState is { } nextRaw && RadioLife.Parse(nextRaw) is { } next)
        {
            // On entering FisInitial or EnRoute, the decision's FIS unit is used when it has one,
            // otherwise the FIS at the flight's position.
            if (next is RadioState.FisInitial or RadioState.EnRoute)
                life.FisKey = Regions.Split(d.Unit).Item1 == "FIS" ? d.Unit : FisAt(f).Item1;
            Move(f, life, next, now, why);
        }
    }

    /// <summary>A blind-pilot handler recognises the announcement in the
    /// pilot's own transmission and moves the life; a wrong read changes
    /// nothing and never throws.</summary>
    private void AdvanceBlind(DORMETOR.Core.Flights.Flight f, RadioLife life, string text, DateTime now)
    {
        // Null text counts as empty, so the keyword checks do not throw.
        var t = text ?? "";
        switch (life.State)
        {
            // A blind departure moves on "leaving", or on its own once airborne.
            case RadioState.BlindDeparture when t.Contains("leaving", StringComparison.OrdinalIgnoreCase) || Airborne(f):
                life.FisKey = FisAhead(f).Item1;
                Move(f, life, RadioState.FisInitial, now, "blind departure announced");
                break;
            // "final" is checked first, so text that also says "downwind" lands the life.
            case RadioState.BlindArrival when t.Contains("final", StringComparison.OrdinalIgnoreCase):
                Move(f, life, RadioState.Landed, now, "final announced");
                break;
            case RadioState.BlindArrival when t.Contains("overhead", StringComparison.OrdinalIgnoreCase)
                                           || t.Contains("downwind", StringComparison.OrdinalIgnoreCase):
                Move(f, life, RadioState.Circuit, now, "circuit announced");
                break;
            case RadioState.TouchGoAway when t.Contains("leaving the circuit", StringComparison.OrdinalIgnoreCase):
                break;
        }
    }
}
