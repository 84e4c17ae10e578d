using System.Text.Json;
using DORMETOR.Core.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DORMETOR.App.Hosting;

/// <summary>
/// The administration surface: every setting this process knows, what it is now, its audit trail, and changing
/// or resetting it.
/// </summary>
public static class SettingsEndpoints
{
    /// <summary>Mirrors <see cref="AppSettings.JsonOptions"/>: clients see the same shape they send.</summary>
    static readonly JsonSerializerOptions AppSettingsJson = new( AppSettings.JsonOptions )
    {
        WriteIndented = false,
    };

    /// <summary>
    /// With no log action, changes and resets still happen but no log line is written.
    /// </summary>
    public static void Map( IEndpointRouteBuilder app, SettingsRegistry registry, Action<string, string, string, string>? logAction = null )
    {
        app.MapGet( "/api/admin/settings", () =>
                Results.Json( registry.View(), AppSettingsJson ) );

        // An absent limit means 100 entries.
        app.MapGet( "/api/admin/settings/audit", ( int? limit ) =>
                Results.Json( new { entries = registry.Audit( limit ?? 100 ) }, AppSettingsJson ) );

        app.MapPut( "/api/admin/settings/{key}", async ( string key, HttpContext ctx ) =>
            {
                // The body is required here, so an empty body goes on to the content-type check
                // and fails there or as invalid JSON.
                var (request, error) = await ReadAsync<SetRequest>( ctx, required: true );
                if ( error is not null ) return error;
                // A body of JSON null or one without a value is refused before the registry sees
                // it.
                if ( request?.Value is not { } value )
                    return Results.BadRequest( new { error = "value required" } );

                // The caller's address is recorded as the author of the change and repeated in the
                // log line.
                string by = AdminEndpoints.AddressOf( ctx );
                var result = registry.Set( key, value, request.Target, @by );
                return Answer( registry, key, result, @by, "setting changed", request.Target, logAction );
            } );

        app.MapPost( "/api/admin/settings/{key}/reset", async ( string key, HttpContext ctx ) =>
            {
                // With no body, the target is null and the reset applies to the setting itself.
                var (request, error) = await ReadAsync<ResetRequest>( ctx, required: false );
                if ( error is not null ) return error;

                string by = AdminEndpoints.AddressOf( ctx );
                var result = registry.Reset( key, request?.Target, @by );
                return Answer( registry, key, result, @by, "setting reset", request?.Target, logAction );
            } );
    }

    /// <remarks>
    /// The log summary is the setting's new value, or for a target the target's override (or "default").
    /// </remarks>
    static IResult Answer( SettingsRegistry registry, string key, SettingsRegistry.ChangeResult result, string by,
        string action, string? target, Action<string, string, string, string>? logAction )
    {
        // Not-found is checked before Ok, so an unknown key answers 404 rather than 400.
        if ( result.NotFound ) return Results.Json( new { error = result.Error }, statusCode: StatusCodes.Status404NotFound );
        if ( !result.Ok ) return Results.Json( new { error = result.Error, issues = result.Issues }, AppSettingsJson, statusCode: StatusCodes.Status400BadRequest );

        var definition = registry.Definition( key );
        var view = registry.Describe( definition );
        // The target is trimmed and upper-cased to look up its override, so " ab " reads the
        // override under "AB".
        string upper = (target ?? "").Trim().ToUpperInvariant();
        string summary = upper.Length == 0
            ? Text( view.Value )
            : upper + ": " + (view.Overrides.TryGetValue( upper, out var over ) ? Text( over ) : "default");
        // Only successful changes are logged; refused ones return above.
        logAction?.Invoke( by, action, definition.Key, summary );

        // Issues go back on success too, alongside the new view.
        return Results.Json( new { ok = true, view, result.Issues }, AppSettingsJson );
    }

    /// <summary>A two-field value as "450 KIAS" rather than the raw object: this only feeds the log line.</summary>
    static string Text( JsonElement v ) =>
        v.ValueKind == JsonValueKind.Object && v.TryGetProperty( "value", out var n ) && v.TryGetProperty( "unit", out var u )
            ? n.GetRawText() + " " + u.GetString()
            : v.GetRawText();

    /// <summary>Reads the request body as JSON; an absent body passes when it is not required.</summary>
    static async Task<(T? Request, IResult? Error)> ReadAsync<T>( HttpContext ctx, bool required )
        where T : class
    {
        // A reset may have no body at all.
        if ( !required && ctx.Request.ContentLength is null or 0 )
            return (null, null);

        if ( !ctx.Request.HasJsonContentType() )
            return (null, Results.BadRequest( new { error = "JSON body required (Content-Type: application/json)" } ));

        try
        {
            // These are the same options the settings are described with, so a request reads the
            // same shape the views are written in.
            var value = await ctx.Request.ReadFromJsonAsync<T>( AppSettings.JsonOptions, ctx.RequestAborted );
            return (value, null);
        }
        catch ( Exception ex ) when ( ex is not OperationCanceledException )
        {
            // Cancellation is left to propagate rather than be reported as bad JSON; other errors
            // send their message back to the client.
            return (null, Results.BadRequest( new { error = "invalid JSON: " + ex.Message } ));
        }
    }

    /// <summary><c>value</c> is the new value of the setting; <c>target</c> narrows the change as in <see cref="ResetRequest"/>.</summary>
    public sealed record SetRequest( JsonElement? Value, string? Target );

    /// <summary><c>target</c> narrows the change to one override; absent it is the setting itself.</summary>
    public sealed record ResetRequest( string? Target );
}
