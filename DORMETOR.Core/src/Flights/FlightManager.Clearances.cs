using System.Collections.Concurrent;
using System.Security.Cryptography;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Flights;

/// <summary>
/// Multiple simulated aircraft and connected sessions. Each session sees/controls one aircraft at a time.
///
/// Rooms: every flight belongs to a room. When <see cref="RoomsEnabled"/> is false (single-user
/// installation), all flights and sessions live in <see cref="DefaultRoom"/> with a blank code
/// and no expiry, and the package behaves exactly as before. When enabled, a room is created on
/// demand from a data package upload; it gets a 6-digit code, serves the client with no API key,
/// shares flights/sessions/AI/frequencies with everyone who knows the code, and expires a number
/// of hours after the last client request.
/// </summary>
public sealed partial class FlightManager : IAsyncDisposable
{
    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read alongside the increment in Refresh.
    /// </summary>
    public long Refreshes => Interlocked.Read(ref _refreshes);

    // ---------- radio and clearances ----------

    /// <summary>
    /// Radio call of the pilot to a unit; the text is shown in the bubble. The AI controller of
    /// the room answers it when there is one.
    /// </summary>
    public bool CallMade(string flightId, string unitKey, string? text)
    {
        var f = Find(flightId);
        if (f is null) return false;
        if (text is not null && text.Length > MaxCallText) text = text[..MaxCallText];   // radio bubble: the limit is imposed by the client contract (200)
        // Only the latest call time per unit is kept.
        lock (f.Calls) f.Calls[unitKey] = DateTime.UtcNow;
        f.AddEvent("CALL", text ?? $"called {UnitName(unitKey)}", unitKey);

        if (ExamMode) return true;   // in an exam everything is answered by a human, calls only log
        // A failing AI controller is only logged; the call is already recorded and still reported
        // as accepted.
        if (AiOf(f) is { } ctrl) { try { ctrl.OnCall(f, unitKey, text); } catch (Exception e) { _log.LogWarning(e, "AI controller failed on a call of {Callsign}", f.Callsign); } return true; }

        // Nobody else on the frequency: the addressee answers on its own (otherwise the
        // pilot wonders forever whether anybody hears him).
        if (ExamMode || ControllersOnlineIn(f.RoomId) > 0) return true;
        var hit = f.Situation.Inside.Concat(f.Situation.Ahead).FirstOrDefault(h => h.UnitKey == unitKey);
        var fis = unitKey.StartsWith("FIS|", StringComparison.Ordinal) || hit?.Type is "FIS" or "FIR";
        // ACK for FIS/FIR units and advisory CTAs; everything else becomes CLEARED, including a
        // unit found in neither list.
        var kind = fis || (hit?.Type == "CTA" && hit.Severity == "advisory") ? "ACK" : "CLEARED";
        // Fire-and-forget; the task catches its own exceptions, so the call returns immediately.
        _ = AutoAnswerAsync(f.Id, unitKey, kind);
        return true;
    }

    /// <summary>Answers the addressee's own call after a delay when nobody but the pilot is
    /// on the frequency. Skipped if the addressee has already spoken to this aircraft.</summary>
    private async Task AutoAnswerAsync(string flightId, string unitKey, string kind)
    {
        try
        {
            await Task.Delay(AutoAnswerDelay);
            // Re-checked after the delay: the flight may have ended or an exam may have started
            // meanwhile.
            var f = Find(flightId); if (f is null || ExamMode) return;
            if (ControllersOnlineIn(f.RoomId) > 0) return;   // a real controller showed up within the delay: human control takes over
            // Any stored reply from this unit suppresses the automatic answer, including HOLD and
            // REFUSED. A CANCEL removes the entry, so a later call can be auto-answered again.
            lock (f.Clearances) { if (f.Clearances.ContainsKey(unitKey)) return; }   // it already answered this aircraft
            var name = UnitName(unitKey);
            Clearance(f.Id, unitKey, kind, via: null, altFt: null, report: null,
                text: kind == "ACK" ? $"information exchanged with {name} (no controller on frequency: answered automatically)"
                                    : $"cleared {name} (no controller on frequency: answered automatically)");
        }
        catch (Exception e) { _log.LogDebug(e, "auto answer failed"); }
    }

