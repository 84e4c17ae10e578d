/*
 * Registers the HTTP endpoints: an aircraft register lookup, per-flight operating commands,
 * per-room unit and clock settings, exam control, and chunked audio upload for exams. Hand-written
 * handlers check permission before reading the body, so a caller without the seat gets 403 without
 * the JSON being parsed. Checks then run in a fixed order: body through ReadAsync, field and range
 * validation, then a call into FlightManager, ExamManager or AudioStore. A false result from those
 * managers becomes a 404 or 400, and InvalidOperationException becomes an error response carrying
 * its message. Command-based routes hand the wrapper a lambda returning a success flag and an
 * error text.
 */
using DORMETOR.Core.Exams;
using DORMETOR.Core.Flights;

namespace DORMETOR.App.Hosting;

/// <summary>
/// The REST surface. The operating commands are a controller's job, so a command on
/// a flight acts only for the seated controller; the exam and room controls likewise
/// need the controller seat.
/// </summary>
public static partial class ApiEndpoints
{
    /// <summary>
    /// Called once at startup with the built application; every route and its endpoint name is
    /// registered here, and nothing is served until the app runs.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Aircraft registration lookup in the register.
        app.MapGet("/api/oman/registrations/{registration}", async (string registration, AircraftRegistry registry, HttpContext ctx) =>
        {
            // The request's abort token is passed, so the lookup is cancelled if the client
            // disconnects.
            var found = await registry.LookupAsync(registration, ctx.RequestAborted);
            // A miss still answers 200 with found = false, echoing the registration as typed. A
            // hit returns the register's own spelling of the registration instead.
            return found is null
                ? Results.Json(new
                    { registration, found = false, reason = "not in the register" })
                : Results.Json(new
                {
                    registration = found.Registration,
                    type = found.IcaoType,
                    model = found.Model,
                    manufacturer = found.Manufacturer,
                    found = true
                });
        }).WithName("LookupAircraftRegistration");

        // --- Operating ---

        app.MapPost("/api/flights/{id}/taxi", Command<TaxiRequest>((flights, id, req) =>
            (flights.Taxi(id, req?.HoldingPoint, req?.Via, req?.HoldShort, out var error), error)))
            .WithName("Taxi");

        // EmptyRequest only fills the type parameter; the lambda ignores the body and acts on the
        // id alone.
        app.MapPost("/api/flights/{id}/lineup", Command<EmptyRequest>((flights, id, _) =>
            (flights.LineUp(id, out var error), error)))
            .WithName("LinedUp");

        app.MapPost("/api/flights/{id}/takeoff", Command<EmptyRequest>((flights, id, _) =>
            (flights.TakeOff(id, out var error), error)))
            .WithName("TakeOff");

        app.MapPost("/api/flights/{id}/vacate", Command<VacateRequest>((flights, id, req) =>
            {
                // A missing body, a null taxiway and a whitespace-only taxiway are all rejected
                // here, before FlightManager is called.
                if (string.IsNullOrWhiteSpace(req?.Taxiway))
                    return (false, "taxiway required");
                // The name is trimmed first, so " A3 " reaches Vacate as "A3".
                return (flights.Vacate(id, req.Taxiway.Trim(), out var error), error);
            }))
            .WithName("Vacate");

        app.MapPost("/api/flights/{id}/goaround", Command<EmptyRequest>((flights, id, _) =>
            (flights.GoAround(id, out var error, false), error)))
            .WithName("GoAround");

        app.MapPost("/api/flights/{id}/taxi-to", Command<ParkingRequest>((flights, id, req) =>
            {
                // Same guard as vacate: an absent or blank parking stand fails before the flight
                // is touched, and a valid one is trimmed.
                if (string.IsNullOrWhiteSpace(req?.Parking))
                    return (false, "parking required");
                return (flights.TaxiToParking(id, req.Parking.Trim(), out var error), error);
            }))
            .WithName("TaxiToParking");

