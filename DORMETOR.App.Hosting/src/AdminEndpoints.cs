using System.Text;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Settings;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Hosting;

/// <summary>
/// The maintainer's door below <c>/api/admin</c>: one password (<see cref="AdminAuth"/>, the
/// <see cref="AdminAuth.CookieName"/> cookie), the audit of what the admin did (<see cref="AdminLog"/>),
/// the usage page (<see cref="UsageStats"/>) and the AI credits (<see cref="AiCredits"/>). The
/// services come from the app's container; without a password the whole door is closed (404).
/// </summary>
public static class AdminEndpoints
{
    /// <summary>Whether the request carries a valid admin cookie.</summary>
    public static bool IsAdmin(HttpContext ctx) =>
        ctx.RequestServices.GetService<AdminAuth>() is { Enabled: true } auth
        && auth.VerifyToken(ctx.Request.Cookies[AdminAuth.CookieName]);

    /// <summary>The aerodromes' documents: always on the desktop; in the web edition for the admin only.</summary>
    public static bool DocumentsAllowed(HttpContext ctx) =>
        ctx.RequestServices.GetService<AppSettings>()?.IsWeb != true || IsAdmin(ctx);

    /// <summary>The client's address; the proxy's <c>X-Forwarded-For</c> is trusted in the web edition only.</summary>
    public static string AddressOf(HttpContext ctx) =>
        RateLimiter.AddressOf(ctx, ctx.RequestServices.GetService<AppSettings>()?.IsWeb == true);

    /// <summary>
    /// Same-origin for every call that changes something: its <c>Origin</c> (else its <c>Referer</c>)
    /// must name the host the request was sent to. Reads pass.
    /// </summary>
    public static bool CsrfOk(HttpContext ctx)
    {
        if (HttpMethods.IsGet(ctx.Request.Method) || HttpMethods.IsHead(ctx.Request.Method) || HttpMethods.IsOptions(ctx.Request.Method))
            return true;
        var from = ctx.Request.Headers.Origin.FirstOrDefault() ?? ctx.Request.Headers.Referer.FirstOrDefault();
        if (string.IsNullOrEmpty(from) || !Uri.TryCreate(from, UriKind.Absolute, out var uri)) return false;
        // Behind the proxy the browser's host is the forwarded one.
        var host = ctx.Request.Headers["X-Forwarded-Host"].FirstOrDefault() ?? ctx.Request.Host.Value;
        return string.Equals(uri.Authority, host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The gate: closed without a password, then the rate limit, same-origin, and the cookie
    /// (login and logout are exempt from the cookie, that is how the page gets it).
    /// </summary>
    public static void UseGate(WebApplication app)
    {
        var auth = app.Services.GetRequiredService<AdminAuth>();
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            if (!path.StartsWith("/api/admin", StringComparison.OrdinalIgnoreCase)) { await next(); return; }
            (int Status, string Error)? refusal =
                !auth.Enabled ? (StatusCodes.Status404NotFound, "no admin on this server")
                : !auth.AllowRequest(AddressOf(ctx)) ? (StatusCodes.Status429TooManyRequests, "too many requests")
                : !CsrfOk(ctx) ? (StatusCodes.Status403Forbidden, "admin calls come from the admin page only")
                : !path.Equals("/api/admin/login", StringComparison.OrdinalIgnoreCase)
                  && !path.Equals("/api/admin/logout", StringComparison.OrdinalIgnoreCase)
                  && !auth.VerifyToken(ctx.Request.Cookies[AdminAuth.CookieName])
                    ? (StatusCodes.Status401Unauthorized, "admin login required")
                : null;
            if (refusal is not { } r) { await next(); return; }
            ctx.Response.StatusCode = r.Status;
            await ctx.Response.WriteAsJsonAsync(new { error = r.Error });
        });
    }

