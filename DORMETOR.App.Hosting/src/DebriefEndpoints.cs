using DORMETOR.Core.Ai;
using DORMETOR.Core.Flights;

namespace DORMETOR.App.Hosting;

/// <summary>Striking debrief items: one call, used directly and by the POST route below, so the seat's
/// hand is one place.</summary>
public static class DebriefEndpoints
{
    /// <summary>Strikes off (or back on) one item of the debrief of a flight of this session's room; returns
    /// (status, error, the debrief's view). Only a controller seat may strike.</summary>
    public static (int Status, string? Error, DebriefView? View) Strike(
        FlightManager flights, string? sessionId, string? flightId, int? seq, bool? struck)
    {
        var session = flights.GetSession(sessionId);
        if (session is null) return (400, "X-Session header required", null);
        if (!flights.IsController(session.Id) || session.Observer) return (403, "controller seat required", null);
        // With rooms off, every session counts as being in the default room.
        var room = flights.RoomsEnabled ? flights.FindRoom(session.RoomId) : flights.DefaultRoom;
        if (room is null) return (403, "the tab is in no session", null);
        var debrief = flights.Debriefs.Find(flightId!);
        if (debrief is null) return (404, "no debrief for this flight", null);
        // The room is checked before seq, so a flight of another room answers 403 even without
        // seq.
        if (debrief.RoomId != room.Id) return (403, "not a flight of your session", null);
        if (seq is not { } number) return (400, "seq required", null);
        // Struck defaults to true, so a body without it strikes the item.
        return flights.Debriefs.Strike(flightId!, number, struck ?? true)
            ? (200, null, flights.Debriefs.ViewOf(flightId!))
            : (404, "no such item", null);
    }

    public static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapPost("/api/flights/{id}/debrief/strike", async (string id, HttpContext ctx, FlightManager flights) =>
        {
            StrikeRequest? body = null;
            // A body that is not JSON is ignored rather than refused, and the missing seq then
            // ends as 400.
            if (ctx.Request.HasJsonContentType())
                try { body = await ctx.Request.ReadFromJsonAsync<StrikeRequest>(ctx.RequestAborted); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { return Results.BadRequest(new { error = "invalid JSON" }); }
            var (status, error, view) = Strike(flights, SessionOf(ctx), id, body?.Seq, body?.Struck);
            // Only a successful strike returns a view; any other outcome returns the error with
            // its status.
            return view is null ? Results.Json(new { error }, statusCode: status) : Results.Json(view);
        });
    }

    /// <summary>
    /// The same rules as the session lookup in ApiEndpoints: the header wins, input is trimmed, and
    /// ids are cut at 40 characters.
    /// </summary>
    static string? SessionOf(HttpContext ctx)
    {
        var raw = ctx.Request.Headers["X-Session"].FirstOrDefault() ?? ctx.Request.Query["session"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();
        return raw.Length <= 40 ? raw : raw[..40];
    }

    public sealed record StrikeRequest(int? Seq, bool? Struck);
}
