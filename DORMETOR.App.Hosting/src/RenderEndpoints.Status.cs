using DORMETOR.Core.Exams;
using DORMETOR.Core.Flights;
using Microsoft.AspNetCore.Http;

namespace DORMETOR.App.Hosting;

public static partial class RenderEndpoints
{
    /// <summary>GET /api/exams/{id}/render: the exam's render state, and whether this exam or another
    /// one is rendering now.</summary>
    internal static IResult RenderStatus(HttpContext ctx, FlightManager flights, RenderQueue queue, string id)
    {
        if (RenderGate(flights, ctx) is { } deny)
            return deny;
        var render = queue.StatusOf(id);
        return render is null
            ? Results.NotFound(new { error = "no such exam" })
            : Results.Json(new { render, running = queue.RunningId == id, busy = queue.IsRunning });
    }
}