    /// <summary>
    /// Clearance or instruction of a unit to the pilot. <paramref name="kind"/>: ACK (read back /
    /// roger: "information exchanged"), CLEARED (cleared via <paramref name="via"/> up to
    /// <paramref name="altFt"/>, "cleared en-route"), HOLD (hold outside), CANCEL (nothing yet),
    /// REFUSED (entry refused, "permission to enter denied"). Appears in the pilot's phraseology
    /// popup, together with the recent calls, on the frequency.
    /// </summary>
    public bool Clearance(string flightId, string unitKey, string kind, string? via, double? altFt, string? report,
        string? text, IReadOnlyList<double[]>? path = null)
    {
        var f = Find(flightId);
        if (f is null || string.IsNullOrWhiteSpace(unitKey)) return false;
        // Unknown kinds fall back to ACK; CLR and REF are accepted aliases.
        kind = kind.ToUpperInvariant() switch { "CLEARED" or "CLR" => "CLEARED", "HOLD" => "HOLD", "REFUSED" or "REF" => "REFUSED", "CANCEL" => "CANCEL", _ => "ACK" };
        var name = UnitName(unitKey);

        // Clears both the clearance and the implicit read-back, without an advisory or take-off
        // handling.
        if (kind == "CANCEL")
        {
            lock (f.Clearances) f.Clearances.Remove(unitKey);
            lock (f.Acknowledged) f.Acknowledged.Remove(unitKey);
            f.AddEvent("CANCEL", $"clearance for {name} cancelled", unitKey);
            return true;
        }

        var desc = kind switch
        {
            "CLEARED" => $"cleared {name}{(via is null ? "" : " via " + via)}{(altFt is { } a ? $" {a:0} ft" : "")}{(report is null ? "" : ", report " + report)}",
            "HOLD" => $"hold{(via is null ? ", remain outside" : " at " + via)}{(altFt is { } b ? $" {b:0} ft" : "")} ({name})",
            "REFUSED" => $"entry refused ({name}){(text is null ? "" : ": " + text)}",
            _ => $"information exchanged with {name}",
        };
        // A route path is kept only with a CLEARED; other kinds drop it.
        var c = new Clearance(unitKey, kind, text ?? desc, DateTime.UtcNow, via, altFt, report,
            Path: kind == "CLEARED" ? path : null);
        // One clearance per unit: a new reply replaces the previous one.
        lock (f.Clearances) f.Clearances[unitKey] = c;
        // ICAO: ROGER means the pilot has read back, the acknowledgment is implicit. It also clears
        // the "not read back" condition of the inhibition. A refusal and a hold are without it.
        lock (f.Acknowledged)
        {
            if (kind is "CLEARED" or "ACK") f.Acknowledged[unitKey] = DateTime.UtcNow;
            else f.Acknowledged.Remove(unitKey);
        }
        // A controller's reply is logged as the controller's side, not the pilot's: otherwise the
        // controller's reaction time (pilot call -> our reply) is never measured.
        f.AddEvent(kind == "ACK" ? "ACK" : kind == "CLEARED" ? "CLR" : kind == "HOLD" ? "HOLD" : "REF",
                   kind == "REFUSED" ? desc : (text ?? desc), unitKey);
        f.Advise(kind.ToLowerInvariant(), desc, 180);
        _log.LogInformation("{Id} ({Callsign}): {Desc}", f.Id, f.Callsign, desc);
        HumanTakeOffClearance(f, unitKey, kind);
        return true;
    }

