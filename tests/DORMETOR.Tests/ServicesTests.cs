/*
 * Tests the server's jobs that talk to outside services, each against a stub started on a free
 * loopback port and wired into the settings before the TestServer starts. AiFlightAsync gives a
 * pilot a simulated flight with the AI controller and COM1 on the frequency that Utter posts to,
 * while Send wraps each call with X-Session and a success check. CreditsAsync logs in as admin
 * with the password that Web sets. UpdateServiceTests sits in its own collection because it writes
 * into the test install folder.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Security;
using DORMETOR.Core.Settings;
using DORMETOR.Stubs;

namespace DORMETOR.Tests;

/// <summary>
/// DisableParallelization keeps this xUnit collection from running alongside any other collection.
/// </summary>
[CollectionDefinition("install folder", DisableParallelization = true)]
public sealed class InstallFolderCollection;

/// <summary>The jobs behind the outside services, each with its stand-in of stubs/ started here.</summary>
public class ServicesTests
{
    [Fact]
    public async Task Brain_DecidesAFreeCallTheRulesCannotTake_AndItsCostIsBooked()
    {
        int brainPort = TestServer.FreePort(), sttPort = TestServer.FreePort();
        await using var brain = await AnthropicStub.StartAsync(brainPort);
        await using var stt = await DeepgramStub.StartAsync(sttPort);
        using var s = new TestServer(st =>
        {
            Web(st);
            (st.AnthropicUrl, st.AnthropicKey) = ($"http://127.0.0.1:{brainPort}/v1/messages", "stand-in");
            (st.DeepgramUrl, st.DeepgramKey) = ($"http://127.0.0.1:{sttPort}", "stand-in");
        });
        var (session, flight) = await AiFlightAsync(s);

        // The free-form request goes to the brain, and the answer's decision has to be an object.
        var answer = await Utter(s, session, flight, "Grenchen Ground HB-KLM request a photo flight over the Weissenstein");
        Assert.Equal(JsonValueKind.Object, answer.GetProperty("decision").ValueKind);
        // A source starting with "llm:" marks a decision taken by the language model.
        Assert.StartsWith("llm:", answer.GetProperty("decision").GetProperty("source").GetString());

        var anthropic = (await CreditsAsync(s)).GetProperty("anthropic");
        // Remaining credit must have dropped below the total, which shows the call's cost was
        // booked.
        Assert.True(anthropic.GetProperty("remaining").GetDouble() < anthropic.GetProperty("total").GetDouble());
        // The admin's costs view and its CSV carry the call.
        using var costs = JsonDocument.Parse(await s.Http.GetStringAsync("api/admin/costs"));
        // The first provider in the list has to show exactly one call today.
        Assert.Equal(1, costs.RootElement.GetProperty("providers")[0].GetProperty("calls").GetProperty("today").GetInt64());
        // The CSV export carries a row for the provider and the kind of call.
        Assert.Contains(",anthropic,text,", await s.Http.GetStringAsync("api/admin/costs.csv"));
    }

    [Fact]
    public async Task Utterance_IsTranscribedFromTheUpload_AndTheCreditViewShowsTheBalance()
    {
        var port = TestServer.FreePort();
        await using var stt = await DeepgramStub.StartAsync(port, balanceUsd: 120);
        using var s = new TestServer(st => { Web(st); (st.DeepgramUrl, st.DeepgramKey) = ($"http://127.0.0.1:{port}", "stand-in"); });
        var (session, flight) = await AiFlightAsync(s);

        var answer = await Utter(s, session, flight, "Grenchen Ground HB-KLM DR40 at stand 1 request taxi");
        // The transcript contains the words that Wav placed in the file's comment.
        Assert.Contains("taxi", answer.GetProperty("text").GetString());
        Assert.Equal(2, Directory.GetFiles(Path.Combine(s.Folder, "utterances"), "*", SearchOption.AllDirectories).Length);   // the audio and its record
        var deepgram = (await CreditsAsync(s)).GetProperty("deepgram");
        Assert.Equal("api", deepgram.GetProperty("source").GetString());
        // After one two-second call, the balance of 120 has to lie between 119.9 and 120.
        Assert.InRange(deepgram.GetProperty("remaining").GetDouble(), 119.9, 120);
    }

    [Fact]
    public async Task Say_IsRenderedBySidecar_WithItsRealLength()
    {
        var port = TestServer.FreePort();
        await using var voice = await VoiceSidecarStub.StartAsync(port);
        using var s = new TestServer(st => { Web(st); st.VoiceSidecarUrl = $"http://127.0.0.1:{port}"; });
        var (session, _) = await AiFlightAsync(s);

        // The line is spoken as Grenchen Tower.
        var said = await Send(s, session, HttpMethod.Post, "api/ai/say", new { unit = "TWR|LSZG", text = "HB-KLM, Grenchen Tower, runway 25, wind calm" });
        // The reported length has to lie between 1 and 15 s.
        Assert.InRange(said.GetProperty("durationMs").GetInt32(), 1000, 15000);
        Assert.True((await Send(s, session, HttpMethod.Get, "api/ai/voice")).GetProperty("enabled").GetBoolean());
        // The usage is read from the voice usage of the pilot's own room.
        var usage = s.Server.Flights.FindRoom(s.Server.Flights.GetSession(session)!.RoomId)!.VoiceUsage.View(DateTime.UtcNow);
        Assert.Equal((1, 0d), (usage.Piper, usage.UsdToday));   // a Piper clip is free
    }

    [Fact]
    public async Task VoiceToken_JoinsTheLiveKitRoom_AndTheControllerMutesThePilot()
    {
        var port = TestServer.FreePort();
        await using var livekit = await LiveKitStub.StartAsync(port, "devkey", "devsecret");
        using var s = new TestServer(st =>
        {
            Web(st);
            (st.LiveKitApiUrl, st.LiveKitApiKey, st.LiveKitApiSecret) = ($"http://127.0.0.1:{port}", "devkey", "devsecret");
        });
        var (pilot, _) = await AiFlightAsync(s);
        var room = s.Server.Flights.FindRoom(s.Server.Flights.GetSession(pilot)!.RoomId)!;
        // The controller's session is issued directly on Flights and joined to the pilot's room
        // with the room's two codes.
        var controller = s.Server.Flights.IssueSession(null, out _).Id;
        s.Server.Flights.JoinRoom(controller, room.Code, room.ControllerCode);

        var token = await Send(s, pilot, HttpMethod.Post, "api/voice/token");
        using var lk = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        (await lk.PostAsJsonAsync("participants", new { token = token.GetProperty("token").GetString() })).EnsureSuccessStatusCode();
        var identity = token.GetProperty("identity").GetString()!;
        // hold = true asks for the mute to stay, and the reply has to confirm it as held.
        Assert.True((await Send(s, controller, HttpMethod.Post, "api/voice/mute", new { identity, hold = true })).GetProperty("held").GetBoolean());

        // A room-admin token valid for one minute lets the test query the stub's room service.
        var admin = LiveKitToken.ForRoomAdmin("devkey", "devsecret", room.Id, TimeSpan.FromMinutes(1));
        // The loop polls up to 50 times, 100 ms apart, until the pilot's first track is muted.
        for (var i = 0; ; i++)
        {
            using var get = new HttpRequestMessage(HttpMethod.Post, "twirp/livekit.RoomService/GetParticipant") { Content = JsonContent.Create(new { room = room.Id, identity }) };
            get.Headers.Authorization = new("Bearer", admin);
            using var p = JsonDocument.Parse(await (await lk.SendAsync(get)).Content.ReadAsStringAsync());
            if (p.RootElement.GetProperty("tracks")[0].GetProperty("muted").GetBoolean()) break;
            Assert.True(i < 50, "the pilot's track was not muted at LiveKit");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task MapData_TilesTerrainAirspacesAndRegister_ComeFromTheMapServers()
    {
        var port = TestServer.FreePort();
        await using var maps = await MapDataStub.StartAsync(port);
        using var s = new TestServer(st => st.MapDataUrl = $"http://127.0.0.1:{port}");
        var session = await HelloAsync(s);

        // The tile path gives zoom, x and y, and the first byte is checked against what the map
        // stub serves.
        var tile = await s.Http.GetByteArrayAsync("api/tiles/topo/10/533/359.jpeg");
        Assert.Equal(0x89, tile[0]);
        // The state's cache size has to include at least this tile.
        Assert.True((await Send(s, session, HttpMethod.Get, "api/state")).GetProperty("cache").GetProperty("bytes").GetInt64() >= tile.Length);
        Assert.Equal("DR40", (await Send(s, session, HttpMethod.Get, "api/oman/registrations/HB-KLM")).GetProperty("type").GetString());
        // Airspaces load in the background, so the list is polled up to 100 times, 100 ms apart,
        // until GRENCHEN CTR appears.
        for (var i = 0; !(await s.Http.GetStringAsync("api/airspaces")).Contains("GRENCHEN CTR"); i++)
        {
            Assert.True(i < 100, "the airspaces were not loaded");
            await Task.Delay(100);
        }
        var flight = (await Send(s, session, HttpMethod.Post, "api/session/sim", new { callsign = "HB-KLM" })).GetProperty("id").GetString();
        var profile = await Send(s, session, HttpMethod.Get, $"api/flights/{flight}/profile");
        // At least one sample of the profile must carry a numeric terrain height.
        Assert.Contains(profile.GetProperty("samples").EnumerateArray(), x => x.GetProperty("terrainFt").ValueKind == JsonValueKind.Number);
        // One band per airspace crossed once, not one per sample.
        var bands = profile.GetProperty("bands").EnumerateArray().Select(b => b.GetProperty("name").GetString()).ToList();
        Assert.Equal(bands.Distinct().Count(), bands.Count);
        Assert.NotEmpty(bands);
    }

    [Fact]
    public async Task Keypad_OfAFlightWithTheAi_AddsTheAirspacesItIsIn()
    {
        var port = TestServer.FreePort();
        await using var maps = await MapDataStub.StartAsync(port);
        using var s = new TestServer(st => { Web(st); st.MapDataUrl = $"http://127.0.0.1:{port}"; });
        var (session, _) = await AiFlightAsync(s);
        // The keypad is polled until it shows an airspace row that the AI answers, since airspaces
        // arrive in the background.
        for (var i = 0; !(await Send(s, session, HttpMethod.Get, "api/keypad?lat=47.18&lon=7.42")).EnumerateArray().Any(r => r.GetProperty("type").GetString() == "ASP" && r.GetProperty("ai").GetBoolean()); i++)
        {
            Assert.True(i < 100, "no airspace row the AI answers on the keypad");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task Skybriefing_SignsIn_ListsAndDownloadsASet_ThatTheAerodromeIndexReads()
    {
        var port = TestServer.FreePort();
        // The briefing stub accepts these credentials and offers one LSZG entry.
        await using var site = await SkybriefingStub.StartAsync(port, "pilot", "secret", ["LSZG:GRENCHEN"]);
        using var s = new TestServer();
        // The client drives Chromium and writes its logs under the server's folder, with the
        // sign-in and manual URLs pointing at the stub.
        await using var client = new SkybriefingClient("/usr/bin/chromium", null, Path.Combine(s.Folder, "logs"),
            new Uri($"http://127.0.0.1:{port}/signinnativ"), new Uri($"http://127.0.0.1:{port}/evfr-manual"));

        Assert.True((await client.LoginAsync("pilot", "secret")).Ok);
        var set = (await client.ListAsync()).Sets.Single(x => x.Kind == "current");
        var folder = Path.Combine(s.Folder, "aerodromes");
        // The naming function turns an ICAO code into a title, and two documents must be placed in
        // the folder.
        Assert.Equal(2, (await client.DownloadAsync(set, folder, icao => icao + " Grenchen")).Placed);
        s.Server.SetAerodromesFolder(folder);
        // The index has to be pointed at the new folder and reloaded before the lookup sees the
        // files.
        s.Server.ReloadAerodromes();
        // An ordinal sort makes the comparison independent of culture.
        Assert.Equal(new[] { "LSZG_VAC.pdf", "LS_ADINFO_LSZG.pdf" },
            s.Server.Aerodromes.Find("LSZG")!.Documents.Select(d => d.FileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void RecordingTools_AreReady_WithDebiansFfmpegAndChromium()
    {
        var tools = Directory.CreateTempSubdirectory("dormetor-tools-").FullName;
        Directory.CreateDirectory(Path.Combine(tools, "ffmpeg", "bin"));
        Directory.CreateDirectory(Path.Combine(tools, "chromium", "chrome-win64"));
        // The symbolic links give the system's ffmpeg and Chromium the Windows file names that the
        // tools folder expects.
        File.CreateSymbolicLink(Path.Combine(tools, "ffmpeg", "bin", "ffmpeg.exe"), "/usr/bin/ffmpeg");
        File.CreateSymbolicLink(Path.Combine(tools, "chromium", "chrome-win64", "chrome.exe"), "/usr/bin/chromium");
        using var s = new TestServer(st => st.ToolsFolder = tools);
        // The server reports its tools as ready with these links in place.
        Assert.True(s.Server.Tools.Status().Ready);
    }

    static void Web(AppSettings st)
    {
        // The web edition is needed for these AI rooms and admin calls, and the password must
        // match the one CreditsAsync logs in with.
        st.Edition = "web";
        st.AdminPassword = "admin-pw";
    }

    static async Task<string> HelloAsync(TestServer s)
    {
        // The hello call hands out a new session id.
        using var r = await s.Http.PostAsync("api/session/hello", null);
        using var j = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
        return j.RootElement.GetProperty("session").GetString()!;
    }

    /// <summary>A pilot with his simulated aircraft at LSZG in his own room with the AI controller.</summary>
    static async Task<(string Session, string Flight)> AiFlightAsync(TestServer s)
    {
        var session = await HelloAsync(s);
        // ai = true starts the flight in the pilot's own room with the AI controller.
        var flight = (await Send(s, session, HttpMethod.Post, "api/session/sim", new { callsign = "HB-KLM", from = "LSZG", to = "LSZB", parking = "1", ai = true })).GetProperty("id").GetString()!;
        // 121.825 is the same frequency that Utter posts with.
        await Send(s, session, HttpMethod.Post, $"api/flights/{flight}/com1", new { activeMhz = 121.825 });
        return (session, flight);
    }

    static async Task<JsonElement> Send(TestServer s, string session, HttpMethod method, string url, object? body = null, HttpContent? content = null)
    {
        // Given content wins over body, and with neither the request has no content.
        using var m = new HttpRequestMessage(method, url) { Content = content ?? (body is null ? null : JsonContent.Create(body)) };
        m.Headers.Add("X-Session", session);
        using var r = await s.Http.SendAsync(m);
        var text = await r.Content.ReadAsStringAsync();
        // On failure, the message shows the URL, the status code and the response text.
        Assert.True(r.IsSuccessStatusCode, $"{url}: {(int)r.StatusCode} {text}");
        // Clone gives an element that no longer depends on the parsed document.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>A call on Grenchen Ground, as a WAV whose comment carries what was said.</summary>
    static Task<JsonElement> Utter(TestServer s, string session, string flight, string said)
    {
        // The WAV bytes are sent as audio/wav to the utterance endpoint for this flight on
        // 121.825.
        var content = new ByteArrayContent(Wav(said));
        content.Headers.ContentType = new("audio/wav");
        return Send(s, session, HttpMethod.Post, $"api/ai/utterance?flight={flight}&freq=121.825", content: content);
    }

    static async Task<JsonElement> CreditsAsync(TestServer s)
    {
        using var login = new HttpRequestMessage(HttpMethod.Post, "api/admin/login") { Content = JsonContent.Create(new { password = "admin-pw" }) };
        // The Origin header carries the server's own origin.
        login.Headers.Add("Origin", s.Http.BaseAddress!.GetLeftPart(UriPartial.Authority));
        (await s.Http.SendAsync(login)).EnsureSuccessStatusCode();
        using var j = JsonDocument.Parse(await s.Http.GetStringAsync("api/admin/credits"));
        // Clone keeps the element usable after j is disposed at the end of the method.
        return j.RootElement.Clone();
    }

    /// <summary>Two seconds of 16 kHz mono silence with <paramref name="comment"/> in its LIST/INFO ICMT chunk.</summary>
    static byte[] Wav(string comment)
    {
        // The comment is UTF-8 with a closing NUL, padded to an even length, so "taxi" gives 5
        // bytes and then 6.
        var text = Encoding.UTF8.GetBytes(comment + "\0");
        if (text.Length % 2 == 1) text = [.. text, 0];
        // 16000 samples per second, 2 bytes per sample, 2 seconds: 64000 bytes of samples.
        const int bytes = 16000 * 2 * 2;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The RIFF size counts everything after itself: 4 for "WAVE", 24 for the fmt chunk, 20 for
        // the LIST, INFO and ICMT headers, the text, 8 for the data header, and the samples; a
        // 6-byte text gives 64062.
        w.Write("RIFF"u8); w.Write(4 + 24 + 20 + text.Length + 8 + bytes); w.Write("WAVE"u8);
        // PCM format 1, one channel, 16000 Hz, 32000 bytes per second, 2-byte blocks, 16 bits per
        // sample.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        // The LIST size is 12 plus the text: "INFO" (4), the ICMT header (8) and the padded
        // comment.
        w.Write("LIST"u8); w.Write(12 + text.Length); w.Write("INFO"u8); w.Write("ICMT"u8); w.Write(text.Length); w.Write(text);
        // The samples are all zeros.
        w.Write("data"u8); w.Write(bytes); w.Write(new byte[bytes]);
        return ms.ToArray();
    }
}

/// <summary>
/// This class joins the non-parallel collection because applying the update writes into
/// AppContext.BaseDirectory.
/// </summary>
[Collection("install folder")]
public class UpdateServiceTests
{
    [Fact]
    public async Task Update_IsFound_Applied_AndTheRestartWaitsForThisProcess()
    {
        var port = TestServer.FreePort();
        // The zip carries this install's own wwwroot/ and data/, so applying it changes nothing the other tests read.
        await using var site = await UpdateServerStub.StartAsync(port, "99.0.0", AppContext.BaseDirectory);
        using var s = new TestServer(st => st.UpdateUrl = $"http://127.0.0.1:{port}/manifest.xml");
        // The restarted program writes this file, and deleting it first means only this run's
        // restart can make it appear.
        var restarted = Path.Combine(AppContext.BaseDirectory, "restarted-with.txt");
        File.Delete(restarted);

        (await s.Http.PostAsync("api/update/check", null)).EnsureSuccessStatusCode();
        // The check must have found the version that the stub offers.
        Assert.Equal("99.0.0", s.Server.Updates.Available?.VersionText);
        var apply = await s.Http.PostAsync("api/update/apply", null);
        Assert.True(apply.IsSuccessStatusCode, await apply.Content.ReadAsStringAsync());
        // The test polls up to 100 times, 100 ms apart, for the restart's file.
        for (var i = 0; !File.Exists(restarted); i++)
        {
            Assert.True(i < 100, "the new exe was not started");
            await Task.Delay(100);
        }
        // The restart's arguments start with --wait-pid and this test process's id.
        Assert.StartsWith($"--wait-pid {Environment.ProcessId}", File.ReadAllText(restarted));
    }
}
