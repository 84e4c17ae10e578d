/*
 * Wires ASP.NET Core minimal-API routes onto a WebApplication in one static Map call. Each handler
 * pulls shared services (FlightManager, StateHub, ExamManager, DormetorServer and others) from the
 * app's service container and request data from route, query or JSON body. Most flight and session
 * handlers follow the same order: read the body, trim the client id, reject empty ids, check
 * ownership or capability, then call a FlightManager method and translate its result into a status
 * code. Session routes (sim, xplane, rejoin) must run before the pilot and ground commands,
 * because those act on the flight a session created. Routes that change nothing return read-only
 * projections as anonymous JSON objects.
 */
using System.Globalization;
using System.Net.WebSockets;
using System.Reflection;

using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Exams;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Pilot;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Time;
using DORMETOR.Core.Tiles;
using DORMETOR.Core.Util;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http;

namespace DORMETOR.App.Hosting;

/// <summary>
/// The server's HTTP + WebSocket surface: WebSocket pushes for state and flight
/// lifecycle events, the static image tile layers, the pilot's clearance- and
/// taxi-workflow commands, the examinations, and the airspace / QR / status
/// read endpoints. Server state is shared, so several clients can connect at once.
/// </summary>
public static partial class ApiEndpoints
{
    /// <summary>
    /// Handlers are registered once, in the order written here. Minimal APIs bind each lambda
    /// parameter from the route template, the query string, the body or the service container, so
    /// service-typed parameters such as FlightManager or AerodromeIndex come from the container
    /// rather than from the request.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // WebSocket endpoint pushing state to all connected clients.
        app.Map("/ws", async (HttpContext ctx, StateHub hub, FlightManager flights, DormetorServer server,
            string? client, string? username) =>
        {
            // A plain HTTP request to /ws is refused with 400 before the barred check runs, so
            // neither the flight manager nor the hub sees it.
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            // The client id comes from the "client" query parameter. Null becomes empty and
            // whitespace is trimmed, so " abc " and "abc" address the same flight. An empty id
            // means an anonymous watcher.
            var clientId = (client ?? "").Trim();
            // Only a non-empty id can be barred. An anonymous connection skips this check and goes
            // straight to the shared state stream.
            if (clientId.Length > 0 && flights.IsBarred(clientId))
            {
                // Barred by an instructor: refuse with an in-UI message rather than
                // just dropping the link, so the pilot sees why they cannot log on.
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                // The 403 status is set before the JSON body is written, because the status cannot
                // change once the body starts. The reason comes from BarReason for the same
                // trimmed id.
                await ctx.Response.WriteAsJsonAsync(new
                {
                    error = "barred",
                    message = "You have been barred from training by an instructor.",
                    reason = flights.BarReason(clientId),
                });
                return;
            }

            // The socket is accepted only after both checks pass. `using var` disposes it when the
            // handler returns, which happens only once RunAsync finishes.
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            // The username is normalised like the id: null becomes "" and outer whitespace is
            // removed.
            var name = (username ?? "").Trim();
            // Anonymous sockets get the hub's shared feed. Identified sockets are also tied to the
            // flight returned by flights.For(clientId). RequestAborted cancels either loop when
            // the client disconnects.
            if (clientId.Length == 0)
                await hub.RunAsync(ws, ctx.RequestAborted);
            else
                await hub.RunAsync(ws, flights.For(clientId), clientId, name, ctx.RequestAborted);
        });

        // Poll-style alternative to the socket: it returns the same state snapshot the hub would
        // push.
        app.MapGet("/api/state", (HttpContext ctx, StateHub hub, FlightManager flights, string? client) =>
        {
            var clientId = (client ?? "").Trim();
            // Without a client id, the hub's current state is returned as it stands, including
            // whatever Flight it already carries.
            if (clientId.Length == 0) return Results.Ok(hub.Current);
            // The `with` expression produces a new value whose Flight is this client's snapshot.
            // hub.Current itself is left unchanged for other callers.
            return Results.Ok(hub.Current with { Flight = flights.SnapshotFor(clientId) });
        });

        // Server health, for an instructor's status page.
        app.MapGet("/api/status", async (DormetorServer server) =>
        {
            // ATC status is awaited first. The simulator snapshot is then read synchronously, so
            // the two parts can come from slightly different moments.
            var atc = await server.AtcAsync();
            var sim = server.SimSnapshot;
            // The version is the assembly's informational version as read by ResourceText. The atc
            // and sim objects are serialised as returned.
            return Results.Ok(new
            {
                dormetor = new { version = ResourceText.InformationalVersion(typeof(ApiEndpoints).Assembly) },
                atc,
                sim,
            });
        });

        // Allow-list of tile layer names. It is built once when Map runs and captured by the tile
        // handler below.
        string[] layers = ["topc_900913", "india_900913", "namerica_wac", "sa_wac", "euro_plus", "asia_900913"];
        // The `:int` constraints stop a non-numeric z or x from matching this route at all. yfile
        // stays a string and is passed to TileService unchanged.
        app.MapGet("/tiles/{layer}/{z:int}/{x:int}/{yfile}", async (string layer, int z, int x, string yfile,
            TileService tiles, HttpContext ctx) =>
        {
            // An unlisted layer gets 404 before TileService is called, so only the six names above
            // ever reach it.
            if (!layers.Contains(layer)) return Results.NotFound();
            var tile = await tiles.GetAsync(layer, z, x, yfile, ctx.RequestAborted);
            // A missing tile is answered with a transparent image rather than 404, so the map
            // shows an empty square instead of a broken one. Found tiles are sent as JPEG with
            // range requests turned off.
            return tile is null
                ? TileService.TransparentTile()
                : Results.File(tile, "image/jpeg", enableRangeProcessing: false);
        });

        app.MapGet("/api/aerodromes", (AerodromeIndex ic, HttpContext ctx) =>
        {
            var n = ctx.Request.Query["n"];
            // The limit is clamped. For example n=50 gives 50 and n=100000 gives 20000. An absent
            // n, a non-number, 0 or a negative value falls back to 500.
            var limit = int.TryParse(n, out var l) && l > 0 ? Math.Min(l, 20000) : 500;
            // `name=1` broadens the search: the query then matches ICAO or airport
            // name, with `state` still narrowing.
            var name = ctx.Request.Query["name"].ToString() == "1";
            // The q and state query values go straight to Search. When absent they arrive as empty
            // values, and the `name` flag widens matching as described above.
            var list = ic.Search(ctx.Request.Query["q"], ctx.Request.Query["state"], limit, name);
            // Only five fields of each match are exposed, under fixed lowercase names that the
            // client reads.
            return Results.Ok(list.Select(a => new { icao = a.Icao, name = a.Name, state = a.State, lat = a.Lat, lon = a.Lon }));
        });

        // Flat list of reporting points with identifier and position only.
        app.MapGet("/api/reporting-points", (AerodromeIndex ic) =>
            Results.Ok(ic.ReportingPoints().Select(p => new { identifier = p.Identifier, lat = p.Lat, lon = p.Lon })));

        // StandReferences is given a resolver: an aerodrome name maps to its (lat, lon) when
        // ic.Resolve finds it, or to null when it does not. The ground chart is passed alongside.
        app.MapGet("/api/procedures", (ProcedureStore store, AerodromeIndex ic, GroundChart ground) =>
            Results.Ok(store.StandReferences(name => ic.Resolve(name) is { } ap ? (ap.Lat, ap.Lon) : null, ground)));

        // ASP.NET Core routing ranks a literal segment above a parameter, so /api/procedures/_fis
        // reaches this handler and never the {icao} route below.
        app.MapGet("/api/procedures/_fis", (ProcedureStore store) =>
            Results.Ok(store.FisList()));

        // An aerodrome with no procedure document yields 404.
        app.MapGet("/api/procedures/{icao}", (string icao, ProcedureStore store) =>
            store.ForAerodrome(icao) is { } doc ? Results.Ok(doc) : Results.NotFound());

        // Teaching: the canonical ATC calls for the controller's Guidance tab.
        app.MapGet("/api/phraseology", (DormetorServer server) =>
        {
            // Items are flattened in order, each followed by its variants. Items A (variants A1,
            // A2) and B give [A, A1, A2, B]. The list is typed object, so each entry is serialised
            // by its runtime type.
            var items = new List<object>();
            foreach (var item in server.Phraseology)
            {
                items.Add(item);
                foreach (var v in item.Variants) items.Add(v);
            }
            return Results.Ok(items);
        });

