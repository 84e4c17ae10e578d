using DORMETOR.Core.Flights;

using DORMETOR.Core.Security;

using Microsoft.AspNetCore.Builder;

using Microsoft.AspNetCore.Http;

using Microsoft.Extensions.Logging;



namespace DORMETOR.App.Hosting;



/// <summary>Voice: who may speak where, and a controller's power over the room's radio.</summary>

public static class VoiceEndpoints

{

    /// <summary>

    /// Who may speak in this room, or why nobody may (status + message).

    /// Observers get a listen-only token, an authorised controller seat speaks, and a pilot

    /// needs a seat in a flight first: the radio comes with the aircraft.

    /// </summary>

    public static (int, string?) TokenGate(FlightManager flights, Session? session, Room? room)

    {

        // The default room counts as no session at all.
        if (session is null || room is null || room.IsDefault)

            return (403, "the tab is in no session: open or join one first");



        // Checked before the observer test, so even observers get 403 in a private room without
        // AI.
        if (!VoiceAllowedIn(room))

            return (403, "no voice in a solo session: nobody else is on the frequency");
        // Observers pass before any role check, so an observer with the atc role still gets a
        // listen-only token.
        if (session.Observer) return (200, null);
        if (session.Role == "atc") return session.AtcAuthorised ? (200, null) : (403, "controller seat required");
        return flights.FlightOf(session.Id) is not null ? (200, null)
            : (403, "take a seat in a flight first: the radio comes with the aircraft");
    }



    /// <summary>Map the voice endpoints.</summary>

    public static void Map(WebApplication app)

