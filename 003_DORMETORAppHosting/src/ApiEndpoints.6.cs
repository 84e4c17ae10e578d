using System.Text.Json;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Sources;
using DORMETOR.Core.Terrain;
using DORMETOR.Core.Version;
using DORMETOR.Core.Tiles;
using Microsoft.AspNetCore.Http;

namespace DORMETOR.App.Hosting;

/// <summary>The JSON / tile / WebSocket HTTP surface.</summary>
public static partial class ApiEndpoints
{
    private static string Trim(string s) => s.Length <= 64 ? s : s[..64];

    public static void Map(WebApplication app, DormetorServer s)
    {
        // ----- WebSocket state channel ------------------------------------
        // A tab without a known session gets a fresh one issued here.
        app.Map("/ws", async (HttpContext ctx, StateHub hub, FlightManager flights, DormetorServer s, string? session, string? role, string? name) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            var address = s.AddressOf(ctx);
            if (!s.Limits.Allow("ws|" + address, max: 60, within: TimeSpan.FromMinutes(1)))
            { ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests; return; }

            var known = string.IsNullOrWhiteSpace(session) ? null : Trim(session.Trim());
            var fresh = !flights.IsKnownSession(known);
            if (fresh && !s.Limits.Allow("hello|" + address, max: 30, within: TimeSpan.FromMinutes(1)))
            { ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests; return; }
            if (!s.Limits.OpenSocket(address, 60))
            { ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests; return; }

            try
            {
                var tab = flights.IssueSession(known, out var issued);
                tab.Device ??= HistoryLog.DeviceOf(ctx.Request.Headers.UserAgent.ToString());
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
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
            var session = SessionOf(ctx);
            var atc = role is null or "atc";
            if (atc && !flights.MaySeeController(session))
                return Results.Json(new { error = "controller seat required" }, statusCode: 403);
            return Results.Text(hub.SnapshotJson(session, atc ? "atc" : "pilot"), "application/json");
        });

        app.MapGet("/api/state", async (DormetorServer s) =>
        {
            var (cacheBytes, cacheFiles) = s.Tiles.CacheStats();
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

        app.MapGet("/api/tiles/{layer}/{z:int}/{x:int}/{yfile}", async (string layer, int z, int x, string yfile, TileService tiles, HttpContext ctx) =>
        {
            var l = TileService.FindLayer(layer);
            var dot = yfile.IndexOf('.');
            if (l is null || !int.TryParse(dot < 0 ? yfile : yfile[..dot], out var y)) return Results.NotFound();
            var data = await tiles.GetTileAsync(l, z, x, y, ctx.RequestAborted);
            if (data is null) return Results.StatusCode(StatusCodes.Status204NoContent);
            ctx.Response.Headers.CacheControl = "public, max-age=86400"; // 24 h
            return Results.Bytes(data, l.ContentType);
        });

        app.MapGet("/api/aerodromes", (AerodromeIndex idx, HttpContext ctx) => Results.Json(idx.All.Select(a =>
        {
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

        app.MapGet("/api/reporting-points", (AerodromeIndex idx) => Results.Json(
            idx.ReportingPointSets.Select(kv => new { file = kv.Key, points = kv.Value.Points, routes = kv.Value.Routes, notes = kv.Value.Notes })));

        app.MapGet("/api/procedures", (ProcedureStore store, AerodromeIndex idx, GroundChart ground) => Results.Json(new
        {
            generatable = store.All.Keys.OrderBy(k => k).ToList(),
            multiseat = new AutoRouteBuilder(store, idx, ground).Aerodromes,
            fis = store.Fis is not null,
            // Procedures that named a fix their charts do not hold.
            errors = store.Errors,
            invalidFixes = store.Validate((ap, pt) => idx.FindReportingPoint(pt, ap) is not null),
        }));

        app.MapGet("/api/procedures/fis", (ProcedureStore store) =>
            store.Fis is { } fis ? Results.Json(fis) : Results.NotFound());

        app.MapGet("/api/procedures/{icao}", (string icao, ProcedureStore store) =>
        {
            var p = store.For(icao.ToUpperInvariant());
            return p is null ? Results.NotFound() : Results.Json(p);
        });

        // The phraseology sheets, returned as authored.
        app.MapGet("/api/phraseology", (DormetorServer s) => Results.Text(s.PhraseologyJson, "application/json"));

        app.MapGet("/api/aerodromes/{icao}", (string icao, AerodromeIndex idx, HttpContext ctx) =>
        {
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
            var (a, d) = FindDoc(idx, icao, doc);
            return a is null || d is null || !AdminEndpoints.DocumentsAllowed(ctx)
                ? Results.NotFound()
                : Results.File(Path.Combine(a.Folder, d.FileName), "application/pdf");
        });

        // One page as a PNG.
        app.MapGet("/api/aerodromes/{icao}/docs/{doc}/{page:int}.png",
            async (string icao, string doc, int page, int? dpi,
                AerodromeIndex idx, PdfPageRenderer renderer, DORMETOR.Core.Settings.AppSettings settings, HttpContext ctx) =>
        {
            var (a, d) = FindDoc(idx, icao, doc);
            if (a is null || d is null || page < 1 || page > Math.Max(1, d.Pages) || !AdminEndpoints.DocumentsAllowed(ctx))
                return Results.NotFound();
            var png = await renderer.RenderAsync(Path.Combine(a.Folder, d.FileName), page, dpi ?? settings.ChartRenderDpi, ctx.RequestAborted);
            ctx.Response.Headers.CacheControl = "public, max-age=86400";
            return Results.Bytes(png, "image/png");
        });
    }

    private static (Aerodrome? A, DORMETOR.Core.Aerodromes.AerodromeDocument? D) FindDoc(AerodromeIndex idx, string icao, string slug)
    {
        var a = idx.Find(icao);
        return (a, a?.Documents.FirstOrDefault(d => d.Id == slug));
    }
}
