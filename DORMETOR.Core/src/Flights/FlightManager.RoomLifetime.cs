using System.Collections.Concurrent;
using System.Runtime;
using System.Security.Cryptography;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Sources;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Flights;

public sealed partial class FlightManager : IAsyncDisposable
{
    /// <summary>
    /// The taxi options offered to a parked aircraft on a charted aerodrome: up to four routes,
    /// the published ones the chart can lay out ranked first, then the holding points the chart
    /// reaches for the departure runway, the default one first. Cached per flight until its
    /// position or runway changes.
    /// </summary>
    private IReadOnlyList<TaxiRoute> ChartTaxiOptions(Flight f, GroundModel g)
    {
        var dep = g.Departure;
        if (dep?.Chart is not { } chart || g.NodeId is not { } from)
            return Array.Empty<TaxiRoute>();
        // The cache entry is reused only while both the node and the runway match; any change to
        // either rebuilds the list.
        var key = from + "|" + dep.Runway;
        if (_chartRoutes.TryGetValue(f.Id, out var hit) && hit.Key == key)
            return hit.Routes;

        // Published routes get ranks -10 to -7 and holding-point routes get ranks 0 to 5, so any
        // published route sorts ahead of every holding-point one.
        var built = new List<(TaxiRoute R, double Rank)>();
        foreach (var r in dep.Procedures.TaxiRoutesFrom(dep.Parking.Id, dep.Runway))
        {
            if (built.Count >= 4) continue;
            var p = chart.PublishedPath(from, r, dep.Runway);
            // A route the chart cannot lay out, or one ending at a holding point already offered,
            // is skipped.
            if (p is null || built.Any(x => x.R.HoldingPoint == r.HoldingPoint)) continue;
            var hps = chart.Crossings(p);
            built.Add((new TaxiRoute(dep.Parking.Id, dep.Runway, r.Via, r.HoldingPoint,
                hps.Count > 0 ? GroundChartAerodrome.Designator(hps[0].Runway) : null, false,
                $"{Math.Round(p.LengthM / 10) * 10:0} m, published"), built.Count - 10));
        }
        var sk = chart.DeparturePath(from, dep.Runway);
        var def = sk?.Node.Name is { } d ? new[] { d } : Array.Empty<string>();
        // The default holding point, when there is one, stays first. Names are de-duplicated
        // without regard to case, and at most six are tried.
        var more = def.Concat(chart.HoldingPointsFor(dep.Runway, dep.RunwayLengthM * 0.4).Select(n => n.Name)).Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToList();
        for (int k = 0; k < more.Count; k++)
        {
            var name = more[k];
            if (built.Any(x => x.R.HoldingPoint == name)) continue;
            var sp = chart.DeparturePath(from, dep.Runway, name);
            // A path that ends at a different holding point than the one asked for is not offered
            // under this name.
            if (sp is null || sp.Value.Node.Name != name) continue;
            var hps = chart.Crossings(sp.Value.Path);
            built.Add((new TaxiRoute(dep.Parking.Id, dep.Runway, sp.Value.Path.ViaLetters, name,
                hps.Count > 0 ? GroundChartAerodrome.Designator(hps[0].Runway) : null, false,
                $"{Math.Round(sp.Value.Path.LengthM / 10) * 10:0} m{(k == 0 && name == def.FirstOrDefault() ? ", the default" : "")}"), k));
        }

        // With two published routes (ranks -10, -9) and holding points at k = 0, 1, 2, the result
        // is both published routes, then k = 0 and k = 1.
        var routes = built.OrderBy(x => x.Rank).Select(x => x.R).Take(4).ToList();
        _chartRoutes[f.Id] = (key, routes);
        return routes;
    }

