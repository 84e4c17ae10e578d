using Microsoft.Extensions.Logging;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Flights;

namespace DORMETOR.App.Hosting;

public static partial class AiEndpoints
{
    /// <summary>
    /// An admitted utterance: the bounded audio, its length against the PTT limit (charged to the
    /// room's hourly speech budget), the transcript biased to the flight's words, and the AI's
    /// answer to it. <paramref name="ms"/> is the length the page measured, used when the audio's
    /// own length cannot be read.
    /// </summary>
    private static async Task<IResult> UtteranceResponseAsync(HttpContext ctx, FlightManager flights, DormetorServer s,
        Session session, Room room, Flight f, AiController ai, double freq, double? ms)
    {
        var (audio, readError) = await ReadAudioAsync(ctx);
        if (readError is not null) return readError;
        var (seconds, known, why) = UtteranceGuard.Length(audio!, s.Settings.PttMaxSeconds);
        if (why is not null) return Results.Json(new { error = why, ears = true }, statusCode: 413);
        if (!known && ms is > 0) seconds = Math.Min(seconds, ms.Value / 1000);
        s.UtteranceLimits.Charge(room.Id, seconds);

        Transcript? t;
        using (CostLedger.For(room.Code, f.Callsign, room.Label))
            t = await s.Transcriber.TranscribeAsync(audio!, UtteranceContentType(ctx.Request.ContentType), ai.KeytermsFor(f), ctx.RequestAborted);
        // Failures in a row put the AI's ears off (CALL MADE is shown); one answer brings them back.
        ai.OnTranscription(t is not null);
        if (t is null)
            return Results.Json(new { error = "speech recognition failed: use CALL MADE", ears = true }, statusCode: 502);

        var r = await ai.OnUtteranceAsync(f, t, ctx.RequestAborted);
        // The learning record: the audio and what was made of it.
        var (_, path) = s.Utterances.Save(room.Code, f.Id, audio!, ctx.Request.ContentType);
        s.Utterances.SaveMeta(path, new UtteranceMeta(DateTime.UtcNow, room.Code, f.Id, f.Callsign, session.Id, freq,
            r.Decision?.Unit ?? "", seconds * 1000, t.Text, t.Confidence, r.Verdict ?? "", r.Feedback, t.Engine));
        s.Log.LogInformation("AI utterance {Callsign} on {Freq:0.000} in room {Code} ({Template}): {Text}",
            f.Callsign, freq, room.CodeText, UtteranceTemplate(r), t.Text);
        return Results.Json(new
        {
            ok = true, text = t.Text, confidence = t.Confidence, engine = t.Engine, seconds = Math.Round(seconds, 1),
            verdict = r.Verdict, feedback = r.Feedback, decision = r.Decision, heard = r.Heard,
        });
    }
}
