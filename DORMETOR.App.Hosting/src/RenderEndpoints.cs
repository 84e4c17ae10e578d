/*
 * Maps the exam render routes and the recording-toolkit routes. Every route mapped here except the
 * GET render route first calls RenderGate, which reads the session through SessionOf and asks
 * FlightManager whether it is a controller seat, returning 403 otherwise. Both POST routes that
 * take a body read an optional force flag and then pass it on, to RenderQueue.Enqueue or to
 * RecordingTools.StartInstall. The open-folder route launches Explorer on the serving machine and
 * only works on Windows.
 */
using System.Diagnostics;
using DORMETOR.Core.Exams;
using DORMETOR.Core.Flights;
using Microsoft.AspNetCore.Http;

namespace DORMETOR.App.Hosting;

/// <summary>
/// Exam render routes and the recording toolkit. Starting a render, opening the exam folder and
/// managing the toolkit are controller-only.
/// </summary>
public static partial class RenderEndpoints
{
    /// <summary>403 unless the browser session is a controller seat.</summary>
    internal static IResult? RenderGate(FlightManager flights, HttpContext ctx) =>
        flights.IsController(SessionOf(ctx)) ? null : Results.Json(new { error = "controller seat required" }, statusCode: 403);

    /// <summary>The browser session from <c>X-Session</c> or <c>?session=</c>, trimmed and capped at 40 characters.</summary>
    private static string? SessionOf(HttpContext ctx)
    {
        // The X-Session header wins; the query value is used only when the header is absent.
        var session = ctx.Request.Headers["X-Session"].FirstOrDefault() ?? ctx.Request.Query["session"].FirstOrDefault();
        // An empty or whitespace-only value counts as no session, so IsController receives null.
        if (string.IsNullOrWhiteSpace(session))
            return null;
        session = session.Trim();
        // The cap is applied after trimming, so a 50-character value keeps its first 40
        // characters.
        return session.Length <= 40 ? session : session.Substring(0, 40);
    }

    /// <summary>Optional body: <c>{"force":true}</c>.</summary>
    public sealed record ForceRequest(bool? Force);

    public static void Map(WebApplication app)
    {
        // This route has no RenderGate check, so any caller can read render status.
        app.MapGet("/api/exams/{id}/render", RenderStatus);

        app.MapPost("/api/exams/{id}/render", async (
            HttpContext ctx,
            FlightManager flights, ExamManager exams, RenderQueue queue,
            string id) =>
        {
            // The gate runs before the body is read, so callers without a controller seat get 403
            // without any parsing.
            if (RenderGate(flights, ctx) is { } deny)
                return deny;

            var force = false;
            // With no body, a non-JSON content type or an unknown length, the body is skipped and
            // force stays false.
            if (ctx.Request.ContentLength > 0 && ctx.Request.HasJsonContentType())
                try
                {
                    var body = await ctx.Request.ReadFromJsonAsync<ForceRequest>(cancellationToken: ctx.RequestAborted);
                    force = body?.Force == true;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A client disconnect propagates as cancellation; any other read or parse
                    // error becomes a 400 that includes the exception message.
                    return Results.BadRequest(new { error = "invalid JSON: " + ex.Message });
                }

            // A refused enqueue maps to 409. Both answers carry the exam's current render state,
            // which is null when the exam is unknown.
            var (ok, msg) = queue.Enqueue(id, force);
            return ok
                ? Results.Json(new { ok, message = msg, render = exams.Get(id)?.Render })
                : Results.Json(new { error = msg, render = exams.Get(id)?.Render }, statusCode: 409);
        });

        // Opens the exam's folder in Explorer on this machine.
        app.MapPost("/api/exams/{id}/open-folder", (
            HttpContext ctx, FlightManager flights, ExamManager exams, DormetorServer server, string id) =>
        {
            if (RenderGate(flights, ctx) is { } deny)
                return deny;
            var exam = exams.Get(id);
            if (exam is null)
                return Results.NotFound(new { error = "no such exam" });

            var path = exams.ExamFolder(exam.Id);
            if (!Directory.Exists(path))
                return Results.NotFound(new { error = "the exam folder is gone: " + path });

            try
            {
                // On other platforms the route answers 501 before any process is started.
                if (!OperatingSystem.IsWindows())
                    return Results.Json(new { error = "open folder: Windows only" }, statusCode: StatusCodes.Status501NotImplemented);
                // The path is wrapped in quotes so that spaces in it do not split the Explorer
                // argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
                return Results.Json(new { ok = true, path });
            }
            catch (Exception ex)
            {
                // A launch failure is logged and answered as a 500 that echoes the path.
                server.Log.LogWarning(ex, "open folder failed");
                return Results.Json(new { error = ex.Message, path }, statusCode: 500);
            }
        });

        // Recording toolkit status, plus the download URLs.
        app.MapGet("/api/tools", (HttpContext ctx, FlightManager flights, RecordingTools tools) =>
        {
            if (RenderGate(flights, ctx) is { } deny)
                return deny;
            return Results.Json(new { tools = tools.Status(), ffmpegUrl = RecordingTools.FfmpegUrl, chromiumUrl = RecordingTools.ChromiumUrl });
        });

        // Starts installing the recording toolkit; the answer says whether an install was started.
        app.MapPost("/api/tools/install", async (HttpContext ctx, FlightManager flights, RecordingTools tools) =>
        {
            if (RenderGate(flights, ctx) is { } deny)
                return deny;

            var force = false;
            if (ctx.Request.ContentLength > 0 && ctx.Request.HasJsonContentType())
                try
                {
                    var body = await ctx.Request.ReadFromJsonAsync<ForceRequest>(cancellationToken: ctx.RequestAborted);
                    force = body?.Force == true;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    return Results.BadRequest(new { error = "invalid JSON: " + ex.Message });
                }

            // Returns whether an install actually began, along with the toolkit status in either
            // case.
            var started = tools.StartInstall(force);
            return Results.Json(new { ok = true, started, tools = tools.Status() });
        });
    }
}
