using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Exams;
using DORMETOR.Core.Flights;
using Microsoft.Net.Http.Headers;

namespace DORMETOR.App.Hosting;

/// <summary>The JSON API the browser panels talk to: flight commands,
/// frequency lists, the room pause, exam and audio seats.</summary>
public static partial class ApiEndpoints
{
    /// <summary>POST /api/flights/{id}/{name}: an optional JSON body handed
    /// to the handler.  404 for an unknown flight, 403 when the caller may
    /// not command it, 400 with the handler's refusal.</summary>
    private static void MapPilotCommand<T>(WebApplication app, string name, Func<FlightManager, string, T, string?> handler) where T : class
    {
        app.MapPost("/api/flights/{id}/" + name, async (string id, HttpContext ctx, FlightManager flights) =>
        {
            if (flights.Find(id) is null) return Results.NotFound(new { error = "unknown flight" });
            if (!flights.MayCommand(SessionOf(ctx), id))
                return Results.Json(new { error = "not your flight" }, statusCode: 403);
            T? req = null;
            // A body is read only when it has a length or a JSON content type. A chunked body sent
            // with another content type is ignored, and the handler then gets null.
            if (ctx.Request.ContentLength > 0 || ctx.Request.HasJsonContentType())
            {
                var (value, reject) = await ReadAsync<T>(ctx);
                if (reject is not null) return reject;
                req = value!;
            }
            // req can still be null here, either because no body was read or because the body was
            // the JSON literal null. Handlers must accept null.
            var error = handler(flights, id, req!);
            return error is null ? Results.Json(new { ok = true }) : Results.BadRequest(new { error });
        });
    }

    /// <summary>POST /api/flights/{id}/{name} for ground movements
    /// (taxi-to, taxi, park, ...).  Open to the flight's pilot and to a
    /// controller of that flight (403 otherwise).  The seat's ground
    /// refusal (FlightManager.PilotGroundRefusal) and a failing handler
    /// answer 400.  The response carries the flight's ground state
    /// afterwards so the panel can swap its buttons at once.</summary>
    private static void MapGroundCommand<T>(WebApplication app, string name, Func<FlightManager, string, T, (bool ok, string error)> handler) where T : class
        => app.MapPost("/api/flights/{id}/" + name, Command<T>((flights, id, req) => handler(flights, id, req!)));

    /// <summary>POST /api/room/pause {paused}: the room's timer hold
    /// (FlightManager.SetRoomPaused; refused without the controller seat).
    /// Returns the room's current pause state so the panel can repaint
    /// its pin on its own response.</summary>
    public static IResult RoomPause(FlightManager flights, string? session, RoomPauseRequest? req)
    {
        if (!flights.IsController(session))
            return Results.Json(new { error = "controller seat required" }, statusCode: 403);
        // This rejects both a missing body and a body whose Paused is null.
        if (req?.Paused is not { } paused) return Results.BadRequest(new { error = "paused true or false required" });
        var room = flights.RoomOf(session);
        // ok always answers true. The result of SetRoomPaused is reported separately as Restarted.
        var ok = flights.SetRoomPaused(room.Id, paused);
        return Results.Json(new
        {
            ok = true,
            room.Paused,
            Since = room.PausedSinceUtc?.ToString("O"),
            Restarted = ok,
        });
    }

    /// <summary>Caps a value at 40 characters.</summary>
    private static string Trim(string s) => s.Length <= 40 ? s : s[..40];