    /// <summary>
    /// Lifts the plan's en-route waypoints to at least 1000 ft above the terrain, rounded up
    /// to 500 ft, leaving landings, touch-and-goes and anything within 5 NM of the departure
    /// or of a runway alone. With `autoCruise` the cruise level is first raised to the
    /// suggested one when that is higher. A failed check is logged and skipped.
    /// </summary>
    public async Task RaiseForTerrainAsync(SimulatedFlightPlan plan, bool autoCruise, CancellationToken ct)
    {
        if (_terrain is null || plan.Route.Count == 0) return;
        try
        {
            // The plan's route is replaced only after every waypoint is checked, so a cancelled or
            // failed check leaves it unchanged.
            var route = plan.Route.ToList();
            var landing = route.LastOrDefault(w => w.Land);
            var runways = route.Where(w => w.Land || w.TouchGo).ToList();
            if (autoCruise)
            {
                var points = new List<(double, double)> { (plan.DepartureLat, plan.DepartureLon) };
                points.AddRange(route.Select(w => (w.Lat, w.Lon)));
                var bearing = GeoMath.BearingDeg(points[0].Item1, points[0].Item2, points[^1].Item1, points[^1].Item2);
                // The floor is the higher of the departure elevation and the last landing
                // waypoint's altitude, or 0 when the plan has no landing.
                var floor = Math.Max(plan.DepartureElevationFt, landing?.AltFt ?? 0);
                var cruise = (await SuggestCruiseAsync(points, bearing, floor, ct)).Item2;
                if (cruise > plan.CruiseAltFt)
                {
                    var old = plan.CruiseAltFt;
                    // Only waypoints sitting at the old cruise level (within 1 ft) move to the new
                    // level. Landings and waypoints at other altitudes keep theirs.
                    for (int j = 0; j < route.Count; j++)
                        if (Math.Abs(route[j].AltFt - old) < 1 && !route[j].Land)
                            route[j] = route[j] with { AltFt = cruise };
                    plan.CruiseAltFt = cruise;
                }
            }
            for (int i = 0; i < route.Count; i++)
            {
                var w = route[i];
                if (w.Land || w.TouchGo || NearAirfield(w)) continue;
                await _terrain.PrefetchAsync(w.Lat, w.Lon, ct);
                // With ground at 2340 ft the waypoint needs 3340 ft, which rounds up to 3500 ft. A
                // waypoint already at or above ground + 1000 ft, or with no elevation data, is
                // left as it is.
                if (_terrain.ElevationFt(w.Lat, w.Lon) is { } ground && w.AltFt < ground + 1000)
                    route[i] = w with { AltFt = Math.Ceiling((ground + 1000) / 500) * 500 };
            }
            plan.Route = route;

            // Within 5 NM of the departure point or of any landing or touch-and-go waypoint counts
            // as near an airfield.
            bool NearAirfield(SimWaypoint w) =>
                GeoMath.DistanceNm(w.Lat, w.Lon, plan.DepartureLat, plan.DepartureLon) < 5
                || runways.Any(f => GeoMath.DistanceNm(w.Lat, w.Lon, f.Lat, f.Lon) < 5);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "terrain check of the plan skipped");
        }
    }

    /// <summary>
    /// How long a session keeps playing, counted from when it was created, and regardless
    /// of whether anybody stays in it; zero falls back to `room_max_hours`.
    /// </summary>
    public TimeSpan RoomMaxAge { get; set; } = TimeSpan.Zero;
    /// <summary>
    /// A negative room_max_hours counts as 0, which means no time limit at all.
    /// </summary>
    private TimeSpan EffectiveRoomMaxAge => RoomMaxAge > TimeSpan.Zero ? RoomMaxAge : TimeSpan.FromHours(Math.Max(0, _settings.RoomMaxHours));
    /// <summary>
    /// The fallback is at least one minute, so a zero or negative setting never ends a room
    /// immediately.
    /// </summary>
    private TimeSpan EffectiveControllerGrace => ControllerRoomGrace > TimeSpan.Zero ? ControllerRoomGrace : TimeSpan.FromMinutes(Math.Max(1, _settings.RoomIdleMinutes));
    private TimeSpan EffectivePrivateGrace => PrivateRoomGrace > TimeSpan.Zero ? PrivateRoomGrace : TimeSpan.FromMinutes(Math.Max(1, _settings.PrivateRoomIdleMinutes));

    /// <summary>
    /// Fired whenever a room terminates, so its sessions can be told to return to the lobby
    /// rather than left holding a code that no longer exists.
    /// </summary>
    public event Action<Room>? RoomExpired;

    /// <summary>Whether the AI controller is available at all.</summary>
    public bool AiEnabled { get; set; }

    /// <summary>Whether a pilot may fly alone with the AI controller.</summary>
    public bool AiSoloAllowed { get; set; }

    /// <summary>Rooms, the AI controller and solo flights with it are all enabled.</summary>
    public bool AiSoloAvailable => RoomsEnabled && AiEnabled && AiSoloAllowed;

    public async ValueTask DisposeAsync()
    {
        // The keys are copied first, so the loop does not enumerate the dictionary while flights
        // end.
        foreach (var id in _flights.Keys.ToList())
            await EndFlightAsync(id, "shutdown");
    }

    // ---- sessions and the default room -----------------------------------------------

    /// <summary>
    /// Puts a signed-in administrator into a room as an observer: not a pilot, no flight,
    /// no ATC -- just watching. Leaves any room the session was in first.
    /// </summary>
    public Session AttachObserver(string sessionId, Room room)
    {
        lock (_gate)
        {
            var s = Touch(sessionId);
            // A session already in this room keeps its membership; only a different room is left.
            if (s.RoomId is not null && s.RoomId != room.Id)
                LeaveRoomCore(s, Clock());
            s.Observer = true;
            s.Role = RoleObserver;
            s.AtcAuthorised = false;
            s.FlightId = null;
            // The default room is represented by a null room id.
            s.RoomId = room.IsDefault ? null : room.Id;
            _log.LogInformation("session {Session} observes room {Code} (admin)", sessionId, room.IsDefault ? DefaultRoomId : room.CodeText);
            return s;
        }
    }

    public async Task DetachSessionAsync(string sessionId)
    {
        await LeaveRoomAsync(sessionId, "admin");
        await EndFlightOfSessionAsync(sessionId, "admin");
        var s = GetSession(sessionId);
        // Only the observer role falls back to pilot; any other role is kept.
        if (s is not null) { s.Observer = false; if (s.Role == RoleObserver) s.Role = "pilot"; s.AtcAuthorised = false; }
    }

    /// <summary>
    /// When a room's time limit runs out, counted from its creation. `null` when nothing ends it.
    ///
    /// A permanent room has only its own limit. Any other room uses the per-room limit when
    /// one is set, otherwise the system limit `room_max_hours` (0 = none).
    /// </summary>
    public DateTime? RoomEndsUtc(Room room)
    {
        if (room.IsDefault) return null;
        // A permanent room ignores the system limit, so without its own limit it never times out.
        if (room.Permanent)
            return room.TimeLimit is { } n && n > TimeSpan.Zero ? room.CreatedUtc + n : null;
        var max = room.TimeLimit is { } t && t > TimeSpan.Zero ? t : EffectiveRoomMaxAge;
        return max > TimeSpan.Zero ? room.CreatedUtc + max : null;
    }

    /// <summary>
    /// When a room ends for want of people, and why: a room set to close when empty, or a
    /// private one, once nobody has been connected for its grace; a shared room without an
    /// AI controller once no controller has been seen for the controller grace. The earlier
    /// of the two, or `null` when neither applies.
    /// </summary>
    public (DateTime At, string Reason)? RoomIdleEndsUtc(Room room)
    {
        if (room.IsDefault) return null;
        var inRoom = SessionsIn(room.Id);
        var anyoneHere = inRoom.Any(s => s.Connected);
        (DateTime At, string Reason)? best = null;

        // Nobody connected: a room set to close when empty, or a private one, ends after its grace.
        TimeSpan? emptyGrace = room.CloseWhenEmptyAfter is { } e && e > TimeSpan.Zero ? e
            : room.Private && !room.Permanent ? EffectivePrivateGrace : null;
        // No grace runs until EmptySinceUtc has been recorded, even in an empty room.
        if (emptyGrace is { } g && !anyoneHere && room.EmptySinceUtc is { } empty)
            best = (empty + g, $"no pilot for {g.TotalMinutes:0} min");

        // A room for pilots somebody else controls (no AI controller, not anyone's private session).
        if (!room.Private && !room.Permanent && !room.Ai.Enabled
            && !inRoom.Any(s => s.Connected && s.Role == "atc"))
        {
            var ctl = EffectiveControllerGrace;
            var at = room.LastControllerSeenUtc + ctl;
            // When both reasons apply, the earlier time wins. A private grace ending at 10:20
            // beats a controller grace ending at 10:30.
            if (best is null || at < best.Value.At)
                best = (at, $"no controller for {ctl.TotalMinutes:0} min");
        }
        return best;
    }

    /// <summary>When a room goes away, and why in the admin's own words: its time is up, or the reason that emptied it.</summary>
    public (DateTime At, string Reason)? RoomEnd(Room room)
    {
        var lim = RoomEndsUtc(room);
        var idle = RoomIdleEndsUtc(room);
        if (lim is null) return idle;
        // When both ends fall at the same moment, the time limit is given as the reason.
        if (idle is null || lim.Value <= idle.Value.At) return (lim.Value, RoomLimitReasonShort);
        return idle;
    }

    /// <summary>
    /// Opens a room kept until the administrator closes it, with a 9-digit session code and a
    /// 6-digit controller code (a random one when none is given). Given an `id` it is restored
    /// under that id and its creation time. `null` when rooms are off, the id is already live,
    /// or the code is not nine digits or is held by another room.
    /// </summary>
    public Room? CreatePermanentRoom(string label, string? id = null, string? code = null, string? controllerCode = null, DateTime? createdUtc = null, PermanentOptions? options = null)
    {
        if (!RoomsEnabled) return null;
        lock (_gate)
        {
            var now = Clock();
            // Restoring under an id that is still live is refused rather than replacing the room.
            if (id is not null && _rooms.ContainsKey(id)) return null;
            // A given code is used as given, as long as no other room holds it.
            code = string.IsNullOrWhiteSpace(code) ? null : Room.Digits(code);
            controllerCode = string.IsNullOrWhiteSpace(controllerCode) ? null : Room.Digits(controllerCode);
            // The code is checked only against live rooms here, not against recently closed ones.
            if (code is not null && (code.Length != 9 || _rooms.Values.Any(r => r.Code == code)))
                return null;
            var o = options?.Ai?.Normalized() ?? new AiSettings();
            // An explicit PartyLine wins. Otherwise it is on when the AI controller is off or has
            // its own party line on.
            var room = new Room
            {
                Id = id ?? NewRoomId(),
                Code = code ?? NewRoomCode(now),
                ControllerCode = controllerCode is { Length: 6 } c ? c : RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString(),
                CreatedUtc = createdUtc ?? now,
                LastControllerSeenUtc = now,
                Permanent = true,
                Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
                TimeLimit = options?.TimeLimit is { } t && t > TimeSpan.Zero ? t : null,
                CloseWhenEmptyAfter = options?.CloseWhenEmptyAfter is { } e && e > TimeSpan.Zero ? e : null,
                Ai = o,
                EmptySinceUtc = now,
                PartyLine = options?.PartyLine ?? !o.Enabled || o.PartyLine,
                // A room opened while the weather is frozen is frozen from its first moment.
                WeatherFrozenAtUtc = _weatherFrozenAt,
            };
            _rooms[room.Id] = room;
            // Once a live room holds the code again, it is no longer kept as a recently closed
            // one.
            _recentCodes.TryRemove(room.Code, out _);
            _log.LogInformation("permanent room {Code} {Label} {Kind} ({Count} live){Ai}", room.CodeText, room.Label ?? "", id is null ? "created" : "restored", _rooms.Count - 1,
                o.Enabled ? ", AI controller: " + o.Summary() : "");
            return room;
        }
    }

    /// <summary>
    /// What the administrator may set on a permanent room besides its label and codes.
    /// </summary>
    public record PermanentOptions(TimeSpan? TimeLimit, TimeSpan? CloseWhenEmptyAfter, AiSettings? Ai, bool? PartyLine);

    /// <summary>
    /// Whether `code` (9 digits) and/or `controllerCode` (6 digits) are valid, and the code is
    /// free, for the room `exceptRoomId` (or for a brand-new room when none is given). `null`
    /// when they are -- else a short message on what is wrong, which the portal shows before
    /// applying anything.
    /// </summary>
    public string? ValidatePermanentCodes(string? code, string? controllerCode, string? exceptRoomId = null)
    {
        var c = string.IsNullOrWhiteSpace(code) ? null : code.Trim();
        var cc = string.IsNullOrWhiteSpace(controllerCode) ? null : controllerCode.Trim();
        if (c is not null)
        {
            var d = Room.Digits(c);
            // The digits are compared with the input stripped of spaces, dashes and dots, so any
            // other extra character is refused even when nine digits remain.
            if (d.Length != c.Replace(" ", "").Replace("-", "").Replace(".", "").Length || d.Length != 9)
                return "the session code has 9 digits, e.g. 123 456 789";
            if (d[0] == '0') return "the session code cannot start with 0";
            // A room's own current code counts as available to that room.
            var kept = exceptRoomId is not null && FindRoom(exceptRoomId) is { } keep && keep.Code == d;
            if (!kept && !IsRoomCodeAvailable(d)) return "the session code " + Room.FormatCode(d) + " is in use or reserved (a closed session keeps its code for 24 h)";
        }
        if (cc is not null)
        {
            var d = Room.Digits(cc);
            if (d.Length != cc.Replace(" ", "").Replace("-", "").Replace(".", "").Length || d.Length != 6)
                return "the controller id has 6 digits, e.g. 418-205";
            if (d[0] == '0') return "the controller id cannot start with 0";
        }
        // The two codes are compared only when both are given.
        if (c is not null && cc is not null && Room.Digits(c) == Room.Digits(cc))
            return "the session code and the controller id must differ";
        return null;
    }

    public Room? UpdatePermanentRoom(string roomId, string label, string code, string controllerCode, PermanentOptions? options = null)
    {
        var room = FindRoom(roomId);
        // Editing is refused while any session or flight is in the room.
        if (room is null || !room.Permanent || SessionsIn(room.Id).Count > 0 || FlightsIn(room.Id).Count > 0)
            return null;
        // A blank code or controller code keeps the room's current one.
        var newCode = string.IsNullOrWhiteSpace(code) ? room.Code : Room.Digits(code);
        var newController = string.IsNullOrWhiteSpace(controllerCode) ? room.ControllerCode : Room.Digits(controllerCode);

        // Everything the update does not change is carried over.
        var p = options ?? new PermanentOptions(room.TimeLimit, room.CloseWhenEmptyAfter, room.Ai, room.PartyLine);
        // The room is closed first, because CreatePermanentRoom refuses an id that is still live
        // and a code held by another room, and the edited room keeps both.
        CloseRoom(room, "edited by the administrator");
        // The original creation time is passed on, so a time limit still counts from when the room
        // was first made.
        var created = CreatePermanentRoom(label, room.Id, newCode, newController, room.CreatedUtc, p);
        if (created is not null)
        {
            // These settings are not part of PermanentOptions, so they are copied over by hand.
            created.Public = room.Public;
            created.Manuals = room.Manuals;
            created.RfLevel = room.RfLevel;
        }
        return created;
    }

    /// <summary>
    /// Sets the reason and returns false, so a check can fail with a single return statement.
    /// </summary>
    internal static bool Refuse(string why, out string reason)
    {
        reason = why;
        return false;
    }

    public sealed record GroundResult(bool Ok, int Status, string? Error)
    {
        public static readonly GroundResult Done = new(true, 200, null);

        public static GroundResult Fail(int status, string error) => new(false, status, error);
    }

    public sealed partial record FinalInfo(string Aerodrome, string Runway, double DistNm, bool Aligned, bool Clicked, double TouchdownLat, double TouchdownLon);
}