        app.MapGet("/api/aerodromes/{icao}", (string icao, AerodromeIndex ic, HttpContext ctx) =>
        {
            var locale = ctx.Request.Query["locale"].ToString();
            // Unknown ICAO codes stop here with 404. The static Doc helper below builds the same
            // shape twice, differing only in which URL it picks.
            var ap = ic.Get(icao);
            if (ap is null) return Results.NotFound();
            // Both locales are returned so the client can toggle in place.
            static object Doc(AerodromeInfo ap, string who) => new
            {
                icao = ap.Icao,
                name = ap.Name,
                state = ap.State,
                lat = ap.Lat,
                lon = ap.Lon,
                startRef = ap.StartRef,
                url = who is "fr" ? ap.UrlFr : ap.UrlEn,
            };
            // `positioned` tells the client whether to draw the parsed entries.
            return Results.Ok(new
            {
                global = Doc(ap, "fr"),
                local = Doc(ap, "en"), // the default the client selects
                positioned = ap.HasAerodromeGeo,
                procedures = new { sid = ap.Sid, star = ap.Star },
            });
        });

        // The route template holds a literal ".pdf", so `doc` is bound without the suffix. For
        // /docs/vac.pdf, doc is "vac".
        app.MapGet("/api/aerodromes/{icao}/docs/{doc}.pdf", (string icao, string doc, AerodromeIndex ic, HttpContext ctx) =>
        {
            // Only the exact value "fr" selects French. Anything else, including an absent locale,
            // uses "en".
            var locale = ctx.Request.Query["locale"].ToString();
            var ap = ic.Get(icao);
            if (ap is null) return Results.NotFound();
            // NewDoc.Resolve gives a file path, or null when there is no such document for that
            // aerodrome and language. Null becomes 404.
            var path = NewDoc.Resolve(ap, doc, locale == "fr" ? "fr" : "en");
            if (path is null) return Results.NotFound();
            // Sent as a file with a download name, which is the bound doc name with ".pdf" added
            // back.
            return Results.File(path, "application/pdf", doc + ".pdf");
        });

        // One page of a chart, rendered to a PNG on demand. Separate from
        // /docs/{doc}.pdf, which streams the raw file with a PDF content type.
        app.MapGet("/api/aerodromes/{icao}/docs/{doc}/page/{page:int}.png",
            async (string icao, string doc, int page, int? scale,
                   AerodromeIndex ic, PdfPageRenderer renderer, AppSettings settings, HttpContext ctx) =>
        {
            // Locale handling matches the PDF route, so a page number always refers to the same
            // file that route would serve.
            var locale = ctx.Request.Query["locale"].ToString();
            var ap = ic.Get(icao);
            if (ap is null) return Results.NotFound();
            var path = NewDoc.Resolve(ap, doc, locale == "fr" ? "fr" : "en");
            if (path is null) return Results.NotFound();
            // Scale defaults to 2 when the query omits it. Cancellation follows the request, so a
            // closed tab stops the render.
            var png = await renderer.RenderAsync(path, page, scale ?? 2, ctx.RequestAborted);
            // The renderer returning null, for whatever reason, is reported as 404 rather than as
            // an error.
            return png is null ? Results.NotFound() : Results.File(png, "image/png");
        });

        // A pilot client may suggest an opening spoken intent for the initial call.
        // The plan text is built on the server, which owns the derived route state.
        app.MapPost("/api/plan/suggest", async (HttpContext ctx, FlightManager flights) =>
        {
            // The body may be missing or JSON null. In that case body is null and the default
            // state below is used.
            var body = await ctx.Request.ReadFromJsonAsync<FlightOpenRequest>();
            // A non-blank ClientId reads that client's pilot state. Otherwise
            // PilotState.FirstContact supplies the suggestion, so anonymous callers still get an
            // answer.
            var state = body?.ClientId is { } id && !string.IsNullOrWhiteSpace(id)
                ? flights.PilotStateFor(id)
                : PilotState.FirstContact;
            // The response keys differ from the state's member names: departure and destination
            // carry the route's runways, not aerodromes.
            return Results.Ok(new
            {
                departure = state.Route.DepartureRunway,
                destination = state.Route.ArrivalRunway,
                sid = state.Route.Sid,
                star = state.Route.Star,
                scratchpad = state.Scratchpad,
                atc = state.AtcPhonetic,
                pilot = state.PilotPhonetic,
                phraseology = state.Phraseology,
            });
        });

        // Opens a simulated flight. All validation happens before any state changes, so a rejected
        // request leaves the previous flight in place.
        app.MapPost("/api/session/sim", async (HttpContext ctx, FlightManager flights, AerodromeIndex ic, DormetorServer server) =>
        {
            var req = await ctx.Request.ReadFromJsonAsync<FlightOpenRequest>();
            // The property pattern requires both fields to be non-null. The following checks also
            // reject empty or whitespace-only codes.
            if (req is not { Departure: { } dep, Arrival: { } arr } ||
                string.IsNullOrWhiteSpace(dep) || string.IsNullOrWhiteSpace(arr))
                return Results.BadRequest(new { message = "departure and arrival required" });
            // Unlike departure and arrival, the client id is trimmed before use, so the later
            // calls all see the same key.
            var clientId = (req.ClientId ?? "").Trim();
            if (clientId.Length == 0)
                return Results.BadRequest(new { message = "clientId required" });
            // The conflict check comes before BeginSimSession, so a flight flown from another
            // session is never reset by this request.
            if (flights.IsFlownByAnother(clientId))
                return Results.Conflict(new { message = "This flight is flown from another session" });

            // A lesson that fails the route or aircraft-class/performance critique
            // is refused whole -- nothing is applied.
            if (!string.IsNullOrWhiteSpace(req.LessonPath))
            {
                // The critique runs only when a lesson path is supplied, using the request, the
                // aerodrome index and the server's aircraft set.
                var critique = CritiqueLesson(req, ic, server.Aircraft);
                // On failure the reply is 422 with the critique and the aircraft entry for the
                // critiqued type, and the method returns before any session call.
                if (!critique.Passes)
                    return Results.UnprocessableEntity(new { critique, aircraft = server.Aircraft.EntryFor(Repreention.Of(new AircraftSpec(critique.Type))) });
                // The lesson path is stored on the DormetorServer instance, not on this client's
                // flight, and only after the critique passes.
                server.LessonPath = req.LessonPath!;
            }

            // The manager forgets the previous flight before applying the new
            // flightplan; the new flight is built fresh.
            flights.BeginSimSession(clientId);
            // A position is used only when both Lat and Lon are present. A lone latitude is
            // ignored.
            var plan = req is { Lat: { } la, Lon: { } lo } ? new LatLon(la, lo) : (LatLon?)null;
            // Defaults apply when fields are missing: cruise 3000 ft, empty note, empty
            // facilities. Sim sessions pass no registration.
            flights.SetPlan(clientId, dep, arr, req.CruiseAlt ?? 3000, req.Note ?? "", plan, null, facilities: req.Facilities ?? "");
            // The target speed is set only after the plan exists and only when the request carries
            // one.
            if (req.Speed is { } speed) flights.SetTargetSpeed(clientId, speed);
            return Results.Ok(new { ok = true });
        });

        // The X-Plane counterpart of the sim route. Validation and the conflict check run in the
        // same order.
        app.MapPost("/api/session/xplane", async (HttpContext ctx, FlightManager flights) =>
        {
            var req = await ctx.Request.ReadFromJsonAsync<FlightOpenRequest>();
            if (req is not { Departure: { } dep, Arrival: { } arr } ||
                string.IsNullOrWhiteSpace(dep) || string.IsNullOrWhiteSpace(arr))
                return Results.BadRequest(new { message = "departure and arrival required" });
            var clientId = (req.ClientId ?? "").Trim();
            if (clientId.Length == 0)
                return Results.BadRequest(new { message = "clientId required" });
            if (flights.IsFlownByAnother(clientId))
                return Results.Conflict(new { message = "This flight is flown from another session" });
            // An X-Plane flight's rules come from the plugin's equipment (what the pilot
            // is actually flying), not whatever the browser had lying around in setup.
            var (rules, equipment) = req.Xplane is { } a ? FlightOpen.Classify(a.Flightplan, a.Stayers) : (null, null);
            // Classification runs before BeginXplaneSession, so it never depends on state from the
            // previous flight.
            flights.BeginXplaneSession(clientId);
            var plan = req is { Lat: { } la, Lon: { } lo } ? new LatLon(la, lo) : (LatLon?)null;
            // The route comes from the XplaneGeo legs when supplied. That object also provides the
            // registration passed below.
            var route = req.XplaneGeo is { } xg ? new Plan(xg.Legs) : (Plan?)null;
            flights.SetPlan(clientId, dep, arr, req.CruiseAlt ?? 3000, req.Note ?? "", plan, req.XplaneGeo?.Registration,
                route: route, flightRules: rules, equipment: equipment, facilities: req.Facilities ?? "");
            return Results.Ok(new { ok = true });
        });

