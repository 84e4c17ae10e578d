/*
 * Drives the admin side of the web edition through its HTTP API and the session websocket, next to
 * a solo flight whose AI controller answers from the first call. AdminAsync logs in and returns
 * the server's origin, which the admin writes below send along, while the admin reads go through
 * OkAsync without it. Results are checked both over HTTP and on the server's own objects, such as
 * the brain's prompt.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace DORMETOR.Tests;

/// <summary>The AI controller from the start, and the admin's door: permanent rooms, observing, corrections.</summary>
public partial class HostingTests
{
    static async Task<string> AdminAsync(TestServer s)
    {
        // GetLeftPart(UriPartial.Authority) keeps scheme, host and port and drops the path, so a
        // base address ending in "/" becomes the bare origin.
        var origin = s.Http.BaseAddress!.GetLeftPart(UriPartial.Authority);
        // Every admin call below depends on this login, and the password has to match the
        // AdminPassword that the calling test sets.
        Assert.Equal(HttpStatusCode.OK, (await CallAsync(s, null, HttpMethod.Post, "api/admin/login", new { password = "admin-secret" }, origin)).Status);
        return origin;
    }

    [Fact]
    public async Task SoloPilot_FliesWithTheAiController_FromTheStart()
    {
        // The Grenchen aerodrome folder gives the server LSZG, which the flight below starts and
        // ends at.
        using var s = new TestServer(st => { st.Edition = "web"; st.AerodromesFolder = Grenchen(); });
        var pilot = await HelloAsync(s);
        using var ws = await SocketAsync(s, pilot);
        // ai = true puts the simulated flight in a room with the AI controller from the start, and
        // the flight's id is kept for the radio calls.
        var id = (await OkAsync(s, pilot, HttpMethod.Post, "api/session/sim", new { callsign = "HBSOL", from = "LSZG", to = "LSZG", parking = "1", ai = true }))["id"]!.GetValue<string>();
        // COM1 is tuned first so that the call below goes out on Grenchen Ground's frequency.
        await OkAsync(s, pilot, HttpMethod.Post, $"api/flights/{id}/com1", new { activeMhz = 121.825 });
        await OkAsync(s, pilot, HttpMethod.Post, $"api/flights/{id}/call", new { unit = "GND|LSZG", text = "Grenchen Ground HBSOL at stand 1 request taxi" });
        // "== true" turns a missing ai, last or spoken field into false, so NextAsync keeps
        // waiting instead of failing on null.
        await NextAsync(ws, "state", m => m["ai"]?["last"]?["spoken"]?.GetValue<string>().Contains("taxi") == true);
    }

    [Fact]
    public async Task PermanentTrainingRoom_CorrectionAppliedByTheAdmin_ReachesTheBrainsPrompt()
    {
        // With a language-model key and URL set, the server holds a Brain, and the last assert
        // reads that Brain's prompt.
        using var s = new TestServer(st => { st.Edition = "web"; st.AdminPassword = "admin-secret"; (st.AnthropicKey, st.AnthropicUrl) = ("stand-in", "http://127.0.0.1:1/v1/messages"); });
        var origin = await AdminAsync(s);
        // The reply's room carries the id, the code and the controllerCode that the steps below
        // use.
        var room = (await CallAsync(s, null, HttpMethod.Post, "api/admin/rooms",
            new { label = "Training", ai = new { enabled = true, training = true, aerodromes = new[] { "LSZG" } } }, origin)).Body!["room"]!;
        var controller = await HelloAsync(s);
        // The session joins with both codes, which makes it the room's controller, and the
        // correction is posted from that session.
        await OkAsync(s, controller, HttpMethod.Post, "api/rooms/join", new { code = room["code"]!.GetValue<string>(), controllerCode = room["controllerCode"]!.GetValue<string>() });
        await OkAsync(s, controller, HttpMethod.Post, "api/ai/correction", new { text = "Grenchen Ground gives the QNH on first contact only" });

        // The open list holds only this one correction, so the first entry is the one just posted.
        var id = (await OkAsync(s, null, HttpMethod.Get, "api/admin/corrections?status=open"))["corrections"]![0]!["id"]!.GetValue<string>();
        Assert.Equal(HttpStatusCode.OK, (await CallAsync(s, null, HttpMethod.Post, $"api/admin/corrections/{id}", new { status = "applied", note = "agreed" }, origin)).Status);
        Assert.Contains("correction applied", (await OkAsync(s, null, HttpMethod.Get, "api/admin/log")).ToJsonString());
        // The room block for LSZG and GND now carries the correction's text, with the admin's note
        // appended in parentheses.
        Assert.Contains("QNH on first contact only (review: agreed)", s.Server.Brain!.Prompt.RoomBlock(["LSZG"], ["GND"]));
        // A permanent room is edited only with nobody in it.
        var edit = new { label = "Training 2", code = "", controllerCode = "" };
        // The edit is refused with 409 while the controller's session is still in the room.
        Assert.Equal(HttpStatusCode.Conflict, (await CallAsync(s, null, HttpMethod.Put, $"api/admin/rooms/{room["id"]}", edit, origin)).Status);
        // Deleting the controller's session empties the room, so the same edit is then accepted.
        Assert.Equal(HttpStatusCode.OK, (await CallAsync(s, null, HttpMethod.Delete, $"api/admin/sessions/{controller}", null, origin)).Status);
        Assert.Equal(HttpStatusCode.OK, (await CallAsync(s, null, HttpMethod.Put, $"api/admin/rooms/{room["id"]}", edit, origin)).Status);
    }

    [Fact]
    public async Task ObserverToken_IsRedeemedOnce_IntoAnObserverSession()
    {
        using var s = new TestServer(st => { st.Edition = "web"; st.AdminPassword = "admin-secret"; });
        var origin = await AdminAsync(s);
        var room = (await CallAsync(s, null, HttpMethod.Post, "api/admin/rooms", new { label = "Watched" }, origin)).Body!["room"]!;
        // The admin asks for an observer token for this room.
        var token = (await CallAsync(s, null, HttpMethod.Post, $"api/admin/rooms/{room["id"]}/observe", null, origin)).Body!["token"]!.GetValue<string>();
        var admin = await HelloAsync(s);
        // A fresh session redeems the token.
        await OkAsync(s, admin, HttpMethod.Post, "api/rooms/observe", new { token });
        // A second session redeeming the same token gets 403, so the token works only once.
        Assert.Equal(HttpStatusCode.Forbidden, (await CallAsync(s, await HelloAsync(s), HttpMethod.Post, "api/rooms/observe", new { token })).Status);
        using var ws = await SocketAsync(s, admin, "atc");
        // The first "atc" message on the redeeming session's socket marks it as an observer.
        Assert.True((await NextAsync(ws, "atc"))["observer"]!.GetValue<bool>());
    }
}
