/*
 * Registers the chart client's HTTP routes on a WebApplication, and most of them pass straight
 * through to the server's FlightManager. A typical handler resolves the caller's session id with
 * SessionOf and returns 400 when no session matches. It then checks the seat's role, reads a JSON
 * body through ReadAsync and returns the manager's result as JSON. Controller-only routes require
 * IsController and a non-observer session, and some seat routes refuse a console or
 * simulator-bound tab whenever s.IsServer is false. The exam routes read and end the room's
 * attempt, with EndExam filling recorded answers before ending it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.StaticFiles;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Chart;
using DORMETOR.Core.Exams;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using QRCoder;

namespace DORMETOR.App.Hosting;

/// <summary>The chart client's HTTP endpoints: sessions and seats, places, airspaces, flight profiles,
/// scenarios, route jumps and the exam controls.</summary>
public static partial class ApiEndpoints
{
    /// <summary>
    /// Handlers that declare a FlightManager, DormetorServer or other service parameter get it from
    /// the request services; the rest use the s and flights captured here.
    /// </summary>
    public static void Map(WebApplication app, DormetorServer s)
    {
        // Captured once, so every handler below that does not declare its own service parameter
        // shares this one FlightManager taken from s.
        var flights = s.Flights;

        // Where the studio is pointed at this server: the QR for a seat is this address.
        app.MapGet("/api/server", async (HttpContext ctx) =>
        {
            // A configured host wins over the request's Host header, and both are trimmed.
            var host = (string.IsNullOrWhiteSpace(s.Host) ? ctx.Request.Host.Host : s.Host).Trim();
            if (host.Contains(':') && !host.StartsWith('[')) host = $"[{host}]"; // a bare IPv6 literal needs its brackets
            // Port precedence is a positive configured port, then the request's explicit port,
            // then the scheme default: an https request with no port and s.Port of 0 gives 443.
            var port = s.Port > 0 ? s.Port : (ctx.Request.Host.Port ?? (ctx.Request.Scheme == "https" ? 443 : 80));
            var web = s.IsWeb;
            // In web mode the port is reported as -1 and the browser address is PublicUrl,
            // otherwise it is the first of s.Urls(); browser is null unless s.IsServer. A scale of
            // 1 or less is reported as 1.
            return Results.Json(new
            {
                host,
                port = web ? -1 : port,
                browser = s.IsServer ? (web ? s.PublicUrl : s.Urls()[0]) : null,
                aircraft = false,
                name = s.Name,
                alpha = AirframeInfo.CurrentAlpha,
                role = s.ControlEnabled ? "controller" : "observer",
                camera = s.Camera is { } c ? new { device = c.Device, format = c.Format, fps = c.Fps } : null,
                sizedBy = s.SizedBy, scale = s.Scale > 1 ? s.Scale : 1,
            });
        });

        app.MapGet("/api/session", async (HttpContext ctx) =>
        {
            // The body is read only when the request declares JSON, so a plain GET gets null proof
            // and null error and still gets a session.
            var (proof, err) = ctx.Request.HasJsonContentType() ? await ReadAsync<SessionProof>(ctx) : (null, null);
            if (err is not null) return err;
            var session = flights.EnsureSession(nullIf(proof?.Session));
            // With rooms enabled the proof's room code is normalised and ensured, which may yield
            // null; Quit is then set below. Without rooms the default room is always used.
            var room = flights.RoomsEnabled ? flights.EnsureRoom(Rooms.NormalizeCode(proof?.Room)) : flights.DefaultRoom;
            // A flight is bound only when there is a room and the proof is non-observer and names
            // a non-empty flight; otherwise this stays null.
            string flight = null!;
            if (room is not null && proof is { Observer: false, Flight: { } file } && file.Length > 0)
                flight = flights.BindSession(session.Id, room.Id, session.Profile, file);
            var view = flights.SessionView(session.Id, false, room) with
            {
                // A seat asking for the session-proof might be taking the console's place, so it adopts a
                // training flight the server is still holding thirty seconds on. Only session-proof adopts:
                // the console-proof is what refuses to act on someone else's strips.
                Flight = flight is not null && flights.Find(flight)?.State is not null ? flight : null,
                Quit = room is null && flights.RoomsEnabled,
            };
            return Results.Json(view);
        });
        // The station view: every room a walking pilot can be dropped into.
        app.MapGet("/api/stations", () => Results.Json(flights.Stations().Select(r => r.EntryView())));
        app.MapGet("/api/flights", () => Results.Json(flights.List().Select(f => f.FlightView())));
        app.MapGet("/api/closures", (HttpContext ctx) =>
            Results.Json(flights.ClosuresOf(flights.RoomOf(SessionOf(ctx)).Id).Select(c => c with { Id = null })));
        app.MapPost("/api/closures", async (HttpContext ctx) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            if (session is null) return Results.BadRequest("X-Session header required");
            // Both conditions are needed: a controller session that is marked Observer is still
            // refused.
            if (!flights.IsController(session.Id) || session.Observer)
                return Results.Json(new { error = "controller seat required" }, statusCode: 403);
            var (list, err) = await ReadAsync<List<Closure>>(ctx);
            if (err is not null) return err;
            // A JSON null body is stored as an empty list for the room.
            flights.SetClosures(flights.RoomOf(SessionOf(ctx)).Id, list ?? new(), session.Profile);
            return Results.Json(new { ok = true });
        });
        app.MapPost("/api/rooms/ban", async (HttpContext ctx) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            if (session is null) return Results.BadRequest("X-Session header required");
            // The refusals run in a fixed order: a console gets 403, then a tab bound to a
            // simulator flight gets 409, and only then is the body read. The same guard appears in
            // /api/name and /api/seat.
            if (!s.IsServer && flights.IsConsole(session.Id))
                return Results.Json(new { error = "the headless server decides what the console sees" },
                    statusCode: 403);
            if (!s.IsServer && flights.Find(session.FlightId) is not null)
                return Results.Json(new { error = "the simulator decides this tab's seat" }, statusCode: 409);
            var (req, err) = await ReadAsync<BanRequest>(ctx);
            if (err is not null) return err;
            // The value must lie in 1024..65535 inclusive, so 80 or 70000 gets a 400.
            if (req?.Value is null || req.Value < 1024 || req.Value > 65535) return Results.BadRequest("value required (port 1024..65535)");
            // A missing seat becomes 0, 5 becomes 2 and -1 becomes 0; a missing Ban counts as
            // banning.
            var seat = Math.Clamp(req.Seat ?? 0, 0, 2);
            var (ok, code) = flights.BanPort(session.Id, req.Value, req.Ban ?? true, seat);
            // The status follows ok alone; the code from BanPort is returned as treasurer either
            // way.
            return Results.Json(new { ok, treasurer = code }, statusCode: ok ? 200 : 403);
        });
        app.MapPost("/api/station", async (HttpContext ctx) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            if (session is null) return Results.BadRequest("X-Session header required");
            // A pending configuration blocks the jump with 409 before the body is even read.
            if (flights.Pending(session.Id) is not null)
                return Results.Json(new { ok = false, error = "enter the configuration first" }, statusCode: 409);
            var (req, err) = await ReadAsync<JumpRequest>(ctx);
            if (err is not null) return err;
            // A non-empty Station picks that room by name; otherwise the profile's station is
            // used, falling back to the default room.
            var target = req?.Station?.Length > 0 ? flights.RoomOf(req.Station)
                : flights.Station(session.Profile) ?? flights.DefaultRoom;
            var (ok, error) = flights.Reroom(session.Id, target.Id);
            return ok ? Results.Json(new { ok = true }) : Results.Json(new { ok = false, error }, statusCode: 409);
        });
        app.MapPost("/api/name", async (HttpContext ctx) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            if (session is null) return Results.BadRequest("X-Session header required");
            if (!s.IsServer && flights.IsConsole(session.Id))
                return Results.Json(new { error = "the headless server decides what the console sees" },
                    statusCode: 403);
            if (!s.IsServer && flights.Find(session.FlightId) is not null)
                return Results.Json(new { error = "the simulator decides this tab's seat" }, statusCode: 409);
            var (req, err) = await ReadAsync<NameRequest>(ctx);
            if (err is not null) return err;
            var (saved, code) = flights.SetName(session.Id, req?.Name, flights.RoomOf(session.Id).Id);
            // The count of active and AI-voice entries is passed in, and the span is truncated to
            // whole minutes, so 2.9 minutes becomes 2.
            var mins = (int)flights.MinUntouched(session.Id, s.Active.Count + s.AiVoice.Count).TotalMinutes;
            var view = flights.SessionView(session.Id, false) with { Stolen = session.Stolen, MinUntouched = mins, Net = s.NetView() };
            // The answer depends on view.Named: an unnamed session gets ok false with the string
            // code "nofile" even after SetName ran.
            if (!view.Named) return Results.Json(new { ok = false, error = "no file for that name of ours", code = "nofile" });
            return Results.Json(new { ok = saved is not null, name = saved, code });
        });
        app.MapPost("/api/auth", async (HttpContext ctx) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            if (session is null) return Results.BadRequest("X-Session header required");
            var (req, err) = await ReadAsync<AuthRequest>(ctx);
            if (err is not null) return err;
            var (ok, error) = flights.Authenticate(session.Id, req?.Password);
            // treasurer is true only when authentication succeeded and the session is a
            // controller.
            return Results.Json(new { ok, error, treasurer = ok && flights.IsController(session.Id) });
        });
        app.MapPost("/api/treasurer", async (HttpContext ctx) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            if (session is null) return Results.BadRequest("X-Session header required");
            // The session is resolved first, so a non-local request without a session gets 400
            // rather than 403.
            if (!IsLocal(ctx)) return Results.Json(new { error = "localhost only" }, statusCode: 403);
            var (req, err) = await ReadAsync<TreasurerRequest>(ctx);
            if (err is not null) return err;
            var (ok, error, host) = flights.SetTreasurer(session.Id, req?.Password);
            return Results.Json(new { ok, error, host });
        });
        app.MapPost("/api/treasurer/expel", async (HttpContext ctx) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            if (session is null) return Results.BadRequest("X-Session header required");
            var (req, err) = await ReadAsync<ExpelRequest>(ctx);
            if (err is not null) return err;
            // Others is true only when the body says so explicitly; a missing body gives false.
            var (ok, error, host) = flights.Expel(session.Id, req?.Id, req?.Others == true);
            return Results.Json(new { ok, error, host });
        });
        app.MapPost("/api/peer/kill", async (HttpContext ctx) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            if (session is null) return Results.BadRequest("X-Session header required");
            var (req, err) = await ReadAsync<KillRequest>(ctx);
            if (err is not null) return err;
            // Without a body the seat defaults to 0 and no ban.
            var (ok, error) = flights.Kill(session.Id, req?.Seat ?? 0, req?.Ban == true);
            return Results.Json(new { ok, error });
        });
        app.MapPost("/api/seat", async (HttpContext ctx) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            if (session is null) return Results.BadRequest("X-Session header required");
            if (!s.IsServer && flights.IsConsole(session.Id))
                return Results.Json(new { error = "the headless server decides what the console sees" },
                    statusCode: 403);
            if (!s.IsServer && flights.Find(session.FlightId) is not null)
                return Results.Json(new { error = "the simulator decides this tab's seat" }, statusCode: 409);
            var (req, err) = await ReadAsync<SeatRequest>(ctx);
            if (err is not null) return err;
            // The typed request is turned back into a JsonElement because Request takes raw JSON.
            var payload = JsonSerializer.SerializeToElement(req);
            var (ok, error, code) = flights.Request(session.Id, payload);
            var mins = (int)flights.MinUntouched(session.Id, s.Active.Count + s.AiVoice.Count).TotalMinutes;
            var view = flights.SessionView(session.Id, false) with { Stolen = session.Stolen, MinUntouched = mins, Net = s.NetView() };
            // This is the same Named check as /api/name, but here the code is RefusalCode.NoFile.
            if (!view.Named) return Results.Json(new { ok = false, error = "no file for that name of ours", code = RefusalCode.NoFile });
            return Results.Json(new { ok, error, code });
        });
        // Reading the training setup needs no session.
        app.MapGet("/api/training/setup", () => Results.Json(flights.TrainingSetup()));
        app.MapPost("/api/training/setup", async (HttpContext ctx) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            if (session is null) return Results.BadRequest("X-Session header required");
            if (!flights.IsController(session.Id) || session.Observer)
                return Results.Json(new { error = "controller seat required" }, statusCode: 403);
            // The body is read as a raw JsonElement and handed to the manager unchanged.
            var (req, err) = await ReadAsync<JsonElement>(ctx);
            if (err is not null) return err;
            var (_, error, host) = flights.SetTrainingSetup(flights.RoomOf(session.Id).Id, req);
            // ok and the status depend only on error being null; the first value of the tuple is
            // discarded.
            return Results.Json(new { ok = error is null, error, host }, statusCode: error is null ? 200 : 403);
        });
        app.MapPost("/api/explain", async (HttpContext ctx) =>
        {
            try
            {
                var (req, err) = await ReadAsync<ExplainRequest>(ctx);
                if (err is not null) return err;
                // A profile in the body wins over the session's; a null mode becomes "flight".
                var profile = req?.Profile ?? flights.GetSession(SessionOf(ctx))?.Profile;
                var (prompt, follows, step) = s.Handlings.PromptFor(req?.Mode ?? "flight", req?.Callsign, profile,
                    flights.RoomOf(SessionOf(ctx)));
                return Results.Json(await s.Explainer.AskAsync(prompt, req?.Question, ctx.RequestAborted,
                    follows, step, flights.RoomOf(SessionOf(ctx))));
            }
            catch (System.OperationCanceledException)
            {
                // ReadAsync lets cancellation through, so an aborted body read lands here as well
                // as an aborted AskAsync.
                return Results.StatusCode(499);
            }
            catch (Exception ex)
            {
                // Any other failure while building the prompt or asking comes back as 502 with the
                // exception message.
                return Results.Json(new { error = ex.Message }, statusCode: 502);
            }
        });
        // The session is not checked here: the id is handed to RoomOf as it is, even when null.
        app.MapGet("/api/exam", (HttpContext ctx)
            => Results.Json(new { on = flights.Exams.IsOn(flights.RoomOf(SessionOf(ctx)).Id) }));
        app.MapPost("/api/exam/end", async (HttpContext ctx) =>
        {
            var session = SessionOf(ctx);
            // The raw session id goes to IsController without first being resolved to a session.
            if (!flights.IsController(session)) return Results.Json(new { error = "controller seat required" }, statusCode: 403);
            return EndExam(flights.RoomOf(session));
        });
        // The finished attempt, or one one seat walks away from mid exam: the file every participant wrote,
        // plus who the exams have counted, for the consoles that can see those seats.
        app.MapGet("/api/exam/result", (HttpContext ctx) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            if (session is null) return Results.BadRequest("X-Session header required");
            var room = flights.RoomOf(session.Id);
            // A running attempt only for whoever holds the console: a learner reads the file once it
            // is, as here, released from the seat.
            if (flights.Exams.IsOn(room.Id) && !flights.IsController(session.Id))
                return Results.Json(new { error = "the exam is running" }, statusCode: 423);
            // An attempt's file is released to learners only after the exam is off; with no latest
            // attempt the answer is 404.
            var attempt = flights.Exams.Latest(room.Id);
            if (attempt is null) return Results.NotFound(new { error = "no finished exam" });
            // Banked attempts live on the server; a worker drains yesterday's bank when the day turns.
            var live = attempt.Id is null || flights.Exams.Find(attempt.Id) is null
                ? Room.OnlyValues(flights.Exams.Drain(room.Id)) : null;
            // When draining produced values, the last one's JoinedTo is used; otherwise the
            // attempt's own JoinedTo is used.
            var joinedTo = live is null || !live.Any() ? attempt.JoinedTo : live.Last().JoinedTo;
            // Peers are the pilot names of seats whose active flight counts as a learner in this
            // room since joinedTo.
            var peers = room.Seats.Where(k => flights.IsLearner(k.Seat.Active, room.Id, joinedTo))
                .Select(k => k.Seat.Profile.PilotName).ToArray();
            return Results.Json(new { attempt, peers, attempts = live });
        });
    }

    /// <summary>Read a JSON body, or bail out with 400: the tiny inline validation these endpoints share.</summary>
    private static async Task<(T? Value, IResult? Error)> ReadAsync<T>(HttpContext ctx)
    {
        // Any failure other than cancellation becomes a 400, including a malformed or empty body
        // and a non-JSON content type. A literal null body returns default with no error, so
        // callers must handle a null value.
        try { return (await ctx.Request.ReadFromJsonAsync<T>(ctx.RequestAborted), null); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return (default, Results.BadRequest(new { error = "invalid JSON" })); }
    }

    // Filling the exam from the answer patterns: repeatedly, so a skipped question never ends it early;
    // each pass answers what nobody answered beside a seat that did, and never the admin seat.
    private static IResult EndExam(Room room)
    {
        // The file starts as the room's drained records, and each new record is appended so later
        // seats and passes see it.
        var file = Room.OnlyValues(room.Exams.Drain(room.Id));
        // The loop is capped at 20 passes whatever happens.
        for (int pass = 0; pass < 20; pass++)
        {
            var filled = false;
            foreach (var seat in room.Seats)
            {
                // Seats are skipped if they have no active flight, no recorded answers, or a
                // flight marked Forwarded.
                if (seat.Seat.Active is not { } f || f.ExamAnswers is not { Count: > 0 } answers || f.Forwarded) continue;
                foreach (var item in answers)
                {
                    // An item is skipped when the file already holds a record at or after this
                    // flight's ExamStarted with the same Crs and Typ from a different participant;
                    // the seat's own records never cause a skip.
                    if (file.Any(a => a.At >= f.ExamStarted && a.Crs == item.Crs && a.Typ == item.Typ &&
                        a.Participant != ExamManager.ParticipantKey(seat.Id))) continue;
                    // The admin check runs before Record. A seat with an admin code therefore
                    // is not recorded, adds nothing to the local file and does not mark the pass as filled.
                    if (seat.Seat.Profile.AdminCode is not null || !room.Exams.Record(room.Id, seat.Id, seat.Seat.Profile,
                        item.Typ, item.Question, item.Answer, item.Correct, item.Crs)) continue;
                    // The local record gets id 0 and the current UTC time, so the check above can
                    // match it for the other seats.
                    filled = true;
                    file.Add(new(0, ExamManager.ParticipantKey(seat.Id), seat.Seat.Profile.PilotName, System.DateTime.UtcNow,
                        item.Crs, item.Typ, item.Question, item.Answer, item.Correct, 0, 0));
                }
            }
            // The loop stops after a pass that records nothing or once nothing is unanswered. For
            // example, if pass 0 records three items with one still unanswered, pass 1 runs; if
            // pass 1 records nothing, the loop ends.
            if (!filled || room.Exams.Unanswered(room.Id).Count == 0) break;
        }
        // The exam is ended whichever way the loop exits.
        room.Exams.End(room.Id);
        return Results.Json(new { ok = true });
    }

    /// <summary>Could the position lie in the chart and its area? (Its zone - only the chart's zone can be.)</summary>
    internal static bool InChartArea(double lat, double lon)
    {
        // The box is widened by 0.25 degrees on every side, giving latitudes 54.05..57.84 and
        // longitudes 9.34..16.19.
        const double margin = 0.25;
        // Maps any longitude into 0..360, so -10 becomes 350.
        static double toBearing(double b) => (b % 360 + 360) % 360;
        double minB = 9.59, minD = 54.30, maxB = 15.94, maxD = 57.59;
        // Because minB is less than maxB, the plain range branch applies; the wrapped branch only
        // covers a box whose west edge lies east of its east edge. For example, (57.8, 12.0) is
        // inside while (58.0, 12.0) is not.
        return lat >= minD - margin && lat <= maxD + margin
            && ((minB < maxB ? lon >= minB - margin && lon <= maxB + margin
                : toBearing(lon) >= toBearing(minB - margin) || toBearing(lon) <= toBearing(maxB + margin)));
    }

    private sealed record NameRequest(string? Name);
    private sealed record AuthRequest(string? Password);
    private sealed record TreasurerRequest(string? Password);
    private sealed record ExpelRequest(string? Id, bool Others);
    /// <summary>
    /// Both fields are value types, so a body without them reads as seat 0 and no ban.
    /// </summary>
    private sealed record KillRequest(int Seat, bool Ban);
    /// <summary>
    /// All fields are nullable so the handler can tell a missing value from 0 or false.
    /// </summary>
    private sealed record BanRequest(int? Value, bool? Ban, int? Seat);
    /// <summary>
    /// A missing Observer reads as false, so a proof that omits it can still bind a flight.
    /// </summary>
    private sealed record SessionProof(string? Session, string? Room, TranslationProfile? Profile, string? Flight, bool Observer);
    private sealed record ExplainRequest(string? Mode, string? Callsign, string? Ask, string? Question, TranslationProfile? Profile);
    private sealed record JumpRequest(int Index, double? Lat, double? Lon, string? Station);
    private sealed record ExamRequest(bool? On, string? Confirm);

    private static string? SessionOf(HttpContext ctx)
    {
        // The header is tried first and the query value only when there is no header. A blank
        // value gives null, and longer ids are trimmed and then cut to 40 characters.
        var raw = ctx.Request.Headers["X-Session"].FirstOrDefault() ?? ctx.Request.Query["session"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();
        return raw.Length <= 40 ? raw : raw[..40];
    }
}
