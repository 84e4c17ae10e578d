using Microsoft.AspNetCore.Http.Features;

namespace DORMETOR.App.Hosting;

/// <summary>HTTP response headers for the web host: what a page may load and run, and how big
/// a request body may be.</summary>
public static class SecurityHeaders
{
    /// <summary>The ceiling set before reading any request body, so an unread or unbounded
    /// body never overruns the limit.</summary>
    public const long MaxBodyBytes = 64 * 1024;

    /// <summary>The Content-Security-Policy header value for the given edition. Map tiles come
    /// from the federal geodata service over TLS; the web edition connects over secure sockets
    /// only, the local one over plain sockets too.</summary>
    public static string Policy(bool web) =>
        "default-src 'self'; script-src 'self'; object-src 'none'; base-uri 'none'; " +
        "frame-ancestors 'self'; form-action 'self'; " +
        "img-src 'self' data: blob: https://wmts.geo.admin.ch https://*.geo.admin.ch; " +
        (web
            ? "connect-src 'self' wss: https://wmts.geo.admin.ch https://*.geo.admin.ch; "
            : "connect-src 'self' ws: wss: https://wmts.geo.admin.ch https://*.geo.admin.ch; ") +
        "media-src 'self' blob:; worker-src 'self' blob:; child-src 'self' blob:; " +
        "style-src 'self' 'unsafe-inline'; font-src 'self' data:";

    /// <summary>The declared body ceiling for a request path: 64 KiB, except the two
    /// voice-agent POST endpoints and an uploaded exam recording.</summary>
    public static long BodyLimitOf(string? path)
    {
        var p = path ?? "";
        // These are exact matches in any case, so a trailing slash falls back to the default
        // ceiling.
        if (p.Equals("/api/ai/utterance", StringComparison.OrdinalIgnoreCase) ||
            p.Equals("/api/ai/correction", StringComparison.OrdinalIgnoreCase))
            return 1049600;
        // This matches any path under /api/exams/ that ends in /audio, for example
        // /api/exams/42/audio.
        if (p.StartsWith("/api/exams/", StringComparison.OrdinalIgnoreCase) &&
            p.EndsWith("/audio", StringComparison.OrdinalIgnoreCase))
            return 2098176;
        return MaxBodyBytes;
    }

    /// <summary>Install the header and body-limit policy on the app.</summary>
    public static void Use(WebApplication app, bool web)
    {
        var policy = Policy(web); // compose once per application, not per response
        app.Use(async (ctx, next) =>
        {
            // The request body limit is fixed before the body is read.
            var body = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // When the feature is missing or read-only, as once the body has been read, the
            // server's own limit stays.
            if (body is { IsReadOnly: false })
                body.MaxRequestBodySize = BodyLimitOf(ctx.Request.Path.Value);
            // Headers must land before the body streams - OnStarting is the hook, and it
            // covers both page serving and JSON responses.
            ctx.Response.OnStarting(() =>
            {
                var h = ctx.Response.Headers;
                // Only HTML responses get the policy. JSON and images get the other two headers
                // only.
                if (ctx.Response.ContentType?.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) == true)
                    h["Content-Security-Policy"] = policy;
                h["X-Content-Type-Options"] = "nosniff";
                // An endpoint that set its own Referrer-Policy keeps it.
                if (!h.ContainsKey("Referrer-Policy"))
                    h["Referrer-Policy"] = "same-origin";
                return Task.CompletedTask;
            });
            // The callback is registered before later middleware runs, so it covers responses
            // written by any of them.
            await next();
        });
    }
}