        // A rejoin: the pilot asked to resume the last flight. When the file the
        // browser remembers still matches the flight that is open, it is continued
        // and its transmit history replays. A mismatch is 409 so the client prompts
        // again with the active file rather than guessing.
        app.MapPost("/api/session/rejoin", async (HttpContext ctx, FlightManager flights, DormetorServer server) =>
        {
            // Rejoin validates like the open routes, but reads Departure and Arrival through `req`
            // afterwards, hence the `!` suppressions below.
            var req = await ctx.Request.ReadFromJsonAsync<FlightOpenRequest>();
            if (req is not { Departure: not null, Arrival: not null } ||
                string.IsNullOrWhiteSpace(req.Departure) || string.IsNullOrWhiteSpace(req.Arrival))
                return Results.BadRequest(new { message = "departure and arrival required" });
            var clientId = (req.ClientId ?? "").Trim();
            if (clientId.Length == 0)
                return Results.BadRequest(new { message = "clientId required" });
            // A flight flown from another session is refused before any lookup, so two sessions
            // never both continue it.
            if (flights.IsFlownByAnother(clientId))
                return Results.Conflict(new { message = "This flight is flown from another session" });

            // req.SessionId, if set, is the flight the pilot's previous visit had on
            // record: rejoin only offers to continue the one they flew.
            var target = req.SessionId is { } want && !string.IsNullOrWhiteSpace(want)
                ? flights.ActiveFlightFor(clientId, want)
                : null;

            // The X-Plane branch finds its flightplan once, here, for the class and
            // equipment and the route off the client's airport positions.
            (FlightRules? rules, string? equipment) = (null, null);
            // Remains null unless the X-Plane branch below builds a route. It is later compared
            // with the client's remembered file.
            Plan? xplaneRoute = null;
            // This runs only when the request has an Xplane payload and XplaneFlightplan extracts
            // a flightplan from it.
            if (req.Xplane is { } rx && FlightOpen.XplaneFlightplan(rx) is { } xfp)
            {
                (rules, equipment) = FlightOpen.Classify(xfp, rx.Stayers);
                // The plugin flightplan's own legs are preferred. If it has none, non-empty
                // XplaneGeo legs are used; otherwise geo is null. Example: 0 plugin legs and 3
                // XplaneGeo legs gives a 3-leg plan.
                var geo = xfp.Legs is { Count: > 0 }
                    ? new Plan(xfp.Legs.Select(l => new PlanLeg(l.Ident, l.Type, l.Lat, l.Lon)).ToList())
                    : req.XplaneGeo?.Legs is { Count: > 0 } legs ? new Plan(legs) : (Plan?)null;
                // A server route is built only from a non-empty plan.
                if (geo is { Count: > 0 })
                {
                    // Each endpoint position is used only when both of its coordinates are
                    // present. Otherwise null is passed and FromPlan works from the legs and ICAO
                    // codes.
                    var dgeo = req.DepartureLat is { } dlat && req.DepartureLon is { } dlon ? new LatLon(dlat, dlon) : (LatLon?)null;
                    var ageo = req.ArrivalLat is { } alat && req.ArrivalLon is { } alon ? new LatLon(alat, alon) : (LatLon?)null;
                    xplaneRoute = ServerRoute.FromPlan(geo, dgeo, ageo, req.Departure!, req.Arrival!);
                }
            }

            // The pilot may have re-filed while their records also had a flight
            // open: take the active flight only when the two files match.
            if (target is not null && req.ClientFile is { } cf &&
                !FilesMatch(cf, req.Departure!, req.Arrival!, req.CruiseAlt, req.Note, rules, equipment, req.XplaneGeo, xplaneRoute))
                return Results.Conflict(new ActiveFile(
                    Departure: target.Plan.DepartureIcao, Arrival: target.Plan.ArrivalIcao,
                    CruiseAlt: target.Plan.CruiseAltFeet, Note: target.Plan.Note, Type: target.Plan.Rules.Type,
                    Equipment: target.Plan.Rules.Equipment,
                    CallsignOverride: target.CallsignOverride,
                    XplaneGeo: target.Plan.Legs is { Count: >= 2 } lg ? new FlightPlanLegs(lg) : null));

            // With no file remembered by the client, a flight still open on the
            // records is a network-filed flight, so it is surfaced as one to
            // confirm -- never continued as the pilot's own.
            if (target is null && (req.ClientFile is null || !req.ClientFile.HasFlightplan()))
            {
                // A blank SessionId is treated as absent, so NetworkPlanFor receives null rather
                // than whitespace.
                var sid = req.SessionId is { } s && !string.IsNullOrWhiteSpace(s) ? s : null;
                // A network-filed plan is answered with 409 and Network set, so the client asks
                // the pilot to confirm it instead of it being continued.
                if (flights.NetworkPlanFor(clientId, sid) is { } net)
                {
                    // The departure and arrival returned with the NOTAMs replace the requested
                    // codes in the conflict reply.
                    var (ndep, narr, notams) = NotamsForFile(req.Departure!, req.Arrival!, flights, server);
                    return Results.Conflict(new ActiveFile(
                        Departure: ndep, Arrival: narr, CruiseAlt: net.Cruise, Note: net.Remarks, Type: net.Type,
                        CallsignOverride: net.Callsign, AircraftRegistration: net.Aircraft,
                        Facilities: net.Facilities, Network: true, Notams: notams));
                }
            }

            // The pilot's own registration outranks the registry's guess.
            var registrationForRejoin = req.AircraftRegistration
                ?? server.Registry.RegistrationFor(clientId).Registration;
            // Without a matching active flight, the server-side plan path is taken. With one, the
            // client's plan is rejoined. Both get the same defaults (3000 ft, empty note) and the
            // same registration.
            if (target is null)
                flights.RejoinServerPlan(clientId, req.Departure!, req.Arrival!,
                    req.CruiseAlt ?? 3000, req.Note ?? "", rules, equipment, req.Facilities, registrationForRejoin);
            else
                flights.RejoinClientPlan(clientId, req.Departure!, req.Arrival!,
                    req.CruiseAlt ?? 3000, req.Note ?? "", rules, equipment, req.Facilities, registrationForRejoin);
            // Replay the transmit log so the radio bar carries on rather than resetting.
            flights.ReplayHistory(clientId);
            // NOTAMs are gathered after the rejoin and history replay, so they reflect the file
            // now in force.
            var (dep, arr, notamsOut) = NotamsForFile(req.Departure!, req.Arrival!, flights, server);
            // The reply echoes the resolved departure and arrival, not the raw request values.
            return Results.Ok(new { ok = true, departure = dep, arrival = arr, notams = notamsOut });
        });

        app.MapPost("/api/session/end", async (HttpContext ctx, FlightManager flights) =>
        {
            var req = await ctx.Request.ReadFromJsonAsync<FlightOpenRequest>();
            // `?.` covers a missing body, so an empty request falls through to the clientId 400
            // instead of throwing.
            var clientId = (req?.ClientId ?? "").Trim();
            if (clientId.Length == 0)
                return Results.BadRequest(new { message = "clientId required" });
            // Ending is keyed only by client id. The rest of the body is ignored.
            flights.EndSession(clientId);
            return Results.Ok(new { ok = true });
        });

