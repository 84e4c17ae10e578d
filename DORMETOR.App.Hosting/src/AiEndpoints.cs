using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Flights;

namespace DORMETOR.App.Hosting;

/// <summary>
/// The AI controller's HTTP endpoints: the pilot's utterance, the trainer's
/// corrections and commands, unit, coverage and ground-mode settings, debriefs,
/// the AI log, voice diagnostics, ATIS and spoken transmissions.
/// </summary>
public static partial class AiEndpoints
{
    public static void Map(WebApplication app)
    {
        // A pilot's radio call to an AI unit: audio in, the AI's answer out.
        app.MapPost("/api/ai/utterance", async (HttpContext ctx, FlightManager flights, DormetorServer s,
            string? flight, double? freq, double? t0, double? ms) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            var f = flight is null ? null : flights.Find(flight);
            var room = flights.FindRoom(session?.RoomId);
            var ai = flights.AiOf(room);
            // The error answer reports whether the AI can hear, false when there is no AI, so the
            // client can offer the fallback.
            var (status, err) = UtteranceGate(session, room, f, ai, freq ?? 0, flights.ExamMode);
            if (err is not null) return Results.Json(new { error = err, ears = ai?.Ears == true }, statusCode: status);

            // Admitted only within the server's utterance limits; released when done.
            var hold = s.UtteranceLimits.Admit(session!.Id, room!.Id);
            if (hold is { } busy) return Results.Json(new { error = busy.Why, ears = ai?.Ears == true }, statusCode: busy.Code);
            try
            {
                // The null-forgiving operators hold because the gate passed. It rejects a null
                // session, flight, room or AI, and a missing freq became 0, which it rejects as
                // 400.
                return await UtteranceResponseAsync(ctx, flights, s, session, room, f!, ai!, freq!.Value, ms);
            }
            finally
            {
                // This runs in a finally so that a thrown exception or a client abort still frees
                // the slot. Without it, a failed utterance would count against the limits for
                // good.
                s.UtteranceLimits.Release(session.Id);
            }
        });