    /// <summary>Confirms a clearance: ACK to the first unit of the look-ahead list matching the data
    /// package (<paramref name="designator"/>, <paramref name="name"/>).
    /// </summary>
    public bool Acknowledge(string flightId, string designator, string name)
    {
        var f = Find(flightId); if (f is null) return false;
        var hit = f.Situation.Inside.Concat(f.Situation.Ahead)
            .FirstOrDefault(h => h.Designator == designator && h.Name == name);
        return Clearance(flightId, hit?.UnitKey ?? UnitKeyOf(designator, name), "ACK", null, null, null, null);
    }

    /// <summary>
    /// Squawk assigned by ATC. null clears the instruction: back to the displayed code.
    /// </summary>
    public bool AssignSquawk(string flightId, int? code)
    {
        // The code is validated before the flight lookup. Null always passes and clears the
        // assignment without logging an event.
        if (code is int k && !IsValidSquawk(k)) return false;
        var f = Find(flightId); if (f is null) return false;
        f.AssignedSquawk = code;
        if (code is int c)
        {
            f.AddEvent("SQKA", $"squawk {c:D4} assigned");   // ATC's side: required set / sent on the transponder
            f.Advise("squawk", $"squawk {c:D4}", 180);
        }
        return true;
    }

    /// <summary>Active airspaces. Inactive units do not alert and are displayed in grey.</summary>
    public void SetUnitActive(string unitKey, bool active, string? roomId = null)
    {
        // Falls back to the default room when no room is found for the id.
        var set = (FindRoom(roomId) ?? DefaultRoom).InactiveUnits;
        if (active) set.TryRemove(unitKey, out _); else set[unitKey] = true;
        _log.LogInformation("unit {Unit} {State}", unitKey, active ? "active" : "inactive");
    }