        // Clearance reads its own body, so checks run in this order: an unknown flight gets 404
        // even for a caller without the seat, then a missing control right gets 403, then the body
        // is parsed.
        app.MapPost("/api/flights/{id}/clearance", async (string id, HttpContext ctx, FlightManager flights) =>
            {
                var flight = flights.Find(id);
                if (flight is null)
                    return Results.NotFound(new { error = "unknown flight" });
                if (!flights.MayControl(SessionOf(ctx), flight))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                var (req, bad) = await ReadAsync<ClearanceRequest>(ctx);
                if (bad != null)
                    return bad;
                if (req is null || string.IsNullOrWhiteSpace(req.Unit))
                    return Results.BadRequest(new { error = "unit (Type|Unit) and kind required" });
                // Altitude is optional and only range-checked when present. The bounds are
                // inclusive, so 500 and 20000 pass while 499 fails.
                if (req.AltFt is { } alt && (alt < 500 || alt > 20000))
                    return Results.BadRequest(new { error = "altitude 500..20000 ft" });
                // A missing kind becomes "ACK". A false result from Clearance is answered with a
                // bare 404 that has no error body.
                return flights.Clearance(id, req.Unit, req.Kind ?? "ACK", req.Via, req.AltFt, req.Report, req.Text, null)
                    ? Results.Json(new { ok = true })
                    : Results.NotFound();
            })
            .WithName("Clearance");

        app.MapPost("/api/flights/{id}/ack", async (string id, HttpContext ctx, FlightManager flights) =>
            {
                var flight = flights.Find(id);
                if (flight is null)
                    return Results.NotFound(new { error = "unknown flight" });
                if (!flights.MayControl(SessionOf(ctx), flight))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                var (req, bad) = await ReadAsync<AckRequest>(ctx);
                if (bad != null)
                    return bad;
                // Only the name is required despite the message; a missing designator is passed on
                // as an empty string.
                if (req is null || string.IsNullOrWhiteSpace(req.Name))
                    return Results.BadRequest(new { error = "designator and name required" });
                return flights.Acknowledge(id, req.Designator ?? "", req.Name)
                    ? Results.Json(new { ok = true })
                    : Results.NotFound();
            })
            .WithName("Acknowledge");

        // Squawk assignment: 4 octal digits.
        app.MapPost("/api/flights/{id}/assign-squawk", async (string id, HttpContext ctx, FlightManager flights) =>
            {
                var flight = flights.Find(id);
                if (flight is null)
                    return Results.NotFound(new { error = "unknown flight" });
                if (!flights.MayControl(SessionOf(ctx), flight))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                var (req, bad) = await ReadAsync<AssignSquawkRequest>(ctx);
                if (bad != null)
                    return bad;
                // The code is passed through unchecked, even when null. Any false result from
                // AssignSquawk is reported with the format message, whatever the cause.
                return flights.AssignSquawk(id, req?.Code)
                    ? Results.Json(new { ok = true })
                    : Results.BadRequest(new { error = "squawk: 4 digits 0-7" });
            })
            .WithName("AssignSquawk");

        // --- Room ---

        app.MapPut("/api/units/{unit}/active", async (string unit, HttpContext ctx, FlightManager flights) =>
            {
                // Unit activity is a room setting, so only the seat is checked, not control of any
                // flight.
                if (!flights.IsController(SessionOf(ctx)))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                var (req, bad) = await ReadAsync<ActiveRequest>(ctx);
                if (bad != null)
                    return bad;
                // The change is scoped to the caller's own room, and the reply lists that room's
                // inactive units.
                var room = flights.RoomOf(SessionOf(ctx)).Id;
                // The route value is unescaped again, so "%2F" in the segment reaches
                // SetUnitActive as "/". A missing body or missing flag means active = true.
                flights.SetUnitActive(Uri.UnescapeDataString(unit), req?.Active ?? true, room);
                return Results.Json(new { ok = true, inactive = flights.InactiveUnitsOf(room) });
            })
            .WithName("SetUnitActive");

        // --- Exams ---

