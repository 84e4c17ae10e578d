/*
 * Serves the web edition's room flow over minimal API routes: creating, joining, querying, leaving
 * and observing a room, plus a join redirect and a QR image of the join URL. Each route that
 * touches a room first passes WebOnly, so a non-web host answers 404, and then identifies the
 * caller by the session string that SessionOf extracts. Create and join pass through the
 * per-address limiter in s.Limits before FlightManager is called, and join reports failed codes
 * back to it. Responses carry the room as built by StateHub.RoomViewOf, with a second flag that
 * differs per route.
 */
using DORMETOR.Core.Flights;
using Microsoft.AspNetCore.Http.HttpResults;
using QRCoder;

namespace DORMETOR.App.Hosting;

/// <summary>Minimal API surface for the room flow (web edition only).</summary>
public static class RoomEndpoints
{
    public static void Map(WebApplication app)
    {
        // The body is optional: without a JSON content type the options stay null and the room
        // gets no overrides. Malformed JSON is answered with 400 before the limiter is consulted,
        // while a cancelled request is left to propagate.
        app.MapPost("/api/rooms", async (HttpContext ctx, FlightManager flights, DormetorServer s, StateHub hub) =>
        {
            if (RoomEndpoints.WebOnly(s) is { } c0) return c0;
            var session = SessionOf(ctx);
            if (session is null) return Results.BadRequest(new { error = "X-Session header required" });
            PublicEndpoints.RoomOptions? options = null;
            if (ctx.Request.HasJsonContentType())
                try { options = await ctx.Request.ReadFromJsonAsync<PublicEndpoints.RoomOptions>(ctx.RequestAborted); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { return Results.BadRequest(new { error = "invalid JSON: " + ex.Message }); }
            // An early return here means the attempt limit or the ten-room cap refused the
            // address.
            if (RoomEndpoints.RoomCreationRefused(s, flights, ctx, session) is { } again) return again;
            try
            {
                var room = flights.CreateRoom(session);
                // CreatorAddress is what RoomsOfAddressFull counts, so a room whose creation
                // throws never counts against its address.
                room.CreatorAddress = s.AddressOf(ctx);
                PublicEndpoints.ApplyOptions(room, options);
                // The creator's view is built with the flag set to true.
                return Results.Json(new { ok = true, room = hub.RoomViewOf(room, true) });
            }
            catch (RoomException ex) { return RoomEndpoints.RoomError(ex); }
        });

        app.MapPost("/api/rooms/join", async (HttpContext ctx, FlightManager flights, DormetorServer s, StateHub hub) =>
        {
            if (RoomEndpoints.WebOnly(s) is { } c0) return c0;
            var session = SessionOf(ctx);
            if (session is null) return Results.BadRequest(new { error = "X-Session header required" });
            JoinRequest? body = null;
            if (ctx.Request.HasJsonContentType())
                try { body = await ctx.Request.ReadFromJsonAsync<JoinRequest>(ctx.RequestAborted); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { return Results.BadRequest(new { error = "invalid JSON: " + ex.Message }); }
            // The check counts what Room.Digits returns for the code, so only a code that yields
            // exactly nine digits gets further.
            if (Room.Digits(body?.Code).Length != 9)
                return Results.BadRequest(new { error = "the session code has 9 digits, e.g. 123 456 789" });
            // The controller code is optional, but when present it has to yield six digits.
            if (!string.IsNullOrWhiteSpace(body!.ControllerCode) && Room.Digits(body.ControllerCode).Length != 6)
                return Results.BadRequest(new { error = "the controller id has 6 digits, e.g. 418-205" });
            var address = s.AddressOf(ctx);
            // The limiter is consulted before the join is tried, under the "code" key, which is
            // separate from the "room" key used for creation.
            if (s.Limits.Attempt("code", address, session) is { } f) return f;
            try
            {
                var room = flights.JoinRoom(session, body.Code, body.ControllerCode);
                // The view flag follows the session's role after joining: it is true only for
                // "atc", which is also the role the response names.
                var role = flights.GetSession(session)?.Role == "atc";
                return Results.Json(new { ok = true, role = role ? "atc" : "pilot", room = hub.RoomViewOf(room, role) });
            }
            catch (RoomException ex)
            {
                // Only 403 and 404 count as failed attempts, so other room errors do not add to
                // the address's failures.
                if (ex.Status is 403 or 404) s.Limits.Failed("code", address, session);
                return RoomEndpoints.RoomError(ex);
            }
        });

        app.MapGet("/api/rooms/mine", (HttpContext ctx, FlightManager flights, DormetorServer s, StateHub hub) =>
        {
            if (RoomEndpoints.WebOnly(s) is { } c0) return c0;
            var me = flights.GetSession(SessionOf(ctx));
            var room = flights.FindRoom(me?.RoomId);
            // Without a session or a room the answer is still 200, with a null role and room; the
            // view flag comes from the session's AtcAuthorised.
            return Results.Json(new { role = me?.Role, room = room is null ? null : hub.RoomViewOf(room, me?.AtcAuthorised ?? false) });
        });

        app.MapPost("/api/rooms/leave", async (HttpContext ctx, FlightManager flights, DormetorServer s) =>
        {
            if (RoomEndpoints.WebOnly(s) is { } c0) return c0;
            var session = SessionOf(ctx);
            if (session is null) return Results.BadRequest(new { error = "X-Session header required" });
            // Leaving is answered with ok whatever room, if any, the session was in.
            await flights.LeaveRoomAsync(session, "left");
            return Results.Json(new { ok = true });
        });

        // The admin's observer token (AdminEndpoints): the tab watches the room without a seat.
        app.MapPost("/api/rooms/observe", async (HttpContext ctx, FlightManager flights, DormetorServer s, StateHub hub, AdminAuth auth) =>
        {
            if (RoomEndpoints.WebOnly(s) is { } c0) return c0;
            var session = SessionOf(ctx);
            if (session is null) return Results.BadRequest(new { error = "X-Session header required" });
            var (body, bad) = await ReviewEndpoints.ReadJsonAsync<ObserveRequest>(ctx);
            if (bad is not null) return bad;
            // A null or unknown token leads FindRoom to no room, which is answered with 403.
            if (flights.FindRoom(auth.RedeemObserverToken(body?.Token)) is not { } room)
                return Results.Json(new { error = "the observer link is used or expired" }, statusCode: StatusCodes.Status403Forbidden);
            flights.AttachObserver(session, room);
            // Observers get the view with the flag set to false.
            return Results.Json(new { ok = true, role = FlightManager.RoleObserver, room = hub.RoomViewOf(room, false) });
        });

        // The room's join address: a 9-digit code on the web edition leads to the join page,
        // anything else to the start page.
        app.MapGet("/j/{code}", (string code, DormetorServer s) =>
            Results.Redirect(s.IsWeb && Room.Digits(code).Length == 9 ? "/?join=" + Room.Digits(code) : "/", permanent: false));

        app.MapGet("/api/rooms/qr.png", (HttpContext ctx, FlightManager flights, DormetorServer s, StateHub hub) =>
        {
            if (RoomEndpoints.WebOnly(s) is { } c0) return c0;
            var room = flights.FindRoom(flights.GetSession(SessionOf(ctx))?.RoomId);
            if (room is null) return Results.NotFound(new { error = "the tab is in no session" });
            // The generator and the QR data are disposed when the handler returns, after the PNG
            // bytes have been produced.
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(hub.JoinUrlOf(room), QRCodeGenerator.ECCLevel.M);
            ctx.Response.Headers.CacheControl = "no-cache";
            // GetGraphic(8) draws eight pixels per module, and no-cache makes a browser revalidate
            // rather than reuse a cached image, so the image for the tab's current room is fetched
            // again.
            return Results.Bytes(new PngByteQRCode(data).GetGraphic(8), "image/png");
        });
    }

    /// <summary>The room screening: the per-address attempt limit, then the cap of ten
    /// sessions per address. Null means go ahead.</summary>
    public static IResult? RoomCreationRefused(DormetorServer s, FlightManager flights, HttpContext ctx, string session)
    {
        var address = s.AddressOf(ctx);
        // A refusal by the attempt limiter returns before the room list is scanned.
        if (s.Limits.Attempt("room", address, session) is { } early) return early;
        // For example, an address that holds ten non-permanent rooms is refused with 429, while
        // its permanent rooms do not count toward the cap.
        return RoomsOfAddressFull(flights, address)
            ? Results.Json(new { error = $"this address holds {10} sessions already: end one first" }, statusCode: 429)
            : null;
    }

    /// <summary>Whether the address already created ten non-permanent rooms.</summary>
    public static bool RoomsOfAddressFull(FlightManager flights, string address) =>
        flights.Rooms.Count(r => !r.Permanent && r.CreatorAddress == address) >= 10;

    private static string? SessionOf(HttpContext ctx)
    {
        // The header wins over the query parameter. The value is trimmed and cut to 40 characters,
        // so a longer one is shortened without an error.
        var raw = ctx.Request.Headers["X-Session"].FirstOrDefault() ?? ctx.Request.Query["session"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var t = raw.Trim();
        return t.Length > 40 ? t[..40] : t;
    }

    internal static IResult? WebOnly(DormetorServer s) => s.IsWeb
        ? null : Results.NotFound(new { error = "rooms exist in the web edition only" });

    /// <summary>
    /// The exception's own status and message become the response.
    /// </summary>
    internal static IResult RoomError(RoomException ex) => Results.Json(new { error = ex.Message }, statusCode: ex.Status);

    public sealed record JoinRequest(string? Code, string? ControllerCode);

    public sealed record ObserveRequest(string? Token);
}
