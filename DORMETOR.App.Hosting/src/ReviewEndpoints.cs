/*
 * Adds a password-protected review portal to an ASP.NET Core app: one HTML page at /review plus
 * JSON endpoints under /api/review. Map builds a single AdminAuth and a single ReviewStore, and
 * every handler shares them through closures. A middleware runs GateAsync in front of every
 * /api/review request, so handlers can assume the caller has passed throttling, the same-origin
 * check and, except for login and logout, the cookie check. Handlers parse bodies with
 * ReadJsonAsync, hand the fields to the store, and turn a null result plus its error string into a
 * 400 or 404 JSON reply.
 */
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Hosting;

/// <summary>
/// The answer portal: a site below <c>/review</c>, guarded by one shared
/// password (a different door from the maintainer admin, so briefing
/// opinions can come from people without maintainer access). A logged-in
/// reviewer sees every <c>data/review</c> batch, then takes one question at
/// a time: keep it, reject it, or write their own answer. The decisions are
/// recorded next to the batch (<see cref="ReviewStore"/>).
/// </summary>
public static class ReviewEndpoints
{
    /// <summary>The auth cookie's name.</summary>
    public const string CookieName = "dormetor_review";

    /// <summary>
    ///     Default password SHA-256 (lowercase hex). Shared portal password
    ///     for answering the briefing/station-keeping review questions: a
    ///     reviewer gets this one, not the admin one, and answers them in
    ///     the data portal. Override with DORMETOR_REVIEW_PASSWORD
    ///     (or --review-password).
    /// </summary>
    public const string DefaultPasswordSha256 = "27d73bc66eded2b2909e2099754a25f6daf38dd5c22069fe533cccf1ce41a694";

    /// <summary>
    ///     Portal auth: the supplied password if one was configured
    ///     (<c>--review-password</c> / <c>DORMETOR_REVIEW_PASSWORD</c>),
    ///     else the built-in reviewer password.
    /// </summary>
    public static AdminAuth AuthFrom(string password)
        => string.IsNullOrEmpty(password)
            ? AdminAuth.FromSha256(Convert.FromHexString(DefaultPasswordSha256))
            : new AdminAuth(password);