        app.MapPost("/api/atc/code", async (HttpContext ctx, FlightManager flights, ExamManager exams, DormetorServer server) =>
            {
                // With the exam kit disabled the route answers 404, as if it were absent.
                if (!server.ExamKit.Enabled)
                    return Results.NotFound(new { error = "exam kit not installed" });
                var session = SessionOf(ctx);
                if (session == null)
                    return Results.BadRequest(new { error = "X-Session required" });
                var address = server.AddressOf(ctx);
                // The limiter is consulted before the body is read. A non-null result is its
                // ready-made refusal and is returned as is.
                var limited = server.Limits.Attempt("code", address, session);
                if (limited != null)
                    return limited;
                var (req, bad) = await ReadAsync<AtcCodeRequest>(ctx);
                if (bad != null)
                    return bad;
                var exam = exams.Current;
                // With no exam running there is no code to check: the reply reports exam = false
                // and whether this session may take the controller seat.
                if (exam is null)
                    return Results.Json(new { ok = true, exam = false, atc = flights.MayTakeAtc(session) });
                // Only digits are kept before comparing, so "12-34 56" becomes "123456". A null
                // code becomes an empty string, and the comparison is exact and ordinal.
                if (new string((req?.Code ?? "").Where(char.IsDigit).ToArray()) != exam.ControllerCode)
                {
                    // Only a mismatch is reported back to the limiter as a failure.
                    server.Limits.Failed("code", address, session);
                    return Results.BadRequest(new { error = "wrong controller id" });
                }
                // A matching code authorises this session for the controller seat.
                flights.AuthoriseAtc(session);
                return Results.Json(new { ok = true, exam = true, atc = true });
            })
            .WithName("AtcCode");

        app.MapGet("/api/exams/current", (HttpContext ctx, FlightManager flights, ExamManager exams) =>
            {
                var session = SessionOf(ctx);
                if (!flights.IsController(session))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                // Status is built from the same session, so the reply can reflect this caller's
                // view.
                return ExamStatus(flights, exams, session);
            })
            .WithName("GetCurrentExam");

        app.MapPost("/api/exams/end", async (HttpContext ctx, FlightManager flights, ExamManager exams) =>
            {
                if (!flights.IsController(SessionOf(ctx)))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                var (req, bad) = await ReadAsync<ConfirmRequest>(ctx);
                if (bad != null)
                    return bad;
                // The confirm text is checked by ExamManager.IsConfirmed before End is called. End
                // then receives the same text.
                if (!ExamManager.IsConfirmed(req?.Confirm))
                    return Results.BadRequest(new { error = "type confirm to end the exam" });
                try
                {
                    return ExamResult(exams, exams.End(req!.Confirm));
                }
                catch (InvalidOperationException e)
                {
                    // State errors from End, such as having no exam to end, surface as 400 with
                    // the manager's message.
                    return Results.BadRequest(new { error = e.Message });
                }
            })
            .WithName("EndExam");

        app.MapPost("/api/exams/resume", (HttpContext ctx, FlightManager flights, ExamManager exams) =>
            {
                if (!flights.IsController(SessionOf(ctx)))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                try
                {
                    // A resume either reopens a stored open exam or resumes the current one.
                    // ResumeOpen is chosen only when an open exam exists and none is current;
                    // otherwise Resume is called, and its exception becomes a 400.
                    return ExamResult(exams, exams.OpenExam != null && exams.Current == null ? exams.ResumeOpen() : exams.Resume());
                }
                catch (InvalidOperationException e)
                {
                    return Results.BadRequest(new { error = e.Message });
                }
            })
            .WithName("ResumeExam");

        app.MapPost("/api/exams/pause", (HttpContext ctx, FlightManager flights, ExamManager exams) =>
            {
                if (!flights.IsController(SessionOf(ctx)))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                try
                {
                    // Pause failures raised as InvalidOperationException become a 400 with the
                    // manager's message.
                    return ExamResult(exams, exams.Pause());
                }
                catch (InvalidOperationException e)
                {
                    return Results.BadRequest(new { error = e.Message });
                }
            })
            .WithName("PauseExam");

        app.MapPost("/api/exams/close", (HttpContext ctx, FlightManager flights, ExamManager exams) =>
            {
                if (!flights.IsController(SessionOf(ctx)))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                try
                {
                    // CloseOpen acts on the exam reported as "open" in the listing, not on the
                    // current one.
                    return ExamResult(exams, exams.CloseOpen());
                }
                catch (InvalidOperationException e)
                {
                    return Results.BadRequest(new { error = e.Message });
                }
            })
            .WithName("CloseOpenExam");