        // --- training records -----------------------------------------------------
        app.MapGet("/api/flights", (HttpContext ctx, StateHub hub, FlightManager flights) =>
        {
            // Query parameters are read by hand here, so missing or malformed values fall back
            // rather than failing binding.
            var q = ctx.Request.Query;
            // An absent or non-numeric n becomes 0 and is passed to ListRecords as is.
            var req = int.TryParse(q["n"], out var n) ? n : 0;
            // An unparsable or missing cid becomes StCid.None rather than null.
            var cid = StCid.TryParse(q["cid"].ToString()) ?? StCid.None;

            // Only the exact string "1" turns on barred listing. "true" or "yes" leave it off.
            var showBarred = string.Equals(q["showBarred"].ToString(), "1", StringComparison.Ordinal);
            var cut = q["cut"].ToString();
            // An empty cut defaults to the barred tag when showBarred is on, and to the complete
            // tag otherwise.
            if (cut.Length == 0) cut = showBarred ? FlightRecords.Tag.Barred : FlightRecords.Tag.Complete;
            // Only the three known tags pass. Unlike /api/exams, an empty cut never reaches this
            // check because it was defaulted above.
            if (cut is not (FlightRecords.Tag.Download or FlightRecords.Tag.Complete or FlightRecords.Tag.Barred))
                return Results.BadRequest(new { message = "cut must be download, complete or barred" });

            // With showBarred off, the hub's current flight client id is passed as the last
            // argument. With it on, null is passed.
            var list = flights.ListRecords(cid, req, cut, showBarred ? null : hub.Current.Flight.ClientId);
            // The cid is left-padded with zeros to seven characters: "1234" becomes "0001234", and
            // longer values are unchanged. A record counts as active while it holds a session.
            return Results.Ok(list.Select(r => new
            {
                id = r.Id,
                cid = r.Cid.PadLeft(7, '0'),
                name = r.Name,
                route = r.Meta.HasFlightplan() ? r.Meta.Route : "",
                mass = r.Meta.Mass,
                note = r.Meta.Note,
                opened = TZone.ToIso(r.Opened),
                active = r.Session is not null,
            }));
        });

        // The cid may be null here, and RecordEvents receives it as is. A null result means 404.
        app.MapGet("/api/flights/{id}/events", (string id, HttpContext ctx, FlightManager flights) =>
        {
            var cid = StCid.TryParse(ctx.Request.Query["cid"].ToString());
            // `@short` is a verbatim identifier because short is a C# keyword. The JSON property
            // is named "short".
            var out_ = flights.RecordEvents(id, cid);
            return out_ is null
                ? Results.NotFound()
                : Results.Ok(out_.Select(e => new { @short = e.Kind, direction = e.Direction, time = e.Time, param = e.Param }));
        });

        // The recorded ownship trail: timed, altitude-labelled track samples for the
        // map overlay, and a seek table the client maps the playback cursor through.
        app.MapGet("/api/flights/{id}/trail", (string id, HttpContext ctx, FlightManager flights) =>
        {
            // Same cid handling as the events route, so both views of a record follow one access
            // rule.
            var cid = StCid.TryParse(ctx.Request.Query["cid"].ToString());
            var trail = flights.RecordTrail(id, cid);
            // Returns the track samples and the seek table side by side, so the client can map a
            // cursor to a sample.
            return trail is null
                ? Results.NotFound()
                : Results.Ok(new { trail = trail.Track, seek = trail.Seek });
        });

        // --- the pilot commands ---------------------------------------------------
        MapPilotCommand<DirectRequest>(app, "direct", (f, id, r) =>
            f.PilotDirect(id, new LatLon(r.Lat, r.Lon), r.Name ?? "", r.CruiseAlt));
        // Each registration pairs a route name and request type with the FlightManager call that
        // performs it. The handler receives the manager, the flight id and the parsed request.
        MapPilotCommand<AltitudeRequest>(app, "altitude", (f, id, r) => f.PilotAltitude(id, r.Feet));
        MapPilotCommand<SquawkRequest>(app, "squawk", (f, id, r) => f.PilotSquawk(id, r.Code));
        MapPilotCommand<Com1Request>(app, "com1", (f, id, r) => f.PilotCom1(id, r.Freq));
        MapPilotCommand<HoldRequest>(app, "hold", (f, id, r) => f.PilotHold(id, r.Fix));
        MapPilotCommand<HeadingRequest>(app, "heading", (f, id, r) => f.PilotHeading(id, r.Degrees));
        // "continue", "readback" and "sayagain" take EmptyRequest because the action needs no
        // parameters beyond the flight id.
        MapPilotCommand<EmptyRequest>(app, "continue", (f, id, _) => f.PilotContinue(id));
        MapPilotCommand<TimeRequest>(app, "time", (f, id, r) => f.PilotTime(id, r.Clock));
        MapPilotCommand<CallRequest>(app, "call", (f, id, r) => f.PilotCall(id, r.Station ?? ""));
        MapPilotCommand<EmptyRequest>(app, "readback", (f, id, _) => f.PilotReadback(id));
        MapPilotCommand<EmptyRequest>(app, "sayagain", (f, id, _) => f.PilotSayAgain(id));

        // File a flight plan for the flight.
        app.MapPost("/api/flights/{id}/plan", async (string id, HttpContext ctx, FlightManager flights, AerodromeIndex ic) =>
        {
            // A missing or JSON-null body is refused before anything is read from the flight.
            var req = await ctx.Request.ReadFromJsonAsync<FlightOpenRequest>();
            if (req is not { } r)
                return Results.BadRequest(new { message = "expected a JSON body" });
            // The position is used only when both coordinates are present, as in the session
            // routes.
            var plan = r is { Lat: { } la, Lon: { } lo } ? new LatLon(la, lo) : (LatLon?)null;
            // The plan text is read before PilotFilePlan runs, so the confirmation compares the
            // text filed before this request with the request's Text.
            var fpl = flights.FilePlan(id);
            var xplaneRoute = r.XplaneGeo is { } xg ? new Plan(xg.Legs) : (Plan?)null;
            // When the X-Plane payload carries a flightplan, rules and equipment are classified
            // from it. Otherwise the expression resolves to (null, null).
            var (rules, equipment) = r.Xplane is { Flightplan: not null } xa
                ? FlightOpen.Classify(xa.Flightplan, xa.Stayers) : ((FlightRules? r, string? e)?)null ?? (null, null);
            // Missing departure or arrival become empty strings here rather than a 400.
            // PilotFilePlan decides whether they are acceptable.
            var result = flights.PilotFilePlan(id, r.Departure ?? "", r.Arrival ?? "", r.CruiseAlt ?? 3000,
                r.Note ?? "", plan, r.XplaneGeo?.Registration, route: xplaneRoute, flightRules: rules, equipment: equipment,
                facilities: r.Facilities ?? "");
            // Example: a stored "EGKA EGMD" and request text "egka egmd" match ignoring case,
            // giving "Confirmed…". No stored plan gives "filed and accepted…". A different stored
            // plan produces a change request that quotes it.
            var confirmation = fpl switch
            {
                { } x when string.Equals(x, r.Text, StringComparison.OrdinalIgnoreCase) =>
                    "Confirmed. Request has been accepted by Dover Information.",
                null => "filed and accepted by Dover Information.",
                _ => $"Please authorise me to perform a change in my flight plan: {fpl}",
            };
            // Arm order matters. The pending-and-initiated case must precede the plain `{ Ok: true
            // }` arm or it would never match. NoSession and Refused map to 401, and any other
            // failure to 400 with the result message.
            return result switch
            {
                { Ok: true } ok when ok.State is { Pending: not null } && ok.Status?.RequestState == RequestLoopState.Initiated =>
                    Results.Ok(new
                    {
                        ok = false,
                        confirmation,
                        state = ok.Status,
                        dispatch = new
                        {
                            accepted = false,
                            authority = ok.Status?.DispatchAuthority ?? "NA",
                            type = PilotIntentType.FilingPlan.ToString(),
                        },
                    }),
                { Ok: true } => Results.Ok(new { ok = true, confirmation, state = result.Status }),
                { Reason: PlanError.Changed } => Results.Ok(new
                {
                    ok = false,
                    error = result.Message,
                    dispatch = new
                    {
                        accepted = false,
                        authority = result.Status?.DispatchAuthority ?? "NA",
                        type = PilotIntentType.FilingPlan.ToString(),
                    },
                    state = result.Status,
                }),
                { Reason: PlanError.Denied } => Results.Ok(new
                {
                    ok = false,
                    error = result.Message,
                    state = result.Status,
                }),
                { Reason: PlanError.NoSession } or { Reason: PlanError.Refused } => Results.Unauthorized(),
                _ => Results.BadRequest(new { message = result.Message ?? "invalid plan" }),
            };
        });

