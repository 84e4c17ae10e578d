/*
 * Integration tests that drive the real server over HTTP and over the /ws WebSocket. HelloAsync
 * opens a session, and CallAsync or OkAsync send that id as the X-Session header. SocketAsync
 * connects under a session and role, and NextAsync waits on that socket for a matching message.
 * Each test builds its own TestServer and disposes it at the end. A session must exist before its
 * socket or calls, and controller tests wait for the first atc message before acting.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace DORMETOR.Tests;

/// <summary>The server's jobs over HTTP and /ws, against the real server on a loopback port.</summary>
public partial class HostingTests
{
    /// <summary>
    /// Posts with no body and returns the reply's "session" string; a reply without that field
    /// throws, which fails the test.
    /// </summary>
    static async Task<string> HelloAsync(TestServer s)
    {
        using var r = await s.Http.PostAsync("api/session/hello", null);
        return (await r.Content.ReadFromJsonAsync<JsonObject>())!["session"]!.GetValue<string>();
    }

    /// <summary>
    /// Sends one request and returns the status with the parsed body; the headers and the body are
    /// added only when given, so null leaves them out entirely.
    /// </summary>
    static async Task<(HttpStatusCode Status, JsonNode? Body)> CallAsync(TestServer s, string? session, HttpMethod method,
        string path, object? body = null, string? origin = null)
    {
        // A null body sends no content at all; any other object is serialized to JSON.
        using var m = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (session is not null) m.Headers.Add("X-Session", session);
        if (origin is not null) m.Headers.Add("Origin", origin);
        using var r = await s.Http.SendAsync(m);
        var text = await r.Content.ReadAsStringAsync();
        // Only text that starts with '{' or '[' is parsed, so empty or plain-text replies such as
        // error pages give a null body instead of a parse exception.
        return (r.StatusCode, text.StartsWith('{') || text.StartsWith('[') ? JsonNode.Parse(text) : null);
    }

    /// <summary>
    /// Asserts 200 with the path, status and body in the failure message; the result is null when
    /// the body was not JSON, so indexing it would then throw.
    /// </summary>
    static async Task<JsonNode> OkAsync(TestServer s, string? session, HttpMethod method, string path, object? body = null)
    {
        var (status, json) = await CallAsync(s, session, method, path, body);
        Assert.True(status == HttpStatusCode.OK, $"{path}: {status} {json}");
        return json!;
    }

    static async Task<ClientWebSocket> SocketAsync(TestServer s, string session, string role = "pilot")
    {
        var ws = new ClientWebSocket();
        // Always the loopback address and the configured listen port; session and role go into the
        // query string as they are, unescaped.
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{s.Settings.ListenPort}/ws?session={session}&role={role}"), default);
        return ws;
    }

    /// <summary>The next message of a type that passes the test, within 15 s.</summary>
    static async Task<JsonNode> NextAsync(ClientWebSocket ws, string type, Func<JsonNode, bool>? when = null)
    {
        // The 15 s budget covers the whole wait, skipped messages included; when it runs out the
        // cancelled receive throws and the test fails.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // One receive fills at most 64 KiB, so a larger message comes in several pieces that
        // collect in the stream until EndOfMessage.
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, cts.Token);
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var m = JsonNode.Parse(Encoding.UTF8.GetString(message.ToArray()))!;
            // Emptied after each whole message so the next one starts from zero bytes.
            message.SetLength(0);
            // Messages that do not match are dropped, so anything that arrived before the wanted
            // message cannot be read later.
            if (m["type"]?.GetValue<string>() == type && (when is null || when(m))) return m;
        }
    }

    [Fact]
    public async Task Socket_TellsTheSession_ThenPushesState()
    {
        using var s = new TestServer();
        var session = await HelloAsync(s);
        using var ws = await SocketAsync(s, session);
        // The socket's first message names the session, and a state message for the same session
        // follows it.
        Assert.Equal(session, (await NextAsync(ws, "session"))["id"]!.GetValue<string>());
        Assert.Equal(session, (await NextAsync(ws, "state"))["session"]!["id"]!.GetValue<string>());
    }

    [Fact]
    public async Task SimulatedFlight_MovesInState_AndTakesThePilotsCommands()
    {
        using var s = new TestServer();
        var pilot = await HelloAsync(s);
        using var ws = await SocketAsync(s, pilot);
        var id = (await OkAsync(s, pilot, HttpMethod.Post, "api/session/sim", new { callsign = "HBHOS" }))["id"]!.GetValue<string>();
        // Waits for a state whose "state" is an object, which means a flight now exists, and keeps
        // its latitude; the next wait needs a different latitude, which shows the aircraft moving.
        var first = (await NextAsync(ws, "state", m => m["state"] is JsonObject))["state"]!["latitude"]!.GetValue<double>();
        await NextAsync(ws, "state", m => m["state"]?["latitude"]?.GetValue<double>() != first);

        await OkAsync(s, pilot, HttpMethod.Post, $"api/flights/{id}/altitude", new { altFt = 4500 });
        await OkAsync(s, pilot, HttpMethod.Post, $"api/flights/{id}/direct", new { lat = 47.18, lon = 7.42, name = "TEST" });
        // Both commands were accepted above; this waits until a pushed state shows the new
        // altitude of 4500.
        await NextAsync(ws, "state", m => m["flight"]?["altitudeFt"]?.GetValue<double>() == 4500);
        // Not the pilot's flight: refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await CallAsync(s, await HelloAsync(s), HttpMethod.Post, $"api/flights/{id}/altitude", new { altFt = 3000 })).Status);
    }

    [Fact]
    public async Task ControllersClearanceAndAck_ReachThePilot()
    {
        using var s = new TestServer();
        var pilot = await HelloAsync(s);
        var atc = await HelloAsync(s);
        using var pws = await SocketAsync(s, pilot);
        using var aws = await SocketAsync(s, atc, "atc");
        // Reading the first atc message shows the controller socket is registered before the
        // flight and the commands start.
        await NextAsync(aws, "atc");
        var id = (await OkAsync(s, pilot, HttpMethod.Post, "api/session/sim", new { callsign = "HBCLR" }))["id"]!.GetValue<string>();
        await OkAsync(s, atc, HttpMethod.Post, $"api/flights/{id}/clearance", new { unit = "CTR|LSZB", kind = "CROSS", text = "cleared to cross" });
        await OkAsync(s, atc, HttpMethod.Post, $"api/flights/{id}/ack", new { designator = "LSZB", name = "BERN CTR" });
        await OkAsync(s, atc, HttpMethod.Post, $"api/flights/{id}/assign-squawk", new { code = 4601 });
        // All three conditions must hold in the same state message; earlier states that show only
        // some of them are skipped.
        await NextAsync(pws, "state", m => m["flight"]?["clearances"]?.AsArray().Count > 0
                                           && m["flight"]?["acked"]?.AsArray().Count > 0
                                           && m["flight"]?["assignedSquawk"]?.GetValue<int>() == 4601);
        // A pilot is no controller.
        Assert.Equal(HttpStatusCode.Forbidden, (await CallAsync(s, pilot, HttpMethod.Post, $"api/flights/{id}/ack", new { name = "X" })).Status);
    }

    [Fact]
    public async Task GroundButton_AndChartTap_AnswerWithTheGroundState()
    {
        // The settings hook points the aerodromes folder at a temporary folder that holds
        // Grenchen.
        using var s = new TestServer(st => st.AerodromesFolder = Grenchen());
        var pilot = await HelloAsync(s);
        var atc = await HelloAsync(s);
        using var aws = await SocketAsync(s, atc, "atc");
        await NextAsync(aws, "atc");
        var id = (await OkAsync(s, pilot, HttpMethod.Post, "api/session/sim", new { callsign = "HBGND", from = "LSZG", to = "LSZG", parking = "1" }))["id"]!.GetValue<string>();
        // Taxi, sent with an empty object, must answer with a "state" field.
        Assert.NotNull((await OkAsync(s, atc, HttpMethod.Post, $"api/flights/{id}/taxi", new { }))["state"]);
        var chart = await OkAsync(s, null, HttpMethod.Get, "api/ground/LSZG");
        // The chart is fetched without a session; First throws, failing the test, if no node's
        // kind starts with "holding".
        var node = chart["nodes"]!.AsArray().First(n => n!["kind"]!.GetValue<string>().StartsWith("holding"))!["name"]!.GetValue<string>();
        var (status, tap) = await CallAsync(s, pilot, HttpMethod.Post, $"api/flights/{id}/ground/goto", new { node });
        Assert.True(status == HttpStatusCode.OK, $"{status} {tap}");     // tapped by the name the chart shows
    }

    /// <summary>An aerodromes folder with Grenchen; its procedures and ground chart are the shipped data.</summary>
    static string Grenchen()
    {
        // A new uniquely named folder under the system temp path; this code does not delete it.
        var folder = Directory.CreateTempSubdirectory("dormetor-ad-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "LSZG Grenchen"));
        // Only extra.json is written, holding the reference point, elevation and the two runway
        // directions.
        File.WriteAllText(Path.Combine(folder, "LSZG Grenchen", "extra.json"),
            """{ "arp": [47.1816, 7.4172], "elevationFt": 1411, "runways": [{ "id": "07", "trueDeg": 68 }, { "id": "25", "trueDeg": 248 }] }""");
        return folder;
    }

    [Fact]
    public async Task TypedCall_IsAnswered_WhenNoControllerIsOnline()
    {
        using var s = new TestServer(st => st.AerodromesFolder = Grenchen());
        var pilot = await HelloAsync(s);
        using var ws = await SocketAsync(s, pilot);
        var id = (await OkAsync(s, pilot, HttpMethod.Post, "api/session/sim", new { callsign = "HBCAL", from = "LSZG", to = "LSZG", parking = "1" }))["id"]!.GetValue<string>();
        await OkAsync(s, pilot, HttpMethod.Post, $"api/flights/{id}/call", new { unit = "GND|LSZG", text = "Grenchen Ground HBCAL request taxi" });
        // With no controller socket open, the answer to the typed call arrives as a clearance from
        // the same unit.
        await NextAsync(ws, "state", m => m["flight"]?["clearances"]?.AsArray().Any(c => c!["unit"]!.GetValue<string>() == "GND|LSZG") == true);
    }

    [Fact]
    public async Task ReferenceData_Routes()
    {
        using var s = new TestServer();
        // All reference routes are called without a session.
        await OkAsync(s, null, HttpMethod.Get, "api/aerodromes");
        await OkAsync(s, null, HttpMethod.Get, "api/procedures/LSZG");
        Assert.Equal(HttpStatusCode.OK, (await CallAsync(s, null, HttpMethod.Get, "api/phraseology")).Status);
        // The shipped aerodromes hold the frequencies and the points the shipped procedures name.
        Assert.Contains("120.100", (await OkAsync(s, null, HttpMethod.Get, "api/keypad?lat=47.18&lon=7.42")).ToJsonString());
        // An empty list means every fix the shipped procedures name was resolved.
        Assert.Empty((await OkAsync(s, null, HttpMethod.Get, "api/procedures"))["invalidFixes"]!.AsArray());
        await OkAsync(s, null, HttpMethod.Get, "api/places?q=gr");
        Assert.Equal(HttpStatusCode.OK, (await CallAsync(s, null, HttpMethod.Get, "api/airspaces")).Status);
    }

    [Fact]
    public async Task Exam_Started_AudioUploaded_Listed()
    {
        var kit = Directory.CreateTempSubdirectory("dormetor-kit-").FullName;
        // Recordings are kept in a subfolder of the temporary exam kit.
        using var s = new TestServer(st => { st.ExamKitFolder = kit; st.RecordingsFolder = Path.Combine(kit, "Recordings"); });
        var pilot = await HelloAsync(s);
        // The flight is looked up in the server's own flight list so its TimeFactor can be read
        // directly.
        var flight = s.Server.Flights.Find((await OkAsync(s, pilot, HttpMethod.Post, "api/session/sim", new { callsign = "HBEXA" }))["id"]!.GetValue<string>())!;
        var atc = await HelloAsync(s);
        using var aws = await SocketAsync(s, atc, "atc");
        await NextAsync(aws, "atc");
        var exam = (await OkAsync(s, atc, HttpMethod.Post, "api/exam", new { on = true }))["exam"]!["id"]!.GetValue<string>();
        Assert.Equal(0, flight.TimeFactor);     // the exam opens paused: the simulated aircraft stand
        await OkAsync(s, atc, HttpMethod.Post, "api/exams/resume");
        // Resuming sets the factor back to 1.
        Assert.Equal(1, flight.TimeFactor);
        // A segment number is requested first; the upload then carries 100,000 zero bytes as
        // audio/webm with that segment, seq=0 and t0=0.
        var segment = (await OkAsync(s, atc, HttpMethod.Post, $"api/exams/{exam}/audio/segment"))["segment"]!.GetValue<int>();
        using var chunk = new ByteArrayContent(new byte[100_000]);
        chunk.Headers.ContentType = new("audio/webm");
        using var m = new HttpRequestMessage(HttpMethod.Post, $"api/exams/{exam}/audio?segment={segment}&seq=0&t0=0") { Content = chunk };
        // X-Session is added by hand because CallAsync sends only JSON bodies.
        m.Headers.Add("X-Session", atc);
        using var r = await s.Http.SendAsync(m);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        var list = await OkAsync(s, atc, HttpMethod.Get, "api/exams");
        // The exam just started is the one listed as current.
        Assert.Equal(exam, list["current"]!.GetValue<string>());
    }

    [Fact]
    public async Task WebEdition_Room_AiLog_Admin_AndReviewGate()
    {
        using var s = new TestServer(st => { st.Edition = "web"; st.AdminPassword = "admin-secret"; });
        // Scheme, host and port of the test server, sent as Origin; the login at the next steps is
        // refused without it and accepted with it.
        var origin = s.Http.BaseAddress!.GetLeftPart(UriPartial.Authority);
        var host = await HelloAsync(s);
        var room = await OkAsync(s, host, HttpMethod.Post, "api/rooms", new { });
        using var hws = await SocketAsync(s, host, "atc");
        // The host's first atc message carries the same room code that creating the room returned.
        Assert.Equal(room["room"]!["code"]!.GetValue<string>(), (await NextAsync(hws, "atc"))["room"]!["code"]!.GetValue<string>());
        var guest = await HelloAsync(s);
        await OkAsync(s, guest, HttpMethod.Post, "api/rooms/join", new { code = room["room"]!["code"]!.GetValue<string>() });
        // The room's controller reads the AI log; its pilot does not.
        Assert.NotNull((await OkAsync(s, host, HttpMethod.Get, "api/ai/log"))["recent"]);
        Assert.Equal(HttpStatusCode.Forbidden, (await CallAsync(s, guest, HttpMethod.Get, "api/ai/log")).Status);
        await OkAsync(s, guest, HttpMethod.Post, "api/rooms/leave", new { });
        // The public listing varies by origin even when asked without one, so a shared cache keys on it.
        using (var listing = await s.Http.GetAsync("api/public/sessions")) Assert.Contains("Origin", listing.Headers.Vary);

        Assert.Equal(HttpStatusCode.Unauthorized, (await CallAsync(s, null, HttpMethod.Get, "api/admin/settings")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await CallAsync(s, null, HttpMethod.Post, "api/admin/login", new { password = "admin-secret" })).Status);
        Assert.Equal(HttpStatusCode.OK, (await CallAsync(s, null, HttpMethod.Post, "api/admin/login", new { password = "admin-secret" }, origin)).Status);
        // No session header is sent here: the login carries over through the shared s.Http client.
        await OkAsync(s, null, HttpMethod.Get, "api/admin/settings");
        // Changing a setting also sends the Origin; the audit then lists the changed key and the
        // admin log shows the login.
        Assert.Equal(HttpStatusCode.OK, (await CallAsync(s, null, HttpMethod.Put, "api/admin/settings/map.lookAheadMaxNm", new { value = 25 }, origin)).Status);
        Assert.Contains("map.lookAheadMaxNm", (await OkAsync(s, null, HttpMethod.Get, "api/admin/settings/audit")).ToJsonString());
        Assert.Contains("login", (await OkAsync(s, null, HttpMethod.Get, "api/admin/log")).ToJsonString());

        // The admin login does not open the review routes.
        Assert.Equal(HttpStatusCode.Unauthorized, (await CallAsync(s, null, HttpMethod.Get, "api/review/batches")).Status);
    }

    [Fact]
    public async Task ReviewBatch_AnsweredAndExported()
    {
        // Set before the server is built and never reset, so the variable stays set for the rest
        // of the test process.
        Environment.SetEnvironmentVariable("DORMETOR_REVIEW_PASSWORD", "review-secret");
        using var s = new TestServer();
        var origin = s.Http.BaseAddress!.GetLeftPart(UriPartial.Authority);
        Assert.Equal(HttpStatusCode.OK, (await CallAsync(s, null, HttpMethod.Post, "api/review/login", new { password = "review-secret" }, origin)).Status);
        // The shipped batch.
        var batch = (await OkAsync(s, null, HttpMethod.Get, "api/review/batches"))["batches"]![0]!["id"]!.GetValue<string>();
        Assert.Equal(HttpStatusCode.OK, (await CallAsync(s, null, HttpMethod.Put, $"api/review/batches/{batch}/answers/q1",
            new { decision = "other", text = "say the QNH with its unit", reviewer = "tester" }, origin)).Status);
        // GetStringAsync throws on a non-success status, so a refused export fails the test.
        Assert.Contains("say the QNH with its unit", await s.Http.GetStringAsync($"api/review/batches/{batch}/export"));
    }

    [Fact]
    public async Task Gates_UnknownSession_ExamKit_RateLimit()
    {
        using var s = new TestServer();
        // An unknown session gives 401, and the body carries a fresh session id to use instead.
        var (status, body) = await CallAsync(s, "no-such-session", HttpMethod.Post, "api/session/sim", new { });
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.False(string.IsNullOrEmpty(body?["session"]?.GetValue<string>()));
        // Without the exam kit the exam routes are not there.
        Assert.Equal(HttpStatusCode.NotFound, (await CallAsync(s, await HelloAsync(s), HttpMethod.Get, "api/exams")).Status);
        // The address may open 30 new sessions a minute.
        var codes = new List<HttpStatusCode>();
        // All requests come from the same loopback address; the test needs only one 429 among the
        // 35, not its exact position.
        for (var i = 0; i < 35; i++) codes.Add((await CallAsync(s, null, HttpMethod.Post, "api/session/hello")).Status);
        Assert.Contains(HttpStatusCode.TooManyRequests, codes);
    }
}