    /// <summary>Unit key of an airspace from its designator and name.</summary>
    private static string UnitKeyOf(string designator, string name)
    {
        // The class is the first word of the name. The INFORMATION/RADAR tests below are
        // case-sensitive, while the "-FIS" suffix test is not.
        var classe = name.Split(' ')[0].ToUpperInvariant();
        // A CTR/TMA/CTA is unique by country in Z: data entries that differ only in level
        // (e.g. two TMAs of the same name at different bases) thus form one unit.
        var verticalUnit = classe is "CTR" or "TMA" or "CTA" or "FIZ";
        var e = verticalUnit ? classe
              : designator.EndsWith("-FIS", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("INFORMATION") || name.Contains("RADAR") ? "FIS" : classe;
        return $"{e}|{Airspace.UnitOf(designator)}";
    }

    /// <summary>Display name of a unit on the frequency. The ground entities ("TME|..", "SRV|..",
    /// "ATIS|..") are not in the managery: their key carries the name.</summary>
    public string UnitName(string unitKey)
    {
        if (UnitResolver.IsGroundKey(unitKey)) return _units.NameOf(unitKey) ?? unitKey.Replace('|', ' ');
        // Scans flights of every room; the first situation containing the key supplies the label.
        foreach (var f in _flights.Values)
        {
            var h = f.Situation.Inside.Concat(f.Situation.Ahead).Concat(f.Situation.Vertical).FirstOrDefault(h => h.UnitKey == unitKey);
            if (h is not null) return UnitLabel(h);
        }
        return unitKey.Replace('|', ' ');
    }

    /// <summary>AIP label of a unit: "ROISSY INFORMATION", "ROISSY DEPARTURE"; military FIRs keep
    /// their full name.</summary>
    public static string UnitLabel(AirspaceHit h)
    {
        if (h.Type == "FIS") return h.Name;                        // "MEDITERRANEE INFORMATION" already carries its name
        var s = h.Name;
        // Everything from " SECTOR" onward is dropped; a name starting with it (index 0) is kept.
        var i = s.IndexOf(" SECTOR", StringComparison.OrdinalIgnoreCase);
        if (i > 0) s = s[..i];
        // Sector levels (TMA "PARIS EST CTR 3", sector-linked FIS "ROISSY INFORMATION 1"):
        // from class marker ("CTR 3", "INFORMATION 3"), the level disappears from the voice label.
        var toks = s.Split(' ');
        // For example, "PARIS EST CTR 3" has four tokens and a one-character last token containing
        // a digit, so it becomes "PARIS EST CTR". A two-token name such as "CTR 3" is kept whole.
        if (toks.Length >= 3 && toks[^1].Length <= 3 && toks[^1].Any(char.IsDigit))
            s = string.Join(' ', toks[..^1]);
        return s;
    }

    /// <summary>Unit (name) on the headphones of a flight, or null (no controller).</summary>
    public string? UnitOnFrequency(Flight f) => ResolveOnFrequency(f)?.Name;

    /// <summary>Key of the unit on the headphones (null: no controller).</summary>
    public string? UnitKeyOnFrequency(Flight f) => ResolveOnFrequency(f)?.Key;

    /// <summary>Assigned unit of the aircraft: ground entities, AFIS ATIS, tower, runway interpolation.</summary>
    public ResolvedUnit? ResolveOnFrequency(Flight f) => ResolveOnFrequency(f, f.Com1Mhz);

    /// <summary>Assigned unit of a frequency: same logic as <see cref="ResolveOnFrequency(Flight)"/>,
    /// applied to a given frequency (display of the standby channel in the call phraseology).</summary>
    public ResolvedUnit? ResolveOnFrequency(Flight f, double mhz) =>
        _units.Resolve(mhz, f.Situation, f.State, f.Departure, f.Destination, AiServices?.Procedures ?? Procedures);

    public void Refresh()
    {
        Interlocked.Increment(ref _refreshes);
        // One timestamp for the whole pass keeps orphan, AI and session timings consistent; room
        // expiry uses Clock() instead.
        var now = DateTime.UtcNow;
        // Snapshot: flights added or removed during the pass are handled on the next refresh.
        var all = _flights.Values.ToList();
        // Case-insensitive, so a session's flight id differing only in case still counts as
        // attached.
        var orphanable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in _sessions.Values) if (s.Connected && s.FlightId is { } fid) orphanable.Add(fid);   // attached flight, possibly taken over by another session
        foreach (var f in all)
        {
            var state = f.State;
            // Ground elevation under the aircraft, from the relief pack: the taxi stays on the ground, even outside every airspace.
            if (state is not null && _terrain is not null && f.Model is { } gm) gm.SetGroundFt(_terrain.ElevationFt(state.Latitude, state.Longitude));
            // The squawk the aircraft took on takes over: the forced code disappears from the next one.
            if (state is not null && f.SquawkOverride is int o && o == state.TransponderCode) f.SquawkOverride = null;
            // The tolerance absorbs rounding of the reported frequency. For example, an override
            // of 118.700 against 118.7005 differs by 0.0005 MHz, which is under 0.0015, so the
            // override counts as applied.
            if (state is not null && f.Com1Override is { } ov && Math.Abs(ov - state.Com1ActiveMhz) < 0.0015) f.Com1Override = null;   // applied: the forced channel yields to the natural resolution
            AirspaceSituation sit;
            // Without state the situation is empty and housekeeping is skipped.
            if (state is null) sit = new([], [], [], []);
            else
                // The evaluation reads the room's pack; the inactive-unit set is the same one,
                // so both are kept consistent by the room's lock.
                lock (_evalGate)
                {
                    // The inactive-unit field is set per flight inside the gate, so this Evaluate
                    // call sees the set of this flight's room even when flights of several rooms
                    // are refreshed in one pass.
                    _evalInactive = RoomOf(f).InactiveUnits;
                    var (horizonS, wholeS) = LookAheadArgs;
                    sit = _monitor.Evaluate(state, horizonS, wholeS, f.PathAhead()); // units switched off by the operator are treated as air
                }
            var withFqs = WithFrequencies(sit);
            // On the ground (or at a standstill) the E -> G and E -> D transitions upwards are of no use to the pilot: only the controlled volumes above his head.
            if (state is { } g && (g.OnGround || g.GroundSpeedKt < 30))
                withFqs = new AirspaceSituation(
                    [.. withFqs.Inside.Select(h => h with { Severity = "advisory" })],
                    [], withFqs.Vertical, []);

            // On the ground or below 30 kt, the look-ahead list and the fourth list are emptied
            // and inside hits are downgraded to advisory; the vertical list is kept.
            f.Situation = withFqs;
            if (state is not null) Housekeeping(f, state, now);
            if (f.AutoPlan is not null)
            {   // handoff/clearance: the unit that has the aircraft now takes over the FPL (possibly a manual route)
                try { ReplanAutoRoutes(f, now); } catch (Exception e) { _log.LogWarning(e, "auto routes re-plan failed for {Callsign}", f.Callsign); }
            }
            // Advances at most one waypoint per refresh, and only for flights without a model,
            // once within 0.5 NM of the next planned point.
            if (f.Model is null && state is not null && f.PlannedNext < f.PlannedRoute.Count &&
                GeoMath.DistanceNm(state.Latitude, state.Longitude, f.PlannedRoute[f.PlannedNext].Lat, f.PlannedRoute[f.PlannedNext].Lon) < 0.5)
                f.PlannedNext++;

            if (orphanable.Contains(f.Id)) f.OrphanedUtc = null;             // pilot present
            else
            {
                // Set only once, so the grace period runs from the first refresh without a pilot.
                // The reset above restarts it when a pilot attaches again.
                f.OrphanedUtc ??= now;
                // Only simulated flights are removed; a simulator-connected flight stays marked as
                // orphaned indefinitely.
                if (f.IsSimulated && now - f.OrphanedUtc.Value > OrphanGrace)
                {
                    _log.LogInformation("flight {Callsign} ({Id}): no pilot for {S:F0} s, removed", f.Callsign, f.Id, OrphanGrace.TotalSeconds);
                    EndFlightAsync(f.Id, "orphan");
                }
            }
        }
        // Traffic information per room.
        foreach (var byRoom in all.GroupBy(RoomIdOf))
            TrafficInformation(byRoom.ToList());

        // AI "ground" controllers (ATIS, tower, approach) per room. Never during an exam: there the learner speaks.
        var aiDue = AiServices is not null && !ExamMode && now - _lastAiTickUtc >= AiTickInterval;
        // Stamped once before the room loop, so each room gets at most one tick per interval, and
        // a room whose tick throws waits for the next interval.
        if (aiDue) _lastAiTickUtc = now;                                                   // per refresh, not per room
        if (aiDue)
            foreach (var room in _rooms.Values.Where(r => r.Ai.Enabled).ToList())
                if (AiOf(room) is { } c) try { c.Tick(AiClock?.Invoke() ?? now, all.Where(f => RoomIdOf(f) == room.Id).ToList(), ExamPaused || room.Paused); } catch (Exception e) { _log.LogWarning(e, "AI controller tick failed in room {Code}", room.CodeText); }

        // Unattached sessions that went quiet for an hour are dropped.
        foreach (var s in _sessions.Values.ToList())
            if (!s.Connected && s.FlightId is null && now - s.LastSeenUtc > TimeSpan.FromHours(1))
                if (_sessions.TryRemove(new KeyValuePair<string, Session>(s.Id, s))) Untrack(s);

        // Expired rooms (last client request more than their idle timeout ago) and their contents are
        // removed.
        if (RoomsEnabled) SweepRooms(Clock());
        // Debriefs of flights that no longer exist are swept.
        Debriefs.Sweep(now, id => _flights.ContainsKey(id));
    }
}
