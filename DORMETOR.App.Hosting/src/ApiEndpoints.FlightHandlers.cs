/*
 * HTTP handlers for simulated and attached flights: a cruise-altitude suggestion, starting,
 * attaching, rejoining and ending flights, reading tower lists, event logs and trails, and
 * steering commands. Most handlers find the caller with SessionOf, read the JSON body through
 * ReadAsync (which returns either the request or a finished error result), check coordinates
 * against the chart area and idents against the AerodromeIndex, then hand off to FlightManager.
 * The steering methods return null on success or an error text, so their caller builds the HTTP
 * response. FlightStart and FlightPlan validate departure, destination and via points the same
 * way, and RoomException is mapped to JSON with its own status code.
 */
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;

namespace DORMETOR.App.Hosting;

public static partial class ApiEndpoints
{
    // Vorschlag der Reiseflughöhe (→ FlightManager.SuggestCruiseAsync)
    public async static Task<IResult> SuggestCruise(HttpContext ctx, FlightManager flights)
    {
        // When err is set it is already the response to send. req itself can still be null, so the
        // checks below use null-conditional access.
        var (req, err) = await ReadAsync<SuggestRequest>(ctx);
        if (err != null) return err;
        if (req?.Points == null || req.Points.Count < 1)
            return Results.BadRequest(new { error = "points required" });
        // Points outside the chart area are dropped silently, not rejected. For example, with
        // three points and one outside, the other two are used; only when none remain is the
        // request refused.
        var pts = req.Points.Where(p => InChartArea(p.Lat, p.Lon))
                           .Select(p => (p.Lat, p.Lon)).ToList();
        if (pts.Count == 0) return Results.BadRequest(new { error = "points outside the chart area" });
        // The track runs from the first kept point to the last, whatever lies between. A single
        // point has no direction, so it gets 0.
        double track = pts.Count > 1
            ? GeoMath.BearingDeg(pts[0].Lat, pts[0].Lon, pts[^1].Lat, pts[^1].Lon)
            : 0d;
        // A missing FieldsFt counts as 0. The request-abort token is passed on, so a dropped
        // client can cancel the suggestion.
        var sugg = await flights.SuggestCruiseAsync(pts, track, req.FieldsFt ?? 0, ctx.RequestAborted);
        double? alt = Math.Round(sugg.Suggested);
        // Teilstrecken: Distanz, rechtweisender Kurs und Minuten bei der Reisegeschwindigkeit (mind. 60 kt)
        var legs = new List<object>();
        var nm = 0.0;
        // Each pair of consecutive points gives one leg, so a single point gives no legs and a
        // total of 0 nm. Speed defaults to 100 kt and never goes below 60 kt: a 25 nm leg takes 15
        // minutes with no speed given, and 25 minutes when 40 kt is requested, because 60 kt is
        // used instead.
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            double leg = GeoMath.DistanceNm(pts[i].Lat, pts[i].Lon, pts[i + 1].Lat, pts[i + 1].Lon);
            nm += leg;
            legs.Add(new
            {
                distanceNm = Math.Round(leg, 1),
                trueCourseDeg = Math.Round(GeoMath.BearingDeg(pts[i].Lat, pts[i].Lon,
                                                      pts[i + 1].Lat, pts[i + 1].Lon)),
                minutes = Math.Round(leg / Math.Max(60.0, req.SpeedKt ?? 100.0) * 60.0)
            });
        }
        // The terrain text is used only when MaxTerrainFt is present and terrain + 1000 reaches
        // MinFt. For example, terrain 2500 with MinFt 3500 gives 3500 >= 3500, so the terrain
        // text. A null terrain value always gives the fields text.
        return Results.Json(new
        {
            altFt = alt,
            // The minimum comes from the terrain (+1000 ft) or the fields (+2000 ft), whichever is higher.
            reason = sugg.MaxTerrainFt is { } terrain && terrain + 1000 >= sugg.MinFt
                ? $"terrain {terrain:0} ft + 1000 ft, semicircular level" : "fields + 2000 ft, semicircular level",
            nm = Math.Round(nm),
            legs, trackDeg = Math.Round(track)
        });
    }

    // Simulierten Flug starten (Header-Session)
    public async static Task<IResult> FlightStart(HttpContext ctx, FlightManager flights,
                                                   AerodromeIndex idx, DormetorServer s)
    {
        // A missing X-Session header makes this null.
        var session = SessionOf(ctx);
        if (session == null) return Results.BadRequest(new { error = "X-Session header required" });
        // RoomCreationRefused is asked only when rooms are enabled and the session is not yet in
        // an existing room. It returns a result only when it refuses.
        if (flights.RoomsEnabled &&
            flights.FindRoom(flights.GetSession(session)?.RoomId) == null)
            if (RoomEndpoints.RoomCreationRefused(s, flights, ctx, session) is { } refused) return refused;
        var (req, err) = await ReadAsync<SimStartRequest>(ctx);
        if (err != null) return err;
        // The null! values only silence nullable warnings; the fields really are null, so the
        // ident checks below skip them.
        req ??= new SimStartRequest(null!, null!, null!, null, null); // leerer Body → Defaults
        // A blank From or To is accepted and not looked up. Only a non-blank ident the index
        // cannot find is refused.
        if (!string.IsNullOrWhiteSpace(req.From) && idx.Find(req.From) == null)
            return Results.BadRequest(new { error = "unknown departure aerodrome " + req.From });
        if (!string.IsNullOrWhiteSpace(req.To) && idx.Find(req.To) == null)
            return Results.BadRequest(new { error = "unknown destination aerodrome " + req.To });
        foreach (var v in req.Via ?? new())
        {
            // A via entry may carry an ICAO ident, coordinates or a name. The checks run in this
            // order, and the first failure ends the request.
            if (!string.IsNullOrWhiteSpace(v.Icao) && idx.Find(v.Icao) == null)
                return Results.BadRequest(new { error = "unknown via aerodrome " + v.Icao });
            // Coordinates are checked only when both Lat and Lon are present.
            if (v.Lat is double vlat && v.Lon is double vlon && !InChartArea(vlat, vlon))
                return Results.BadRequest(new { error = "via point outside the chart area" });
            // ein via ohne ICAO und ohne Koordinaten muss ein bekannter Reporting Point sein
            if (v.Lat == null && string.IsNullOrWhiteSpace(v.Icao) && !string.IsNullOrWhiteSpace(v.Name)
                && idx.FindReportingPoint(v.Name, req.To, req.From) == null)
                return Results.BadRequest(new { error = "unknown reporting point " + v.Name });
        }
        try
        {
            // Only a RoomException is turned into a response here, with the status code it
            // carries.
            var f = await flights.StartSimFlightAsync(session, req);
            // der Anleger eines neuen privaten Raums wird mit seiner Adresse als Ersteller vermerkt
            var room = flights.FindRoom(f.RoomId);
            // The address is recorded only if no creator is set yet, so a later start in the same
            // private room does not overwrite it.
            if (room != null && room.CreatorAddress == null && room.Private)
                room.CreatorAddress = s.AddressOf(ctx);
            // room is null when the flight has no RoomId or the room is not found.
            return Results.Json(new
            {
                id = f.Id, callsign = f.Callsign, departure = f.Departure,
                destination = f.Destination, timeFactor = f.TimeFactor,
                route = f.RouteView(), room = f.RoomId != null
                    ? flights.FindRoom(f.RoomId)?.CodeText : null
            });
        }
        catch (RoomException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.Status); }
    }

    // X-Plane-Maschine (oder einen anderen Simulator) an die Sitzung ankoppeln
    public async static Task<IResult> AttachXPlane(HttpContext ctx, FlightManager flights)
    {
        var session = SessionOf(ctx);
        if (session == null) return Results.BadRequest(new { error = "X-Session header required" });
        // The body is optional: it is read only with a JSON content type, and any read or parse
        // error is swallowed. A malformed body therefore behaves like no body, which means no
        // callsign and the "xplane" simulator.
        CallsignRequest? req = null;
        if (ctx.Request.HasJsonContentType())
            try { req = await ctx.Request.ReadFromJsonAsync<CallsignRequest>(ctx.RequestAborted); } catch { }
        try
        {
            // Simulator-Schnittstelle aus dem Antrag, Vorgabe X-Plane
            var f = await flights.AttachXPlaneAsync(session, req?.Callsign, req?.Simulator ?? "xplane");
            return Results.Json(new
            {
                id = f.Id, callsign = f.Callsign, simulator = f.Simulator,
                sourceType = f.Source.DisplayName, connected = f.Source.IsConnected, status = f.Source.StatusText
            });
        }
        catch (RoomException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.Status); }
    }

    // Wiedereinstieg in einen Flug per Code (Fehlversuche werden über die Limits gebremst)
    public async static Task<IResult> FlightRejoin(HttpContext ctx, FlightManager flights, DormetorServer s)
    {
        var session = SessionOf(ctx);
        if (session == null) return Results.BadRequest(new { error = "X-Session header required" });
        var address = s.AddressOf(ctx);
        // The limiter is asked before the body is read. A non-null result, such as a throttling
        // response, is returned at once.
        if (s.Limits.Attempt("code", address, session) is { } slow) return slow;
        var (req, err) = await ReadAsync<RejoinRequest>(ctx);
        if (err != null) return err;
        // An InvalidOperationException from RejoinAsync becomes a 409 with its message.
        try
        {
            var f = await flights.RejoinAsync(session, req?.Code, req?.Room);
            // Only a miss counts as a failed attempt, so successful rejoins are not counted.
            if (f == null) s.Limits.Failed("code", address, session);
            // When rooms are enabled and the session has no room, the 404 text tells the user to
            // type the session code too.
            return f != null
                ? Results.Json(new { id = f.Id, callsign = f.Callsign, code = f.Code,
                                     departure = f.Departure, destination = f.Destination })
                : Results.NotFound(new
                {
                    error = flights.RoomsEnabled && flights.GetSession(session)?.RoomId == null
                        ? "no flight with this number in that session (type the session code too)"
                        : "no flight with this number in this session"
                });
        }
        catch (InvalidOperationException ex) { return Results.Json(new { error = ex.Message }, statusCode: 409); }
    }

    // Auflegen: der eigene Flug der Sitzung endet, die Sitzung bleibt.
    public async static Task<IResult> FlightHangup(HttpContext ctx, FlightManager flights)
    {
        var session = SessionOf(ctx);
        if (session == null) return Results.BadRequest(new { error = "X-Session header required" });
        // "pilot" is the end reason. FlightEnd passes either "pilot" or "controller".
        await flights.EndFlightOfSessionAsync(session, "pilot");
        return Results.Json(new { ok = true });
    }

    public static IResult TowerFlights(HttpContext ctx, StateHub hub, FlightManager flights)
    {
        // Callers without a controller seat get a 403. Otherwise the list covers only flights in
        // the caller's room, each shaped by hub.AtcView.
        if (!flights.MaySeeController(SessionOf(ctx)))
            return Results.Json(new { error = "controller seat required" }, statusCode: 403);
        return Results.Json(flights.FlightsIn(flights.RoomOf(SessionOf(ctx)).Id).Select(hub.AtcView));
    }

    public static IResult FlightEvents(string id, HttpContext ctx, FlightManager flights)
    {
        // Any null result from FindReadable is reported as an unknown flight.
        var f = flights.FindReadable(SessionOf(ctx), id);
        return f == null
            ? Results.NotFound(new { error = "unknown flight" })
            : Results.Text(StateHub.ToJson(StateHub.AllEvents(f)), "application/json");
    }

    public static IResult FlightTrail(string id, HttpContext ctx, FlightManager flights)
    {
        var f = flights.FindReadable(SessionOf(ctx), id);
        if (f == null) return Results.NotFound(new { error = "unknown flight" });
        // The trail is copied with ToList while the lock is held, so serialization works on a
        // snapshot.
        lock (f.Trail) return Results.Json(f.Trail.ToList());
    }

    // ---- Steuern ----
    public static string? FlightDirect(FlightManager flights, string id, DirectRequest? req)
    {
        // A null request, or a missing Lat or Lon, fails the pattern. With no name, the point is
        // labelled by its coordinates, e.g. 50.1234, 8.5 becomes "50.123 8.500".
        if (req?.Lat is not double lat || req.Lon is not double lon || !InChartArea(lat, lon))
            return "lat/lon required, within the chart area";
        return flights.DirectTo(id, req.Name ?? $"{lat:F3} {lon:F3}", lat, lon)
            ? null : "only a simulated flight can be steered";
    }

    public static string? FlightAltitude(FlightManager flights, string id, AltitudeRequest? req)
    {
        // A null AltFt, or a null request, passes and means "as planned". Otherwise the range is
        // inclusive, so 500 passes and 499 fails. Now applies only when it is explicitly true.
        if (req?.AltFt is not (null or (>= 500 and <= 20000)))
            return "altitude 500..20000 ft, or null for as planned";
        return flights.SetAltitude(id, req?.AltFt, req?.Now == true)
            ? null : "only a simulated flight can be steered";
    }

    public static string? FlightSquawk(FlightManager flights, string id, SquawkRequest? req)
    {
        // The code must be four octal digits, and a null request is refused first.
        if (req == null || !FlightManager.IsValidSquawk(req.Code))
            return "squawk: 4 digits 0-7";
        // The mode is trimmed and lowercased, so " STBY " matches. The standby words give true,
        // "alt" or "on" give false, and anything else, or no mode, gives null.
        var mode = req.Mode?.Trim().ToLowerInvariant() switch
        {
            "stby" or "standby" => (bool?)true, "alt" or "on" => false, _ => null
        };
        return flights.SetSquawk(id, req.Code, mode) ? null : "unknown flight";
    }

    public static string? FlightCom1(FlightManager flights, string id, Com1Request? req)
    {
        // All three fields go to SetCom1 as given. Any false result is reported as a frequency
        // error.
        if (req == null) return "active, standby or swap required";
        return flights.SetCom1(id, req.ActiveMhz, req.StandbyMhz, req.Swap)
            ? null : "frequency 118.000..136.975 required";
    }

    public static string? FlightHold(FlightManager flights, string id, HoldRequest? req)
    {
        // A hold point is checked only when both coordinates are given. The turn direction
        // defaults to right when Right is missing.
        if (req?.Lat is double lat && req.Lon is double lon && !InChartArea(lat, lon))
            return "lat/lon outside the chart area";
        return flights.Hold(id, req?.Name, req?.Lat, req?.Lon, req?.Right ?? true)
            ? null : "only a simulated flight can hold";
    }

    public static string? FlightHeading(FlightManager flights, string id, HeadingRequest? req)
    {
        // Both 0 and 360 are accepted, and a null request fails the pattern.
        if (req is not { Deg: >= 0 and <= 360 })
            return "heading 0..360 required";
        // A reason given by the manager takes precedence over the default text.
        return flights.Heading(id, req.Deg, out var reason)
            ? null : reason ?? "only a simulated flight can be vectored";
    }

    /// <summary>
    /// The EmptyRequest argument is not used.
    /// </summary>
    public static string? FlightContinue(FlightManager flights, string id, EmptyRequest ignored) =>
        flights.Continue(id, out var reason)
            ? null : reason ?? "only a simulated flight can continue";

    public static string? FlightTime(FlightManager flights, string id, TimeRequest? req)
    {
        // The range 0 to 20 is inclusive, and a null request fails.
        if (req is not { Factor: >= 0 and <= 20 })
            return "factor 0 (pause) .. 20 required";
        return flights.SetTimeFactor(id, req.Factor, out var reason)
            ? null : reason ?? "only a simulated flight has a time factor";
    }

    // Funkruf an eine bekannte Stelle des Flugs (Text höchstens 200 Zeichen)
    public static string? FlightCall(FlightManager flights, string id, CallRequest? req)
    {
        // Text may be null. Only text longer than 200 characters is refused, so exactly 200
        // passes.
        if (req == null || string.IsNullOrWhiteSpace(req.Unit))
            return "unit required";
        if (req.Text is { Length: > 200 })
            return "text longer than 200 characters";
        // A missing flight and a unit the flight does not know give the same message.
        var f = flights.Find(id);
        if (f == null || !flights.IsKnownUnitKey(f, req.Unit))
            return "unknown unit";
        return flights.CallMade(id, req.Unit, req.Text) ? null : "unknown flight";
    }

    /// <summary>
    /// The request argument is not used, and any false result gets the single message below.
    /// </summary>
    public static string? FlightReadback(FlightManager flights, string id, EmptyRequest ignored) =>
        flights.Readback(id)
            ? null : "nothing to read back (no AI controller, or no clearance pending)";

    // Radio-Verstaendnisfrage an die letzte Sprechfunk-Meldung der KI (→ FlightManager.SayAgain)
    public static string? FlightSayAgain(FlightManager flights, string id, EmptyRequest ignored) =>
        flights.SayAgain(id)
            ? null : "nothing to repeat (no AI controller, or no transmission yet)";

    // Flugplan ändern (nur die eigene X-Plane-Maschine — einen Sim-Flug startet man mit dem Plan neu).
    // Body = SimStartRequest-Shape.
    public async static Task<IResult> FlightPlan(string id, HttpContext ctx, FlightManager flights,
                                                  AerodromeIndex idx)
    {
        // An unknown flight gives a 404 before ownership is checked, and a flight owned by someone
        // else gives a 403.
        var f = flights.Find(id);
        if (f == null) return Results.NotFound(new { error = "unknown flight" });
        if (!flights.MayCommand(SessionOf(ctx), id))
            return Results.Json(new { error = "not your flight" }, statusCode: 403);
        var (req, err) = await ReadAsync<SimStartRequest>(ctx);
        if (err != null) return err;
        // An empty body becomes an all-null request, and the same validation as in FlightStart
        // follows.
        req ??= new SimStartRequest(null!, null!, null!, null, null); // sparse
        if (!string.IsNullOrWhiteSpace(req.From) && idx.Find(req.From) == null)
            return Results.BadRequest(new { error = "unknown departure aerodrome " + req.From });
        if (!string.IsNullOrWhiteSpace(req.To) && idx.Find(req.To) == null)
            return Results.BadRequest(new { error = "unknown destination aerodrome " + req.To });
        foreach (var v in req.Via ?? new())
        {
            if (!string.IsNullOrWhiteSpace(v.Icao) && idx.Find(v.Icao) == null)
                return Results.BadRequest(new { error = "unknown via aerodrome " + v.Icao });
            if (v.Lat is double vlat && v.Lon is double vlon && !InChartArea(vlat, vlon))
                return Results.BadRequest(new { error = "via point outside the chart area" });
            // ein via ohne ICAO und ohne Koordinaten muss ein bekannter Reporting Point sein
            if (v.Lat == null && string.IsNullOrWhiteSpace(v.Icao) && !string.IsNullOrWhiteSpace(v.Name)
                && idx.FindReportingPoint(v.Name, req.To, req.From) == null)
                return Results.BadRequest(new { error = "unknown reporting point " + v.Name });
        }
        // f was fetched before SetPlanAsync, and the response reads its departure, destination and
        // route after the update.
        return await flights.SetPlanAsync(id, req)
            ? Results.Json(new { ok = true, departure = f.Departure, destination = f.Destination,
                                 route = f.RouteView() })
            : Results.BadRequest(new { error = "only the X-Plane aircraft takes a plan; restart a simulated flight with its plan" });
    }

    // Route ersetzen, z. B. nach Drag-Edit (nur der eigene Flug)
    public async static Task<IResult> FlightRoute(string id, HttpContext ctx, FlightManager flights)
    {
        if (flights.Find(id) == null) return Results.NotFound(new { error = "unknown flight" });
        if (!flights.MayCommand(SessionOf(ctx), id))
            return Results.Json(new { error = "not your flight" }, statusCode: 403);
        var (req, err) = await ReadAsync<RouteRequest>(ctx);
        if (err != null) return err;
        // A null route, or one with more than 100 waypoints, is refused; an empty route is
        // allowed.
        if (req?.Route == null || req.Route.Count > 100)
            return Results.BadRequest(new { error = "route: 0..100 waypoints" });
        if (req.Route.Any(w => !InChartArea(w.Lat, w.Lon)))
            return Results.BadRequest(new { error = "waypoint outside the chart area" });
        // NextIndex may equal the waypoint count. With 3 waypoints, 3 is accepted and 4 is
        // refused.
        if (req.NextIndex < 0 || req.NextIndex > req.Route.Count)
            return Results.BadRequest(new { error = "nextIndex out of range" });
        // A false result gives a 404 with no body.
        return flights.SetRoute(id, req.Route, req.NextIndex)
            ? Results.Json(new { ok = true, route = req.Route.Count })
            : Results.NotFound();
    }

    // Flug beenden: der eigene Pilot oder ein Lotse, der den Flug kontrolliert
    public async static Task<IResult> FlightEnd(string id, HttpContext ctx, FlightManager flights)
    {
        var f = flights.Find(id);
        if (f == null) return Results.NotFound(new { error = "unknown flight" });
        var session = SessionOf(ctx);
        // The owning pilot is checked first, so an owner who also controls the flight ends it as
        // "pilot". Otherwise the caller must be a controller allowed to control it.
        bool mine = flights.MayCommand(session, id);
        if (!mine && !flights.MayControl(session, f))
            return Results.Json(new { error = "not your flight" }, statusCode: 403);
        await flights.EndFlightAsync(id, mine ? "pilot" : "controller");
        return Results.Json(new { ok = true });
    }
}