        // The body is checked before ownership, so a request with no JSON body gets 400 even for a
        // flight the caller owns.
        app.MapPost("/api/flights/{id}/route", async (string id, HttpContext ctx, FlightManager flights) =>
        {
            var req = await ctx.Request.ReadFromJsonAsync<FlightOpenRequest>();
            if (req is null) return Results.BadRequest(new { message = "expected a JSON body" });
            if (!flights.OwnsCommands(id)) return Results.BadRequest(new { message = "You do not have control of this flight" });
            // A null route text from PilotRoute means 404. Otherwise the reply also carries the
            // clearance status after the change.
            var text = flights.PilotRoute(id, req.Text ?? "");
            if (text is null) return Results.NotFound();
            return Results.Ok(new { ok = true, text, status = flights.ClearanceFor(id) });
        });

        // Ends the flight from the pilot side. The reply carries only the text PilotEndFlight
        // produced.
        app.MapPost("/api/flights/{id}/end", async (string id, HttpContext ctx, FlightManager flights) =>
        {
            var req = await ctx.Request.ReadFromJsonAsync<EmptyRequest>();
            if (req is null) return Results.BadRequest(new { message = "expected a JSON body" });
            if (!flights.OwnsCommands(id)) return Results.BadRequest(new { message = "You do not have control of this flight" });
            var text = flights.PilotEndFlight(id);
            if (text is null) return Results.NotFound();
            return Results.Ok(new { ok = true, text });
        });

        // Reuses DirectRequest for its coordinates only. Any name or cruise altitude in the body
        // is ignored here.
        app.MapPost("/api/flights/{id}/jump", async (string id, HttpContext ctx, FlightManager flights) =>
        {
            var req = await ctx.Request.ReadFromJsonAsync<DirectRequest>();
            if (req is null) return Results.BadRequest(new { message = "expected a JSON body" });
            if (!flights.OwnsCommands(id)) return Results.BadRequest(new { message = "You do not have control of this flight" });
            // PilotJump returns null when it cannot apply the jump, giving 404.
            var text = flights.PilotJump(id, new LatLon(req.Lat, req.Lon));
            if (text is null) return Results.NotFound();
            return Results.Ok(new { ok = true, text, status = flights.ClearanceFor(id) });
        });

        // The ground commands. Each applies a ground intent to the session and
        // reports whether it was accepted, with the text to show.
        MapGroundCommand<TaxiRequest>(app, "taxi", (f, id, r) =>
        {
            // Unless the pilot asks to hold, the chosen runway must resolve against the chart.
            // DefaultRunway is evaluated again for the taxi call itself.
            if (!r.Hold && f.ResolveTaxiRunway(id, DefaultRunway(f, id, r.Runway), out _) is null)
                return (false, "No runway in this intent is included in the chart resources; use a given runway or stand.");
            return (true, f.PilotTaxi(id, DefaultRunway(f, id, r.Runway), r.Hold, r.Parking));
        });
        // Line-up is refused when no runway is offered, or when the scratchpad's controller has a
        // frequency other than 121.800. A controller with no frequency passes. The offered runway
        // is read again for PilotLineUp.
        MapGroundCommand<EmptyRequest>(app, "lineup", (f, id, _) =>
            f.OfferedRunwayFor(id) is null ? (false, "no runway is assigned; request taxi first") :
            f.PilotStateFor(id).Scratchpad.Controller?.Frequency is { } fr && !string.Equals(fr, "121.800", StringComparison.Ordinal) ?
                (false, "no runway is assigned; request taxi first") :
                (true, f.PilotLineUp(id, f.OfferedRunwayFor(id))));
        // Same shape as line-up, but the frequency compared is 122.800 and the action is
        // PilotTakeoff.
        MapGroundCommand<EmptyRequest>(app, "takeoff", (f, id, _) =>
            f.OfferedRunwayFor(id) is null ? (false, "no runway is assigned; request taxi first") :
            f.PilotStateFor(id).Scratchpad.Controller?.Frequency is { } fr && !string.Equals(fr, "122.800", StringComparison.Ordinal) ?
                (false, "no runway is assigned; request taxi first") :
                (true, f.PilotTakeoff(id, f.OfferedRunwayFor(id))));
        // Vacate is always reported as accepted, with whatever text PilotVacate returns for the
        // given taxiway.
        MapGroundCommand<VacateRequest>(app, "vacate", (f, id, r) => (true, f.PilotVacate(id, r.Taxiway)));
        // Go-around likewise reports acceptance unconditionally.
        MapGroundCommand<EmptyRequest>(app, "goaround", (f, id, _) => (true, f.PilotGoAround(id)));
        // The parking id must resolve to a target first. It is then taxied to with hold off and
        // the parking flag on.
        MapGroundCommand<ParkingRequest>(app, "taxi-to", (f, id, r) =>
            f.ResolveParkingTarget(r.Id) is not null
                ? (true, f.PilotTaxi(id, r.Id, false, true))
                : (false, "No parking area in this intent is included in the chart resources; use a named stand, gate or RPA."));

        // Clearance request: the same body, ownership and null-to-404 sequence as the route and
        // jump commands.
        app.MapPost("/api/flights/{id}/clearance", async (string id, HttpContext ctx, FlightManager flights) =>
        {
            var req = await ctx.Request.ReadFromJsonAsync<EmptyRequest>();
            if (req is null) return Results.BadRequest(new { message = "expected a JSON body" });
            if (!flights.OwnsCommands(id)) return Results.BadRequest(new { message = "You do not have control of this flight" });
            var text = flights.PilotClearance(id);
            if (text is null) return Results.NotFound();
            return Results.Ok(new { ok = true, text, status = flights.ClearanceFor(id) });
        });

        // Engine start: with no reply from the flight the server answers 404.
        app.MapPost("/api/flights/{id}/ack", async (string id, HttpContext ctx, FlightManager flights) =>
        {
            // A null text from PilotEngineStart is the no-reply case, which becomes 404.
            var req = await ctx.Request.ReadFromJsonAsync<EmptyRequest>();
            if (req is null) return Results.BadRequest(new { message = "expected a JSON body" });
            if (!flights.OwnsCommands(id)) return Results.BadRequest(new { message = "You do not have control of this flight" });
            var text = flights.PilotEngineStart(id);
            if (text is null) return Results.NotFound();
            return Results.Ok(new { ok = true, text, status = flights.ClearanceFor(id) });
        });

        // Request a squawk assignment for the flight, and report whether the
        // request was accepted.
        app.MapPost("/api/flights/{id}/assign-squawk", async (string id, HttpContext ctx, FlightManager flights) =>
        {
            // The body must be present, but only the route id is used. The result kind alone picks
            // the status.
            var req = await ctx.Request.ReadFromJsonAsync<EmptyRequest>();
            if (req is null) return Results.BadRequest(new { message = "expected a JSON body" });
            // NoSession maps to 404 and a missing X-Plane bridge to 409. Refused and plugin errors
            // are 200 with ok false. Any other kind is success, still passing any refusal reason
            // through.
            var result = flights.PilotAssignSquawk(id);
            return result switch
            {
                { Kind: AssignSquawkResultKind.NoSession } => Results.NotFound(),
                { Kind: AssignSquawkResultKind.NoXplaneBridge } => Results.Conflict(new { message = result.RefusalReason }),
                { Kind: AssignSquawkResultKind.Refused } or { Kind: AssignSquawkResultKind.PluginError } =>
                    Results.Ok(new { ok = false, error = result.RefusalReason }),
                _ => Results.Ok(new { ok = true, refusalReason = result.RefusalReason }),
            };
        });

