/*
 * Serves recorded exam replay data over HTTP: a participant's NDJSON log, the exam's session audio
 * mix, and a participant's audio segments. Every handler runs the same steps in order. Gate checks
 * that the caller holds a controller seat, then the exam is looked up and ReplayData resolves and
 * opens the file. The stream is returned with byte-range support so players can seek. A failed
 * step returns its own 404 JSON error, or a 403 from Gate.
 */
using DORMETOR.Core.Exams;
using DORMETOR.Core.Flights;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DORMETOR.App.Hosting;

public static class ReplayEndpoints
{
    /// <summary>
    /// Shared by all three routes so each answers both GET and HEAD.
    /// </summary>
    private static readonly string[] GetHead = ["GET", "HEAD"];

    public static void Map(WebApplication app)
    {
        app.MapMethods("/api/exams/{id}/data/{participant}/{kind}", GetHead,
            (HttpContext ctx, FlightManager flights, ExamManager exams,
             string id, string participant, string kind) =>
            {
                // Runs before the exam lookup, so callers without a controller seat get 403 even
                // for an unknown exam id.
                var gate = Gate(ctx, flights);
                if (gate is not null) return gate;
                var ex = exams.Get(id);
                if (ex is null) return Results.NotFound(new { error = "no such exam" });
                var file = ReplayData.DataFile(exams.ExamFolder(ex.Id), ex, participant, kind);
                if (file is null) return Results.NotFound(new { error = "no such participant or log" });
                var s = ReplayData.OpenShared(file);
                if (s is null) return Results.NotFound(new { error = "no data recorded for this participant" });
                // no-cache makes clients revalidate the log instead of reusing a stored copy.
                ctx.Response.Headers.CacheControl = "no-cache";
                return Results.Stream(s, "application/x-ndjson", enableRangeProcessing: true);
            });

        app.MapMethods("/api/exams/{id}/audio/session", GetHead,
            (HttpContext ctx, FlightManager flights, ExamManager exams, string id) =>
            {
                var gate = Gate(ctx, flights);
                if (gate is not null) return gate;
                var ex = exams.Get(id);
                if (ex is null) return Results.NotFound(new { error = "no such exam" });
                var s = ReplayData.OpenShared(ReplayData.SessionMixFile(exams.ExamFolder(ex.Id)));
                if (s is null) return Results.NotFound(new { error = "no session mix yet" });
                return Results.Stream(s, ReplayData.ContentTypeOf("m4a"), enableRangeProcessing: true);
            });

        app.MapMethods("/api/exams/{id}/audio/{participant}/{segment}", GetHead,
            (HttpContext ctx, FlightManager flights, ExamManager exams,
             string id, string participant, string segment) =>
            {
                var gate = Gate(ctx, flights);
                if (gate is not null) return gate;
                var ex = exams.Get(id);
                if (ex is null) return Results.NotFound(new { error = "no such exam" });
                var file = ReplayData.AudioFile(exams.ExamFolder(ex.Id), ex, participant, segment);
                // AudioFile yields a pair: Item1 is the path to open and Item2 is the content type
                // to serve it with.
                if (!file.HasValue) return Results.NotFound(new { error = "no such participant or segment" });
                var s = ReplayData.OpenShared(file.Value.Item1);
                if (s is null) return Results.NotFound(new { error = "no such segment" });
                // Only segments served as NDJSON get no-cache, as on the data route.
                if (file.Value.Item2 == "application/x-ndjson")
                    ctx.Response.Headers.CacheControl = "no-cache";
                return Results.Stream(s, file.Value.Item2, enableRangeProcessing: true);
            });
    }

    /// <summary>
    /// Returns null when the request may proceed, otherwise the 403 result to send back.
    /// </summary>
    private static IResult? Gate(HttpContext ctx, FlightManager flights)
    {
        // The X-Session header wins, and the session query parameter is read only when the header
        // is absent.
        var sid = ctx.Request.Headers["X-Session"].FirstOrDefault() ?? ctx.Request.Query["session"].FirstOrDefault();
        // Blank ids become null and others are trimmed, then cut to 40 characters, so a
        // 50-character id is checked by its first 40.
        sid = string.IsNullOrWhiteSpace(sid) ? null : sid.Trim();
        if (sid is not null && sid.Length > 40) sid = sid[..40];
        if (!flights.IsController(sid))
            return Results.Json(new { error = "controller seat required" }, statusCode: StatusCodes.Status403Forbidden);
        return null;
    }
}