    /// <summary>Frequencies of the aerodromes nearest a position, within
    /// `radiusNm`, nearest first: up to `want` distinct frequencies
    /// (deduplicated by value), each aerodrome's own ordered by type, then
    /// its alternates.  Each row also tells whether an AI voice serves
    /// that frequency.</summary>
    public static List<KeypadRow> KeypadRows(AerodromeIndex idx, double lat, double lon,
        int want, double radiusNm, IReadOnlySet<string> aiFreqs)
    {
        var rows = new List<KeypadRow>();
        var seen = new HashSet<string>();
        // The loop breaks only after a whole aerodrome has been added, so rows can exceed want.
        // For example, with want 8, 6 rows, and a next aerodrome adding 5, the list holds 11 rows
        // and Take keeps the first 8.
        foreach (var (a, d, _) in idx.Nearest(lat, lon, radiusNm, 60))
        {
            if (a.Frequencies is not null)
                foreach (var (type, freq) in a.Frequencies
                    .OrderBy(kv => FrequencyOrder(kv.Key)))
                {
                    if (type.Equals("source", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!ProcedureStore.FrequencyPattern.IsMatch(freq)) continue;
                    // seen is shared by typed and alternate frequencies and matches by exact
                    // string. The nearest aerodrome, and its first type, keep the label for a
                    // frequency.
                    if (!seen.Add(freq)) continue;
                    // The distance is rounded to one decimal, so 12.345 becomes 12.3.
                    rows.Add(new(freq,
                        $"{a.Icao} {type.Replace('_', ' ')}", a.Icao, type, Math.Round(d, 1),
                        aiFreqs.Contains(freq)));
                }
            foreach (var (kind, freqs) in idx.Alternates(a.Icao))
                foreach (var freq in freqs)
                {
                    if (!ProcedureStore.FrequencyPattern.IsMatch(freq)) continue;
                    if (!seen.Add(freq)) continue;
                    rows.Add(new(freq,
                        $"{a.Icao} {kind}", a.Icao, kind, Math.Round(d, 1),
                        aiFreqs.Contains(freq)));
                }
            if (rows.Count >= want) break;
        }
        return rows.Take(want).ToList();
    }

    /// <summary>KeypadRows resolved for one flight in one room: each row's
    /// flag is re-evaluated, then the frequencies of the airspaces the
    /// flight is inside, heading into or stacked above/below are appended
    /// (when not already listed), labelled with their unit name.</summary>
    public static List<KeypadRow> KeypadRowsResolved(List<KeypadRow> rows,
        Flight flight, Room room, FlightManager flights, AiVoice voice)
    {
        // A frequency is served when it resolves, for this flight, to a unit the room's AI voice
        // speaks for; the invariant culture parses "118.5" the same on any server locale.
        bool Served(string freq) =>
            double.TryParse(freq, NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz)
            && flights.ResolveOnFrequency(flight, mhz) is { } unit && voice.IdentityOf(room, unit) != null;

        // Rows are copied with `with`, so the caller's list and its Ai flags stay unchanged.
        var rows2 = rows.Select(r => r with
        {
            Ai = Served(r.F)
        }).ToList();
        var sit = flight.Situation;
        if (sit is not null)
        {
            // Inside comes before ahead, which comes before vertical. When airspaces share a
            // frequency, the first one keeps its unit label.
            foreach (var h in sit.Inside.Concat(sit.Ahead).Concat(sit.Vertical))
            {
                var freq = h.Frequency;
                if (freq is null || !ProcedureStore.FrequencyPattern.IsMatch(freq)) continue;
                // This also checks airspace rows added earlier in this loop, so each frequency
                // appears once.
                if (rows2.Any(r => r.F == freq)) continue;
                var name = FlightManager.UnitLabel(h);
                // Airspace rows have no ICAO code, the kind "ASP" and a distance of 0.
                rows2.Add(new KeypadRow(freq, name, "", "ASP", 0, Served(freq)));
            }
        }
        return rows2;
    }

    /// <summary>Order of one aerodrome's frequency types: TWR, AFIS, INFO,
    /// AD, APP, GND, DEL, ATIS, then the rest.</summary>
    private static int FrequencyOrder(string type) => type.ToUpperInvariant() switch
    {
        "TWR" => 0, "AFIS" => 1, "INFO" => 2, "AD" => 3, "APP" => 4, "GND" => 5,
        "DEL" => 6, "ATIS" => 7, _ => 9,
    };

    /// <summary>The caller's session: X-Session, else ?session=.</summary>
    private static string? SessionOf(HttpContext ctx)
    {
        // The header wins over the query string when both are present.
        var s = ctx.Request.Headers["X-Session"].FirstOrDefault()
            ?? ctx.Request.Query["session"].FirstOrDefault();
        // A blank session counts as none. Otherwise the value is trimmed and then capped at 40
        // characters.
        return string.IsNullOrWhiteSpace(s) ? null : Trim(s.Trim());
    }

    /// <summary>
    /// All four bounds are inclusive.
    /// </summary>
    private static bool InChartArea(double lat, double lon) => lat >= 44.5 && lat <= 49.0 && lon >= 4.5 && lon <= 12.5;

    /// <summary>A required JSON body -> value, or a ready 400 to return.</summary>
    private static async Task<(T? value, IResult? reject)> ReadAsync<T>(HttpContext ctx)
    {
        // ContentLength > 0 alone is enough to reach this point, so a non-empty body with a
        // non-JSON content type is rejected with 400 rather than ignored.
        if (!ctx.Request.HasJsonContentType())
            return (default, Results.BadRequest(new { error = "JSON body required (Content-Type: application/json)" }));
        // Cancellation is rethrown rather than turned into a 400, so an aborted request does not
        // produce an "invalid JSON" answer.
        try { return (await ctx.Request.ReadFromJsonAsync<T>(ctx.RequestAborted), null); }
        catch (Exception e) when (e is not OperationCanceledException)
        { return (default, Results.BadRequest(new { error = $"invalid JSON: {e.Message}" })); }
    }

    /// <summary>Aerodrome + one of its documents (case-insensitive).</summary>
    private static (Aerodrome? a, AerodromeDocument? d) FindDoc(AerodromeIndex idx, string icao, string doc)
    {
        var a = idx.Find(icao);
        return (a, a?.Documents.FirstOrDefault(x => x.Id.Equals(doc, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Exam status + times: elapsed and active seconds, the pause
    /// flag and its pauses, and the exam's codes.</summary>
    internal static IResult ExamJson(ExamManager exams, Exam e) => Results.Json(new
    {
        ok = true, exam = e,
        elapsed = Math.Round(exams.ElapsedSec(e)),
        active = Math.Round(exams.ActiveSec(e)),
        e.Paused,
        pauses = exams.PausesOf(e),
        code = e.CodeText,
        controllerCode = e.ControllerCodeText,
    });

    /// <summary>Return the current exam, resume the open one, or start a
    /// new one; the caller is then authorised as controller.</summary>
    internal static IResult ExamStart(FlightManager flights, ExamManager exams, string session)
    {
        // InvalidOperationException from the exam manager becomes a 400. IOException becomes a 500
        // naming the recordings folder.
        try
        {
            // The running exam comes first, then resuming the open one. A new exam starts only
            // when neither exists.
            var exam = exams.Current
                ?? (exams.OpenExam is not null
                    ? exams.ResumeOpen()
                    : exams.Start(ExamManager.ParticipantKey(session)));
            // Controller rights are granted only after an exam was obtained. A throw above grants
            // nothing.
            flights.AuthoriseAtc(session);
            return ExamJson(exams, exam);
        }
        catch (InvalidOperationException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (IOException e) { return Results.Json(new { error = $"recordings folder: {e.Message}" }, statusCode: 500); }
    }

    /// <summary>Adds this seat to the running exam and returns its roster
    /// key: the controller seat as EXAMINER, a pilot seat with its
    /// flight's callsign.  Null without a seat or a flight, or when the
    /// exam refuses.</summary>
    internal static string? ExamSeatKey(FlightManager flights, ExamManager exams, string session)
    {
        var s = flights.GetSession(session);
        if (s is null) return null;
        try
        {
            // The role match is exact and case-sensitive. The controller joins as EXAMINER with no
            // flight id.
            if (s.Role == "atc")
                return exams.AddParticipant(ExamManager.ParticipantKey(s.Id), "EXAMINER").Session;
            var f = flights.FlightOf(s.Id);
            // A pilot seat without a flight gets null, which the audio upload answers with 403.
            return f is null ? null : exams.AddParticipant(ExamManager.ParticipantKey(s.Id), f.Callsign, f.Id).Session;
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>Which exam-roster entry this seat belongs to, or none: by
    /// flight where there is one, else the bare seat key.</summary>
    internal static string? RosterKeyFor(FlightManager flights, Exam exam, string session)
    {
        var s = flights.GetSession(session);
        if (s is null) return null;
        var flight = s.Role == "atc" ? null : flights.FlightOf(s.Id);
        // The lookup goes by flight when the seat has one. If no entry has that flight, it falls
        // back to the bare seat key.
        return (flight is null
            ? exam.Participants.FirstOrDefault(p => p.Session == ExamManager.ParticipantKey(s.Id))?.Session
            : exam.Participants.FirstOrDefault(p => p.FlightId == flight.Id)?.Session)
            ?? exam.Participants.FirstOrDefault(p => p.Session == ExamManager.ParticipantKey(s.Id))?.Session;
    }

    /// <summary>The participant of an audio upload: the session, the exam
    /// the store accepts, and the seat's roster key (added to the exam
    /// when it is the running one).  Null when accepted, else the error
    /// to return.</summary>
    internal static IResult? AudioParticipant(FlightManager flights, ExamManager exams, AudioStore audio,
        HttpContext ctx, string id, out string participant, out bool running)
    {
        // Both out values are set before any early return.
        participant = "";
        running = false;
        var session = SessionOf(ctx);
        if (session is null) return Results.BadRequest(new { error = "X-Session header required" });
        var exam = audio.Accepting(id);
        if (exam is null) return Results.NotFound(new { error = "not the running exam" });
        // Only the running exam gains new roster entries. An exam that still accepts audio but is
        // not running only looks seats up.
        running = exams.Current?.Id == exam.Id;
        var key = running ? ExamSeatKey(flights, exams, session) : RosterKeyFor(flights, exam, session);
        if (key is null) return Results.Json(new { error = "not a participant: take a pilot seat with a flight, or the controller seat" }, statusCode: 403);
        participant = key;
        return null;
    }

    /// <summary>Body of a taxi command: holding point, route, hold-short.</summary>
    public sealed record TaxiRequest(string? HoldingPoint, List<string>? Via, string? HoldShort);

    /// <summary>Body of a vacate command: the taxiway to leave by.</summary>
    public sealed record VacateRequest(string? Taxiway);

    /// <summary>Body of a park command: the stand.</summary>
    public sealed record ParkingRequest(string? Parking);

    /// <summary>Body of a direct-to command: a position and/or a name.</summary>
    public sealed partial record DirectRequest(double? Lat, double? Lon, string? Name);
}
