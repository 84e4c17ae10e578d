/*
 * Maps the update endpoints over the server's update service. GET `/api/update` returns the
 * current status to anyone. POST check and POST apply answer 403 unless `IsLocal` finds a loopback
 * caller. Apply also answers 409 while `Updates.Available` is null.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using DORMETOR.Core.Updates;

namespace DORMETOR.App.Hosting;

/// <summary>
/// The update surface. The update commands are restricted to the host PC via <see cref="IsLocal"/>.
/// </summary>
public static class UpdateEndpoints
{
    public static void Map(WebApplication app)
    {
        // Current update state.
        app.MapGet("/api/update", (DormetorServer s) => Results.Json(s.UpdateStatus()));

        // Instructor: ask whether a newer build exists.
        app.MapPost("/api/update/check", async (HttpContext ctx, DormetorServer s) =>
        {
            if (!IsLocal(ctx)) return Results.Json(new { error = "update commands are accepted from this PC only" }, statusCode: 403);
            // The check is tied to `RequestAborted`, so it is cancelled if the client disconnects.
            await s.Updates.CheckAsync(ctx.RequestAborted);
            return Results.Json(s.UpdateStatus());
        });

        // Instructor: apply the known update.
        app.MapPost("/api/update/apply", async (HttpContext ctx, DormetorServer s) =>
        {
            if (!IsLocal(ctx)) return Results.Json(new { error = "update commands are accepted from this PC only" }, statusCode: 403);
            if (s.Updates.Available is null) return Results.Json(new { error = "no update is known; POST /api/update/check first", update = s.UpdateStatus() }, statusCode: 409);
            try
            {
                // Apply runs with `CancellationToken.None`, so it continues even if the requesting
                // client goes away.
                var result = await s.ApplyUpdateAsync(CancellationToken.None);
                return Results.Json(new { ok = true, version = result.Version, exe = result.Exe, log = result.Log, update = s.UpdateStatus() });
            }
            catch (Exception x)
            {
                s.Log.LogWarning("update apply refused: {Message}", x.Message);
                // Any exception becomes a 500 response carrying its message and the status at that
                // moment.
                return Results.Json(new { ok = false, error = x.Message, update = s.UpdateStatus() }, statusCode: 500);
            }
        });
    }

    /// <summary>Instructor commands are local-only.</summary>
    public static bool IsLocal(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        // A connection with no remote address is treated as not local.
        if (ip is null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return IPAddress.IsLoopback(ip);
    }
}