        app.MapGet("/api/exams", (HttpContext ctx, FlightManager flights, ExamManager exams) =>
            {
                if (!flights.IsController(SessionOf(ctx)))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                // Current and open are given as ids only, beside the full list and the exams
                // folder.
                return Results.Json(new
                {
                    folder = exams.Folder,
                    current = exams.Current?.Id,
                    open = exams.OpenExam?.Id,
                    exams = exams.List()
                });
            })
            .WithName("ListExams");

        app.MapGet("/api/exams/{id}", (HttpContext ctx, FlightManager flights, ExamManager exams, StateHub hub, string id) =>
            {
                if (!flights.IsController(SessionOf(ctx)))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                var exam = exams.Get(id);
                if (exam is null)
                    return Results.NotFound(new { error = "no such exam" });
                return Results.Json(new
                {
                    exam,
                    folder = exams.ExamFolder(exam.Id),
                    elapsedSec = exam.EndUtc is { } end
                        ? Math.Round((end - exam.StartUtc).TotalSeconds)
                        : Math.Round(exams.ElapsedSec(exam)),
                    code = exam.CodeText,
                    pauses = exams.PausesOf(exam),
                    paused = exams.Current?.Id == exam.Id && exam.Paused,
                    activeSec = Math.Round(exams.ActiveSec(exam)),
                    counts = ExamRecorder.CountsIn(exams.ExamFolder(exam.Id)),
                    segments = exams.SegmentsOf(exam),
                    participants = hub.ParticipantViews(exam),
                    running = exams.Current?.Id == exam.Id
                });
            })
            .WithName("GetExam");

        app.MapPost("/api/exams/{id}/audio/segment", (HttpContext ctx, FlightManager flights, ExamManager exams, AudioStore audio, string id) =>
            {
                // AudioParticipant resolves the caller's participant for this exam. It also
                // reports whether the exam is still live, or returns a ready refusal.
                var denied = AudioParticipant(flights, exams, audio, ctx, id, out var participant, out var live);
                if (denied != null)
                    return denied;
                // An ended exam gets no new segment; AudioStore is not called.
                if (!live)
                    return Results.NotFound(new { error = "the exam ended: no new segment" });
                try
                {
                    return Results.Json(new { ok = true, participant, segment = audio.NextSegment(participant) });
                }
                catch (InvalidOperationException e)
                {
                    return Results.NotFound(new { error = e.Message });
                }
            })
            .WithName("NextAudioSegment");

        app.MapPost("/api/exams/{id}/audio", async (HttpContext ctx, FlightManager flights, ExamManager exams, AudioStore audio,
                                                     string id, int? segment, int? seq, double? t0, string? ext) =>
            {
                var denied = AudioParticipant(flights, exams, audio, ctx, id, out var participant, out _);
                if (denied != null)
                    return denied;
                // "is not >= 1" also catches null. Segment 0 or a missing segment fails, while seq
                // 0 is allowed.
                if (segment is not >= 1 || seq is not >= 0)
                    return Results.BadRequest(new { error = "segment (1..) and seq (0..) required" });
                // 2097152 is 2 × 1024 × 1024, a 2 MiB cap per chunk.
                const long maxChunk = 2097152;
                // The declared length is checked first without reading anything. A null
                // Content-Length makes the comparison false, so the streamed check below still
                // applies.
                if (ctx.Request.ContentLength > maxChunk)
                    return Results.Json(new { error = $"chunk larger than {maxChunk} bytes" }, statusCode: 413);
                byte[] chunk;
                using (var ms = new MemoryStream())
                {
                    var buf = new byte[65536];
                    int n;
                    // The body is copied 64 KiB at a time and cut off as soon as the total exceeds
                    // the cap. Exactly 2097152 bytes is still accepted.
                    while ((n = await ctx.Request.Body.ReadAsync(buf, ctx.RequestAborted)) > 0)
                    {
                        ms.Write(buf, 0, n);
                        if (ms.Length > maxChunk)
                            return Results.Json(new { error = $"chunk larger than {maxChunk} bytes" }, statusCode: 413);
                    }
                    chunk = ms.ToArray();
                }
                if (chunk.Length == 0)
                    return Results.BadRequest(new { error = "empty chunk" });
                try
                {
                    // An ext query value takes precedence over the request Content-Type.
                    var appended = audio.Append(participant, segment.Value, seq.Value,
                        string.IsNullOrWhiteSpace(ext) ? ctx.Request.ContentType : ext, t0, chunk, id);
                    return Results.Json(new
                    {
                        ok = true,
                        participant,
                        segment = appended.Segment,
                        seq = appended.Seq,
                        bytes = appended.Bytes,
                        chunks = appended.Chunks
                    });
                }
                catch (ExamPausedException)
                {
                    // A pause is caught first, so it gets 409 rather than the generic 404 below.
                    return Results.Json(new { error = "exam paused" }, statusCode: 409);
                }
                catch (InvalidOperationException e)
                {
                    return Results.NotFound(new { error = e.Message });
                }
                catch (IOException e)
                {
                    // Storage failures while writing the chunk become 500 with the I/O message
                    // prefixed.
                    return Results.Json(new { error = "recordings folder: " + e.Message }, statusCode: 500);
                }
            })
            .WithName("AppendAudioChunk");