        // Set the callsign and squawk the aircraft transponds under. 422 for a
        // callsign outside the validator's grammar, 404 for an unknown session,
        // 409 when refused, 202 otherwise.
        app.MapPost("/api/units/{unit}/active", async (string unit, HttpContext ctx, FlightManager flights) =>
        {
            // The unit id comes from the route, while callsign, squawk and persona come from the
            // body.
            var req = await ctx.Request.ReadFromJsonAsync<CallsignAssertRequest>();
            if (req is null) return Results.BadRequest(new { message = "expected a JSON body" });
            var result = flights.AssertCallsign(unit, req.Callsign, req.Squawk, req.Persona);
            // Used only in the two error bodies. It returns one fixed code when the squawk is
            // empty or exactly "7000", and the other code otherwise.
            int aircraftCodeOut() =>
                string.IsNullOrEmpty(req.Squawk) || string.Equals(req.Squawk, "7000", StringComparison.Ordinal)
                    ? 0x1200
                    : 0x0A00;
            // Success is 202 with the manager's values. The error bodies echo the request's
            // callsign and squawk with transponder off. An unknown kind falls through to 500.
            return result switch
            {
                { Kind: ActiveAssertKind.Ok } ok => Results.Accepted(value: new
                {
                    sid = ok.Sid,
                    callsign = ok.Callsign,
                    squawk = ok.Squawk,
                    acfCode = ok.AcfCode,
                    nas610 = ok.Nas610,
                    holdingArea = ok.HoldingArea,
                    transponderOn = ok.TransponderOn,
                    refusalReason = ok.RefusalReason,
                }),
                { Kind: ActiveAssertKind.NoSession } => Results.NotFound(),
                { Kind: ActiveAssertKind.Invalid } invalid => Results.UnprocessableEntity(new
                {
                    sid = unit,
                    callsign = req.Callsign,
                    squawk = req.Squawk,
                    acfCode = aircraftCodeOut(),
                    nas610 = (string?)null,
                    holdingArea = false,
                    transponderOn = false,
                    refusalReason = invalid.Message,
                    type = ((PilotSessionError)(int)invalid.Err.Code).ToString(),
                    message = invalid.Message,
                }),
                { Kind: ActiveAssertKind.Refused } refused => Results.Conflict(new
                {
                    sid = unit,
                    callsign = req.Callsign,
                    squawk = req.Squawk,
                    acfCode = aircraftCodeOut(),
                    nas610 = (string?)null,
                    holdingArea = false,
                    transponderOn = false,
                    refusalReason = refused.RefusalReason,
                    type = "Refused",
                    message = refused.RefusalReason ?? "Trajectory assert refused",
                }),
                _ => Results.StatusCode(StatusCodes.Status500InternalServerError),
            };
        });

        // ---- The ATC examination -------------------------------------------------
        app.MapPost("/api/session/atc", async (HttpContext ctx, FlightManager flights, ExamManager exams, DormetorServer server) =>
        {
            // Opens an examination session for a position. Both position and client id are
            // required.
            var req = await ctx.Request.ReadFromJsonAsync<AtcOpenRequest>();
            if (req is null || string.IsNullOrWhiteSpace(req.Position))
                return Results.BadRequest(new { message = "position required" });
            var clientId = (req.ClientId ?? "").Trim();
            if (clientId.Length == 0)
                return Results.BadRequest(new { message = "clientId required" });
            // A client with a current flight is refused, so the exam always starts from a fresh
            // session.
            if (flights.Current(clientId) is not null)
                return Results.Conflict(new { message = "End the flight first; an examination has its own fresh session" });
            // The facility is resolved before the start command, so the same value goes both into
            // the command and into the reply.
            var facility = flights.FacilityFor(clientId);
            // The exam's start time travels on the flight command, so everyone
            // following the examination sees the same hour.
            flights.Apply(clientId, PilotCommand.StartFlight(facility, req.Position, req.StartTime ?? TimeSpan.Zero));
            // One examination at a time per position: a second pilot takes over.
            var replaced = exams.Replace(req.Position, clientId);
            // The reply says whether a previous holder of the position was replaced.
            return Results.Ok(new { ok = true, facility, replaced });
        });

        app.MapPost("/api/exam", async (HttpContext ctx, FlightManager flights, ExamManager exams) =>
        {
            // Drives exam phase changes. An empty client id here is 401, not 400.
            var req = await ctx.Request.ReadFromJsonAsync<FlightOpenRequest>();
            if (req is null) return Results.BadRequest(new { message = "expected a JSON body" });
            var clientId = (req.ClientId ?? "").Trim();
            if (clientId.Length == 0) return Results.Unauthorized();
            // Enum.TryParse is case-sensitive by default, so "uma" does not parse. Unparsable or
            // missing values fall back to Uma and Simulated.
            var phase = req.ExamPhase is not null && Enum.TryParse<ExamPhase>(req.ExamPhase, out var ph) ? ph : ExamPhase.Uma;
            var mode = req.ExamMode is not null && Enum.TryParse<ExamMode>(req.ExamMode, out var m) ? m : ExamMode.Simulated;
            // A position held by another pilot is only open to a SystemAdmin.
            if (exams.HolderFor(req.Position) is { } holder && !string.Equals(holder, clientId, StringComparison.Ordinal))
            {
                // For another pilot's position, a SystemAdmin gets 200 with ok false and a
                // message, and everyone else gets 403. No transition happens in either case.
                return flights.Has(clientId, Capability.SystemAdmin)
                    ? Results.Ok(new { ok = false, message = $"A pilot took over {req.Position}; you have SystemAdmin, so you may still help at it." })
                    : Results.Forbid();
            }
            // Asking to end an exam that is Ended, at Start, or unknown (null) returns ok false
            // with its status, without calling the exam manager.
            var known = exams.Phase(req.Position);
            if (phase == ExamPhase.End && known is ExamPhase.Ended or ExamPhase.Start or null)
                return Results.Ok(new { ok = false, message = $"{req.Position} examination is not running (its status is {known?.ToString() ?? "not running"})." });
            // Uma opens the exam in the requested mode. Every other phase is a transition. A null
            // exam means failure, and msg explains it.
            var (e, msg) = phase == ExamPhase.Uma ? exams.OpenUma(req.Position, mode) : exams.TransitionTo(req.Position, phase);
            if (e is null) return Results.Ok(new { ok = false, message = msg });
            // The exam state is pushed to the flight only after the manager accepts the change,
            // with actOnOwnCleared off.
            flights.Apply(clientId, PilotCommand.SetExamState(phase, mode), actOnOwnCleared: false);
            return Results.Ok(new { ok = true, message = msg });
        });

        // The admin controls take client and position from the query string. An empty client is
        // 401 and a non-SystemAdmin is 403, both before the exam manager is called.
        app.MapPost("/api/exam/start", (HttpContext ctx, FlightManager flights, ExamManager exams) =>
        {
            var clientId = ctx.Request.Query["client"].ToString().Trim();
            if (clientId.Length == 0) return Results.Unauthorized();
            if (!flights.Has(clientId, Capability.SystemAdmin)) return Results.Forbid();
            var (e, msg) = exams.Start(ctx.Request.Query["position"].ToString());
            // Success and failure are both 200, told apart by ok.
            return Results.Ok(e is not null ? new { ok = true, message = msg } : new { ok = false, message = msg });
        });

        // Unlike the other admin controls, end reads client and position from a JSON body. A
        // missing position becomes "".
        app.MapPost("/api/exam/end", async (HttpContext ctx, FlightManager flights, ExamManager exams) =>
        {
            var req = await ctx.Request.ReadFromJsonAsync<FlightOpenRequest>();
            if (req is null) return Results.BadRequest(new { message = "expected a JSON body" });
            var clientId = (req.ClientId ?? "").Trim();
            if (clientId.Length == 0) return Results.Unauthorized();
            if (!flights.Has(clientId, Capability.SystemAdmin)) return Results.Forbid();
            var (e, msg) = exams.End(req.Position ?? "");
            return e is not null ? Results.Ok(new { ok = true, message = msg }) : Results.Ok(new { ok = false, message = msg });
        });

        // Resume, pause and close-open repeat start's checks, each calling its own ExamManager
        // method.
        app.MapPost("/api/exam/resume", (HttpContext ctx, FlightManager flights, ExamManager exams) =>
        {
            var clientId = ctx.Request.Query["client"].ToString().Trim();
            if (clientId.Length == 0) return Results.Unauthorized();
            if (!flights.Has(clientId, Capability.SystemAdmin)) return Results.Forbid();
            var (e, msg) = exams.Resume(ctx.Request.Query["position"].ToString());
            return e is not null ? Results.Ok(new { ok = true, message = msg }) : Results.Ok(new { ok = false, message = msg });
        });

        app.MapPost("/api/exam/pause", (HttpContext ctx, FlightManager flights, ExamManager exams) =>
        {
            var clientId = ctx.Request.Query["client"].ToString().Trim();
            if (clientId.Length == 0) return Results.Unauthorized();
            if (!flights.Has(clientId, Capability.SystemAdmin)) return Results.Forbid();
            var (e, msg) = exams.Pause(ctx.Request.Query["position"].ToString());
            return e is not null ? Results.Ok(new { ok = true, message = msg }) : Results.Ok(new { ok = false, message = msg });
        });

        app.MapPost("/api/exam/close-open", (HttpContext ctx, FlightManager flights, ExamManager exams) =>
        {
            var clientId = ctx.Request.Query["client"].ToString().Trim();
            if (clientId.Length == 0) return Results.Unauthorized();
            if (!flights.Has(clientId, Capability.SystemAdmin)) return Results.Forbid();
            var (e, msg) = exams.CloseOpen(ctx.Request.Query["position"].ToString());
            return e is not null ? Results.Ok(new { ok = true, message = msg }) : Results.Ok(new { ok = false, message = msg });
        });