        // The trainer's correction: a typed line, or recorded speech that is
        // transcribed when a transcriber is available.
        app.MapPost("/api/ai/correction", async (HttpContext ctx, FlightManager flights, DormetorServer s,
            string? flight, string? unit) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            var room = flights.FindRoom(session?.RoomId);
            var ai = flights.AiOf(room);
            var (status, err) = CorrectionGate(session, room, ai);
            if (err is not null) return Results.Json(new { error = err }, statusCode: status);
            var f = flight is null ? null : flights.Find(flight);
            // A flight of another room is dropped silently, and the correction is recorded without
            // a flight. The trainer endpoint instead answers 404 for it.
            if (f is not null && FlightManager.RoomIdOf(f) != room!.Id) f = null;

            Correction c;
            var isJson = ctx.Request.HasJsonContentType();
            if (isJson)
            {
                CorrectionText? body = null;
                // A client abort is rethrown, not reported as invalid JSON. The same rule holds in
                // every body read below.
                try { body = await ctx.Request.ReadFromJsonAsync<CorrectionText>(ctx.RequestAborted); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { return Results.BadRequest(new { error = "invalid JSON: " + ex.Message }); }
                var text = body?.Text?.Trim();
                if (string.IsNullOrEmpty(text)) return Results.BadRequest(new { error = "text required" });
                // The limit applies to the trimmed text.
                if (text.Length > 2000)
                    return Results.BadRequest(new { error = "text longer than 2000 characters" });
                c = s.Corrections.Add(ai!.NewCorrection("typed", session!.VoiceId, f, unit, s.Corrections, text: text));
            }
            else
            {
                var (audio, readError) = await ReadAudioAsync(ctx);
                if (readError is not null) return readError;
                var contentType = ctx.Request.ContentType ?? "audio/webm";
                // The spoken correction is stored with its audio before transcription. It is
                // therefore kept even when no transcriber is available or transcription yields
                // nothing.
                c = s.Corrections.Add(ai!.NewCorrection("spoken", session!.VoiceId, f, unit, s.Corrections),
                    audio, contentType);
                if (s.Transcriber.Available)
                {
                    // A bias window: the callsign and type of every flight in this
                    // session, so the transcription resolves the right one.
                    var keyterms = f is not null ? ai.KeytermsFor(f) : Keyterms.Build(
                        flights.FlightsIn(room!.Id).Select(o => o.Callsign),
                        flights.FlightsIn(room.Id).Select(o => o.AircraftType),
                        ai.Units().Select(u => u.Name), []);
                    Transcript? t;
                    // The transcription runs inside the CostLedger scope opened for this room and
                    // callsign. The scope is disposed as soon as the transcript returns.
                    using (CostLedger.For(room.Code, f?.Callsign, room.Label))
                        t = await s.Transcriber.TranscribeAsync(audio!, contentType, keyterms, ctx.RequestAborted);
                    // A null transcript leaves Text empty. The correction is then logged below as
                    // "(no transcript)".
                    if (t is not null)
                    {
                        c.Text = t.Text;
                        c.Confidence = t.Confidence;
                        c.Engine = t.Engine;
                        // Text, confidence and engine are set after Add, so the stored record
                        // needs this Update to carry them.
                        s.Corrections.Update(c);
                    }
                }
                // Only a spoken correction that now has text takes this path. It writes the AI log
                // and returns here, with no server log line. A typed correction, or a spoken one
                // without a transcript, falls through to the shared log and answer below.
                if (!string.IsNullOrWhiteSpace(c.Text))
                {
                    // The trainer's spoken vocabulary, tried first: a "say" command
                    // on a known flight is acted on; anything else, or a failed
                    // command, is kept as a note.
                    var (trainerKind, trainerText) = AiController.SpokenTrainerKind(c.Text);
                    // A "say" command is acted on only when the request named a flight of this
                    // room. Otherwise spokenOutcome stays null.
                    var spokenOutcome = trainerKind == "say" && f is not null
                        ? ai.Trainer(trainerKind, f, unit, trainerText, session!.VoiceId,
                            s.Corrections, into: c)
                        : null;
                    // The note keeps the full transcript, not the command text that
                    // SpokenTrainerKind extracted. The note is written when no "say" was tried or
                    // when the "say" returned an error.
                    if (spokenOutcome is null || spokenOutcome.Error is not null)
                        ai.Trainer("note", f, unit, c.Text, session!.VoiceId,
                            s.Corrections, into: c);
                    ai.Log.Write(room.Code, "correction", f?.Id, f?.Callsign, c.Unit, c.State,
                        text: c.Text, note: c.Kind + " correction " + c.Id + " by the trainer");
                    return Results.Json(new { ok = true, id = c.Id, kind = c.Kind, acted = c.Acted, text = c.Text, confidence = c.Confidence, unit = c.Unit, callsign = c.Callsign, state = c.State, spoken = spokenOutcome?.Spoken, error = spokenOutcome?.Error });
                }
            }

            ai.Log.Write(room.Code, "correction", f?.Id, f?.Callsign, c.Unit, c.State,
                text: c.Text, note: c.Kind + " correction " + c.Id + " by the trainer");
            s.Log.LogInformation("ATC correction {Id} ({Kind}) in room {Code} by {Session}: {Text}",
                c.Id, c.Kind, room.CodeText, session!.VoiceId, c.Text ?? "(no transcript)");
            return Results.Json(new { ok = true, id = c.Id, kind = c.Kind, text = c.Text, confidence = c.Confidence, unit = c.Unit, callsign = c.Callsign, state = c.State });
        });