        app.MapPost("/api/exams/{id}/audio/stop", (HttpContext ctx, FlightManager flights, ExamManager exams, AudioStore audio, string id) =>
            {
                var denied = AudioParticipant(flights, exams, audio, ctx, id, out var participant, out var live);
                if (denied != null)
                    return denied;
                // The store is marked stopped only while the exam is live; after the end the reply
                // just says "ended" and leaves it alone.
                if (live)
                    audio.SetStopped(participant);
                return Results.Json(new { ok = true, participant, state = live ? audio.StateOf(participant) : "ended" });
            })
            .WithName("StopAudio");

        app.MapDelete("/api/exams/{id}", async (HttpContext ctx, FlightManager flights, ExamManager exams, string id) =>
            {
                if (!flights.IsController(SessionOf(ctx)))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                var (req, bad) = await ReadAsync<ConfirmRequest>(ctx);
                if (bad != null)
                    return bad;
                if (!ExamManager.IsConfirmed(req?.Confirm))
                    return Results.BadRequest(new { error = "type confirm to delete the exam" });
                try
                {
                    // Delete returns false for an unknown id, which becomes 404. State errors
                    // become 400.
                    return exams.Delete(id, req!.Confirm)
                        ? Results.Json(new { ok = true, id })
                        : Results.NotFound(new { error = "no such exam" });
                }
                catch (InvalidOperationException e)
                {
                    return Results.BadRequest(new { error = e.Message });
                }
            })
            .WithName("DeleteExam");

        // --- Room time ---

        app.MapPut("/api/room/time-factor", async (HttpContext ctx, FlightManager flights) =>
            {
                if (!flights.IsController(SessionOf(ctx)))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                var (req, bad) = await ReadAsync<TimeFactorRequest>(ctx);
                if (bad != null)
                    return bad;
                // A null factor passes validation and is handed on as null. Bounds are inclusive,
                // so 0.5 and 20 pass and 0.4 fails.
                if (req?.Factor is { } factor && (factor < 0.5 || factor > 20))
                    return Results.BadRequest(new { error = "factor 0.5..20 or null" });
                var room = flights.RoomOf(SessionOf(ctx)).Id;
                flights.SetGlobalTimeFactor(req?.Factor, room);
                // The reply reads back the room's override after the change rather than echoing
                // the request.
                return Results.Json(new { ok = true, factor = flights.TimeFactorOverrideOf(room) });
            })
            .WithName("SetTimeFactor");

        app.MapPut("/api/room/pause", async (HttpContext ctx, FlightManager flights) =>
            {
                if (!flights.IsController(SessionOf(ctx)))
                    return Results.Json(new { error = "controller seat required" }, statusCode: 403);
                var (req, bad) = await ReadAsync<RoomPauseRequest>(ctx);
                // A body error is returned as is. Otherwise RoomPause receives the parsed request,
                // which may be null when no body was sent.
                return bad ?? RoomPause(flights, SessionOf(ctx), req);
            })
            .WithName("RoomPause");
    }
}
