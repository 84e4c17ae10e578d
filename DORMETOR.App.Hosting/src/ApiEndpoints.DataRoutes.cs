/*
 * Puts the server's HTTP surface onto the web application: a WebSocket state channel, JSON reads
 * for state, aerodromes, procedures and airspaces, tile and chart-page images, and POST routes
 * that change flights, scenarios and exams. Most handlers get the caller's session through
 * SessionOf and ask FlightManager whether that session may see or act before doing anything. POST
 * bodies go through ReadAsync, which gives back a parsed value and an error result; when the error
 * is set, the handler returns it unchanged. The last block registers the flight handlers and pilot
 * commands by method group.
 */
using System.Text.Json;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Exams;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Sources;
using DORMETOR.Core.Tiles;
using Microsoft.AspNetCore.Http;
using QRCoder;

namespace DORMETOR.App.Hosting;

/// <summary>The JSON / tile / WebSocket HTTP surface.</summary>
public static partial class ApiEndpoints
{
    /// <summary>
    /// Registers every route on app. Handlers that declare a DormetorServer, StateHub,
    /// FlightManager or store parameter receive it from the framework on each request.
    /// </summary>
    public static void Map(WebApplication app, DormetorServer s)
    {
        // ----- WebSocket state channel ------------------------------------
        // A tab without a known session gets a fresh one issued here.
        app.Map("/ws", async (HttpContext ctx, StateHub hub, FlightManager flights, DormetorServer s, string? session, string? role, string? name) =>
        {
            // Plain HTTP requests to /ws are refused with 400 before any limit is consulted, so
            // they take nothing from the rate budgets below.
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            // The client address keys all three checks that follow, so the budgets are counted per
            // address and not per tab.
            var address = s.AddressOf(ctx);
            // Allows up to 60 connection attempts per address per minute. The "ws|" prefix keeps
            // this counter apart from the "hello|" counter for the same address.
            if (!s.Limits.Allow("ws|" + address, max: 60, window: TimeSpan.FromMinutes(1)))
            { ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests; return; }

            // A blank or whitespace-only session becomes null. Otherwise the value is trimmed of
            // surrounding whitespace and then passed through Trim.
            var known = string.IsNullOrWhiteSpace(session) ? null : Trim(session.Trim());
            // A tab counts as fresh whenever FlightManager does not recognise the session it
            // brought.
            var fresh = !flights.IsKnownSession(known);
            // Only fresh tabs are charged to this second budget of 30 per minute. A reconnecting
            // tab with a known session passes the 60-per-minute check alone.
            if (fresh && !s.Limits.Allow("hello|" + address, max: 30, window: TimeSpan.FromMinutes(1)))
            { ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests; return; }
            // Claims an open-socket slot for the address, passing 60. If this fails, nothing was
            // claimed, which is why the call sits outside the try and CloseSocket is not reached.
            if (!s.Limits.OpenSocket(address, 60))
            { ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests; return; }

            // The try starts right after the slot is claimed. The finally then releases it whether
            // issuing the session, accepting the socket or handling it throws, and also when
            // handling simply ends.
            try
            {
                // IssueSession gives back the tab's session record. The issued out value is handed
                // unchanged to HandleAsync as its last argument.
                var tab = flights.IssueSession(known, out var issued);
                // The device is derived from the User-Agent only while it is unset, so the first
                // value recorded for a session is kept on later reconnects.
                tab.Device ??= HistoryLog.DeviceOf(ctx.Request.Headers.UserAgent.ToString());
                // The upgrade is accepted only after the session and device are settled. The using
                // disposes the socket once HandleAsync returns.
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                // The await holds this request, and with it the socket slot, until HandleAsync
                // completes. A missing role query value becomes "pilot", and RequestAborted lets
                // the handler stop when the client goes away.
                await hub.HandleAsync(ws, tab.Id,
                    role ?? "pilot",
                    name,
                    ctx.RequestAborted, issued);
            }
            finally { s.Limits.CloseSocket(address); }
        });

        // One-shot snapshot.
        app.MapGet("/api/snapshot", (HttpContext ctx, StateHub hub, FlightManager flights, string? role) =>
        {
            // The same SessionOf lookup is used by every permission check in this class.
            var session = SessionOf(ctx);
            // A missing role counts as the controller view: null and "atc" both select "atc". For
            // example, ?role=pilot gives the pilot snapshot, while no role at all needs a
            // controller seat.
            var atc = role is null or "atc";
            // Only the controller view is gated. A refused caller gets 403 with a JSON error body
            // instead of an empty response.
            if (atc && !flights.MaySeeController(session))
                return Results.Json(new { error = "controller seat required" }, statusCode: 403);
            // The snapshot arrives as a finished JSON string, so it is sent as text with a JSON
            // content type and is not serialized a second time.
            return Results.Text(hub.SnapshotJson(session, atc ? "atc" : "pilot"), "application/json");
        });

        app.MapGet("/api/state", async (DormetorServer s) =>
        {
            // The cache statistics are read once and used by whichever of the two response shapes
            // is returned.
            var (cacheFiles, cacheBytes) = s.Tiles.CacheStats();
            // The web edition answers with counts and status only. Session ids, flight owners,
            // settings and folder paths appear only in the shape returned below.
            if (s.IsWeb)
            {
                // The deployment card. It names the exam kit as never loaded.
                return Results.Json(new
                {
                    version = s.Version,
                    edition = s.Edition,
                    startedAt = s.StartedAt,
                    publicUrl = s.PublicUrl,
                    hosting = new
                    {
                        rooms = s.Flights.Rooms.Count,
                        privateRooms = s.Flights.Rooms.Count(r => r.Private),
                        maxRooms = s.Settings.MaxRooms,
                        maxFlightsPerRoom = s.Settings.MaxFlightsPerRoom,
                        roomIdleMinutes = s.Settings.RoomIdleMinutes,
                        privateRoomIdleMinutes = s.Settings.PrivateRoomIdleMinutes,
                    },
                    flights = s.Flights.Flights.Count,
                    clients = s.Hub.ClientCount,
                    pilots = s.Flights.PilotsOnline,
                    controllers = s.Flights.ControllersOnline,
                    airspaces = new { count = s.Airspaces.All.Count, status = s.Airspaces.Status, classes = s.Airspaces.Classes.Count },
                    aerodromes = new
                    {
                        count = s.Aerodromes.All.Count,
                        withPosition = s.Aerodromes.All.Count(a => a.HasPosition),
                        reportingPoints = s.Aerodromes.AllReportingPoints.Count(),
                        status = s.Aerodromes.LastMessage,
                    },
                    cache = new
                    {
                        bytes = cacheBytes, files = cacheFiles, maxBytes = s.Tiles.MaxCacheBytes,
                        prunedFiles = s.Tiles.PrunedFiles, hits = s.Tiles.CacheHits, misses = s.Tiles.CacheMisses,
                        upstreamErrors = s.Tiles.UpstreamErrors,
                    },
                    layers = DORMETOR.Core.Tiles.TileService.Layers.Select(l => new
                    { id = l.Id, title = l.Title, maxZoom = l.MaxZoom, attribution = l.Attribution }),
                    examKit = new { enabled = false, installed = false },
                    voice = s.Voice is null ? new
                    {
                        enabled = false, provider = (string?)null, maxSeconds = 0, health = (string?)null,
                    } : new
                    {
                        // The health probe is the one live check.
                        enabled = true,
                        provider = s.VoiceUrl,
                        maxSeconds = s.Voice.MaxSeconds,
                        health = (string?)(await s.LiveKit.HealthAsync() ?? "unreachable"),
                    },
                });
            }
            // The non-web shape also resolves the configured SimConnect DLL through FindDll on
            // every call, so the reported path reflects the disk at request time.
            return Results.Json(new
            {
                version = s.Version,
                edition = s.Edition,
                startedAt = s.StartedAt,
                urls = s.Urls(),
                flights = s.Flights.Flights.Select(f => new
                {
                    id = f.Id, callsign = f.Callsign, kind = f.Kind, pilotOnline = f.Source.IsConnected,
                    source = f.Source.StatusText, destination = f.Destination, ownerSession = f.OwnerSession,
                    mode = f.Mode, timeFactor = f.TimeFactor,
                }),
                sessions = s.Flights.Sessions.Select(x => new { id = x.Id, role = x.Role, flightId = x.FlightId, connected = x.Connected, name = x.Name }),
                clients = s.Hub.ClientCount,
                airspaces = new { count = s.Airspaces.All.Count, status = s.Airspaces.Status, classes = s.Airspaces.Classes.Count, inactiveUnits = s.Flights.InactiveUnits },
                aerodromes = new
                {
                    count = s.Aerodromes.All.Count,
                    manual = s.Aerodromes.All.Count(a => a.FromManuals),
                    submitted = s.Aerodromes.All.Count(a => !a.FromManuals),
                    withPosition = s.Aerodromes.All.Count(a => a.HasPosition),
                    withFrequencies = s.Aerodromes.All.Count(a => a.Frequencies is { Count: > 0 }),
                    reportingPoints = s.Aerodromes.AllReportingPoints.Count(),
                    enriched = s.Aerodromes.Extras.Count,
                    folder = s.Aerodromes.RootFolder,
                    status = s.Aerodromes.LastMessage,
                },
                terrain = new { tiles = s.Terrain.DecodedTiles },
                cache = new
                {
                    bytes = cacheBytes, files = cacheFiles,
                    hits = s.Tiles.CacheHits, misses = s.Tiles.CacheMisses,
                    upstreamErrors = s.Tiles.UpstreamErrors,
                },
                settings = new
                {
                    listenPort = s.Settings.ListenPort,
                    source = s.Settings.Source,
                    xplaneHost = s.Settings.XPlaneHost,
                    xplaneCallsign = s.Settings.XPlaneCallsign,
                    msfsDll = s.Settings.MsfsSimConnectDll,
                    msfsCallsign = s.Settings.MsfsCallsign,
                    msfsLink = s.Settings.MsfsLink,
                    msfsAddress = s.Settings.MsfsAddress,
                    condorPort = s.Settings.CondorPort,
                    condorCallsign = s.Settings.CondorCallsign,
                    msfsResolvedDll = MsfsSimConnectSource.FindDll(s.Settings.MsfsSimConnectDll),
                    aerodromeRadiusNm = s.Settings.AerodromeRadiusNm,
                    pushRateHz = s.Settings.PushRateHz,
                    trailPoints = s.Settings.TrailPoints,
                },
                // Everything a client needs to draw a map: which image sets exist
                // and how deep each one can be cut.
                tiles = DORMETOR.Core.Tiles.TileService.Layers.Select(l => new
                { id = l.Id, title = l.Title, maxZoom = l.MaxZoom, attribution = l.Attribution }),
                examKit = new
                {
                    enabled = s.ExamKit.Enabled,
                    installed = s.ExamKit.Installed,
                    folder = s.ExamKit.Folder,
                    // Where the tools folder lives, and whether it has been migrated.
                    toolsFolder = s.ExamKit.ToolsFolder,
                    toolsMigrated = s.ExamKit.ToolsMigrated,
                },
                update = s.UpdateSummary(),
            });
        });

        // The last path segment carries y with an optional extension, for example 12.png.
        app.MapGet("/api/tiles/{layer}/{z:int}/{x:int}/{yfile}", async (string layer, int z, int x, string yfile, TileService tiles, HttpContext ctx) =>
        {
            // An unknown layer id is answered with 404, the same as an unparseable y.
            var l = TileService.FindLayer(layer);
            // y is taken from the text before the first dot: "12.png" and "12" both give 12,
            // "12.a.png" gives 12, and "abc.png" fails to parse and returns 404.
            var dot = yfile.IndexOf('.');
            if (l is null || !int.TryParse(dot < 0 ? yfile : yfile[..dot], out var y)) return Results.NotFound();
            // RequestAborted is passed so an upstream fetch can stop when the client leaves.
            var data = await tiles.GetTileAsync(l, z, x, y, ctx.RequestAborted);
            // A null tile is answered with 204 rather than 404, so a missing tile is told apart
            // from a bad layer or coordinate.
            if (data is null) return Results.StatusCode(StatusCodes.Status204NoContent);
            // The cache header is set only on successful tile responses, never on the 204 or 404
            // paths.
            ctx.Response.Headers.CacheControl = "public, max-age=86400"; // 24 h
            return Results.Bytes(data, l.ContentType);
        });

        // Each aerodrome is joined with its enrichment by ICAO code. When there is none, the
        // runway, circuit, altitude and notes fields are all null.
        app.MapGet("/api/aerodromes", (AerodromeIndex idx, HttpContext ctx) => Results.Json(idx.All.Select(a =>
        {
            // ExtraFor is called once per aerodrome on every request to this route.
            var extra = idx.ExtraFor(a.Icao);
            return new
            {
                icao = a.Icao, name = a.Name, lat = a.Lat, lon = a.Lon, elevationFt = a.ElevationFt,
                isHeliport = a.IsHeliport, frequencies = a.Frequencies,
                // The enrichment: runways, circuit, arrival altitudes and local notes.
                runways = extra?.Runways, circuit = extra?.Circuit,
                arrivalAltitudesFt = extra?.ArrivalAltitudesFt, notes = extra?.Notes,
                // Documents only where the caller is allowed them.
                documents = AdminEndpoints.DocumentsAllowed(ctx)
                    ? a.Documents.Select(d => new { id = d.Id, title = d.Title, pages = d.Pages })
                    : Enumerable.Empty<object>(),
            };
        })));

        // One entry per reporting-point set, keyed by the file it came from, with its points,
        // routes and notes passed through as loaded.
        app.MapGet("/api/reporting-points", (AerodromeIndex idx) => Results.Json(
            idx.ReportingPointSets.Select(kv => new { file = kv.Key, points = kv.Value.Points, routes = kv.Value.Routes, notes = kv.Value.Notes })));

        // multiseat builds a new AutoRouteBuilder on each request. invalidFixes calls Validate
        // with a predicate that is true when a point name resolves as a reporting point of the
        // aerodrome given with it.
        app.MapGet("/api/procedures", (ProcedureStore store, AerodromeIndex idx, GroundChart ground) => Results.Json(new
        {
            generatable = store.All.Keys.OrderBy(k => k).ToList(),
            multiseat = new AutoRouteBuilder(store, idx, ground).Aerodromes,
            fis = store.Fis is not null,
            // Procedures that named a fix their charts do not hold.
            errors = store.Errors,
            invalidFixes = store.Validate((ap, pt) => idx.FindReportingPoint(pt, ap) is not null),
        }));

        // Returns 404 when the store holds no FIS block.
        app.MapGet("/api/procedures/fis", (ProcedureStore store) =>
            store.Fis is { } fis ? Results.Json(fis) : Results.NotFound());

        app.MapGet("/api/procedures/{icao}", (string icao, ProcedureStore store) =>
        {
            // The code is upper-cased with the invariant culture, so "eddf" and "EDDF" find the
            // same procedures.
            var p = store.For(icao.ToUpperInvariant());
            return p is null ? Results.NotFound() : Results.Json(p);
        });

        // The phraseology sheets, returned as authored.
        app.MapGet("/api/phraseology", (DormetorServer s) => Results.Text(s.PhraseologyJson, "application/json"));

        app.MapGet("/api/aerodromes/{icao}", (string icao, AerodromeIndex idx, HttpContext ctx) =>
        {
            // Unlike the procedures route, the code is passed to Find exactly as received.
            var a = idx.Find(icao);
            return a is null
                ? Results.NotFound()
                : Results.Json(new { a.Icao, a.Name, a.Lat, a.Lon, a.ElevationFt, a.IsHeliport, a.Frequencies,
                    // The enrichment, then the reporting points and the
                    // procedure documents themselves.
                    extra = idx.ExtraFor(a.Icao),
                    reportingPoints = idx.ReportingPointsOf(a.Icao),
                    documents = AdminEndpoints.DocumentsAllowed(ctx)
                        ? a.Documents : Array.Empty<AerodromeDocument>() });
        });

        // The procedure documents themselves. Slugs never touch the filesystem,
        // so nothing put in the path can reach outside the aerodrome's folder.
        app.MapGet("/api/aerodromes/{icao}/docs/{doc}", (string icao, string doc, AerodromeIndex idx, HttpContext ctx) =>
        {
            // FindDoc resolves the aerodrome and the document separately, and either can come back
            // null.
            var (a, d) = FindDoc(idx, icao, doc);
            // Unknown aerodromes, unknown documents and callers without document access all get
            // the same 404.
            return a is null || d is null || !AdminEndpoints.DocumentsAllowed(ctx)
                ? Results.NotFound()
                : Results.File(Path.Combine(a.Folder, d.FileName), "application/pdf");
        });

        // One page as a PNG.
        app.MapGet("/api/aerodromes/{icao}/docs/{doc}/{page:int}.png",
            async (string icao, string doc, int page, int? dpi,
                AerodromeIndex idx, PdfPageRenderer renderer, DORMETOR.Core.Settings.AppSettings settings, HttpContext ctx) =>
        {
            // Same lookup and access rule as the PDF route above.
            var (a, d) = FindDoc(idx, icao, doc);
            // Pages run from 1 to Math.Max(1, Pages), so a document that records 0 pages still
            // allows page 1. With Pages 3, page 4 is 404.
            if (a is null || d is null || page < 1 || page > Math.Max(1, d.Pages) || !AdminEndpoints.DocumentsAllowed(ctx))
                return Results.NotFound();
            // The dpi query value wins over the configured ChartRenderDpi when it is given.
            var png = await renderer.RenderAsync(Path.Combine(a.Folder, d.FileName), page, dpi ?? settings.ChartRenderDpi, ctx.RequestAborted);
            // Rendered pages carry the same 24-hour cache header as map tiles.
            ctx.Response.Headers.CacheControl = "public, max-age=86400";
            return Results.Bytes(png, "image/png");
        });

        // A QR of the address a browser opens this server at.
        app.MapGet("/api/QR", (DormetorServer s) =>
        {
            // The web edition encodes its public URL. Otherwise the first entry of Urls() is used.
            using var gen = new QRCodeGenerator();
            // Error-correction level M is used.
            using var data = gen.CreateQrCode(s.IsWeb ? s.PublicUrl : s.Urls()[0], QRCodeGenerator.ECCLevel.M);
            // Each QR module is drawn 8 pixels wide, with the quiet zone included.
            return Results.Bytes(new PngByteQRCode(data).GetGraphic(8, true), "image/png");
        });
        // A scenario card for one unit, set from a controller seat.
        app.MapPost("/api/scenario/{unit}", async (string unit, HttpContext ctx, FlightManager flights) =>
        {
            // Only a controller seat may set a scenario.
            if (!flights.IsController(SessionOf(ctx)))
                return Results.Json(new { error = "controller seat required" }, statusCode: 403);
            // When parsing fails, ReadAsync's error result is returned as is.
            var (card, err) = await ReadAsync<ScenarioCard>(ctx);
            if (err is not null) return err;
            if (card is null) return Results.BadRequest(new { error = "card required" });
            // QNH is checked only when the card carries one. The bounds are inclusive: 949 is
            // rejected, while 950 and 1060 pass.
            if (card.QnhHpa is { } q && (q is < 950 or > 1060)) return Results.BadRequest(new { error = "QNH 950..1060" });
            // The unit is URL-unescaped, so "a%20b" becomes "a b". The card is stored against the
            // caller's room.
            flights.SetScenario(Uri.UnescapeDataString(unit), card, flights.RoomOf(SessionOf(ctx)).Id);
            return Results.Json(new { ok = true });
        });
        // The vertical profile of a flight the session may read.
        app.MapGet("/api/flights/{id}/profile", async (string id, FlightManager flights, DormetorServer s, HttpContext ctx) =>
        {
            // FindReadable applies the read permission, so unknown and unreadable flights look the
            // same.
            var flight = flights.FindReadable(SessionOf(ctx), id);
            // A flight without state has no position to profile, and it gets the same 404.
            if (flight?.State is not { } state)
                return Results.NotFound(new { error = "unknown flight or no position" });
            // The flight's own room decides which units count as inactive for the profile.
            return Results.Json(await ProfileBuilder.BuildAsync(flight, state, s.Airspaces, s.Terrain,
                s.Flights.InactiveUnitsOf(flight.RoomId), ctx.RequestAborted));
        });
        app.MapGet("/api/places", async (string? q, PlaceSearch places, HttpContext ctx) =>
        {
            // Empty queries and ones shorter than two characters after trimming get an empty array
            // without a search call. The search itself receives q untrimmed.
            if (string.IsNullOrWhiteSpace(q) || q.Trim().Length < 2) return Results.Json(Array.Empty<Place>());
            try
            {
                // The request's cancellation token and the value 12 are passed along with the
                // query.
                return Results.Json(await places.SearchAsync(q, ctx.RequestAborted, 12));
            }
            catch (OperationCanceledException)
            {
                // A cancelled search returns the non-standard status 499 for a closed client
                // request.
                return Results.StatusCode(499);
            }
            catch (Exception ex)
            {
                // Any other failure becomes 502, with the exception message added to the error
                // text.
                return Results.Json(new { error = "place search failed: " + ex.Message }, statusCode: 502);
            }
        });
        // The frequencies around a position, marked where an AI unit of the session's room answers.
        app.MapGet("/api/keypad", (double lat, double lon, AerodromeIndex idx, int? max, double? radiusNm,
            HttpContext ctx, FlightManager flights, DormetorServer s) =>
        {
            // A request without a known session gets a null session and room, and so an empty set
            // of AI frequencies.
            var session = flights.GetSession(SessionOf(ctx));
            var room = flights.FindRoom(session?.RoomId);
            // AI frequencies are gathered only when the room's AI is enabled.
            var aiFrequencies = room?.Ai is { Enabled: true }
                ? s.AiVoice.UnitsOf(room).Select(u => u.Freq).ToHashSet()
                : new HashSet<string>();
            // max defaults to 10 and is clamped to 1..40. The radius defaults to 80 NM and is
            // clamped to 5..300, so max=100 becomes 40 and radiusNm=2 becomes 5.
            var rows = KeypadRows(idx, lat, lon, Math.Clamp(max ?? 10, 1, 40), Math.Clamp(radiusNm ?? 80d, 5d, 300d),
                aiFrequencies);
            // Rows are resolved a second time only when the AI is enabled and the session's flight
            // is found.
            if (room?.Ai is { Enabled: true } && session?.FlightId is { } flightId && flights.Find(flightId) is { } flight)
                rows = KeypadRowsResolved(rows, flight, room, flights, s.AiVoice);
            return Results.Json(rows);
        });
        app.MapGet("/api/airspaces", (AirspaceStore store, HttpContext ctx) =>
        {
            // no-cache makes clients revalidate each time, so airspace changes show up without
            // waiting for an expiry.
            ctx.Response.Headers.CacheControl = "no-cache";
            return Results.Text(store.GeoJson, "application/geo+json");
        });
        app.MapPost("/api/flights/{id}/jump", async (string id, HttpContext ctx, FlightManager flights) =>
        {
            // An unknown flight is answered with 404 before any permission check.
            var flight = flights.Find(id);
            if (flight is null) return Results.NotFound(new { error = "unknown flight" });
            var session = SessionOf(ctx);
            // Either the command right over this flight or controller authority over it is enough.
            if (!flights.MayCommand(session, id) && !flights.MayControl(session, flight))
                return Results.Json(new { error = "not your flight" }, statusCode: 403);
            var (req, err) = await ReadAsync<JumpRequest>(ctx);
            if (err is not null) return err;
            // A missing body and an empty route both give the same 400.
            if (req is null || flight.Route.Count == 0) return Results.BadRequest(new { error = "no route to jump along" });
            // For a 5-point route the valid range is 0..4, and the error text names it.
            if (req.Index < 0 || req.Index >= flight.Route.Count)
                return Results.BadRequest(new { error = $"index 0..{flight.Route.Count - 1}" });
            // The chart-area check runs only when Lat is given. A missing Lon is checked as 0.
            if (req.Lat is double rlat && !InChartArea(rlat, req.Lon.GetValueOrDefault()))
                return Results.BadRequest(new { error = "lat/lon outside the chart area" });
            // JumpTo reports the refusal text and whether the flight was frozen.
            var ok = flights.JumpTo(id, req.Index, req.Lat, req.Lon, out var refusal, out var frozen);
            // Success returns frozen as truncated. A refused frozen flight gets 409, and any other
            // refusal gets 400 with a default message when the refusal text is null.
            return ok
                ? Results.Json(new { ok = true, index = req.Index, truncated = frozen })
                : frozen
                    ? Results.Json(new { error = refusal, frozen = true }, statusCode: 409)
                    : Results.BadRequest(new { error = refusal ?? "no route to jump along" });
        });
        app.MapPost("/api/exam", async (HttpContext ctx, FlightManager flights, ExamManager exams) =>
        {
            var session = SessionOf(ctx);
            // Only a controller seat may start an exam.
            if (!flights.IsController(session)) return Results.Json(new { error = "controller seat required" }, statusCode: 403);
            var (req, err) = await ReadAsync<ExamRequest>(ctx);
            if (err is not null) return err;
            // This route only starts an exam. A body without On set to true is refused, and the
            // error names the route that ends one.
            if (req?.On != true)
                return Results.BadRequest(new { error = "end the exam with /api/exams/end and the typed confirm" });
            return ExamStart(flights, exams, session);
        });

        // ----- the pilot's own flight and the controller's list (ApiEndpoints.FlightHandlers) -----
        app.MapPost("/api/session/sim", FlightStart);
        app.MapPost("/api/session/xplane", AttachXPlane);
        app.MapPost("/api/session/rejoin", FlightRejoin);
        app.MapPost("/api/session/end", FlightHangup);
        app.MapPost("/api/plan/suggest", SuggestCruise);
        // The controller's list and per-flight reads and writes follow.
        app.MapGet("/api/flights", TowerFlights);
        app.MapGet("/api/flights/{id}/events", FlightEvents);
        app.MapGet("/api/flights/{id}/trail", FlightTrail);
        app.MapPost("/api/flights/{id}/plan", FlightPlan);
        app.MapPost("/api/flights/{id}/route", FlightRoute);
        app.MapPost("/api/flights/{id}/end", FlightEnd);
        // Each MapPilotCommand call pairs a command name with its handler and the request type it
        // reads. EmptyRequest marks commands that carry no data.
        MapPilotCommand<DirectRequest>(app, "direct", FlightDirect);
        MapPilotCommand<AltitudeRequest>(app, "altitude", FlightAltitude);
        MapPilotCommand<SquawkRequest>(app, "squawk", FlightSquawk);
        MapPilotCommand<Com1Request>(app, "com1", FlightCom1);
        MapPilotCommand<HoldRequest>(app, "hold", FlightHold);
        MapPilotCommand<HeadingRequest>(app, "heading", FlightHeading);
        MapPilotCommand<EmptyRequest>(app, "continue", FlightContinue);
        MapPilotCommand<TimeRequest>(app, "time", FlightTime);
        MapPilotCommand<CallRequest>(app, "call", FlightCall);
        MapPilotCommand<EmptyRequest>(app, "readback", FlightReadback);
        MapPilotCommand<EmptyRequest>(app, "sayagain", FlightSayAgain);
    }
}
