using DORMETOR.Core.Flights;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace DORMETOR.App.Hosting;

/// <summary>
/// Session recognition for one browser: the handshake that issues session ids, and the gate that refuses a write
/// naming a session this server does not know.
/// </summary>
public static class SessionEndpoints
{
    /// <summary>The body of a refused request, and the promise the rest of the client keeps.</summary>
    public const string UnknownSessionError = "unknown session: the server issued a new one, repeat the call with it";

    #region Which paths sessions refuse to guard

    /// <summary>
    /// The handshake. Naming an id here means this client is talking to a server that does not know it: the server
    /// issues a fresh one and the client carries on with it.
    /// </summary>
    const string Hello = "/api/session/hello";

    /// <summary>The administration.</summary>
    const string Admin = "/api/admin";

    /// <summary>
    /// A public read like the administration: a stranger is the whole audience, and a shared dial is not
    /// something one session owns.
    /// </summary>
    const string Public = "/api/public";

    /// <summary>
    /// Whether a request may pass without naming a known session: the handshake, the administration, the public
    /// reads and everything under <c>/api/update</c>.
    /// </summary>
    public static bool Exempt( string path ) =>
        path.Equals( Hello, StringComparison.OrdinalIgnoreCase )
        || path.StartsWith( Admin, StringComparison.OrdinalIgnoreCase )
        || path.StartsWith( Public, StringComparison.OrdinalIgnoreCase )
        || path.StartsWith( "/api/update", StringComparison.OrdinalIgnoreCase );
    #endregion

    #region The gate

    /// <summary>Whether a request has to be refused. A free function so the rule has a test that does not run the server.</summary>
    public static bool Refuses( FlightManager flights, string method, string path, string? sessionId )
    {
        // A request that names no session always passes, so a client that has never said hello is
        // never refused here.
        if ( sessionId is null ) return false;
        // Paths outside /api/ are never gated, whatever they carry.
        if ( !path.StartsWith( "/api/", StringComparison.OrdinalIgnoreCase ) ) return false;

        // A read names nobody, so only a write can be refused.
        bool write = !HttpMethods.IsGet( method ) && !HttpMethods.IsHead( method ) && !HttpMethods.IsOptions( method );

        // The session lookup runs last and only for non-exempt writes, so reads and exempt paths
        // never touch the flight manager.
        return write && !Exempt( path ) && !flights.IsKnownSession( sessionId );
    }

    /// <summary>
    /// Where the rule meets a request: a middleware on every path under <c>/api/</c>, so there is no endpoint list
    /// for a new path to fall off.
    /// </summary>
    public static void UseGate( WebApplication app, FlightManager flights )
        => app.Use( async ( httpContext, next ) =>
        {
            // A null path becomes empty, which fails the /api/ prefix and so passes the gate.
            var path = httpContext.Request.Path.Value ?? "";

            if ( Refuses( flights, httpContext.Request.Method, path, SessionOf( httpContext ) ) )
            {
                // A client told its session is unknown will ask for one again, so issuing one here is budgeted.
                if ( httpContext.RequestServices.GetService<DormetorServer>() is { } server
                    && !server.Limits.Allow( "hello|" + server.AddressOf( httpContext ), 30, TimeSpan.FromMinutes( 1 ) ) )
                {
                    // This uses the same "hello|" key and the same limit of 30 a minute as the
                    // handshake, so both places draw on one budget per address.
                    httpContext.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                    await httpContext.Response.WriteAsJsonAsync(
                        new { error = "too many new sessions from this address: slow down" } );
                    return;
                }

                // Answer with a fresh one rather than have the client call back to find out what is wrong.
                var fresh = flights.IssueSession( null, out _ );
                // The write never reaches the endpoint: the client gets the new id and must repeat
                // the call with it.
                httpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await httpContext.Response.WriteAsJsonAsync( new { error = UnknownSessionError, session = fresh.Id } );
                return;
            }

            await next();
        } );
    #endregion

    #region The handshake

    public static void Map( WebApplication app )
    {
        app.MapPost( Hello, ( HttpContext ctx, FlightManager flights, DormetorServer server ) =>
        {
            // A client this server already issued one to loses nothing if it says hello again: only a new session
            // is paid for.
            var presented = SessionOf( ctx );
            bool issues = !flights.IsKnownSession( presented );

            // A client presenting a known id is never charged, so repeated hellos never use up the
            // budget.
            if ( issues && !server.Limits.Allow( "hello|" + server.AddressOf( ctx ), 30, TimeSpan.FromMinutes( 1 ) ) )
                return Results.Json( new { error = "too many new sessions from this address: slow down" }, statusCode: StatusCodes.Status429TooManyRequests );

            // The presented id goes to the flight manager as it is, and the client gets back its
            // out flag as "fresh".
            var session = flights.IssueSession( presented, out var fresh );
            return Results.Json( new { session = session.Id, fresh } );
        } );
    }
    #endregion

    #region Reading the id

    /// <summary>
    /// The request's session id, from the header a browser sends. <c>null</c> for a client that has never identified
    /// itself.
    /// </summary>
    /// <remarks>
    /// A query parameter is the fallback: a persisted page or a bookmarked address has nowhere to put a header.
    /// The header wins.
    /// </remarks>
    internal static string? SessionOf( HttpContext ctx )
    {
        // A header that is present but blank still wins over the query parameter, so the id comes
        // out as null instead of falling back to the query.
        var raw = ctx.Request.Headers[ "X-Session" ].FirstOrDefault()
            ?? ctx.Request.Query[ "session" ].FirstOrDefault();

        if ( string.IsNullOrWhiteSpace( raw ) )
            return null;

        // Trimming comes before the cut, so surrounding spaces never count toward the 40
        // characters; a 50-character id keeps its first 40.
        raw = raw.Trim();

        // `IsKnownSession` looks the value up rather than copying it anywhere, so this is a bound on a response
        // and on a log line, not on memory.
        return raw.Length <= 40 ? raw : raw[ ..40 ];
    }
    #endregion
}