    {

        MapRoomRf(app);

        // A voice token for whoever may speak in the session: controller, pilot or (listen-only)

        // observer.

        app.MapPost("/api/voice/token", (HttpContext ctx, FlightManager flights, DormetorServer s) =>

        {

            if (VoiceUnavailable(s) is { } unavailable) return unavailable;



            var session = flights.GetSession(SessionOf(ctx));

            var room = flights.FindRoom(session?.RoomId);

            var (code, error) = TokenGate(flights, session, room);

            if (error is not null) return Results.Json(new { error }, statusCode: code);

            // TokenGate has already refused unauthorised controllers, so this only separates
            // observers and pilots from seated controllers.
            var isAtc = session!.Role == "atc" && session.AtcAuthorised;

            var observer = session!.Observer;

            // Observer wins over controller. The label only names the speaker, because LiveKit's
            // identity is always session.VoiceId.
            var identity = observer ? "OBSERVER" : isAtc ? "CONTROLLER"

                : flights.FlightOf(session.Id)?.Callsign ?? session.Name ?? "PILOT";

            // The token lasts TokenTtl, one hour, reported to the client as 3600 seconds.
            var token = LiveKitToken.ForParticipant(s.Settings.LiveKitApiKey, s.Settings.LiveKitApiSecret,

                room!.Id, session.VoiceId, identity, TokenTtl,

                // Observers never speak: their token carries no publish right at all,

                // not even a mute UI that would only fail differently.

                canPublish: !observer);

            return Results.Json(new

            {

                enabled = true, serverUrl = s.VoiceUrl, token,

                room = room.Id, identity = session.VoiceId, label = identity,

                maxSeconds = s.Voice!.MaxSeconds, tokenTtlSeconds = (int)TokenTtl.TotalSeconds,

                observer,

            });

        });



        // POST /api/voice/mute { flight, identity, hold }: a controller's power over the room's

        // radio. `hold` true holds the cut, false releases it; absent (or no body) cuts. The

        // target must be in the controller's room; an identity with no session there (other than

        // an ai: participant) is muted at LiveKit and, with hold, removed.

        app.MapPost("/api/voice/mute", async (HttpContext ctx, FlightManager flights, DormetorServer s) =>

        {

            if (VoiceUnavailable(s) is { } unavailable) return unavailable;



            // Only a seated, authorised controller in a room may mute.

            var self = flights.GetSession(SessionOf(ctx));

            if (self is null || self.Role != "atc" || !self.AtcAuthorised || flights.FindRoom(self.RoomId) is null)

                return Results.Json(new { error = "controller seat required" }, statusCode: 403);



            MuteRequest? req = null;

            // Cancellation is left to propagate, so an aborted request is not answered as a 400.
            if (ctx.Request.HasJsonContentType())

                try { req = await ctx.Request.ReadFromJsonAsync<MuteRequest>(ctx.RequestAborted); }

                catch (Exception ex) when (ex is not OperationCanceledException)

                    { return Results.BadRequest(new { error = "invalid JSON: " + ex.Message }); }



            // The target: a named flight's owner, unless an identity (a VoiceId) is given.

            var target = req?.Flight is { Length: > 0 } t ? flights.Find(t) : null;

            // An identity outranks a flight. When both are given, the identity picks the session
            // and the flight only feeds the label.
            var wanted = req?.Identity is { Length: > 0 } ident

                ? flights.SessionByVoiceId(ident.Trim())?.Id

                : target?.OwnerSession;

            var token = flights.GetSession(wanted);



            // An identity with no session in this room (not an ai: participant): mute it at

            // LiveKit, and remove it when holding.

            if (token is null || token.RoomId != self.RoomId)

            {

                // Only a non-empty identity that does not start with "ai:" (ordinal,
                // case-sensitive) reaches LiveKit here. A named flight with no matching session,
                // or an ai: identity, ends in 404.
                if (req?.Identity is not { Length: > 0 } ai || ai.StartsWith("ai:", StringComparison.Ordinal))

                    return Results.NotFound(new { error = "no such tab in this session" });

                // The identity is trimmed for both LiveKit calls. The log line below keeps the
                // untrimmed text.
                var tracks = await s.LiveKit.MuteAsync(self.RoomId, ai.Trim());

                // Removal happens only when hold is exactly true. The && short-circuits, so on
                // false or absent hold no remove call is made at all.
                var removed = req.Hold == true && await s.LiveKit.RemoveParticipantAsync(self.RoomId, ai.Trim());

                s.Log.LogInformation("voice: controller {Me} silenced the stray participant {Identity} ({Tracks} tracks{Removed})",

                    self.VoiceId, ai, tracks, removed ? ", removed" : "");

                return Results.Json(new { ok = true, muted = tracks > 0, connected = false, removed });

            }



            // Falls back to the target's own flight only when no flight was named or the named one
            // was not found.
            target ??= flights.FlightOf(token.Id);

            var label = token.Role == "atc" ? "CONTROLLER" : target?.Callsign ?? "PILOT";

            // Unless releasing, the track is muted at LiveKit too.

            var cut = s.Voice!.Mute(self.RoomId, token.Id, req?.Hold, label, target);

            // Runs on a cut (hold absent) and on a hold. Only an explicit release (false) skips
            // the LiveKit mute.
            if (req?.Hold != false) s.LiveKit.MuteAsync(self.RoomId, token.VoiceId);

            s.Log.LogInformation("voice: controller {Me} {Action} {Target} ({Label})",

                self.Id, req?.Hold is true ? "holds" : req?.Hold is false ? "releases" : "cuts", token.Id, label);

            // held is read after Mute, so it reports the state this request left behind.
            return Results.Json(new { ok = true, muted = cut is not null, held = s.Voice.IsHeld(token.Id) });

        });

    }



    /// <summary>

    /// Voice needs company: a private room has it only with its AI enabled.

    /// </summary>

    public static bool VoiceAllowedIn(Room room) => !room.Private || room.Ai.Enabled;

    /// <summary>

    /// Set a room's radio level (0 OFF, 1 LOW, 2 MEDIUM, 3 HIGH). Only an authorised controller

    /// seat (not an observer) may.

    /// </summary>
    public static (int Status, string? Error, Room? Room) SetRoomRf(FlightManager flights, string? sessionId, int? rf)