    /// <summary>
    ///     API gate: lockout/rate limit and same-origin (CSRF) always; the
    ///     login endpoints are exempt from the cookie check (that's how the
    ///     portal gets the cookie) and rate-limited in the handler itself.
    /// </summary>
    public static async Task<bool> GateAsync(HttpContext ctx, AdminAuth auth)
    {
        // A missing path value becomes an empty string, so the comparisons below never see null.
        var path = ctx.Request.Path.Value ?? "";
        // Checks run in this order: throttling, then origin, then cookie. Returning true means a
        // response has already been written and the caller must stop the pipeline.
        if (!auth.AllowRequest(AdminEndpoints.AddressOf(ctx)))
        {
            ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            await ctx.Response.WriteAsJsonAsync(new { error = "too many requests" });
            return true;
        }
        if (!AdminEndpoints.CsrfOk(ctx))
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            await ctx.Response.WriteAsJsonAsync(new { error = "review calls come from the review page only" });
            return true;
        }
        // The match is exact, apart from case, so a path such as "/api/review/login/" with a
        // trailing slash is not exempt and still needs the cookie.
        var loginExempt = path.Equals("/api/review/login", StringComparison.OrdinalIgnoreCase)
                          || path.Equals("/api/review/logout", StringComparison.OrdinalIgnoreCase);
        if (!loginExempt && !auth.VerifyToken(ctx.Request.Cookies[CookieName]))
        {
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await ctx.Response.WriteAsJsonAsync(new { error = "review login required" });
            return true;
        }
        // False leaves the response untouched and lets the request continue to its endpoint.
        return false;
    }

    /// <summary>Map the review portal onto a running app.</summary>
    public static void Map(WebApplication app)
    {
        var server = app.Services.GetRequiredService<DormetorServer>();
        var log = server.LoggerFactory.CreateLogger("Review");
        // The variable is read once, when the app maps its routes, so changing it needs a restart.
        // An unset or empty value falls back to the built-in hash.
        var auth = AuthFrom(Environment.GetEnvironmentVariable("DORMETOR_REVIEW_PASSWORD"));
        // Answers are written under the data folder, while batches are read from both the shipped
        // review folder and the data folder's data/review.
        var store = new ReviewStore(
            Path.Combine(server.DataFolder, "review", "answers"),
            new[]
            {
                Path.Combine(server.ShippedDataFolder, "review"),
                Path.Combine(server.DataFolder, "data", "review")
            });

        // The prefix test also catches paths like "/api/reviewer". The /review page itself is not
        // gated, so the page loads without login and the API enforces access.
        app.Use(async (ctx, next) =>
        {
            if ((ctx.Request.Path.Value ?? "").StartsWith("/api/review", StringComparison.OrdinalIgnoreCase)
                && await GateAsync(ctx, auth))
            {
                return;
            }
            await next();
        });

        // The portal: its own page and CSS/JS (no-cache, so design updates
        // show up without asking for a hard reload).
        var reviewPage = Path.Combine(server.ExeFolder, "wwwroot", "review.html");
        app.MapGet("/review", async ctx =>
        {
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.Headers.CacheControl = "no-cache";
            await ctx.Response.SendFileAsync(reviewPage);
        });

        // ----- login/logout -------------------------------------------------
        app.MapPost("/api/review/login", async (HttpContext ctx) =>
        {
            var address = AdminEndpoints.AddressOf(ctx);
            // The lockout is checked before the body is read, so a locked-out address gets no
            // password check at all. For example, 61 seconds left gives Ceiling(61/60) = 2, so the
            // message says "2 min".
            var waitSeconds = auth.LockedOutFor(address);
            if (waitSeconds > 0)
            {
                return Results.Json(
                    new { error = $"too many failed attempts: try again in {Math.Ceiling(waitSeconds / 60.0):0} min" },
                    statusCode: StatusCodes.Status429TooManyRequests);
            }
            // A malformed or non-JSON body returns here, before any failure is recorded, so it
            // does not use up an attempt.
            var (body, badRequest) = await ReadJsonAsync<LoginRequest>(ctx);
            if (badRequest != null)
            {
                return badRequest;
            }
            // A null body or a missing password reaches CheckPassword as null.
            if (!auth.CheckPassword(body?.Password))
            {
                // The count that comes back drives the message: 0 says locked out, 1 uses the
                // singular "attempt", and any other number uses the plural.
                var left = auth.RecordFailure(address);
                log.LogWarning("review login failed from {Address} ({Left} left)", address, left);
                return Results.Json(
                    new { error = left == 0 ? "wrong password: locked out for 10 minutes" : $"wrong password ({left} attempt{(left == 1 ? "" : "s")} left)" },
                    statusCode: StatusCodes.Status401Unauthorized);
            }
            // The success is recorded for this address before the token is issued.
            auth.RecordSuccess(address);
            // HttpOnly keeps the token away from page scripts. Secure is set only over HTTPS, so
            // plain-HTTP local use still gets a cookie. Path "/" makes the browser send the cookie
            // with /api/review calls.
            ctx.Response.Cookies.Append(CookieName, auth.IssueToken(), new CookieOptions
            {
                HttpOnly = true,
                Secure = IsHttps(ctx),
                SameSite = SameSiteMode.Strict,
                Path = "/",
                MaxAge = AdminAuth.CookieLifetime,
                IsEssential = true
            });
            log.LogInformation("review login from {Address}", address);
            return Results.Json(new { ok = true });
        });

        // Logout is exempt from the cookie check, so it still clears the cookie after the token
        // has expired.
        app.MapPost("/api/review/logout", (HttpContext ctx) =>
        {
            auth.Revoke(ctx.Request.Cookies[CookieName]);
            // The delete repeats the Path, SameSite and Secure values used when the cookie was
            // appended, so that it targets the same cookie.
            ctx.Response.Cookies.Delete(CookieName, new CookieOptions
            {
                HttpOnly = true,
                Secure = IsHttps(ctx),
                SameSite = SameSiteMode.Strict,
                Path = "/"
            });
            return Results.Json(new { ok = true });
        });

        // ----- batches and answers ------------------------------------------
        app.MapGet("/api/review/batches", () => Results.Json(new
        {
            batches = store.Batches().Select(b =>
            {
                // Only questions in the current batch that have a saved answer are counted. With 5
                // questions, 3 answered and one saved answer whose id is no longer in the batch,
                // decided is 3.
                var saved = store.AnswersOf(b.Id);
                var decided = b.Questions.Count(q => saved.Answers.ContainsKey(q.Id));
                return new { b.Id, b.Title, b.Date, questions = b.Questions.Count, decided, saved.SubmittedUtc, saved.SubmittedBy };
            }).ToList()
        }));

        app.MapGet("/api/review/batches/{id}", (string id) =>
        {
            // Ids that fail ValidId become a 404 without ever reaching the store.
            var batch = ReviewStore.ValidId(id) ? store.Batch(id) : null;
            return batch == null
                ? Results.Json(new { error = "unknown batch" }, statusCode: StatusCodes.Status404NotFound)
                : Results.Json(new { batch, answers = store.AnswersOf(batch.Id) });
        });

        // Only the batch id is checked here; an unknown question id is reported back by
        // store.Answer.
        app.MapPut("/api/review/batches/{id}/answers/{qid}", async (HttpContext ctx, string id, string qid) =>
        {
            if (!ReviewStore.ValidId(id))
            {
                return Results.Json(new { error = "unknown batch" }, statusCode: StatusCodes.Status404NotFound);
            }
            var (body, badRequest) = await ReadJsonAsync<AnswerRequest>(ctx);
            if (badRequest != null)
            {
                return badRequest;
            }
            var saved = store.Answer(id, qid, body?.Decision, body?.Text, body?.Reviewer, DateTime.UtcNow, out var error);
            if (saved == null)
            {
                // The status is chosen by the store's exact error text: "unknown batch" and
                // "unknown question" give 404, and anything else gives 400. If the store's wording
                // changes, those cases become 400.
                return Results.Json(new { error },
                    statusCode: error == "unknown batch" || error == "unknown question"
                        ? StatusCodes.Status404NotFound
                        : StatusCodes.Status400BadRequest);
            }
            // The reviewer name is passed through ReviewStore.Clean with 60 before logging, and
            // "?" is logged when that gives null.
            log.LogInformation("review {Batch} {Question}: {Decision} by {Reviewer}", id, qid, body?.Decision, ReviewStore.Clean(body?.Reviewer, 60) ?? "?");
            return Results.Json(new { ok = true, answers = saved });
        });

        app.MapPost("/api/review/batches/{id}/submit", async (HttpContext ctx, string id) =>
        {
            if (!ReviewStore.ValidId(id))
            {
                return Results.Json(new { error = "unknown batch" }, statusCode: StatusCodes.Status404NotFound);
            }
            var (body, badRequest) = await ReadJsonAsync<SubmitRequest>(ctx);
            if (badRequest != null)
            {
                return badRequest;
            }
            // A null result from Submit is reported as an unknown batch.
            var saved = store.Submit(id, body?.Reviewer, DateTime.UtcNow);
            if (saved == null)
            {
                return Results.Json(new { error = "unknown batch" }, statusCode: StatusCodes.Status404NotFound);
            }
            log.LogInformation("review {Batch} marked reviewed by {Reviewer}", id, ReviewStore.Clean(body?.Reviewer, 60) ?? "?");
            return Results.Json(new { ok = true, answers = saved });
        });

        // ----- cross-batch remarks ------------------------------------------
        app.MapGet("/api/review/remarks", () => Results.Json(new { remarks = store.Remarks() }));

        // AddRemark returns null together with an error string when it rejects the text or
        // reviewer, and that becomes a 400.
        app.MapPost("/api/review/remarks", async (HttpContext ctx) =>
        {
            var (body, badRequest) = await ReadJsonAsync<RemarkRequest>(ctx);
            if (badRequest != null)
            {
                return badRequest;
            }
            var remark = store.AddRemark(body?.Text, body?.Reviewer, DateTime.UtcNow, out var error);
            if (remark == null)
            {
                return Results.Json(new { error }, statusCode: StatusCodes.Status400BadRequest);
            }
            log.LogInformation("review remark {Id} by {Reviewer}", remark.Id, remark.Reviewer ?? "?");
            return Results.Json(new { ok = true, remark });
        });

        // ----- handoff download ---------------------------------------------
        app.MapGet("/api/review/batches/{id}/export", (string id) =>
        {
            // The export is the store's Markdown rendering of the batch, sent as UTF-8 text.
            var batch = ReviewStore.ValidId(id) ? store.Batch(id) : null;
            return batch == null
                ? Results.Json(new { error = "unknown batch" }, statusCode: StatusCodes.Status404NotFound)
                : Results.Text(store.Export(batch), "text/markdown; charset=utf-8", Encoding.UTF8);
        });

        // The log names only where the password came from, never its value. The non-empty test
        // matches AuthFrom's IsNullOrEmpty fallback.
        log.LogInformation("review portal: /review ({Password})",
            (Environment.GetEnvironmentVariable("DORMETOR_REVIEW_PASSWORD") is { Length: > 0 })
                ? "password from DORMETOR_REVIEW_PASSWORD" : "default password");
    }

    /// <summary>
    ///     HTTPS for the cookie's Secure flag: Kestrel's scheme, or the
    ///     forwarded protocol a proxy reports.
    /// </summary>
    internal static bool IsHttps(HttpContext ctx)
        => ctx.Request.IsHttps
           || string.Equals(ctx.Request.Headers["X-Forwarded-Proto"].FirstOrDefault(), "https", StringComparison.OrdinalIgnoreCase);

    /// <summary>Read + validate a JSON body (bad JSON is rejected).</summary>
    internal static async Task<(T? Body, IResult? Problem)> ReadJsonAsync<T>(HttpContext ctx)
    {
        // Without a JSON Content-Type the body is not read at all.
        if (!ctx.Request.HasJsonContentType())
        {
            return (default, Results.BadRequest(new { error = "JSON body required (Content-Type: application/json)" }));
        }
        try
        {
            // A literal JSON null body yields a null Body with no Problem, which is why callers
            // read fields with ?.
            return (await ctx.Request.ReadFromJsonAsync<T>(ctx.RequestAborted), null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets a cancellation from a client disconnect propagate; any other parse
            // or read failure becomes a 400 carrying the exception message.
            return (default, Results.BadRequest(new { error = $"invalid JSON: {ex.Message}" }));
        }
    }

    // Request bodies (JSON names match the client).
    public sealed record LoginRequest(string? Password);

    /// <summary>
    /// Every field is nullable, so fields the client leaves out reach the store as null and the
    /// store decides whether that is acceptable.
    /// </summary>
    public sealed record AnswerRequest(string? Decision, string? Text, string? Reviewer);

    public sealed record SubmitRequest(string? Reviewer);

    /// <summary>
    /// Text and Reviewer are passed through unchanged; AddRemark does all the checking.
    /// </summary>
    public sealed record RemarkRequest(string? Text, string? Reviewer);
}