    public static void Map(WebApplication app)
    {
        var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Admin");

        app.MapPost("/api/admin/login", async (HttpContext ctx, AdminAuth auth, AdminLog audit) =>
        {
            var address = AddressOf(ctx);
            // A locked-out address never gets its password checked.
            if (auth.LockedOutFor(address) is > 0 and var wait)
                return RateLimiter.TooMany(wait, "too many failed attempts");
            var (body, bad) = await ReviewEndpoints.ReadJsonAsync<ReviewEndpoints.LoginRequest>(ctx);
            if (bad is not null) return bad;
            if (!auth.CheckPassword(body?.Password))
            {
                var left = auth.RecordFailure(address);
                log.LogWarning("admin login failed from {Address} ({Left} left)", address, left);
                return Results.Json(new { error = left == 0 ? "wrong password: locked out for 10 minutes" : $"wrong password ({left} left)" },
                    statusCode: StatusCodes.Status401Unauthorized);
            }
            auth.RecordSuccess(address);
            ctx.Response.Cookies.Append(AdminAuth.CookieName, auth.IssueToken(), new CookieOptions
            {
                HttpOnly = true, Secure = ReviewEndpoints.IsHttps(ctx), SameSite = SameSiteMode.Strict,
                Path = "/", MaxAge = AdminAuth.CookieLifetime, IsEssential = true
            });
            audit.Add(address, "login", "admin");
            log.LogInformation("admin login from {Address}", address);
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/admin/logout", (HttpContext ctx, AdminAuth auth) =>
        {
            auth.Revoke(ctx.Request.Cookies[AdminAuth.CookieName]);
            ctx.Response.Cookies.Delete(AdminAuth.CookieName, new CookieOptions
            {
                HttpOnly = true, Secure = ReviewEndpoints.IsHttps(ctx), SameSite = SameSiteMode.Strict, Path = "/"
            });
            return Results.Json(new { ok = true });
        });

        // Behind the gate: the cookie is valid here.
        app.MapGet("/api/admin/me", () => Results.Json(new { ok = true, admin = true }));

        app.MapGet("/api/admin/log", (AdminLog audit) => Results.Json(new { entries = audit.Entries }));

        // Usage and credits exist where the server keeps them (the web edition); elsewhere 404.
        app.MapGet("/api/admin/usage", (int? hours, [FromServices] UsageStats? usage) =>
            usage is null ? Results.NotFound(new { error = "no usage statistics on this server" })
                : Results.Json(usage.View(hours ?? 24, usage.Clock())));

        app.MapGet("/api/admin/credits", async ([FromServices] AiCredits? credits, [FromServices] CostLedger? ledger, HttpContext ctx) =>
        {
            if (credits is null || ledger is null) return Results.NotFound(new { error = "no AI credits on this server" });
            var now = DateTime.UtcNow;
            return Results.Json(new
            {
                anthropic = credits.Anthropic(ledger.MonthUsd("anthropic", now), now),
                deepgram = await credits.DeepgramAsync(ledger, now, ctx.RequestAborted),
            });
        });

        // The costs view over `days`, and the ledger's lines of [from, to] as CSV (this month by default).
        app.MapGet("/api/admin/costs", async (int? days, DormetorServer s, HttpContext ctx) =>
        {
            var now = DateTime.UtcNow;
            var budget = new CostBudget(s.Settings.AiUsdPerMonth, Math.Round(s.Brain?.UsdThisMonth ?? s.Costs.MonthUsd("anthropic", now), 4),
                s.Brain?.PermanentShare ?? 0.5, new AiBudget().UsdPerDay);
            return Results.Json(CostReport.Build(s.Costs, days ?? 30, now, budget,
                s.Credits.Anthropic(s.Costs.MonthUsd("anthropic", now), now), await s.Credits.DeepgramAsync(s.Costs, now, ctx.RequestAborted)));
        });

        app.MapGet("/api/admin/costs.csv", (DateOnly? from, DateOnly? to, DormetorServer s) =>
        {
            var (first, last) = CostLedger.MonthOf(DateTime.UtcNow);
            var (f, t) = (from ?? first, to ?? last);
            return Results.File(Encoding.UTF8.GetBytes(s.Costs.Csv(f, t)), "text/csv", $"dormetor-costs-{f:yyyy-MM-dd}-{t:yyyy-MM-dd}.csv");
        });

        // The trainer's corrections, and the admin's review of one: applied ones reach the brain's prompt.
        app.MapGet("/api/admin/corrections", (string? status, DormetorServer s) =>
            Results.Json(new { corrections = s.Corrections.List(status) }));

        app.MapPost("/api/admin/corrections/{id}", async (string id, HttpContext ctx, DormetorServer s, AdminLog audit) =>
        {
            var (body, bad) = await ReviewEndpoints.ReadJsonAsync<MarkRequest>(ctx);
            if (bad is not null) return bad;
            if (!s.Corrections.Mark(id, body?.Status ?? "", body?.Note))
                return Results.Json(new { error = "unknown correction, or a status other than open, applied, rejected" }, statusCode: StatusCodes.Status400BadRequest);
            audit.Add(AddressOf(ctx), "correction " + body!.Status, id, body.Note ?? "");
            return Results.Json(new { ok = true });
        });

        // The rooms with when each ends and why, and who is in them; the permanent rooms the admin keeps.
        app.MapGet("/api/admin/rooms", (FlightManager flights, StateHub hub) => Results.Json(new
        {
            rooms = flights.Rooms.Select(r => new
            {
                room = hub.RoomViewOf(r, true),
                ai = r.Ai,
                end = flights.RoomEnd(r) is { } e ? new { at = e.At, reason = e.Reason } : null,
                sessions = flights.SessionsIn(r.Id).Select(x => new { id = x.Id, role = x.Role, name = x.Name, connected = x.Connected, callsign = flights.FlightOf(x.Id)?.Callsign }),
            }),
        }));

        app.MapPost("/api/admin/rooms", async (HttpContext ctx, FlightManager flights, StateHub hub, AdminLog audit) =>
        {
            var (body, bad) = await ReviewEndpoints.ReadJsonAsync<PermanentRoomRequest>(ctx);
            if (bad is not null) return bad;
            body ??= new PermanentRoomRequest(null, null, null, null, null, null, null);
            if (flights.ValidatePermanentCodes(body.Code, body.ControllerCode) is { } why)
                return Results.Json(new { error = why }, statusCode: StatusCodes.Status400BadRequest);
            var room = flights.CreatePermanentRoom(body.Label ?? "", code: body.Code, controllerCode: body.ControllerCode, options: body.Options);
            if (room is null) return Results.Json(new { error = "rooms exist in the web edition only" }, statusCode: StatusCodes.Status409Conflict);
            audit.Add(AddressOf(ctx), "room create", room.CodeText, room.Label ?? "");
            return Results.Json(new { ok = true, room = hub.RoomViewOf(room, true) });
        });

        app.MapPut("/api/admin/rooms/{id}", async (string id, HttpContext ctx, FlightManager flights, StateHub hub, AdminLog audit) =>
        {
            var (body, bad) = await ReviewEndpoints.ReadJsonAsync<PermanentRoomRequest>(ctx);
            if (bad is not null) return bad;
            body ??= new PermanentRoomRequest(null, null, null, null, null, null, null);
            if (flights.ValidatePermanentCodes(body.Code, body.ControllerCode, id) is { } why)
                return Results.Json(new { error = why }, statusCode: StatusCodes.Status400BadRequest);
            var room = flights.UpdatePermanentRoom(id, body.Label ?? "", body.Code ?? "", body.ControllerCode ?? "", body.Options);
            if (room is null) return Results.Json(new { error = "only a permanent room with nobody in it can be edited" }, statusCode: StatusCodes.Status409Conflict);
            audit.Add(AddressOf(ctx), "room edit", room.CodeText, room.Label ?? "");
            return Results.Json(new { ok = true, room = hub.RoomViewOf(room, true) });
        });

        app.MapDelete("/api/admin/rooms/{id}", (string id, HttpContext ctx, FlightManager flights, AdminLog audit) =>
        {
            if (flights.FindRoom(id) is not { IsDefault: false } room) return Results.NotFound(new { error = "unknown room" });
            flights.CloseRoom(room, "closed by the administrator");
            audit.Add(AddressOf(ctx), "room close", room.CodeText, room.Label ?? "");
            return Results.Json(new { ok = true });
        });

        // Watching a room without a seat: a short-lived token the admin's tab redeems (/api/rooms/observe).
        app.MapPost("/api/admin/rooms/{id}/observe", (string id, HttpContext ctx, FlightManager flights, AdminAuth auth, AdminLog audit) =>
        {
            if (flights.FindRoom(id) is not { IsDefault: false } room) return Results.NotFound(new { error = "unknown room" });
            audit.Add(AddressOf(ctx), "observe", room.CodeText);
            return Results.Json(new { token = auth.IssueObserverToken(room.Id) });
        });

        app.MapDelete("/api/admin/sessions/{id}", async (string id, HttpContext ctx, FlightManager flights, AdminLog audit) =>
        {
            if (flights.GetSession(id) is null) return Results.NotFound(new { error = "unknown session" });
            await flights.DetachSessionAsync(id);
            audit.Add(AddressOf(ctx), "session remove", id);
            return Results.Json(new { ok = true });
        });
    }

    public sealed record MarkRequest(string? Status, string? Note);

    /// <summary>A permanent room as the admin sets it: blank codes are drawn (or kept, on an edit).</summary>
    public sealed record PermanentRoomRequest(string? Label, string? Code, string? ControllerCode,
        double? TimeLimitHours, double? CloseWhenEmptyMinutes, AiSettings? Ai, bool? PartyLine)
    {
        public FlightManager.PermanentOptions Options => new(
            TimeLimitHours is > 0 and var h ? TimeSpan.FromHours(h) : null,
            CloseWhenEmptyMinutes is > 0 and var m ? TimeSpan.FromMinutes(m) : null, Ai, PartyLine);
    }
}