    {

        var session = flights.GetSession(sessionId);

        var room = flights.FindRoom(session?.RoomId);

        if (session is null || room is null || room.IsDefault)

            return (400, "the tab is in no session", null);



        // Observers are refused even when they hold an authorised atc seat.
        if (session.Role != "atc" || !session.AtcAuthorised || session.Observer)

            return (403, "controller seat required", null);



        // The pattern also rejects null. For example, 4 or -1 gives 400.
        if (rf is not (>= 0 and <= 3))

            return (400, "rf must be 0 (OFF), 1 (LOW), 2 (MEDIUM) or 3 (HIGH)", null);
        flights.SetRoomRf(room.Id, rf.Value);

        return (200, null, room);

    }







    /// <summary>

    /// A controller's power over a room's radio: `true` puts the whole room on one party line,

    /// `false` puts it back on frequencies. Only an authorised controller seat (not an observer)

    /// may.

    /// </summary>

    public static (int Status, string? Error, Room? Room) SetRoomPartyLine(FlightManager flights, string? sessionId, bool? partyLine)

    {

        var session = flights.GetSession(sessionId);

        var room = flights.FindRoom(session?.RoomId);

        if (session is null || room is null || room.IsDefault)

            return (400, "the tab is in no session", null);

        if (session.Role != "atc" || !session.AtcAuthorised || session.Observer)

            return (403, "controller seat required", null);
        if (partyLine is null)
            return (400, "partyLine must be true (party line) or false (by frequency)", null);
        flights.SetRoomPartyLine(room.Id, partyLine.Value);

        return (200, null, room);

    }



    private static void MapRoomRf(WebApplication app)

    {

        app.MapPost("/api/rooms/voice", async (HttpContext ctx, FlightManager flights, DormetorServer s, StateHub hub) =>

        {

            if (VoiceUnavailable(s) is { } unavailable) return unavailable;



            RoomRfRequest? req = null;

            if (ctx.Request.HasJsonContentType())

                try { req = await ctx.Request.ReadFromJsonAsync<RoomRfRequest>(ctx.RequestAborted); }

                catch (Exception ex) when (ex is not OperationCanceledException)

                    { return Results.BadRequest(new { error = "invalid JSON: " + ex.Message }); }



            Room? room = null;

            // Both fields may come in one request, and rf is applied first. If the party-line
            // change then fails, the rf change stays applied and the error is returned.
            if (req?.Rf is not null)

            {

                var (code, error, r) = SetRoomRf(flights, SessionOf(ctx), req.Rf);

                if (r is null) return Results.Json(new { error }, statusCode: code);

                room = r;

            }

            if (req?.PartyLine is not null)

            {

                var (code, error, r) = SetRoomPartyLine(flights, SessionOf(ctx), req.PartyLine);

                if (r is null) return Results.Json(new { error }, statusCode: code);

                room = r;
                s.Log.LogInformation("voice: room {Code} set to {Mode} by {Session}",
                    r.CodeText, r.PartyLine ? "party line" : "by frequency", SessionOf(ctx));
            }

            // A body with neither field, or no JSON body, is rejected.
            if (room is null)

                return Results.BadRequest(new { error = "rf (0-3) or partyLine (true|false) required" });

            return Results.Json(new { ok = true, rf = room.RfLevel,

                partyLine = room.PartyLine, room = hub.RoomViewOf(room, true) });

        });

    }



    // The session id, by header or query, capped at 40 characters.

    private static string? SessionOf(HttpContext ctx)

    {

        // The header wins over the query string. The query is read only when the header is
        // missing.
        var h = ctx.Request.Headers["X-Session"].FirstOrDefault()

                ?? ctx.Request.Query["session"].FirstOrDefault();

        if (string.IsNullOrWhiteSpace(h)) return null;

        h = h.Trim();

        // A 50-character id keeps its first 40 characters.
        return h.Length <= 40 ? h : h[..40];

    }

    public static readonly TimeSpan TokenTtl = TimeSpan.FromHours(1);

    // The 404 a voice action gives when voice is off.
    internal static IResult? VoiceUnavailable(DormetorServer s) =>
        s.Voice is not null ? null : Results.NotFound(new { error = "voice is not available" });

    public sealed record MuteRequest(string? Flight, string? Identity, bool? Hold);

    public sealed record RoomRfRequest(int? Rf, bool? PartyLine = null);
}