        // Exam listing. Here an empty cut is valid and passed through.
        app.MapGet("/api/exams", (HttpContext ctx, FlightManager flights, ExamManager exams) =>
        {
            var q = ctx.Request.Query;
            var cid = q["cid"].ToString();
            var showBarred = string.Equals(q["showBarred"].ToString(), "1", StringComparison.Ordinal);
            var cut = q["cut"].ToString();
            // With showBarred on, an empty cut becomes the barred tag. Otherwise it stays empty.
            if (cut.Length == 0) cut = showBarred ? FlightRecords.Tag.Barred : "";
            if (cut is not ("" or FlightRecords.Tag.Download or FlightRecords.Tag.Complete or FlightRecords.Tag.Barred))
                return Results.BadRequest(new { message = "cut must be download, complete or barred" });
            // The count passed is always 0, and showBarred is passed through as a flag.
            var list = exams.List(flights, cid, 0, cut, showBarred);
            return Results.Ok(list.Select(i => new
            {
                id = i.Id,
                cid = i.Cid,
                name = i.Name,
                route = i.Route,
                position = i.Position,
                result = i.Result,
                start = i.Start,
                end = i.End,
                scenariolocation = i.ScenarioLocation,
                active = i.Active,
            }));
        });

        // The detail lookup also receives the hub's current flight client id. A null result means
        // 404.
        app.MapGet("/api/exams/{id}", (HttpContext ctx, FlightManager flights, ExamManager exams, StateHub hub, string id) =>
        {
            var cid = ctx.Request.Query["cid"].ToString();
            var detail = exams.Detail(flights, cid, id, hub.Current.Flight.ClientId);
            return detail is null ? Results.NotFound() : Results.Ok(detail);
        });

        // Audio recording for one examination; writing requires the AudioRw capability.
        app.MapPost("/api/exam/{id}/audio/segment", (HttpContext ctx, FlightManager flights, ExamManager exams, AudioStore audios, string id) =>
        {
            // Writing audio needs the AudioRw capability. An empty client id is 403 here, not 401.
            var clientId = ctx.Request.Query["client"].ToString().Trim();
            if (clientId.Length == 0 || !flights.Has(clientId, Capability.AudioRw)) return Results.Forbid();
            var cid = ctx.Request.Query["cid"].ToString();
            // The exam record is looked up by route id and cid. A missing record is 404 before the
            // query is parsed further.
            var rec = exams.Get(id, cid);
            if (rec is null) return Results.NotFound();
            var q = ctx.Request.Query;
            var who = q["who"].ToString();
            // "who" is the one required field. The other fields fall back to defaults when absent.
            if (string.IsNullOrWhiteSpace(who))
                return Results.BadRequest();
            // Failed parses leave the value at 0. Gain uses the invariant culture, so "0.5" parses
            // as 0.5 on any server locale, while "0,5" fails and becomes 0.
            int.TryParse(q["offset"], out var offset);
            int.TryParse(q["duration"], out var duration);
            double.TryParse(q["gain"], NumberStyles.Float, CultureInfo.InvariantCulture, out var gain);
            // Adds a text-only segment without audio data. A null from the store is reported as
            // 404.
            var seg = audios.Add(rec, new AudioSegment(Who: who, Offset: offset, Duration: duration, Gain: gain, Text: q["text"].ToString()));
            return seg is null ? Results.NotFound() : Results.Ok(ExamAudioRoutes.SegmentJson(seg));
        });

        // The multipart upload variant. Offset, duration, gain and who bind from the query string
        // as nullable values.
        app.MapPost("/api/exam/{id}/audio", async (HttpContext ctx, FlightManager flights, ExamManager exams, AudioStore audios, string id,
            int? offset, int? duration, double? gain, string? who) =>
        {
            var clientId = ctx.Request.Query["client"].ToString().Trim();
            if (clientId.Length == 0 || !flights.Has(clientId, Capability.AudioRw)) return Results.Forbid();
            var cid = ctx.Request.Query["cid"].ToString();
            var rec = exams.Get(id, cid);
            if (rec is null) return Results.NotFound();
            var form = await ctx.Request.ReadFormAsync();
            var up = form.Files.GetFile("audio");
            // A missing or zero-length "audio" part is 400 before the store is touched.
            if (up is null || up.Length == 0) return Results.BadRequest();
            // `await using` disposes the upload stream after AddAsync returns. Missing numbers
            // become 0 and who becomes "".
            await using var s = up.OpenReadStream();
            var seg = await audios.AddAsync(rec, new AudioSegment(Who: who ?? "", Offset: offset ?? 0, Duration: duration ?? 0, Gain: gain ?? 0), s);
            return seg is null ? Results.BadRequest() : Results.Ok(ExamAudioRoutes.SegmentJson(seg));
        });

        app.MapPost("/api/exam/{id}/audio/stop", (HttpContext ctx, FlightManager flights, ExamManager exams, AudioStore audios, string id) =>
        {
            var clientId = ctx.Request.Query["client"].ToString().Trim();
            if (clientId.Length == 0 || !flights.Has(clientId, Capability.AudioRw)) return Results.Forbid();
            var cid = ctx.Request.Query["cid"].ToString();
            var rec = exams.Get(id, cid);
            if (rec is null) return Results.NotFound();
            // 200 when Stop reports it did something, 204 otherwise.
            return audios.Stop(rec) ? Results.Ok() : Results.NoContent();
        });

        // The handler is not async, so both branches wrap their result in Task.FromResult to give
        // the lambda a single return type.
        app.MapDelete("/api/exams/{id}", (HttpContext ctx, FlightManager flights, ExamManager exams, string id) =>
        {
            var clientId = ctx.Request.Query["client"].ToString().Trim();
            // Deleting requires SystemAdmin. An empty client id is 403.
            if (clientId.Length == 0 || !flights.Has(clientId, Capability.SystemAdmin)) return Task.FromResult(Results.Forbid());
            var cid = ctx.Request.Query["cid"].ToString();
            return Task.FromResult(exams.Delete(id, cid) ? Results.Ok() : Results.NotFound());
        });

        // The session clock's time factor.
        app.MapPost("/api/timefactor", async (HttpContext ctx, FlightManager flights) =>
        {
            // A missing or null body gets 400 with "factor required".
            if (await ctx.Request.ReadFromJsonAsync<TimeFactorRequest>() is not { } req)
                return Results.BadRequest(new { message = "factor required" });
            var clientId = (req.ClientId ?? "").Trim();
            if (clientId.Length == 0) return Results.BadRequest(new { message = "clientId required" });
            // The range itself is enforced inside SetClockFactor. This handler only turns its
            // false result into the message.
            if (!flights.SetClockFactor(clientId, req.Factor))
                return Results.BadRequest(new { message = "factor must be between 0.1 and 10" });
            return Results.Ok(new { ok = true });
        });

        // Pauses every examination in the caller's facility. It requires Capability.System, which
        // is distinct from SystemAdmin.
        app.MapPost("/api/room/pause", async (HttpContext ctx, FlightManager flights) =>
        {
            if (await ctx.Request.ReadFromJsonAsync<FlightOpenRequest>() is not { } body)
                return Results.BadRequest(new { message = "expected a JSON body" });
            var clientId = (body.ClientId ?? "").Trim();
            if (clientId.Length == 0) return Results.BadRequest(new { message = "clientId required" });
            if (!flights.Has(clientId, Capability.System)) return Results.Forbid();
            // The facility comes from the caller's id, not from the request body.
            flights.PauseRoomExamination(flights.FacilityFor(clientId));
            return Results.Ok(new { ok = true });
        });

        // Registration lookup, with optional client registration first.
        app.MapGet("/api/registry/{registration}", async (string registration, AircraftRegistry registry, HttpContext ctx) =>
        {
            var clientId = ctx.Request.Query["client"].ToString().Trim();
            // Registration is attempted only when a client id is given. A failed registration is
            // 422. An empty client id skips this step and goes straight to the lookup.
            if (!string.IsNullOrWhiteSpace(clientId) && !await registry.RegisterClientAsync(clientId))
                return Results.UnprocessableEntity(new { message = "callsign identification is required" });
            // The lookup is static and independent of the client check. A null result still
            // returns 200, with the guess fields empty.
            var info = AircraftRegistry.Lookup.Resolve(registration);
            // europeanGuess is true exactly when a lookup result exists. regions then holds that
            // single country, otherwise null. defaultType is always null.
            return Results.Ok(new
            {
                registration,
                defaultType = (string?)null,
                europeanGuess = info is not null,
                regions = info is null ? null : new[] { info.Country },
                country = info?.Country,
                capability = info?.Capability,
                origin = info?.Origin,
            });
        });

