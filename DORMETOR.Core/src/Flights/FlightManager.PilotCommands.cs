using System.Collections.Concurrent;
using System.Security.Cryptography;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;
using static DORMETOR.Core.Sources.SimulatedSource;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Settings;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Flights;
/// <summary>Governa i voli simulati: li avvia da solo, li aggiorna a tempo variabile e li serve all'interfaccia.</summary>
public sealed partial class FlightManager : IAsyncDisposable
{
    /// <summary>The plane parked at a stand, engine off: the flight is over.</summary>
    public Task EndAtStand(Flight f, string stand, DateTime now)
    {
        // The check and the mark share the lock, so two concurrent callers cannot both end the
        // flight. The event, log and ending run outside it.
        lock (f.Calls)
        {
            // An "ended" entry in Calls makes every later call a no-op.
            if (f.Calls.ContainsKey("ended"))     // ended only once
                return Task.CompletedTask;
            f.Calls["ended"] = now;
        }
        f.AddEvent("END", $"parked at {stand}, engine off: flight over");
        _log.LogInformation("flight {Callsign} ({Id}) parked at {Stand}, ended", f.Callsign, f.Id, stand);
        return EndFlightAsync(f.Id, "stand");
    }
    /// <summary>Ends the session's flight, if any (before a new flight takes the seat).</summary>
    public Task EndFlightOfSessionAsync(string sessionId, string reason = "pilot")
    {
        var fid = GetSession(sessionId)?.FlightId;
        return fid is null ? Task.CompletedTask : EndFlightAsync(fid, reason);
    }

    string NewCode()
    {
        string code;
        // The upper bound is exclusive, so the code is 100000..999999: always six digits with no
        // leading zero. This matches the six-digit check in RejoinAsync. The loop retries while a
        // live flight already holds the code.
        do { code = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString(); }
        while (_flights.Values.Any(x => x.Code == code));
        return code;
    }

    /// <summary>Riprende il volo di una sessione con right code. Senza room code in allenamento libero.</summary>
    public async Task<Flight?> RejoinAsync(string sessionId, string code, string? roomCode = null)
    {
        // Keeps digits only, so "123 456" and "123-456" both become "123456". A null code becomes
        // empty and matches nothing.
        var cleanCode = new string((code ?? "").Where(char.IsDigit).ToArray());

        // Codes shorter or longer than six digits never match, even if a flight's code equals
        // them.
        var flight = _flights.Values.FirstOrDefault(x => x.Code == cleanCode && cleanCode.Length == 6);
        if (flight is null) return null;

        // O sei già in quella room, oppure prova codice + room code.
        if (RoomsEnabled)
        {
            var known = GetSession(sessionId)?.RoomId;
            var room  = FindRoom(flight.RoomId);

            // A session already in a room must be in the flight's room, and its room code is then
            // ignored. Only a session without a room is checked against the room code.
            var ok = known is not null
                ? known == flight.RoomId
                : room is not null && Room.Digits(roomCode) == room.Code;
            if (!ok) return null;
        }
        // Only a connected other session blocks the rejoin. Disconnected holders are detached
        // below.
        if (_sessions.Values.Any(o => o.FlightId == flight.Id && o.Id != sessionId && o.Connected))
            throw new InvalidOperationException("the flight is still flown from another tab: end it there, or ask the controller");
        var me = Touch(sessionId, "pilot");

        if (me.FlightId is not null && me.FlightId != flight.Id)
        {
            var other = Find(me.FlightId);
            // The previous flight is ended only if it is simulated and owned by this session.
            // Otherwise the session just lets go of it.
            if (other?.IsSimulated == true && other.OwnerSession == sessionId) await EndFlightAsync(me.FlightId, "replaced");
            else me.FlightId = null;
        }
        foreach (var owner in _sessions.Values.Where(o => o.FlightId == flight.Id && o.Id != sessionId))
            owner.FlightId = null;

        if (RoomsEnabled && me.RoomId != flight.RoomId)
        {
            // The room change happens under _gate: the old room is left first, and controller
            // authorisation does not carry over to the new room.
            lock (_gate)
            {
                if (me.RoomId is not null) LeaveRoomCore(me, Clock());
                me.RoomId = flight.RoomId;
                me.AtcAuthorised = false;
            }
        }

        // The seat is taken last, after every refusal and after older holders are detached.
        me.FlightId = flight.Id;
        flight.OwnerSession = sessionId;
        flight.AddEvent("SEAT", "pilot rejoined the flight from a new tab");
        _log.LogInformation("session {Session} rejoined flight {Callsign} ({Code})", sessionId, flight.Callsign, flight.Code);
        Note("join", FindRoom(flight.RoomId), me, "pilot", flight, "rejoined the flight");
        return flight;
    }
    /// <summary>True if that session is connected to the flight.</summary>
    public bool MayCommand(string sessionId, string flightId)
        => GetSession(sessionId)?.FlightId?.Equals(flightId, StringComparison.OrdinalIgnoreCase) == true;

