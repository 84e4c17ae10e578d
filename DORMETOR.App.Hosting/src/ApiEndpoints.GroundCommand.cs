using DORMETOR.Core.Exams;
using DORMETOR.Core.Flights;

namespace DORMETOR.App.Hosting;

public static partial class ApiEndpoints
{
    /// <summary>The handler of a ground button, <c>POST /api/flights/{id}/{verb}</c>: the verb read
    /// from the path. 404 for an unknown flight,
    /// 403 unless the caller commands or controls it, 400 with the seat's ground refusal or the
    /// handler's error; the answer carries the ground state afterwards.</summary>
    private static Delegate Command<T>(Func<FlightManager, string, T?, (bool ok, string? error)> handler) where T : class
        => async (string id, HttpContext ctx, FlightManager flights) =>
        {
            var flightRec = flights.Find(id);
            if (flightRec is null) return Results.NotFound(new { error = "unknown flight" });
            var session = SessionOf(ctx);
            // A controller of this flight counts too.
            if (!flights.MayCommand(session, id) && !flights.MayControl(session, flightRec))
                return Results.Json(new { error = "not your flight" }, statusCode: 403);
            T? req = null;
            if (ctx.Request.ContentLength > 0 || ctx.Request.HasJsonContentType())
            {
                var (value, reject) = await ReadAsync<T>(ctx);
                if (reject is not null) return reject;
                req = value!;
            }
            var path = ctx.Request.Path.Value ?? "";
            var name = path[(path.LastIndexOf('/') + 1)..];
            // "taxi-to" is checked under the same verb as "park".
            var verb = name == "taxi-to" ? "park" : name;
            var groundRefusal = flights.PilotGroundRefusal(session, flightRec, verb,
                (req as TaxiRequest)?.HoldingPoint);
            if (groundRefusal is not null) return Results.BadRequest(new { error = groundRefusal });
            var (ok, error) = handler(flights, id, req!);
            // GroundState is read after the handler has run, so the reply shows the state after
            // the move.
            return ok
                ? Results.Json(new { ok = true, state = flightRec.GroundState.ToString() })
                : Results.BadRequest(new { error = error ?? "not possible now" });
        };

    /// <summary>The running exam with its times; with none running, the open one's id and whether
    /// this seat may take the controller seat.</summary>
    internal static IResult ExamStatus(FlightManager flights, ExamManager exams, string? session) =>
        exams.Current is { } e
            ? ExamJson(exams, e)
            : Results.Json(new { ok = true, exam = (Exam?)null, open = exams.OpenExam?.Id, atc = flights.MayTakeAtc(session) });

    /// <summary>The answer of an exam control: the exam as it is after the change.</summary>
    internal static IResult ExamResult(ExamManager exams, Exam e) => ExamJson(exams, e);
}