        // Activate a scenario for the pilot's unit. A repeated click gets an
        // already-active reply.
        app.MapPost("/api/units/{unit}/scenario", async (string unit, HttpContext ctx, FlightManager flights) =>
        {
            // A missing body leads to an empty id and 401.
            var body = await ctx.Request.ReadFromJsonAsync<FlightOpenRequest>();
            var clientId = (body?.ClientId ?? "").Trim();
            if (clientId.Length == 0) return Results.Unauthorized();
            // Only a Pilot subject may continue. Any other subject kind is 403 before the
            // capability check.
            var (who, s) = flights.Resolve(clientId);
            if (who is not PilotSubject.Value.Pilot(_)) return Results.Forbid();
            if (!flights.Has(clientId, Capability.ScenAdmin)) return Results.Forbid();
            // `note` is filled by SetScenario and sent only in the refusal reply.
            var r = flights.SetScenario(clientId, unit, out var note);
            // Ok and IsAlready are both 200, told apart by ok. NoSession is 401 and any other
            // value 404.
            return r switch
            {
                ScenarioSet.Ok => Results.Ok(new { ok = true, message = "STID" }),
                ScenarioSet.IsAlready => Results.Ok(new { ok = false, message = "Scenario already active" }),
                ScenarioSet.Refusal => Results.Ok(new { ok = false, message = note }),
                ScenarioSet.NoSession => Results.Unauthorized(),
                _ => Results.NotFound(),
            };
        });

        // Synchronous handler returning Task.FromResult on every path. It is 404 whenever X-Plane
        // is disabled or no geometry is known for the cid.
        app.MapGet("/api/flights/{id}/profile", (string id, FlightManager flights, DormetorServer server, HttpContext ctx) =>
        {
            if (!server.XplaneEnabled) return Task.FromResult(Results.NotFound());
            var cid = ctx.Request.Query["cid"].ToString();
            var geo = flights.XplaneGeoFor(cid);
            if (geo is null) return Task.FromResult(Results.NotFound());
            // Density altitude over the filed profile, terrain, no-fly areas and
            // the twilight bands along the route.
            Aerodrome.InformationFor? dep = null;
            // Departure weather is looked up only when the flight plan has a non-empty departure
            // ICAO.
            if (flights.FlightPlanFor(cid) is { DepartureIcao.Length: > 0 } fp)
            {
                // The departure's information is kept only if it has recent data. Otherwise
                // ForgetInformation is called for that ICAO and dep stays null.
                if (server.Aerodromes.InformationBatch([(fp.DepartureIcao, new LatLon(0, 0))])[fp.DepartureIcao] is { } field
                    && field.HasRecent())
                    dep = field;
                else
                    server.Aerodromes.ForgetInformation(fp.DepartureIcao);
            }
            // A leg of type "A" with ident "APPROACH" selects LatestOrTafForecast, otherwise
            // LatestForecast. Both run on dep, which may be null, at the current UTC time.
            var altimeter = geo.Any(l => l.Type == "A" && l.Ident == "APPROACH")
                ? server.Metar.LatestOrTafForecast(dep, at: DateTimeOffset.UtcNow)
                : server.Metar.LatestForecast(dep, at: DateTimeOffset.UtcNow);
            // The ISA model built from that weather feeds the density-altitude profile and is also
            // returned as the altimeter value.
            var isa = IsaAtmosphere.FromWeather(altimeter);
            return Task.FromResult(Results.Ok(new {
                densityAlt = DensityAltitude.Profile(isa, geo),
                altimeter = isa,
                terrain = server.Terrain.Profile(geo),
                noFlyAreas = server.Xplane.Airspaces.NoFlyAreas(geo),
                twilights = server.Twilights(geo),
            }));
        });

        // --- places (name search for the locate button) ---------------------------
        app.MapGet("/api/places", async (string q, PlaceSearch places, HttpContext ctx) =>
        {
            // q is a required query parameter, so minimal APIs answer 400 when it is missing. A
            // blank q returns an empty array without a search.
            if (string.IsNullOrWhiteSpace(q)) return Results.Ok(Array.Empty<Place>());
            var local = ctx.Request.Query["local"].ToString();
            // The language follows the fr/en rule used elsewhere, with the "local" query value
            // deciding it.
            var found = await places.FindAsync(q, local == "fr" ? "fr" : "en");
            return Results.Ok(found);
        });

        // The current frequency scan: the stations in range, plus the X-Plane
        // plugin's ACARS list while an X-Plane flight is active.
        app.MapGet("/api/frequencies", (double lat, double lon, AerodromeIndex ic,
            int? squawk, double? alt, HttpContext ctx, FlightManager flights, DormetorServer server) =>
        {
            // When Cached reports false for this position, squawk and altitude, the reply is 404
            // and nothing else is computed.
            if (!server.Frequency.Cached(lat, lon, ic, squawk, alt)) return Results.NotFound();
            var clientId = ctx.Request.Query["client"].ToString();
            // X-Plane mode needs a non-blank client whose flight is active, came from X-Plane and
            // has an X-Plane flightplan.
            bool xplaneFlying = !string.IsNullOrWhiteSpace(clientId) &&
                server.FlightFor(clientId) is { Active: true, SimOrigin: SimOrigins.Xplane, XplaneFlightplan: not null };
            var inRange = server.Frequency.Frequencies();
            // Outside X-Plane mode the ACARS list is empty, so the acars field below serialises as
            // an empty array.
            var acars = xplaneFlying ? server.Xplane.Acars : [];
            // The own and handoff facility ids are looked up only for a non-blank client.
            // Otherwise both are null.
            var ownId = !string.IsNullOrWhiteSpace(clientId) ? flights.PilotIdentFor(clientId) : null;
            var handoffId = !string.IsNullOrWhiteSpace(clientId) ? flights.HandoffFacilityFor(clientId) : null;
            // Information is fetched in one batch for entering stations only, by ident and
            // position. The atis field below reads from this batch.
            var cached = server.Aerodromes.InformationBatch(
                inRange.Where(f => f.Entering).Select(f => (f.Ident, f.Position)));
            // ACARS entries are kept when their ident is in Repreention.ReportingPointIdents and
            // grouped per ident. Two entries for one ident become one ScenarioFrequency holding
            // both frequencies and names. An ATIS is built only for entering stations whose
            // information is recent.
            return Results.Ok(new
            {
                licensed = server.FrequencyDecoderLicensed,
                facility = ownId,
                handoffFacility = handoffId,
                inRange = inRange,
                acars = acars
                    .Where(f => Repreention.ReportingPointIdents.Contains(f.Ident))
                    .GroupBy(f => f.Ident)
                    .Select(g => new ScenarioFrequency(g.Key,
                        g.Select(f => f.Frequency).ToArray(),
                        g.Select(f => f.Name).ToArray())),
                // The ATIS of each entering station with recent weather.
                atis = inRange.Where(f => f.Entering)
                    .Select(f => cached.GetValueOrDefault(f.Ident))
                    .Where(a => a?.HasRecent() == true)
                    .Select(a => new AtisReport(a!.Ident, StAtmosphere.ToAtis(
                        a.Atis, StAtmosphere.WeatherCityIdent(a.Ident, server.Metar.CityFor(a.NearestCityIdent)))))
                    .ToArray(),
                nextHandoff = server.Frequency.NextHandoff(ownId),
            });
        });

        // The airspaces for a callsign, for the map overlay.
        app.MapGet("/api/airspaces.geojson", (AirspaceStore airspaces, HttpContext ctx) =>
            int.TryParse(ctx.Request.Query["cid"], out var cid)
                ? Results.Ok(airspaces.ForCallsign(cid))
                : Results.BadRequest());

        // The server's reachable URL rendered as a QR code for scanning from a
        // phone; 404 when the server has no reachable URL.
        app.MapGet("/api/qr.png", (DormetorServer server) =>
            server.ReachableUrl is { } url ? Results.File(Qr.Png(url), "image/png") : Results.NotFound());
    }
}
