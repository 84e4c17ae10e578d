using System.Collections.Concurrent;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Model;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Ai;

/// <summary>
/// The traffic in one station: the automatic units of one facility and their world.
/// </summary>
public sealed partial class AiController
{
    /// <summary>A frequency in MHz, or nothing when it is missing or not positive.</summary>
    private static double? Mhz(string freq)
        => double.TryParse(freq, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0
            ? v : null;

    /// <summary>The channel this unit speaks on: its own frequency, else the aircraft's COM1.</summary>
    private static double? ChannelOf(UnitAgent agent, Flight f)
        => Mhz(agent.Freq) ?? (f.Com1Mhz > 0 ? f.Com1Mhz : null);

    // =================== answers ===================


    /// <summary>The reason a transmission must not start now, or null: the pilot, or anyone on his frequency ([H3]).</summary>
    internal string HoldReason(UnitAgent agent, UnitAgent.Transmission t, DateTime now)
    {
        var f = t.Flight;
        if (_s.PilotTransmitting?.Invoke(f) == true) return "carrier";
        // "Any radio call audible on the aircraft's audio device":
        // ours too, not only another station's.
        var channel = Mhz(agent.Freq);
        if (_s.ChannelBusy is { } busy
            && ((channel is not null && busy(Room.Id, channel)) || (f.Com1Mhz > 0 && busy(Room.Id, f.Com1Mhz))))
            return "carrier";
        if (_s.LastCarrierEnd is not { } lastEnd) return null;
        // Only a carrier that ended after the transmission was queued, and not after now, counts.
        // The unit's own frequency and the aircraft's COM1 are both looked at, once when they are the same.
        double? com1 = f.Com1Mhz > 0 ? f.Com1Mhz : null;
        // When the unit has its own frequency and it equals COM1, only one lookup is made, so the
        // same carrier is not weighed twice.
        foreach (var channelHz in channel == com1 ? new[] { channel }
                                                   : new[] { channel, com1 })
        {
            if (lastEnd(Room.Id, channelHz) is not { } end) continue;
            // A carrier that ended before this was queued was already waited out before the
            // decision. One that ends after now is not counted by this check.
            if (end.EndUtc <= t.QueuedUtc || end.EndUtc > now) continue;
            // A carrier is known when we hear and the flight that made it belongs to this room.
            bool known = end.FlightId is string id && Ears
                         && _fm.Find(id) is { } heardNow
                         && FlightManager.RoomIdOf(heardNow) == Room.Id;
            // ...unless we had already finished hearing that same call: then this is an
            // ANSWER to it, and there is nothing left for us to hear ([2.3]).
            if (known && HeardUtc(end.FlightId) is { } heard && heard >= end.EndUtc) continue;
            // An unknown speaker gets ListenOther. The pilot's own call, when this transmission
            // answers it, gets ListenOwnWait. Any other known call gets ListenWait.
            var window = !known ? ListenOther
                       : end.FlightId.Equals(f.Id, StringComparison.OrdinalIgnoreCase) && IsAnswer(t.Decision)
                           ? ListenOwnWait : ListenWait;
            // With a window of 2 s and a carrier that ended 1.5 s ago, the result is "listen". At
            // 2 s or later this channel no longer holds it.
            if (now - end.EndUtc < window) return "listen";
        }
        return null;
    }

    /// <summary>The reason a queued transmission is beyond sending, or null: settled by an ANSWER that overtook it ([2.5]).</summary>
    internal string StaleReason(UnitAgent.Transmission t, UnitAgent agent = null)
    {
        var f = t.Flight;
        var d = t.Decision;
        // HeardUtc is nullable. For a pilot never heard, every "heard >" comparison below is
        // false, so those rules never drop anything.
        var heard = HeardUtc(f.Id);

        // A reminder the pilot answered in the meantime ([2.3]).
        if (Reminder(d.Template) && heard > t.QueuedUtc)
            return "the pilot called after the reminder was decided";

        // A readback that is no longer awaited ([2.3]).
        if (d.Template == "MISC.readback"
            && LifeOf(f.Id)?.Pending is null)
            return "no readback is awaited any more";

        // Somebody else's frequency now: dropped, not held ([2.5]).
        if (agent is not null && RetunedAway(f, agent, t.QueuedUtc))
            return "dropped: pilot retuned";

        // An ANSWER that was spoken in its place: relaying the same clearance twice annoys far more than
        // not speaking it ([2.5]).
        if (IsAnswer(d))
        {
            // The SAME question already got an answer: the pilot asked again, and this
            // message is no longer an answer to anything ([2.5]).
            if (t.CallUtc is { } asked && CallUtc(f.Id) is { } retried && retried > asked)
                return SupersededNote;
        }

        // Anything else the pilot asked: once he has asked again, the older question WAS the old
        // information ([2.3]). The newer one still stands, so this refuses the older one.
        if (!d.Unsolicited && heard > t.QueuedUtc
            && _agents.Values.Any(a => a.Pending.Any(q =>
                q.Flight.Id == f.Id && !q.Decision.Unsolicited
                && q.QueuedUtc > t.QueuedUtc && q.QueuedUtc >= heard)))
            return "superseded by the answer to the pilot's newer call";

        return null;
    }

    /// <summary>
    /// Whether a transmission may start: it must not be stale, and the frequency must not hold it ([H3]).
    /// A stale one is dropped and logged; a held one is queued again a moment later.
    /// </summary>
    private bool PassGate(UnitAgent agent, UnitAgent.Transmission t, DateTime now, out bool hold)
    {
        hold = false;
        // Staleness is checked before the hold, so a stale transmission is dropped rather than
        // requeued and retried forever.
        if (StaleReason(t, agent) is { } stale)
        {
            Unprepare(t);  // the prepared speech is cancelled with the transmission
            var life = LifeOf(t.Flight.Id);
            Log.Write(Room.Code, "dropped", t.Flight.Id, t.Flight.Callsign, agent.Key,
                life is null ? null : RadioLife.Name(life.State), t.Decision.Template, null,
                t.Decision.Spoken, null, null, null, null,
                (now - t.QueuedUtc).TotalMilliseconds, stale);
            // A readback is only still wanted while it is still AWAITED: once nothing is pending,
            // its feedback goes with it ([2.3]).
            if (t.Decision.Template == "MISC.readback" && life is not null
                && life.Feedback?.StartsWith("read back: ", StringComparison.Ordinal) == true
                && life.Pending is null)
                life.Feedback = null;
            return false;
        }

        if (HoldReason(agent, t, now) is { } why)
        {
            // A unit must not speak while the pilot does, nor into a carrier that is still on the air:
            // it stays queued and is tried again shortly.
            hold = true;
            // Logged only on the first hold. Later retries come every half second and would
            // otherwise flood the log.
            if (t.HeldSinceUtc is null)
                Log.Write(Room.Code, "held", t.Flight.Id, t.Flight.Callsign, agent.Key,
                    null, t.Decision.Template, null, null, null, null, null, null,
                    (now - t.QueuedUtc).TotalMilliseconds,
                    why == "carrier" ? "the frequency is in use: the unit waits"
                                     : "a station just transmitted: the unit listens for its call first");
            // HeldSinceUtc and FirstDueUtc keep their first values across every requeue, so
            // TimingNote measures the whole hold and the original answer delay. A carrier is
            // retried after 1 s, a listen wait after 0.5 s.
            agent.Enqueue(t with
            {
                DueUtc = now.AddSeconds(why == "carrier" ? 1 : 0.5),
                HeldSinceUtc = t.HeldSinceUtc ?? now,
                FirstDueUtc = t.FirstDueUtc ?? t.DueUtc,
            });
            return false;
        }

        return true;
    }


    /// <summary>
    /// Records until when a flight's call is heard by a unit, keyed by flight and unit ([H3]).
    /// With an id a new entry is made; without one, only an existing entry has its time moved.
    /// </summary>
    internal void KeepAudible(Flight f, UnitAgent agent, DateTime until, string id = null)
    {
        var key = (f.Id, agent.Key);
        if (id is not null)
        {
            // Off the party line, a unit on another frequency than the pilot's COM1 does not hear him,
            // unless it is the unit his COM1 resolves to. On the party line everyone hears everyone.
            if (!Room.PartyLine && Mhz(agent.Freq) is { } own && !SameCom1(f.Com1Mhz, own)
                && (AgentOnCom1(f)?.Key.Equals(agent.Key, StringComparison.OrdinalIgnoreCase) != true))
                return;
            // The COM1 at the moment of the call is stored with the entry. AudibleUnits and
            // OnRetuned compare later frequencies against it.
            _audible[key] = new Audible(until, f.Com1Mhz, id);
            return;
        }
        // TryUpdate compares against the entry just read. If another thread replaced it meanwhile,
        // that newer entry wins and this move is skipped.
        if (_audible.TryGetValue(key, out var a)) _audible.TryUpdate(key, a with { Until = until }, a);
    }

    /// <summary>The units an aircraft's transmissions are still being heard by, lazily expired ([H3]).</summary>
    public IReadOnlyList<string> AudibleUnits(string flightId)
    {
        var now = Clock();
        // Off the party line, a transmission heard on another frequency than the aircraft's COM1 does not count ([2.11]).
        double? com1 = Room.PartyLine ? null : _fm.Find(flightId)?.Com1Mhz;
        var heard = new List<string>();
        foreach (var ((fid, key), a) in _audible)
        {
            // Expired entries of every flight are pruned here, not only the asked flight's.
            // Removing entries while enumerating a ConcurrentDictionary is allowed.
            if (a.Until <= now) { _audible.TryRemove((fid, key), out _); continue; }
            if (!fid.Equals(flightId, StringComparison.OrdinalIgnoreCase)) continue;
            if (com1 is { } tuned && !SameCom1(tuned, a.Com1)) continue;
            heard.Add(key);
        }
        return heard;
    }

    /// <summary>Equal within less than half a step of the hundredth of a megahertz; 0 is "off frequency".</summary>
    private static bool SameCom1(double a, double b)
        => a > 0 && b > 0 ? Math.Abs(a - b) < 0.0025 : a <= 0 && b <= 0;

    /// <summary>
    /// Remembers which frequency the aircraft is on at each moment, when it changes, so that
    /// a reply is read as what it was a reply to and not as what the pilot managed to tune to
    /// afterwards, and an answer the pilot cannot hear any more is not spoken.
    /// </summary>
    internal void NoteCom1(Flight f, DateTime now)
    {
        var mhz = f.Com1Mhz;
        var history = _com1History.GetOrAdd(f.Id, _ => new());
        double from;
        lock (history)
        {
            // The first observation is stamped DateTime.MinValue, so Com1At finds it for any
            // earlier instant. A first observation is not a retune and raises no OnRetuned.
            if (history.Count == 0) { history.Add((DateTime.MinValue, mhz)); return; }
            if (SameCom1(history[^1].Com1, mhz)) return;
            from = history[^1].Com1;
            history.Add((now, mhz));
            // Only the last 16 changes are kept. For an instant before the oldest kept entry,
            // Com1At returns null, so RetunedAway answers false.
            if (history.Count > 16) history.RemoveRange(0, history.Count - 16);
        }
        // Called outside the lock, so the hear-list work in OnRetuned never runs while the history
        // is held.
        OnRetuned(f, from, mhz, now);
    }

    /// <summary>The frequency the aircraft was on at a given instant, if it has been observed.</summary>
    private double? Com1At(Flight f, DateTime utc)
    {
        if (!_com1History.TryGetValue(f.Id, out var history)) return null;
        lock (history)
            for (var i = history.Count - 1; i >= 0; i--)
                if (history[i].AtUtc <= utc) return history[i].Com1;
        return null;
    }

    /// <summary>
    /// Whether the aircraft was tuned to this unit's frequency at <paramref name="sinceUtc"/> and is not now.
    /// Only where both answers are known, and never on the party line.
    /// </summary>
    internal bool RetunedAway(Flight f, UnitAgent agent, DateTime sinceUtc)
    {
        if (Room.PartyLine || Mhz(agent.Freq) is not { } mine) return false;
        // Records the current COM1 first, so a change not yet seen is logged and its hear-list
        // entries are dropped before the comparison.
        NoteCom1(f, Clock());
        return Com1At(f, sinceUtc) is { } was && SameCom1(was, mine) && !SameCom1(f.Com1Mhz, mine);
    }

    /// <summary>
    /// The aircraft changing frequency drops what is still heard of it on the frequency the pilot has
    /// left ([2.11]): the entry goes out of the hear list at once, and a transmission still on air is
    /// cancelled on the sidecar where one is there to ask.
    /// </summary>
    private void OnRetuned(Flight f, double oldMhz, double newMhz, DateTime now)
    {
        if (Room.PartyLine) return;
        foreach (var ((fid, key), a) in _audible)
        {
            if (!fid.Equals(f.Id, StringComparison.OrdinalIgnoreCase)) continue;
            // Entries recorded on the frequency the pilot has just tuned to stay in the hear list.
            if (SameCom1(a.Com1, newMhz)) continue;  // a call from the frequency he is on is not affected
            // A failed remove means another thread took the entry. Skipping it keeps the drop from
            // being logged twice.
            if (!_audible.TryRemove((fid, key), out _)) continue;
            var life = LifeOf(f.Id);
            var id = a.Id is { } spoken && _onAir.TryRemove(spoken, out var going) ? going : null;
            var note = FormattableString.Invariant($"dropped: pilot retuned (COM1 {oldMhz:0.000} -> {newMhz:0.000}): out of his hear list at once");
            if (id is { } onAir && _s.Speaker is { } sp)
            {
                // The cancel runs without being awaited and logs its own result. The continue
                // keeps this loop from logging it a second time.
                _ = CancelRetunedAsync(sp, a.Id, onAir, note);
                continue;
            }
            Log.Write(Room.Code, "dropped", f.Id, f.Callsign, key,
                life is null ? null : RadioLife.Name(life.State),
                null, null, null, null, null, null, null, null,
                note + "; already on air, no longer heard");
        }
    }

    private async Task CancelRetunedAsync(IAiSpeaker sp, string id, OnAir a, string note)
    {
        bool cut;
        // Any failure of the sidecar counts as not cut, and the log says the call was already on
        // air.
        try { cut = await sp.CancelAsync(Room, a.Agent.Key, id); }
        catch { cut = false; }
        var life = LifeOf(a.Flight.Id);
        Log.Write(Room.Code, "dropped", a.Flight.Id, a.Flight.Callsign, a.Agent.Key,
            life is null ? null : RadioLife.Name(life.State), a.Decision.Template, null,
            a.Decision.Spoken, null, null, null, null,
            (Clock() - a.SentUtc).TotalMilliseconds,
            note + (cut ? "; cancelled on the sidecar before it went on air" : "; already on air, no longer heard"));
    }

    /// <summary>
    /// What the answer sheet records about the COM1 a pilot called on: which unit our logic
    /// resolves that frequency to, and whether the hear-list gate lets that unit answer.
    /// </summary>
    private string HearNote(Flight f, UnitAgent agent, bool gateBusy)
    {
        var heard = _fm.UnitKeyOnFrequency(f);
        var audible = heard is not null && UnitResolver.UnitOf(heard).Equals(agent.Key, StringComparison.OrdinalIgnoreCase);
        return FormattableString.Invariant($"; COM1 {f.Com1Mhz:0.000} resolves to {heard ?? "nothing"}{(audible ? "" : " (not this unit: kept in the hear list until the audio is over)")}{(gateBusy ? "; the frequency was in use: the sidecar holds it" : "")}");
    }

    /// <summary>The shared queuing and sidecar timing figures of the trace lines.</summary>
    private static string TimingNote(UnitAgent.Transmission t, DateTime spokeUtc, double sidecarMs,
        AiSpoken r, SpokenSpeed speed)
    {
        var speedWord = Spoken.SpeedName(speed);
        // A test of a template not in the registry ([H3]) has no queuing to speak of.
        if (t is null) return speedWord;
        var queueMs = (spokeUtc - t.QueuedUtc).TotalMilliseconds;
        // FirstDueUtc is set on the first hold, so the delay shown is the one decided, not a
        // requeue's.
        var dueMs = ((t.FirstDueUtc ?? t.DueUtc) - t.QueuedUtc).TotalMilliseconds;
        var heldMs = t.HeldSinceUtc is { } h ? (spokeUtc - h).TotalMilliseconds : 0;
        var renderMs = r.RenderMs?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?";
        var prepared = r.Prepared ? ", prepared at the decision" : t.PrepareId is not null ? ", not prepared" : "";
        var played = r.PlayedMs > 0 ? FormattableString.Invariant($"; {r.PlayedMs} ms of it on air when the sidecar answered (streamed)") : "";
        // A due time earlier than the queuing time shows as 0 rather than a negative delay.
        return FormattableString.Invariant($"{speedWord}; queued {queueMs:0} ms (answer delay {Math.Max(0, dueMs):0}, held {heldMs:0} for the frequency, rest = unit busy / tick); sidecar answered in {sidecarMs:0} ms (render {renderMs} ms after the hand-over{prepared}){played}; on air: see the sidecar's log");
    }


    // =================== leaving, as opposed to crossing or entry ===================


    internal static bool IsLeaveRequest(string text)
        => text is not null && LeaveRx.IsMatch(text) && !TouchGoRx.IsMatch(text);

    private Decision LeaveDecision(Flight f, RadioLife life, UnitAgent agent, DateTime now)
    {
        // Who the aircraft is INSIDE right now ([3.3]).
        var inside = f.Situation.Inside
            .Where(h => h.Type is "CTR" or "TMA" or "FIZ").Select(h => h.UnitKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var (entryPoint, entryAt, entryFl, entrySpeed) = InformationAhead(f, VolumeLeftBy(f, life));
        var entry = new AiContact(entryPoint, entryAt, entryFl);
        bool squawkSet = f.AssignedSquawk is not null || life.AssignedSquawk is not null;

        switch (life.State)
        {
            case RadioState.Departure:
            case RadioState.AfisDeparture:
                // [§7.2]: departure's only job toward a leaver is to release it.
                var dep = DepIcao(f, life);
                // If the departure aerodrome appears on either side of the crossing pair of any
                // volume the aircraft is in, it is released with the exit point. Otherwise it is
                // handed off.
                if (inside.Any(k => Regions.Split(k).Item1 == dep)
                    || inside.Any(k => Regions.Split(k).Item2 == dep))
                    return LeavingControl(ValuesFor(f, life, agent, life.State == RadioState.Departure ? "TWR.departure.exit" : "AFIS.departure.exit")
                        .GetValueOrDefault("point"));
                return Handoff(life.Handover ?? entry, null, true, false);

            case RadioState.Inside:
                if (life.CrossingKey is { } ck && inside.Contains(ck))
                    return LeavingControl(life.ExitPoint ?? life.ReportPoint);
                return Handoff(HandoverFor(f, life) ?? entry, null, true, squawkSet);

            case RadioState.Alps:
                // Within 300 ft below the floor already counts as leaving. With a floor of 10000
                // ft, anything from 9700 ft up counts.
                if (f.State is { } al && al.AltitudeMslFt >= AlpsFloorFt(f) - 300)
                    return LeavingControl("leaving airspace Charlie");
                var nextC = AlpsNext(f, life);
                StayOf(life).Next = nextC;
                AlpsToArrival(f, life, nextC, now);
                return Handoff(nextC, null, true, true);

            // The pilot has left the crossed volume: the crossing is over ([H1.3]).
            case RadioState.CrossingCall:
                // The crossing is cleared completely, so later decisions do not treat the finished
                // crossing as still active.
                life.CrossingKey = null;
                life.CrossingAgent = null;
                life.ReportPoint = null;
                life.ExitPoint = null;
                life.Transit = null;
                return Handoff(entry, null, true, false);

            // A warned crossing the pilot left before we spoke: the request still stands ([3.12]).
            case RadioState.Warning when life.CrossingAgent is { } wfid:
                life.CrossingRequested = false;
                return Handoff(ContactOf(wfid), RadioState.CrossingCall, false, false);

            // The pilot wants LEAVING ([§5.9](e)): not crossing.
            case RadioState.Warning or RadioState.FisInitial or RadioState.EnRoute or RadioState.FisChange:
                var leaveDep = IcaoOf(f.Departure);
                var leaveDest = IcaoOf(f.Destination);
                // The next touch-and-go is the aerodrome the flight is heading for before its
                // destination.
                var leaveNext = NextTouchGo(f) ?? leaveDest;
                // A touch-and-go still ahead on the route at an aerodrome ([Ai 5.9]).
                if (life.State == RadioState.EnRoute
                    && f.Route.Skip(Math.Max(0, f.NextIndex)).FirstOrDefault(w => w.TouchGo) is { } tgw
                    && IcaoOf(tgw.Name) is { } tgAd && RoleAt(tgAd) == "AD")
                    return Build(f, life, agent, "BLIND.touchgo.leave", null, "report_leaving",
                        null, null, null, null, null, null, null, null, null, null, null, "~");
                // Each unit is kept once, and the airspace reached soonest within the FIR horizon
                // is chosen.
                var airspace = HorizonsNeeded(f, life, leaveNext)
                    .SelectMany(q => _fm.AheadWithin(f, q, 60, 1))
                    .GroupBy(h => h.UnitKey, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                    .Where(h => h.Type is "CTR" or "TMA" or "TIZ" or "FIZ" or "ATZ" && h.EtaSec <= FirHorizonSec)
                    .OrderBy(h => h.EtaSec)
                    .FirstOrDefault();
                if (airspace is not null)
                {
                    var region = Regions.Split(airspace.UnitKey).Item2;
                    // The next airspace being the next aerodrome's tower or AFIS: handed over to it ([Ai 5.9]).
                    if (leaveNext is not null && region == leaveNext
                        && RoleAt(leaveNext) is "TWR" or "AFIS")
                        return HandoverToNextStation(leaveNext);
                    // Any other airspace ahead, unless it is the departure's own while still near it: a crossing.
                    if (!(region == leaveDep && NearDeparture(f)) && region != leaveNext)
                    {
                        var who = CrossingUnitFor(f, airspace.UnitKey, airspace.Frequency);
                        life.Warned.Add(airspace.UnitKey);
                        life.CrossingKey = airspace.UnitKey;
                        life.CrossingAgent = who;
                        CrossingPoints(f, life, who, airspace);
                        life.CrossingRequested = false;
                        return Handoff(ContactOf(who), RadioState.CrossingCall, false, false);
                    }
                }
                if (leaveNext is not null && RoleAt(leaveNext) is "TWR" or "AFIS"
                    && NearField(leaveNext, TransitEntryMaxNm, f))
                    return HandoverToNextStation(leaveNext);
                // A change of service is given only when a FIS unit is already set and differs.
                // Otherwise the pilot is told to report back.
                if (life.FisKey is { } flk && !flk.Equals(entry.Unit, StringComparison.OrdinalIgnoreCase))
                {
                    // CHANGE OF SERVICE ([2.9]): the next service and its frequency.
                    life.FisKey = entry.Unit;
                    return Handoff(entry, RadioState.FisChange, false, false);
                }
                // The time of leaving is kept alongside the flag so the absence can be timed
                // later.
                life.AwayFromFrequency = true;
                life.AwaySinceUtc = now;
                return Build(f, life, agent, "MISC.leave.reportback", null, "request");

            default:
                return null;
        }

        // Asks him to call the next unit: the leave request's answer with that contact, moving to
        // the given state, with squawk 7000 when asked.
        Decision Handoff(AiContact next, RadioState? state, bool toFis, bool squawk7000)
        {
            var d = Build(f, life, agent, "MISC.leave.request",
                new Dictionary<string, string> { ["squawk7000"] = squawk7000 ? "7000" : null }, "request",
                squawk: squawk7000 ? 7000 : null, contact: next);
            return d with { NextState = state is { } s ? RadioLife.Name(s) : null, HandsToFis = toFis };
        }

        // He stays with this unit until he has left: report leaving at the point.
        Decision LeavingControl(string point) =>
            Build(f, life, agent, "MISC.leave.remain",
                new Dictionary<string, string> { ["point"] = point ?? "leaving the zone" }, "request",
                kindOverride: "INSTRUCTION");

        // The next aerodrome's tower or AFIS takes him: its zone counts as announced, a field other
        // than the destination is flown as a touch and go, and its first call falls due.
        Decision HandoverToNextStation(string ad)
        {
            TakeArrival(life, ad, IcaoOf(f.Destination));
            var afis = RoleAt(ad) == "AFIS";
            FirstCallDue(f, life, now, AudioOf(PilotCall));
            return Handoff(ContactOf((afis ? "AFIS|" : "TWR|") + ad), afis ? RadioState.AfisArrival : RadioState.ArrivalCall, false, false);
        }
    }

    /// <summary>
    /// An exit report that names the exit point but leaves out "leaving": passed, with a minor note,
    /// where the only blocking problems were the words or the level.
    /// </summary>
    private CallGrade ExitReportWithoutLeaving(Flight f, RadioLife life, UnitAgent com1, NormalizedCall call, CallGrade best)
    {
        var template = life.State switch
        {
            RadioState.Departure => "TWR.departure.exit",
            RadioState.AfisDeparture => "AFIS.departure.exit",
            RadioState.Inside => "XING.exit",
            _ => null,
        };
        // A call that says "request" or "requesting" is a request, not an exit report, and is left
        // to the normal grade.
        if (template is null || best.Template != template || call.Callsign is null
            || call.Has("request") || call.Has("requesting"))
            return null;
        // All over no blocking problems is true, so a grade without blocking problems also passes
        // here.
        if (!best.Problems.Where(p => p.Blocking).All(p => p.Role is "words" or "level"))
            return null;

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void AddName(string name)
        {
            if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
        }
        if (life.State == RadioState.Inside)
        {
            AddName(life.ExitPoint);
            AddName(life.ReportPoint);
        }
        else
        {
            AddName(ValuesFor(f, life, com1, template).GetValueOrDefault("point"));
            AddName(life.DepartureRoute);
        }

        var namedPoint = call.Points.Any(p => names.Contains(p));
        var leaving = call.Has("leaving");
        // Inside a crossing, "leaving" alone is enough. In the departure states a named exit point
        // is required.
        if (!namedPoint && (!leaving || life.State != RadioState.Inside))
            return null;
        // The departure states also need a level or the word "leaving".
        if (life.State != RadioState.Inside
            && call.AltitudeFt is null && call.FlightLevel is null && !leaving)
            return null;

        // When "leaving" was said, nothing is noted and the severity is "-".
        var feedback = leaving ? null
            : life.State == RadioState.Inside
                ? "say \"leaving your control zone / TMA\" at the exit point [§7.2] (minor)"
                : "say \"leaving the control zone\" in the exit report [§5.3] (minor)";
        return best with
        {
            Pass = true,
            Problems = Array.Empty<GradeProblem>(),
            Feedback = feedback,
            Severity = feedback is null ? "-" : "m",
        };
    }

    internal static bool IsCrossingRequest(string text)
        => text is not null && CrossRequestRx.IsMatch(text);

    /// <summary>Whether every word said is a word of the unit's name.</summary>
    private static bool NamesUnit(string said, UnitAgent a)
    {
        // Blank text names no unit. Otherwise the match ignores case and treats commas as spaces.
        if (string.IsNullOrWhiteSpace(said)) return false;
        var words = a.Name.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        return said.ToLowerInvariant().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .All(words.Contains);
    }
}