    public bool DirectTo(string flightId, string name, double lat, double lon)
    {
        var f = Find(flightId);
        if (f?.Model is not { } m) return false;
        m.DirectTo(name, lat, lon);
        f.AddEvent("DIRECT", $"direct to {name}");
        return true;
    }
    public bool SetAltitude(string flightId, double? altFt, bool now = false)
    {
        var f = Find(flightId);
        if (f?.Model is not { } m) return false;
        // "now" acts only with a value. With a null altitude it falls through to "altitude as
        // planned".
        if (now && altFt is { } d) { m.SetAltitudeNow(d); f.AddEvent("ALT", $"set to {d:0} ft at once"); return true; }
        m.SetAltitude(altFt);
        f.AddEvent("ALT", altFt is null ? "altitude as planned" : $"selected altitude {altFt:0} ft");
        return true;
    }

    public bool SetSquawk(string flightId, int code) => SetSquawk(flightId, code, null);
    public bool SetSquawk(string flightId, int code, bool? standby)
    {
        // For example 7700 passes, while 7800 and 8000 fail on a non-octal digit.
        if (!IsValidSquawk(code)) return false;                          // four octal digits, 0000..7777
        var f = Find(flightId);
        if (f is null) return false;
        if (f.Model is { } m)
        {
            m.SetTransponder(code);
            // Standby is honoured only on the ground. Asking for standby while airborne sets it
            // off.
            if (standby is { } on) m.SetTransponderStandby(on && !m.Airborne);
        }
        else
        {
            // With no model, the override shows at once, and the simulator write reports its
            // outcome later.
            f.SquawkOverride = code;
            if (f.Source is IRadioControl rc) WriteThrough(f, rc.SetTransponderAsync(code, _ct), $"squawk {code:D4}");
        }
        _log.LogInformation("{Id} ({Callsign}): squawk {Code:D4}", f.Id, f.Callsign, code);
        return true;
    }

