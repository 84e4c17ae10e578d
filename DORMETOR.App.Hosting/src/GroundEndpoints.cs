using DORMETOR.Core.Ai;
using DORMETOR.Core.Flights;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DORMETOR.App.Hosting;

/// <summary>The panel's aerodrome map: the airport ground chart, and the airport-ground state a pilot moves a
/// flight through. The chart endpoints read the staged chart (<see cref="GroundChart"/>). The state endpoints
/// drive <see cref="FlightManager"/> — taxi to a node, depart, line up, take off, clear the landing — and each
/// reports the state the flight is now in.</summary>
public static class GroundEndpoints
{
    public static void Map(WebApplication app)
    {
        // ---- the chart: what the panel draws -------------------------------------------------

        // Every aerodrome's chart, summarised, with the errors met while loading them.
        app.MapGet("/api/ground", (GroundChart ground) => Results.Json(new
        {
            aerodromes = ground.All.Values.OrderBy(g => g.Icao).Select(g => new
            {
                g.Icao, arp = new[] { g.ArpLat, g.ArpLon },
                nodes = g.Nodes.Count, edges = g.Edges.Count,
                stands = g.Nodes.Values.Count(n => n.Kind == "stand"),
                holds = g.Nodes.Values.Count(n => n.Kind.StartsWith("holding")),
                runways = g.Runways.Select(r => r.Ref), g.Attribution, g.OsmBaseUtc, g.Report
            }),
            errors = ground.Errors
        }));

        // One aerodrome's chart, drawable: nodes, edges, and the georeferenced GeoJSON to raster from.
        app.MapGet("/api/ground/{icao}", (string icao, GroundChart ground) =>
        {
            // ICAO codes are matched upper-case, so "egll" finds "EGLL".
            var g = ground.For(icao.ToUpperInvariant());
            if (g is null) return Results.NotFound(new { error = "no ground chart for this aerodrome" });
            return Results.Json(new
            {
                g.Icao, arp = new[] { g.ArpLat, g.ArpLon }, g.Attribution, g.OsmBaseUtc,
                nodes = g.Nodes.Values.OrderBy(n => n.Kind).ThenBy(n => n.Name).Select(n => new
                {
                    n.Id, n.Kind, n.Name, n.OsmName, lat = n.Lat, lon = n.Lon, n.Runway, n.Approx,
                    n.Osm, n.Source, bar = n.Bar, heading = n.HeadingDeg, taxiways = n.Taxiways, n.Generated
                }),
                edges = g.Edges.Select(e => new { from = e.From, to = e.To, taxiway = e.Taxiway,
                    length = e.LengthM, onRunway = e.OnRunway, osm = e.Osm, coords = e.Coords }),
                g.Runways, g.TaxiwayAliases, g.Report,
                geojson = g.GeoJson                                        // FeatureCollection, EPSG:4326
            });
        });

        // A path between two named nodes (stand, holding point, pad, runway or taxiway) — the route tool.
        app.MapGet("/api/ground/{icao}/path", (string icao, string from, string to, string? via, GroundChart ground) =>
        {
            var g = ground.For(icao.ToUpperInvariant());
            if (g is null) return Results.NotFound(new { error = "no ground chart for this aerodrome" });
            // The id is tried before the name, so a name equal to some node's id resolves to that
            // node.
            var a = g.Node(from) ?? g.ByName(from);
            var b = g.Node(to) ?? g.ByName(to);
            // Echoes the resolved ids; the unresolved side comes back null.
            if (a is null || b is null) return Results.BadRequest(new { error = "unknown node", from = a?.Id, to = b?.Id });
            // "A, B,,C" becomes ["A","B","C"]; an absent via passes null.
            var p = g.Path(a.Id, b.Id, via?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
            if (p is null) return Results.NotFound(new { error = "no path", from = a.Id, to = b.Id, via });
            // Math.Round rounds halves to even, so 12.5 m reports as 12.
            return Results.Json(new
            {
                from = a.Id, to = b.Id, nodes = p.Nodes, names = p.Nodes.Select(id => g.Node(id)?.Name),
                taxiways = p.Taxiways, length = Math.Round(p.LengthM), polyline = g.Polyline(p)
            });
        });

        // ---- the airport-ground state --------------------------------------------------------

        app.MapPost("/api/flights/{id}/ground/goto", async (string id, HttpContext ctx, FlightManager flights) =>
        {
            var b = await BodyAsync<GotoRequest>(ctx);
            return Answer(flights.GroundGoto(SessionOf(ctx), id, b?.Node), flights, id);
        });

        app.MapPost("/api/flights/{id}/ground/landing", (string id, HttpContext ctx, FlightManager flights) =>
            Answer(flights.GroundLanding(SessionOf(ctx), id), flights, id));

        app.MapPost("/api/flights/{id}/ground/takeoff", (string id, HttpContext ctx, FlightManager flights) =>
            Answer(flights.GroundTakeOff(SessionOf(ctx), id), flights, id));

        app.MapPost("/api/flights/{id}/ground/depart", (string id, HttpContext ctx, FlightManager flights) =>
            Answer(flights.GroundDepart(SessionOf(ctx), id), flights, id));

        app.MapPost("/api/flights/{id}/ground/clear", async (string id, HttpContext ctx, FlightManager flights) =>
        {
            var b = await BodyAsync<ClearRequest>(ctx);
            return Answer(flights.GroundClear(SessionOf(ctx), id, b?.Kind, b?.HoldingPoint, b?.Via, b?.Runway, b?.Taxiway, b?.Parking), flights, id);
        });
    }

    /// <summary>
    /// Failures carry the status the flight call chose. Success reports the state read after the
    /// call, or null if the flight can no longer be found.
    /// </summary>
    private static IResult Answer(FlightManager.GroundResult r, FlightManager flights, string id)
    {
        if (!r.Ok) return Results.Json(new { error = r.Error }, statusCode: r.Status);
        return Results.Json(new { ok = true, ground = flights.Find(id)?.GroundState.ToString() });
    }

    // The session the caller is signed on as: the X-Session header or the session query, capped at 40 characters.
    private static string? SessionOf(HttpContext ctx)
    {
        // A header that is present but blank is not null, so the query is not consulted and the
        // caller gets no session.
        var s = ctx.Request.Headers["X-Session"].FirstOrDefault() ?? ctx.Request.Query["session"].FirstOrDefault();
        // The value is trimmed before the cap, so "  abc  " becomes "abc" and a 50-character token
        // keeps its first 40.
        return string.IsNullOrWhiteSpace(s) ? null : (s.Trim().Length > 40 ? s.Trim()[..40] : s.Trim());
    }

    /// <summary>
    /// Returns null for a missing, non-JSON or unreadable body.
    /// </summary>
    private static async Task<T?> BodyAsync<T>(HttpContext ctx) where T : class
    {
        // Without a JSON content type the body is never read, even if one was sent.
        if (!ctx.Request.HasJsonContentType()) return null;   // the body is optional
        // Malformed JSON yields null, the same as no body, so the flight call sees all fields
        // null. Cancellation is rethrown so an aborted request is not answered.
        try { return await ctx.Request.ReadFromJsonAsync<T>(ctx.RequestAborted); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    public sealed record GotoRequest(string? Node);
    public sealed record ClearRequest(string? Kind, string? HoldingPoint, List<string>? Via, string? Runway, string? Taxiway, string? Parking);
}
