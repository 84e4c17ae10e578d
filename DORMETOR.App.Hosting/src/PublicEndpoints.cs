using System.Text.Json;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Primitives;

namespace DORMETOR.App.Hosting
{
    /// <summary>The public "Active sessions" list.
    ///
    /// GET /api/public/sessions answers with every session whose creator switched it public.
    /// Each session is reduced to a small, fixed PublicSession that the mapping below builds
    /// field by field, so no private peer list can reach the listing.
    ///
    /// POST /api/rooms/public switches the creator's own session public or private:
    /// {"public":true|false,"label":"..."} — the label is optional, trimmed and clamped to 40
    /// characters. Only an authorised controller seat may speak (any other seat answers 403).</summary>
    public static class PublicEndpoints
    {
        public const int LabelMaxLength = 40;

        public static void Map(WebApplication app)
        {
            app.MapGet("/api/public/sessions", (HttpContext ctx, FlightManager flights,
                StateHub hub, AppSettings settings, DormetorServer s) =>
            {
                // CORS headers only for the public web site's own origins.
                string origin = ctx.Request.Headers.Origin.FirstOrDefault();
                // Origins are compared case-insensitively; any other origin gets no CORS headers.
                if (origin is not null && AllowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase))
                {
                    ctx.Response.Headers.AccessControlAllowOrigin = origin;
                }
                // The allow-origin header depends on the request origin, so caches must key on it
                // whatever the origin.
                ctx.Response.Headers.Vary = "Origin";
                // Lets caches serve the listing for up to five seconds, on both branches.
                ctx.Response.Headers.CacheControl = "public, max-age=5";
                if (!s.IsWeb)
                {
                    // The desktop edition has no public session ever — answer empty rather than 404.
                    return Results.Json(new PublicListing([], 0, DateTime.UtcNow));
                }
                return Results.Json(Listing(flights, hub, settings, DateTime.UtcNow));
            });

            app.MapPost("/api/rooms/public", async (HttpContext ctx, FlightManager flights,
                DormetorServer s, StateHub hub) =>
            {
                if (!s.IsWeb)
                    return Results.NotFound(new { error = "rooms exist in the web edition only" });
                string seat = ctx.Request.Headers["X-Session"].FirstOrDefault()?.Trim();
                // An empty or blank header looks up a null seat; a longer one is cut to its first
                // 40 characters (LabelMaxLength) before the lookup.
                Session owner = flights.GetSession(string.IsNullOrEmpty(seat) ? null : seat.Length > LabelMaxLength
                    ? seat[..LabelMaxLength] : seat);
                Room room = flights.FindRoom(owner?.RoomId);
                if (owner is null || room is null)
                    return Results.BadRequest(new { error = "the tab is in no session" });
                if (owner.Role != "atc" || !owner.AtcAuthorised)
                    return Results.Json(new { error = "controller seat required" },
                        statusCode: StatusCodes.Status403Forbidden);
                // Checked before the body is read, so a solo room answers 409 whatever the request
                // asks.
                if (room.Private)
                    return Results.Json(new { error = "a solo session cannot be public" },
                        statusCode: StatusCodes.Status409Conflict);

                PublicRequest req = null;
                // Without a JSON content type, req stays null and nothing changes, but the call
                // still logs and returns the room view.
                if (ctx.Request.HasJsonContentType())
                {
                    // Cancellation propagates; any other read or parse failure answers 400 with
                    // its message.
                    try { req = await ctx.Request.ReadFromJsonAsync<PublicRequest>(ctx.RequestAborted); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    { return Results.BadRequest(new { error = "invalid JSON: " + ex.Message }); }
                }
                // A missing "public" key leaves the current state as it is.
                if (req?.Public is { } pub) room.Public = pub;
                // A blank or fully stripped label clears it to null.
                if (req?.Label is not null) room.Label = CleanLabel(req.Label);
                s.Log.LogInformation("room {Code} set {State} by its controller{Label}",
                    room.CodeText, room.Public ? "public" : "private",
                    room.Label is null ? "" : " (" + room.Label + ")");
                return Results.Json(new { ok = true, room = hub.RoomViewOf(room, true) });
            });
        }

        /// <summary>Trimmed, clamped, control-char-free; a blank clean collapses to no label at all.</summary>
        public static string CleanLabel(string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return null;
            // Drops control characters and " < > ` before trimming, so "  <Tower>\n" becomes
            // "Tower".
            string clean = new string(label.Where(c => !char.IsControl(c) && c is not '"' and not '<'
                and not '>' and not '`').ToArray()).Trim();
            // Clamped after trimming: a 50-character clean label keeps its first 40.
            return clean.Length == 0 ? null : clean.Length <= LabelMaxLength ? clean : clean[..LabelMaxLength];
        }

        /// <summary>Sets are independent: `public` only when the key is there, `label` too (a blank
        /// label clears). For the default room the call is a no-op.</summary>
        public static void ApplyOptions(Room room, RoomOptions opts)
        {
            // Null options or the default room leave everything unchanged.
            if (opts is null || room.IsDefault) return;
            // A private room can never become public, even when asked.
            if (opts.Public is { } pub) room.Public = pub && !room.Private;
            if (opts.Label is not null) room.Label = CleanLabel(opts.Label);
        }

        /// <summary>The listing itself, pure: the public, non-private rooms, each reduced to
        /// PublicSession.</summary>
        public static PublicListing Listing(FlightManager fm, StateHub hub, AppSettings settings, DateTime now)
        {
            List<PublicSession> sessions = fm.Rooms.Where(r => r.Public && !r.Private)
                .Select(r =>
                {
                    // A room with no end yields null here, and RemainingMinutes stays null rather
                    // than 0.
                    DateTime? end = fm.RoomEndsUtc(r);
                    return new PublicSession(
                        Code: r.Code,
                        Label: r.Label,
                        ControllerOnline: fm.ControllersOnlineIn(r.Id) > 0,
                        Pilots: fm.FlightsIn(r.Id).Count,
                        MaxPilots: settings.MaxFlightsPerRoom,
                        CreatedUtc: r.CreatedUtc,
                        RemainingMinutes: end is null ? null
                            : (int)Math.Max(0, Math.Ceiling((end.Value - now).TotalMinutes)),
                        JoinUrl: hub.JoinUrlOf(r),
                        Kind: r.KindText,
                        Ai: r.Ai.Enabled);
                })
                .ToList();
            // Count always equals the number of listed sessions.
            return new PublicListing(sessions, sessions.Count, now);
        }

        /// <summary>The only origins that get CORS headers on the public listing.</summary>
        public static readonly string[] AllowedOrigins = ["https://navportal.example", "https://www.navportal.example"];

        public sealed record RoomOptions(bool? Public, string Label);
        public sealed record PublicRequest(bool? Public, string Label);

        /// <summary>The public view of one session: never ownership, never a single id, peer
        /// or participant.</summary>
        public sealed record PublicSession(string Code, string Label, bool ControllerOnline, int Pilots,
            int MaxPilots, DateTime CreatedUtc, int? RemainingMinutes, string JoinUrl,
            string Kind = "controller", bool Ai = false);
        public sealed record PublicListing(IReadOnlyList<PublicSession> Sessions, int Count, DateTime ServerTimeUtc);
    }
}