    /// <summary>Shows a CONFIRMED write-through instead of assuming it landed: a closed sim
    /// panel must not look like the tune onto the seat happened.</summary>
    void WriteThrough(Flight f, Task<bool> write, string what)
        => write.ContinueWith(t =>
        {
            // A false result means the sim declined or was unreachable. A fault adds the base
            // exception message.
            if (t.IsCompletedSuccessfully && t.Result) f.AddEvent("SIM", $"{what} sent to {f.Simulator}");
            else { f.AddEvent("SIM", $"{what} NOT set in {f.Simulator}" + (t.Exception is null ? " (not connected or not writable)" : ": " + t.Exception.GetBaseException().Message)); _log.LogWarning("{Id}: {What} not written to {Simulator}", f.Id, what, f.Simulator); }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    /// <summary>A Mode-A transponder code: four octal digits.</summary>
    public static bool IsValidSquawk(int code) => code is >= 0 and <= 7777
        && code.ToString("D4").All(c => c is >= '0' and <= '7');
    /// <summary>
    /// The VHF airband used for COM, 118.000..136.999 MHz.
    /// </summary>
    public static bool IsValidCom(double mhz) => mhz is >= 118.0 and <= 136.999;

    /// <summary>Tunes COM1 of a flight, active, standby or both: null or out of range keeps that frequency.
    /// <para>A flight on a real simulator is also tuned in the sim itself; the outcome shows in the flight's events.</para></summary>
    public bool SetCom1(string flightId, double? activeMhz, double? standbyMhz, bool swap)
    {
        var f = Find(flightId);
        if (f is null) return false;
        if (f.Model is { } m)
        {
            if (swap) m.SwapCom1();
            else
            {
                // Invalid values become null, meaning "keep". Rounding to kHz turns 121.5000001
                // into 121.5.
                var act = activeMhz is { } a && IsValidCom(a) ? Math.Round(a, 3) : (double?)null;
                var stb = standbyMhz is { } s && IsValidCom(s) ? Math.Round(s, 3) : (double?)null;
                if (act is null && stb is null) return false;
                // With only a standby given, the current active frequency stays.
                m.SetCom1(act ?? m.Com1Mhz, stb);
            }
        }
        else
        {
            var newActive = activeMhz is { } a2 && IsValidCom(a2) ? Math.Round(a2, 3) : (double?)null;
            var newStandby = standbyMhz is { } s2 && IsValidCom(s2) ? Math.Round(s2, 3) : (double?)null;
            // A bare swap is enough for a linked flight.
            if (newActive is null && newStandby is null && !swap) return false;
            // A swap with only the local mirror set would show the radio as swapped but tune the sim into its OLD standby.
            if (swap && f.State is { Com1StandbyMhz: > 0 } s3) newActive = s3.Com1StandbyMhz;
            if (newActive is { } ov) f.Com1Override = ov;
            if (f.Source is IRadioControl r)
                WriteThrough(f, r.SetCom1Async(activeMhz is { } a && IsValidCom(a) ? Math.Round(a, 3) : null,
                    newStandby, swap, _ct), swap ? "COM1 swap" : $"COM1 {(newActive ?? newStandby):F3}");
        }
        var unit = UnitOnFrequency(f);
        f.AddEvent("COM", $"COM1 {f.Com1Mhz:F3}" + (unit is null ? "" : $" = {unit}"), unit);
        return true;
    }

    public bool Hold(string flightId, string name, double? lat, double? lon, bool right)
    {
        var f = Find(flightId);
        if (f?.Model is not { } m) return false;
        // Returns true even when HoldPosition reports nothing to do, and then no event is added.
        if (m.Ground is { OnGroundPhase: true })        // on the ground: hold = hold THE POSITION on the taxiway or runway, no circling orbit
        {
            if (m.HoldPosition()) f.AddEvent("HOLD", "hold position");
            return true;
        }
        if (lat is { } la && lon is { } lo) m.Hold(name ?? "point", la, lo, right);
        else m.HoldHere();
        f.AddEvent("HOLD", $"holding at {(lat is not null ? name ?? "point" : "present position")}, {(right ? "right" : "left")} turns");
        return true;
    }
    /// <summary>Vola la prua assegnata; non vale a terra.</summary>
    public bool Heading(string flightId, double deg) => Heading(flightId, deg, out _);
    public bool Heading(string flightId, double deg, out string? reason)
    {
        reason = null;
        var f = Find(flightId);
        if (f?.Model is not { } m) { reason = "only a simulated flight can be vectored"; return false; }
        if (OnGround(m)) { reason = OnGroundReason; return false; }
        m.Heading(deg);
        f.AddEvent("HDG", $"flying heading {GeoMath.NormalizeDeg(deg):000}");
        return true;
    }
    /// <summary>Ripristina il piano: riprende la rotta pianificata.</summary>
    public bool Continue(string flightId) => Continue(flightId, out _);
    /// <summary>
    /// Without a ground model (a default GroundState) the aircraft's own airborne flag decides, so
    /// the take-off roll of a flight started without a stand is on the ground.
    /// </summary>
    static bool OnGround(FlightModel m) => m.GroundState == default ? !m.Airborne : m.GroundState != GroundState.Airborne;
    /// <summary>CONTINUE the flight plan:
    /// resumes the planned route in flight; on the ground it applies only where the ground phase allows it.</summary>
    public bool Continue(string flightId, out string? reason)
    {
        reason = null;
        var f = Find(flightId);
        if (f?.Model is not { } m) { reason = "only a simulated flight can continue"; return false; }
        if (OnGround(m))
        { 
            var g = m.Ground;
            // On the ground but outside a ground phase means on the runway.
            if (g is not { OnGroundPhase: true }) { reason = "on the runway: nothing to continue"; return false; }
            // CONTINUE on the ground releases the hold; a hold short stays until the crossing
            // clearance, so the runway still held short of comes back. Null when nothing was released.
            string? HeldRunway() => m.ContinueGround() ? g.HoldingShortOf ?? "" : null;
            Func<bool> release = () => HeldRunway() is not null;
            // When the flight has an AI, the runway check runs inside its lock.
            var lockedHold = AiOf(f) is { } ai ? ai.Locked(release) : release();
            if (!lockedHold) { reason = g.ContinueHint ?? $"CONTINUE does not apply while {g.Text().ToLowerInvariant()}"; return false; }
            f.AddEvent("CONT", g.Text().ToLowerInvariant());
            return true;
        }
        m.Continue();
        f.AddEvent("CONT", "continuing the route");
        return true;
    }

    /// <summary>Moves a simulated flight clock: 0 freezes it, 0.5..20 runs it up to that multiple of real time.</summary>
    public bool SetTimeFactor(string flightId, double factor) => SetTimeFactor(flightId, factor, out _);
    public bool SetTimeFactor(string flightId, double factor, out string? reason)
    {
        reason = null;
        var f = Find(flightId);
        if (f?.Source is not SimulatedSource sim) { reason = "only a simulated flight has a time factor"; return false; }
        if (ExamPaused) { reason = ExamPausedReason; return false; }
        if (RoomPaused(f.RoomId)) { reason = RoomPausedReason; return false; }
        // Zero or less pauses. Otherwise the factor is clamped, so 0.2 becomes 0.5 and 50 becomes
        // 20.
        factor = factor <= 0 ? 0 : Math.Clamp(factor, 0.5, 20);
        // A room override replaces any running factor but never a pause.
        if (factor > 0 && TimeFactorOverrideOf(f.RoomId) is { } cap) factor = cap;
        // An explicit factor discards any factor saved before a pause.
        f.TimeFactorBeforePause = null;
        // Plan and flight are set together so they report the same factor.
        sim.Plan.TimeFactor = factor; f.TimeFactor = factor;
        f.AddEvent("TIME", factor == 0 ? "paused" : $"time ×{factor:0.#}");
        return true;
    }
    /// <summary>Salta a un waypoint o a un punto libero; a terra sposta l'aereo sul sedime.</summary>
    public bool JumpTo(string flightId, int index, double? lat = null, double? lon = null) => JumpTo(flightId, index, lat, lon, out _, out _);
    /// <param name="ground"><c>true</c> when the flight is on the ground: the jump is a move on the ground.</param>
    public bool JumpTo(string flightId, int index, double? lat, double? lon, out string? reason, out bool ground)
    {
        reason = null;
        ground = false;
        var f = Find(flightId);
        if (f is null || f.Route.Count == 0) { reason = "no route to jump along"; return false; }
        if (f.Model is { } m)
        {
            // A refusal turns the jump into a ground move, and that needs valid coordinates.
            var jump = m.JumpRefusal();
            if (jump is not null)
            {
                ground = true;
                if (lat is { } g2la && lon is { } g2lo && Math.Abs(g2la) <= 90 && Math.Abs(g2lo) <= 180)
                {
                    if (!m.GroundMove(g2la, g2lo, out reason))
                    { reason ??= jump; return false; }
                    lock (f.Trail) { if (f.Trail.Count > 0 && f.Trail[^1].Length > 0) f.Trail.Add([]); }  // the position changes by orders, not by sim time: it is not a line across the ground
                    var n = m.Ground;
                    f.AddEvent("GROUND", $"moved on the ground to {(n?.NodeName is { } gn ? gn + " " : "")}{n?.Position.Lat:0.0000}/{n?.Position.Lon:0.0000} ({n?.State})");
                    _log.LogInformation("{Id} ({Callsign}): moved on the ground ({State})", f.Id, f.Callsign, n?.State);
                    return true;
                }
                reason = jump;
                return false;
            }
        }
        // A model jumps to the point only if the coordinates are in range, otherwise to the
        // waypoint. A static route sets PlannedNext to index+1 clamped to 0..count, which is never
        // negative, so that branch always succeeds. For example, index 2 on 5 waypoints gives 3,
        // and index 9 gives 5.
        if (f.Model is { } d
            ? (lat is { } la && lon is { } lo && Math.Abs(la) <= 90 && Math.Abs(lo) <= 180 ? d.JumpTo(index, la, lo) : d.JumpTo(index))
            : (f.PlannedNext = Math.Clamp(index + 1, 0, f.PlannedRoute.Count)) >= 0)  // static route, only for the map
        { /* assigned */ }
        else { reason = "no route to jump along"; return false; }
        // A new segment starts only after a non-empty one, so repeated jumps add no empty
        // segments.
        lock (f.Trail) { if (f.Trail.Count > 0 && f.Trail[^1].Length > 0) f.Trail.Add([]); }
        f.AddEvent("JUMP", lat is not null && lon is not null ? $"moved to {lat:0.000}/{lon:0.000} (leg #{index})" : $"moved to waypoint #{index}");
        _log.LogInformation("{Id} ({Callsign}): jumped to waypoint #{Index}", f.Id, f.Callsign, index);
        return true;
    }
    public async Task<bool> SetPlanAsync(string flightId, SimStartRequest req)
    {
        // Only flights without a model take a plan.
        var f = Find(flightId); if (f is null || f.Model is not null) return false;
        // Terrain raising gets true when no positive cruise altitude was asked for (null, zero or
        // negative).
        var plan = BuildPlan(req, 1, out var dep, out var dest); await RaiseForTerrainAsync(plan, req.CruiseAltFt is not > 0, _ct); f.PlannedRoute = plan.Route; f.PlannedNext = 0;
        f.Departure = dep; f.Destination = dest;
        if (CleanCallsign(req.Type) is { } ty) f.AircraftType = ty;
        f.AddEvent("PLAN", $"{dep} → {dest ?? "loop"}, {plan.Route.Count} waypoints");
        _log.LogInformation("{Id} ({Callsign}): plan {Dep} -> {Dest}, {Wps} waypoints", f.Id, f.Callsign, dep, dest ?? "loop", plan.Route.Count);
        return true;
    }

    /// <summary>Replaces the route with the one the controller edited on the map: position unchanged, speed and altitude re-derived per leg.</summary>
    public bool SetRoute(string flightId, IReadOnlyList<RoutePoint> route, int nextIndex)
    {
        var f = Find(flightId); if (f is null) return false;
        var cruise = _settings.Simulation.CruiseSpeedKt;
        var cruiseAlt = (f.Source as SimulatedSource)?.Plan.CruiseAltFt ?? _settings.Simulation.CruiseAltFt;
        // Only the first word of departure and destination counts, compared case-insensitively.
        var ownFields = new[] { f.Departure, f.Destination }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Split(' ')[0]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var wps = route.Select(p =>
        {
            var name = string.IsNullOrWhiteSpace(p.Name) ? "WP" : p.Name.Trim();
            // Only the single nearest aerodrome is considered. Heliports and fields with elevation
            // zero or below are never picked.
            var apt = p.Land ? null : _aerodromes.Nearest(p.Lat, p.Lon, 0.6, 1).Select(t => t.Item1).FirstOrDefault(a => !a.IsHeliport && a.ElevationFt > 0);
            // A touch-and-go is either flagged, or implied near a field other than the flight's
            // own whose name lacks "overhead".
            var tg = !p.Land && apt is not null && (p.TouchGo || (!p.TouchGo && !ownFields.Contains(apt.Icao)
                && !name.Contains("overhead", StringComparison.OrdinalIgnoreCase)));
            if (tg && !name.StartsWith(apt!.Icao, StringComparison.OrdinalIgnoreCase)) name = apt.Icao + " touch & go";
            bool wasTg = p.TouchGo && !tg;
            // A flagged touch-and-go with no field found loses the suffix, and falls back to "WP"
            // if nothing remains.
            if (wasTg) name = System.Text.RegularExpressions.Regex.Replace(name, @"\s*touch & go$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim() is { Length: > 0 } n ? n : "WP";
            // Landings keep their altitude, and a touch-and-go uses the field elevation. Others
            // get at least 1000 ft: 500 becomes 1000, and 0 becomes max(cruise, 1000).
            var alt = p.Land ? p.AltFt : tg ? apt!.ElevationFt : wasTg || p.AltFt <= 0 ? Math.Max(cruiseAlt, 1000) : Math.Max(p.AltFt, 1000);
            var spd = tg ? 65 : wasTg ? cruise : p.SpeedKt > 0 ? p.SpeedKt : p.Land ? 65 : cruise;
            return new SimWaypoint(name, Math.Clamp(p.Lat, -90, 90), Math.Clamp(p.Lon, -180, 180), alt, spd, p.Land, tg);
        }).ToList();
        // The loop is kept only if the last waypoint is not a landing. PlannedNext is clamped to
        // 0..count-1, so an empty route gives 0.
        if (f.Model is { } mm) mm.SetRoute(wps, nextIndex, wps.Count > 0 && !wps[^1].Land && mm.Loop); else { f.PlannedRoute = wps; f.PlannedNext = Math.Clamp(nextIndex, 0, Math.Max(0, wps.Count - 1)); }
        f.AddEvent("ROUTE", $"route edited: {wps.Count} waypoints");
        return true;
    }

    /// <summary>La chiave deve essere una di quelle offerte alla sessione: elenco, mappa 2D, contatti ATC o dettagli.</summary>
    public bool IsKnownUnitKey(Flight f, string unitKey)
    {
        // Cheap shape checks run before any lookup. A key must contain '|' and be at most 48
        // characters.
        if (string.IsNullOrWhiteSpace(unitKey) || unitKey.Length > 48 || !unitKey.Contains('|')) return false;
        if (f.Situation.Inside.Concat(f.Situation.Ahead).Concat(f.Situation.Vertical)
                .Any(h => string.Equals(h.UnitKey, unitKey, StringComparison.OrdinalIgnoreCase))) return true;
        if (_monitor.HasUnit(unitKey)) return true;
        if (UnitResolver.IsGroundKey(unitKey) && _units.NameOf(unitKey) is not null) return true;
        return AiOf(f) is { } ai && ai.Units().Any(u => string.Equals(u.Key, unitKey, StringComparison.OrdinalIgnoreCase));
    }
}