        // The trainer: one POST carrying a command for a flight and unit; the
        // body is optional.
        app.MapPost("/api/ai/trainer", async (HttpContext ctx, FlightManager flights, DormetorServer s) =>
        {
            TrainerRequest? body = null;
            if (ctx.Request.HasJsonContentType())
            {
                try { body = await ctx.Request.ReadFromJsonAsync<TrainerRequest>(ctx.RequestAborted); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { return Results.BadRequest(new { error = "invalid JSON: " + ex.Message }); }
            }
            // When the request is not JSON, body stays null, and Trainer answers 400 once its gate
            // has passed.
            var outcome = Trainer(flights, s.Corrections, SessionOf(ctx), body);
            if (outcome.Error is not null) return Results.Json(new { error = outcome.Error }, statusCode: outcome.Status);
            var c = outcome.Correction!;
            s.Log.LogInformation("Trainer {Kind} {Id} in room {Code} on {Callsign}: {Text}",
                c.Kind, c.Id, c.Room, c.Callsign ?? "-", outcome.Spoken ?? c.Text ?? "");
            return Results.Json(new { ok = true, id = c.Id, kind = c.Kind, acted = c.Acted, spoken = outcome.Spoken,
                unit = outcome.Unit, unitName = outcome.UnitName, callsign = c.Callsign, state = c.State,
                dropped = outcome.Dropped });
        });

        // Human ATC seats: toggle one of the room's voice units between AI and
        // human.
        app.MapPost("/api/rooms/ai/units", async (HttpContext ctx, FlightManager flights, DormetorServer s) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            var room = flights.FindRoom(session?.RoomId);
            var gate = MaySwitchUnit(session, room);
            if (gate.Error is not null) return Results.Json(new { error = gate.Error }, statusCode: gate.Status);
            UnitHumanRequest? body = null;
            if (ctx.Request.HasJsonContentType())
            {
                try { body = await ctx.Request.ReadFromJsonAsync<UnitHumanRequest>(ctx.RequestAborted); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { return Results.BadRequest(new { error = "invalid JSON: " + ex.Message }); }
            }
            var key = body?.Key;
            // The key must contain '|'. Human is nullable so that an absent value is refused, not
            // read as false.
            if (key is not { Length: > 0 } || !key.Contains('|') || body?.Human is null)
                return Results.BadRequest(new { error = "key (a unit key such as TWR|LSZB) and human (true|false) required" });
            // A false return means the room has no unit with this key.
            if (!flights.SetUnitHuman(room!.Id, key, body.Human.Value))
                return Results.BadRequest(new { error = "unknown unit key" });
            s.Log.LogInformation("AI unit {Unit} in room {Code}: {Who} by {Session}",
                key, room.CodeText, body!.Human.Value ? "human" : "AI", session!.Id);
            return Results.Json(new { ok = true, humans = room.Ai.UnitsHuman.ToList(), units = flights.AiOf(room)?.Units() });
        });

        // The degradation setting: off, realistic or harsh.
        app.MapPost("/api/rooms/ai/coverage", async (HttpContext ctx, FlightManager flights, DormetorServer s) =>
        {
            CoverageRequest? body = null;
            if (ctx.Request.HasJsonContentType())
            {
                try { body = await ctx.Request.ReadFromJsonAsync<CoverageRequest>(ctx.RequestAborted); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { return Results.BadRequest(new { error = "invalid JSON: " + ex.Message }); }
            }
            // SetCoverage looks the session up again and applies its own gate, so the endpoint
            // reads the room only after that gate has passed.
            var (status, err) = SetCoverage(flights, SessionOf(ctx), body?.Coverage);
            if (err is not null) return Results.Json(new { error = err }, statusCode: status);
            var room = flights.RoomOf(SessionOf(ctx));
            s.Log.LogInformation("AI coverage in room {Code}: {Mode} by {Session}",
                room.CodeText, room.Ai.Coverage, SessionOf(ctx));
            return Results.Json(new { ok = true, coverage = room.Ai.Coverage });
        });

        // The ground-movement run mode: auto or tap.
        app.MapPost("/api/rooms/groundmode", async (HttpContext ctx, FlightManager flights, DormetorServer s) =>
        {
            GroundModeRequest? body = null;
            if (ctx.Request.HasJsonContentType())
            {
                try { body = await ctx.Request.ReadFromJsonAsync<GroundModeRequest>(ctx.RequestAborted); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { return Results.BadRequest(new { error = "invalid JSON: " + ex.Message }); }
            }
            var (status, err) = SetGroundMode(flights, SessionOf(ctx), body?.Mode);
            if (err is not null) return Results.Json(new { error = err }, statusCode: status);
            var room = flights.RoomOf(SessionOf(ctx));
            // The default room is logged as LOCAL because it has no code of its own.
            s.Log.LogInformation("ground mode in room {Code}: {Mode} by {Session}",
                room.IsDefault ? "LOCAL" : room.CodeText, room.Ai.GroundMode, SessionOf(ctx));
            return Results.Json(new { ok = true, groundmode = room.Ai.GroundMode });
        });

        // The debriefs: one flight's, for its own pilot or a controller of the
        // room (DebriefFor); and the list of the room's debriefs, for
        // controllers only (DebriefsOfRoom).
        app.MapGet("/api/flights/{id}/debrief", (string id, HttpContext ctx, FlightManager flights) =>
        {
            // View is null exactly when there is an error, and the status is used either way.
            var (status, err, view) = DebriefFor(flights, SessionOf(ctx), id);
            return view is not null
                ? Results.Json(view, statusCode: status)
                : Results.Json(new { error = err }, statusCode: status);
        });
        app.MapGet("/api/debriefs", (HttpContext ctx, FlightManager flights) =>
        {
            var (status, err, debriefs) = DebriefsOfRoom(flights, SessionOf(ctx));
            return debriefs is not null
                ? Results.Json(debriefs.Select(d => new
                {
                    d.FlightId, d.Callsign, d.Type, d.Departure, d.Destination,
                    d.StartedUtc, d.EndedUtc, d.Ended, d.Score, d.Critical, d.Major, d.Minor, d.Graded
                }), statusCode: status)
                : Results.Json(new { error = err }, statusCode: status);
        });

        // The persisted debrief archive.
        DebriefEndpoints.Map(app);

        // The AI log and its budget: for controllers, or any session of a
        // private room with the AI on.
        app.MapGet("/api/ai/log", (HttpContext ctx, FlightManager flights) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            var room = flights.FindRoom(session?.RoomId);
            if (session is null || room is null)
                return Results.Json(new { error = "the tab is in no session" }, statusCode: 403);
            // Controllers may read the log. So may any session of a private room with the AI on,
            // whatever its role.
            if (!flights.MaySeeController(session.Id)
                && !(room.Private && room.Ai.Enabled)) // a pilot's own EFB reads its room's exchange
                return Results.Json(new { error = "controller seat required" }, statusCode: 403);
            var ai = flights.AiOf(room);
            return Results.Json(new
            {
                enabled = ai is not null,
                voice = ai?.Voice == true,
                budget = ai is null ? null : new
                {
                    callsThisHour = ai.Budget.CallsThisHour,
                    ttsSecThisHour = ai.Budget.TtsSecThisHour,
                    callsTotal = ai.Budget.CallsTotal,
                    ttsSecTotal = ai.Budget.TtsSecTotal,
                    over = ai.OverBudget
                },
                recent = ai?.Log.Recent ?? Array.Empty<AiLogEntry>()
            });
        });

        // The voice diagnostics: the sidecar's health, and the voice usage and
        // ATIS state of the rooms the reader may see (VoiceDiagnosticsRooms).
        // The sidecar's address and full health are for the admin only.
        app.MapGet("/api/ai/voice", async (DormetorServer s, FlightManager flights, HttpContext ctx) =>
        {
            var admin = AdminEndpoints.IsAdmin(ctx);
            var visible = VoiceDiagnosticsRooms(flights, SessionOf(ctx), admin);
            // A reader who may see no room gets an empty answer without a health probe of the
            // sidecar.
            if (!admin && visible.Count == 0)
                return Results.Json(new { enabled = s.Sidecar.Enabled, rooms = Array.Empty<object>(), atis = Array.Empty<object>() });
            // With the sidecar off, health is null, and so are ok and segments in the answer.
            var health = s.Sidecar.Enabled ? await s.Sidecar.HealthAsync(ctx.RequestAborted) : null;
            var now = DateTime.UtcNow;
            // The ATIS states are filtered to the rooms this reader may see.
            var ids = visible.Select(r => r.Id).ToHashSet();
            return Results.Json(new
            {
                enabled = s.Sidecar.Enabled,
                url = admin ? s.Sidecar.BaseUrl : null,
                ok = health?.Ok,
                health = admin ? health : null,
                commercialDefault = VoiceCasting.CommercialDefault,
                segments = health is null ? null : new
                {
                    files = health.SegmentFiles,
                    hits = health.SegmentHits,
                    misses = health.SegmentMisses,
                    hitRate = health.SegmentHitRate
                },
                rooms = visible.Select(r => new
                {
                    id = r.Id,
                    code = r.CodeText,
                    engine = r.Ai.VoiceEngine,
                    assembly = r.Ai.VoiceAssembly,
                    usdPerDay = r.Ai.Budget.UsdPerDay,
                    usage = r.VoiceUsage.View(now)
                }).ToList(),
                atis = s.AiVoice.States.Where(st => ids.Contains(st.RoomId)).Select(st => new
                {
                    room = st.RoomId,
                    icao = st.Icao,
                    letter = st.Letter,
                    version = st.Version,
                    playing = st.Playing,
                    lastTunedUtc = st.LastTunedUtc
                }).ToList()
            });
        });

        // A written transmission, spoken by one of the session's AI units
        // through the voice sidecar.
        app.MapPost("/api/ai/say", async (HttpContext ctx, FlightManager flights, DormetorServer s) =>
        {
            // The sidecar is checked before any session, so without it every caller gets 503.
            if (!s.Sidecar.Enabled)
                return Results.Json(new { error = "no voice sidecar on this server (DORMETOR_VOICE_URL is empty)" }, statusCode: 503);
            var session = flights.GetSession(SessionOf(ctx));
            var room = flights.FindRoom(session?.RoomId);
            var gate = MaySay(session, room);
            if (gate.Error is not null) return Results.Json(new { error = gate.Error }, statusCode: gate.Status);
            // MaySay lets an observer or a controller through whatever the AI setting is, so this
            // check covers them.
            if (!room!.Ai.Enabled)
                return Results.Json(new { error = "the AI controller is not enabled in this session" }, statusCode: 409);
            SayRequest? body = null;
            if (ctx.Request.HasJsonContentType())
            {
                try { body = await ctx.Request.ReadFromJsonAsync<SayRequest>(ctx.RequestAborted); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { return Results.BadRequest(new { error = "invalid JSON: " + ex.Message }); }
            }
            var unit = body?.Unit?.Trim();
            var text = body?.Text?.Trim();
            if (string.IsNullOrEmpty(unit) || !unit.Contains('|'))
                return Results.BadRequest(new { error = "unit required: a unit key such as TWR|LSZB, GND|LSZB, FIS|LSAZ or ATIS|LSZB" });
            if (string.IsNullOrEmpty(text))
                return Results.BadRequest(new { error = "text required: the written transmission (the server formats it for the voice)" });
            if (text.Length > MaxTextLength)
                return Results.BadRequest(new { error = $"text longer than {MaxTextLength} characters" });
            // The unit must be one of the room's voice units or of its AI.
            var ai = flights.AiOf(room);
            // The allowed keys are the room's voice units plus the AI's units. With no AI, only
            // the room's voice units count.
            var (roomKeys, aiKeys) = (s.AiVoice.UnitsOf(room).Select(u => u.Key),
                                      ai?.Units().Select(u => u.Key) ?? Array.Empty<string>());
            // The match ignores case and surrounding spaces, and the unit is upper-cased for the
            // voice and for the answer.
            if (!SayableUnit(roomKeys.Concat(aiKeys), unit))
                return Results.BadRequest(new { error = unit.ToUpperInvariant() + " is no unit of this session's AI" });
            var speed = Spoken.ParseSpeed(body?.Speed);
            var (result, said, cast) = await s.AiVoice.SayAsync(room, unit.ToUpperInvariant(), text, speed,
                ctx.RequestAborted);
            // The formatted text is returned even on failure, so the caller sees what would have
            // been spoken.
            if (result is null)
                return Results.Json(new { error = "the voice sidecar did not accept the transmission (is it running?)", text = said }, statusCode: 502);
            // The spoken duration counts against the AI's budget only when the room has an AI.
            ai?.CountTts(result.DurationMs);
            s.Log.LogInformation("AI say {Unit} in room {Code} by {Session} ({Speed}, {Voice}): {Text}",
                unit, room.CodeText, session!.Id, Spoken.SpeedName(speed), cast.VoiceId, said);
            return Results.Json(new { ok = true, unit = unit.ToUpperInvariant(),
                callsign = VoiceCoordinator.AiUnitIdentity(unit.ToUpperInvariant()),
                text = said, speed = Spoken.SpeedName(speed),
                persona = new { voiceId = cast.VoiceId, pitch = cast.Pitch, speed = cast.Speed,
                                style = cast.Style, region = cast.Region, sex = cast.Sex },
                clipId = result.Id, durationMs = result.DurationMs, cached = result.Cached });
        });

        // The standing ATIS of an aerodrome served in the session.
        app.MapGet("/api/ai/atis/{icao}", (string icao, HttpContext ctx, FlightManager flights, DormetorServer s) =>
        {
            var session = flights.GetSession(SessionOf(ctx));
            // With rooms disabled, the default room serves every tab, and no session is needed.
            var room = flights.RoomsEnabled ? flights.FindRoom(session?.RoomId) : flights.DefaultRoom;
            if (room is null)
                return Results.Json(new { error = "the tab is in no session" }, statusCode: 403);
            if (!room.Ai.Enabled)
                return Results.Json(new { error = "the AI controller is not enabled in this session" }, statusCode: 409);
            if (!s.AiVoice.HasAtis(room, icao))
                return Results.NotFound(new { error = "no ATIS is published at " + icao.ToUpperInvariant()
                    + ", or the aerodrome is not served in this session" });
            // HasAtis can be true while no bulletin can be built. That case is a separate 404
            // naming the missing runway.
            var bulletin = s.AiVoice.Bulletin(room, icao);
            if (bulletin is null)
                return Results.NotFound(new { error = "no runway known for " + icao.ToUpperInvariant() + ": no bulletin" });
            var state = s.AiVoice.StateOf(room.Id, icao);
            return Results.Json(new
            {
                icao = bulletin.Icao,
                letter = bulletin.Letter,
                text = bulletin.Text,
                spoken = Spoken.Text(bulletin.Text),
                version = bulletin.Version,
                departure = bulletin.Departure,
                arrival = bulletin.Arrival,
                playing = state?.Playing ?? false,
                callsign = VoiceCoordinator.AiAtisIdentity(icao)
            });
        });
    }

    // ---- the endpoints' field rules and pure decisions ---------------------

    /// <summary>The longest text the say endpoint accepts.</summary>
    public const int MaxTextLength = 600;

    /// <summary>Who may have the AI speak a written line: <c>null</c> may;
    /// otherwise the answer carries its status. An observer, an authorised
    /// controller, or a pilot in a private room with the AI on.</summary>
    public static (int Status, string? Error) MaySay(Session? session, Room? room)
    {
        // The default room is refused as if there were no session.
        if (session is null || room is null || room.IsDefault)
            return (403, "the tab is in no session");
        if (session.Observer) return (200, null);
        if (session.Role == "atc" && session.AtcAuthorised) return (200, null);
        // A pilot may speak only in a private room with the AI on.
        if (room.Private && room.Ai.Enabled && session.Role == "pilot") return (200, null); // your own radio
        return (403, "controller seat required");
    }

    /// <summary>Which rooms a diagnostics reader may see: the admin every room
    /// with the AI on; a controller only their own room, if its AI is on;
    /// anyone else none.</summary>
    public static IReadOnlyList<Room> VoiceDiagnosticsRooms(FlightManager flights, string? sessionId,
        bool admin)
    {
        // The admin sees every room with the AI on, across all sessions.
        if (admin) return flights.Rooms.Where(r => r.Ai.Enabled).ToList();
        // A non-controller gets no room, even when its session is in one.
        var room = flights.MaySeeController(sessionId) ? flights.FindRoom(flights.GetSession(sessionId)?.RoomId) : null;
        return room is { Ai.Enabled: true } ? [room] : [];
    }

    /// <summary>Whether <paramref name="unit"/> is one of the given unit keys,
    /// case-insensitively.</summary>
    public static bool SayableUnit(IEnumerable<string> roomKeys, string? unit) =>
        !string.IsNullOrWhiteSpace(unit) && roomKeys.Any(k => string.Equals(k, unit.Trim(),
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Who may change the coverage setting, and to what: the session holding its
    /// room's controller seat (<see cref="MaySwitchUnit"/>); off, realistic or
    /// harsh, nothing else.
    /// </summary>
    public static (int Status, string? Error) SetCoverage(FlightManager flights, string? sessionId, string? coverage)
    {
        var session = flights.GetSession(sessionId);
        var room = flights.FindRoom(session?.RoomId);
        // Coverage and unit switching share one gate, so the same seat may change both.
        var gate = MaySwitchUnit(session, room); // coverage and units are one setup
        if (gate.Error is not null) return gate;
        // SetRoomCoverage refuses any other value, null included, with this 400.
        if (!flights.SetRoomCoverage(room!.Id, coverage))
            return (400, "coverage must be off, realistic or harsh");
        return (200, null);
    }

    /// <summary>Who may set the ground-movement mode, and to what: an
    /// authorised controller; auto or tap.</summary>
    public static (int Status, string? Error) SetGroundMode(FlightManager flights, string? sessionId, string? mode)
    {
        var session = flights.GetSession(sessionId);
        if (session is null)
            return (400, "X-Session header required");
        // An observer is refused even if it also holds an authorised controller role.
        if (session.Role != "atc" || !session.AtcAuthorised || session.Observer)
            return (403, "controller seat required");
        // Ground mode has no default-room check, so it can be set in the default room too. The log
        // line names that room LOCAL.
        var room = flights.RoomOf(session.Id);
        if (!flights.SetRoomGroundMode(room.Id, mode))
            return (400, "mode must be auto or tap");
        return (200, null);
    }

    /// <summary>Gates and reads one flight's debrief: the flight's own pilot,
    /// or a controller of the room the debrief belongs to.</summary>
    public static (int Status, string? Error, DebriefView? View) DebriefFor(
        FlightManager flights, string? sessionId, string flightId)
    {
        var session = flights.GetSession(sessionId);
        if (session is null)
            return (403, "the tab is in no session", null);

        // The archive holds the debrief also after the flight has left.
        var debrief = flights.Debriefs.Find(flightId);

        // Not the flight's own pilot: a controller of the debrief's room only.
        if (!session.HasFlown(flightId))
        {
            if (!flights.MaySeeController(session.Id))
                return (403, "not your flight", null);
            // With rooms disabled, every controller belongs to the default room.
            var room = flights.RoomsEnabled ? flights.FindRoom(session.RoomId) : flights.DefaultRoom;
            if (room is null)
                return (403, "the tab is in no session", null);
            // A missing debrief passes this check and ends in 404. A session that is neither the
            // pilot nor a controller gets 403 before that, whether or not the debrief exists.
            if (debrief is not null && debrief.RoomId != room.Id)
                return (403, "not a flight of your session", null);
        }

        if (debrief is not null) return (200, null, flights.Debriefs.ViewOf(flightId));
        return (404, "no debrief for this flight", null);
    }

    /// <summary>The whole room's debriefs. Controller seats only: a pilot reads
    /// his own flight's debrief through the per-flight read.</summary>
    public static (int Status, string? Error, IReadOnlyList<DebriefView>? Debriefs) DebriefsOfRoom(
        FlightManager flights, string? sessionId)
    {
        var session = flights.GetSession(sessionId);
        // A missing session is 400 here but 403 in DebriefFor.
        if (session is null)
            return (400, "X-Session header required", null);
        if (!flights.MaySeeController(session.Id))
            return (403, "controller seat required", null);
        var room = flights.RoomsEnabled ? flights.FindRoom(session.RoomId) : flights.DefaultRoom;
        if (room is null)
            return (403, "the tab is in no session", null);
        return (200, null, flights.Debriefs.InRoom(room.Id));
    }

    /// <summary>
    /// Gates an utterance, in order: session, flight, its own pilot, exam mode,
    /// the room's AI, the frequency, the unit on it, and the ears.
    /// </summary>
    /// <remarks>In exam mode the examiner answers, not the AI.</remarks>
    public static (int Status, string? Error) UtteranceGate(
        Session? session, Room? room, Flight? flight, AiController? ai, double freq, bool examMode)
    {
        if (session is null)
            return (400, "X-Session header required");
        if (flight is null)
            return (404, "unknown flight");
        // A session with no flight fails here too, because the null comparison is not true. Flight
        // ids match case-insensitively.
        if (session.FlightId?.Equals(flight.Id, StringComparison.OrdinalIgnoreCase) != true)
            return (403, "not your flight");
        // Exam mode is checked before the AI, so in exam mode every utterance gets 409, whether or
        // not the room has an AI.
        if (examMode)
            return (409, "exam mode: the examiner answers");
        if (room is null || !room.Ai.Enabled || ai is null)
            return (409, "no AI controller in this session");
        // A missing freq arrives as 0 and is refused here.
        if (freq <= 0)
            return (400, "freq (MHz) required");
        var agent = ai.AgentOnFrequency(flight, freq);
        if (agent is null)
            return (409, $"no AI unit on {freq:F3} in this session");
        if (agent.Blind)
            return (409, agent.Name + " is a blind frequency: nobody answers");
        if (ai.IsHuman(agent.Key))
            return (409, agent.Name + " is answered by a human controller");
        // The ears are checked last and answered with 503, because the fault lies with the server,
        // not with the request.
        if (!ai.Ears)
            return (503, ai.EarsOff ? "ears off: use CALL MADE" : "no speech recognition on this server");
        return (200, null);
    }

    /// <summary>
    /// Gates the trainer's correction: a controller seat in a training room
    /// with the AI on.
    /// </summary>
    public static (int Status, string? Error) CorrectionGate(Session? session, Room? room, AiController? ai)
    {
        if (session is null)
            return (400, "X-Session header required");
        if (room is null || room.IsDefault)
            return (400, "the tab is in no session");
        if (session.Role != "atc" || !session.AtcAuthorised || session.Observer)
            return (403, "controller seat required");
        // These two refusals are 409, unlike TrainerGate's 403 for the same conditions.
        if (!room.Ai.Enabled || ai is null)
            return (409, "the AI controller is not enabled in this session");
        if (!room.Ai.Training)
            return (409, "not an AI training session");
        return (200, null);
    }

    /// <summary>
    /// Gates the trainer, in order: session, room, controller seat, AI, training.
    /// Same checks as <see cref="CorrectionGate"/>, but answered with 403.
    /// </summary>
    public static (int Status, string? Error) TrainerGate(Session? session, Room? room, AiController? ai)
    {
        if (session is null)
            return (400, "X-Session header required");
        if (room is null || room.IsDefault)
            return (400, "the tab is in no session");
        if (session.Role != "atc" || !session.AtcAuthorised || session.Observer)
            return (403, "controller seat required");
        // The same checks as CorrectionGate, except that a missing AI or a non-training room gets
        // 403 here, not 409.
        if (!room.Ai.Enabled || ai is null)
            return (403, "the AI controller is not enabled in this session");
        if (!room.Ai.Training)
            return (403, "not an AI training session");
        return (200, null);
    }

    /// <summary>
    /// Executes one trainer request against the session's room: the HTTP-free
    /// core of the trainer endpoint.
    /// </summary>
    public static TrainerOutcome Trainer(FlightManager flights, CorrectionStore store,
        string? sessionId, TrainerRequest? req)
    {
        var session = flights.GetSession(sessionId);
        var room = flights.FindRoom(session?.RoomId);
        var ai = flights.AiOf(room);
        var (status, err) = TrainerGate(session, room, ai);
        if (err is not null) return new TrainerOutcome(status, err, null);
        // Exam mode is checked only after the gate, so an unauthorised caller still gets the
        // gate's answer first.
        if (flights.ExamMode) return new TrainerOutcome(409, "exam mode: the examiner answers", null);
        // A missing body is reported only after the gate, so an unauthorised caller never learns
        // which fields the body expects.
        if (req is null) return new TrainerOutcome(400, "body {flight, unit?, kind, text?} required", null);
        var f = string.IsNullOrWhiteSpace(req.Flight) ? null : flights.Find(req.Flight.Trim());
        // A flight of another room is cleared here, so the next check reports it as an unknown
        // flight, not as a forbidden one.
        if (f is not null && FlightManager.RoomIdOf(f) != room!.Id) f = null;
        if (f is null && !string.IsNullOrWhiteSpace(req.Flight))
            return new TrainerOutcome(404, "unknown flight", null);
        // A missing kind is passed as the empty string and a blank unit as null. The text is
        // passed untrimmed.
        return ai!.Trainer(req.Kind ?? "", f, string.IsNullOrWhiteSpace(req.Unit) ? null : req.Unit,
            req.Text, session!.VoiceId, store);
    }

    /// <summary>
    /// Normalises a request's media type to one of the accepted audio types;
    /// any other type is treated as audio/webm.
    /// </summary>
    public static string UtteranceContentType(string? contentType)
    {
        // The parameters are dropped and the case is lowered: "Audio/WebM; codecs=opus" becomes
        // "audio/webm". A null type becomes "" and falls back to audio/webm.
        var type = (contentType ?? "").Split(';')[0].Trim().ToLowerInvariant();
        return type is "audio/webm" or "audio/mpeg" or "audio/ogg" or "audio/mp4"
            or "audio/m4a" or "audio/aac" or "audio/wav" or "audio/x-wav"
            ? type : "audio/webm";
    }

    /// <summary>Reads one clip's raw audio body, bounded, shared by the two paths
    /// that keep the audio (the spoken correction, and the utterance).</summary>
    private static async Task<(byte[]? Audio, IResult? Error)> ReadAudioAsync(HttpContext ctx)
    {
        // 1024 * 1024 = 1,048,576 bytes, one MiB per clip.
        const int maxAudioBytes = 1024 * 1024;
        // ContentLength is null for a chunked body, and the comparison is then false. Only the
        // loop's own check bounds such a body.
        if (ctx.Request.ContentLength > maxAudioBytes)
            return (null, Results.Json(new { error = $"audio larger than {maxAudioBytes} bytes" }, statusCode: 413));
        using var ms = new MemoryStream();
        var buf = new byte[64 * 1024];
        int n;
        while ((n = await ctx.Request.Body.ReadAsync(buf, ctx.RequestAborted)) > 0)
        {
            ms.Write(buf, 0, n);
            // The size is checked after each chunk is written, so the buffer can pass the limit by
            // at most one 64 KiB read before the request is refused.
            if (ms.Length > maxAudioBytes)
                return (null, Results.Json(new { error = $"audio larger than {maxAudioBytes} bytes" }, statusCode: 413));
        }
        // A body that ends with no bytes gets a 400, not an empty clip.
        return ms.Length == 0 ? (null, Results.BadRequest(new { error = "empty audio" })) : (ms.ToArray(), null);
    }

    /// <summary>
    /// Who may switch one of the room's voice units between AI and human: the
    /// session holding its room's controller seat, in a room with the AI on. The
    /// unit key itself is validated at the endpoint.
    /// </summary>
    public static (int Status, string? Error) MaySwitchUnit(Session? session, Room? room)
    {
        if (session is null || room is null || room.IsDefault)
            return (400, "the tab is in no session");
        if (session.Role != "atc" || !session.AtcAuthorised || session.Observer)
            return (403, "controller seat required");
        if (!room.Ai.Enabled)
            return (409, "the AI controller is not enabled in this session");
        return (200, null);
    }

    /// <summary>The template an utterance was answered with: the decision's,
    /// else what was heard, else "-".</summary>
    internal static string UtteranceTemplate(UtteranceResult r) =>
        r.Decision?.Template ?? r.Heard.Template ?? "-";

    /// <summary>The request's session id: the X-Session header, else the
    /// session query value; trimmed and capped at 40 characters.</summary>
    private static string? SessionOf(HttpContext ctx)
    {
        // The header takes precedence over the session query value.
        var id = ctx.Request.Headers["X-Session"].FirstOrDefault() ?? ctx.Request.Query["session"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(id)) return null;
        id = id.Trim();
        // The id is trimmed before it is capped, so a 50-character id keeps its first 40
        // characters.
        return id.Length <= 40 ? id : id.Substring(0, 40);
    }

    /// <summary>
    /// Speed defaults to null, which is passed on to Spoken.ParseSpeed unchanged.
    /// </summary>
    public sealed record SayRequest(string? Unit, string? Text, string? Speed = null);

    /// <summary>
    /// Human is nullable so the endpoint can tell a missing value from false.
    /// </summary>
    public sealed record UnitHumanRequest(string? Key, bool? Human);

    public sealed record CoverageRequest(string? Coverage);

    public sealed record GroundModeRequest(string? Mode);

    public sealed record CorrectionText(string? Text);

    public sealed record TrainerRequest(string? Flight, string? Unit, string? Kind, string? Text);
}
