/*
 * Exercises the pages in wwwroot end to end: a real TestServer, plain HTTP for the list of pages,
 * and a headless Chromium driven by the nested Browser class, which evaluates JavaScript in the
 * page over the DevTools websocket. The tests act through the page's own forms, buttons and
 * globals such as last, then poll with WaitAsync until the DOM shows the expected result. Many
 * predicates also click once their element appears, using the comma operator so that the action
 * and a true result come together. The render test combines the server's exam manager, HTTP calls
 * and the replay page, then polls the render job until a video file exists.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DORMETOR.Core.Exams;
using DORMETOR.Stubs;

namespace DORMETOR.Tests;

/// <summary>The pages in wwwroot, as the running server serves them and a browser uses them.</summary>
public class PagesTests
{
    /// <summary>
    /// Every Browser and the render kit's linked chrome.exe use this binary, so these tests need
    /// Chromium installed at this path.
    /// </summary>
    const string ChromiumPath = "/usr/bin/chromium";

    [Fact]
    public async Task Server_ServesEveryPage()
    {
        // Each test gets a fresh, empty temporary kit folder, so tests share no recordings or
        // tools.
        var kit = Directory.CreateTempSubdirectory("dormetor-kit-").FullName;
        using var s = new TestServer(st => st.ExamKitFolder = kit);
        // "" is the root page, and "review" must be served without an extension as well as under
        // review.html.
        foreach (var page in new[] { "", "replay.html", "review", "review.html", "settings.html", "condor.html", "trust.html" })
        {
            using var r = await s.Http.GetAsync(page);
            Assert.True(r.IsSuccessStatusCode, page + ": " + r.StatusCode);
            // MediaType leaves out parameters such as charset, so "text/html; charset=utf-8" still
            // passes.
            Assert.Equal("text/html", r.Content.Headers.ContentType?.MediaType);
        }
    }

    [Fact]
    public async Task IndexPage_PilotFliesFromTheGroundChart_ThenTheExaminerRecordsAnExam()
    {
        var kit = Directory.CreateTempSubdirectory("dormetor-kit-").FullName;
        using var s = new TestServer(st => { st.ExamKitFolder = kit; st.RecordingsFolder = Path.Combine(kit, "Recordings"); });
        // The browser is declared after the server, so await using disposes it first.
        await using var browser = await Browser.OpenAsync(s.Http.BaseAddress!.ToString());
        // The page reports its role in #conn once its socket is live, and every later step depends
        // on that.
        await browser.WaitAsync("document.getElementById('conn').textContent.startsWith('live as pilot')");

        // The cruise the plan suggests, then a flight from stand 1 at Grenchen.
        await browser.EvalAsync("(f => { f.from.value = 'LSZG'; f.to.value = 'LSZB'; f.parking.value = '1'; f.callsign.value = 'HBPAG'; document.getElementById('bSuggest').click(); return 1; })(document.getElementById('fStart'))");
        // The test waits until the suggestion has filled the cruise field, and only then submits
        // the form.
        await browser.WaitAsync("document.getElementById('fStart').cruise.value !== ''");
        await browser.EvalAsync("document.getElementById('fStart').requestSubmit()");
        // Both conditions are required: the own-aircraft element must name the callsign and must
        // carry a non-empty position.
        await browser.WaitAsync("document.getElementById('own').textContent.includes('HBPAG') && document.getElementById('own').dataset.pos !== ''");
        // EvalAsync returns JSON text, so first holds a quoted string, and a later step splices it
        // into a script as a JavaScript string literal.
        var first = await browser.EvalAsync("document.getElementById('own').dataset.pos");
        // A tap on the ground chart's holding point taxis it there; the event shows with its time.
        await browser.EvalAsync("(f => { f.icao.value = 'LSZG'; f.requestSubmit(); return 1; })(document.getElementById('fGround'))");
        // The predicate clicks the B1 button as soon as it exists and returns true through the
        // comma operator, so the click happens once and ends the wait.
        await browser.WaitAsync("[...document.getElementById('nodes').children].some(b => b.textContent === 'B1' && (b.click(), true))");
        // The backslashes are doubled for C#, so the page sees \d\d:\d\d:\d\d, the event's time
        // stamp in front of its text.
        await browser.WaitAsync("/\\d\\d:\\d\\d:\\d\\d GNDCLICK pilot selected B1/.test(document.getElementById('events').textContent)");
        // The position has to differ from first, which shows that the aircraft taxied after the
        // tap.
        await browser.WaitAsync($"document.getElementById('own').dataset.pos !== {first}");

        // Exams: the examiner starts and runs an exam; his push-to-talk is recorded as the exam's audio, then he ends it.
        await browser.EvalAsync("document.querySelector('[name=role][value=atc]').click()");
        // Choosing the atc role turns the same tab into a controller, and this waits until the
        // page says so.
        await browser.WaitAsync("document.getElementById('conn').textContent.startsWith('live as controller')");
        await browser.EvalAsync("document.getElementById('bExamOn').click()");
        // The new exam starts paused, so Resume is clicked as soon as the state says "paused".
        await browser.WaitAsync("document.getElementById('examState').textContent.includes('paused') && (document.getElementById('bExamResume').click(), true)");
        // dispatchEvent returns true for a non-cancelable event, so pointerdown is sent once,
        // after the running exam shows up in last.
        await browser.WaitAsync("last.exam && last.exam.id && !last.exam.paused && document.getElementById('bTalk').dispatchEvent(new PointerEvent('pointerdown'))");
        // Push-to-talk is held for about 1.5 s, and Chromium's fake microphone supplies the audio.
        await Task.Delay(1500);
        await browser.EvalAsync("document.getElementById('bTalk').dispatchEvent(new PointerEvent('pointerup'))");
        // The examiner's microphone must have stopped and recorded at least one chunk, which shows
        // the talk was kept as exam audio.
        await browser.WaitAsync("last.exam.participants.some(p => p.mic && p.mic.state === 'stopped' && p.mic.chunks > 0)");
        // The confirm field has to hold "confirm" before bExamEnd is clicked.
        await browser.EvalAsync("document.getElementById('confirm').value = 'confirm'; document.getElementById('bExamEnd').click()");
        await browser.WaitAsync("document.getElementById('examState').textContent.includes('ended')");
    }

    [Fact]
    public async Task IndexPage_WebEdition_SessionVoiceControllerAndAi_ThenTheAdminPage()
    {
        // Each stub gets its own free port, and these ports are passed into the settings below.
        int livekitPort = TestServer.FreePort(), sttPort = TestServer.FreePort(), updatePort = TestServer.FreePort(), mapsPort = TestServer.FreePort();
        // Resources declared with await using are disposed in reverse order, so the stubs outlive
        // the server and the browser that call them.
        await using var maps = await MapDataStub.StartAsync(mapsPort);
        await using var livekit = await LiveKitStub.StartAsync(livekitPort, "devkey", "devsecret");
        await using var stt = await DeepgramStub.StartAsync(sttPort);
        await using var updates = await UpdateServerStub.StartAsync(updatePort);
        using var s = new TestServer(st =>
        {
            (st.Edition, st.AdminPassword, st.UpdateUrl, st.MapDataUrl) = ("web", "admin-pw", $"http://127.0.0.1:{updatePort}/manifest.xml", $"http://127.0.0.1:{mapsPort}");
            (st.LiveKitApiUrl, st.LiveKitApiKey, st.LiveKitApiSecret) = ($"http://127.0.0.1:{livekitPort}", "devkey", "devsecret");
            (st.DeepgramUrl, st.DeepgramKey) = ($"http://127.0.0.1:{sttPort}", "stand-in");
        });
        await using var browser = await Browser.OpenAsync(s.Http.BaseAddress!.ToString());
        // In the web edition the #room panel is visible as well as the pilot connection.
        await browser.WaitAsync("document.getElementById('conn').textContent.startsWith('live as pilot') && !document.getElementById('room').hidden");

        // Web edition: a public session made on the page, its QR and link, in the public list; the voice token and the LiveKit client's join.
        await browser.EvalAsync("(f => { f.label.value = 'Evening circuit'; f.public.checked = true; f.requestSubmit(); return 1; })(document.getElementById('fRoom'))");
        // Whoever creates the session becomes its controller, and naturalWidth becomes greater
        // than 0 only once the QR image has loaded.
        await browser.WaitAsync("document.getElementById('conn').textContent.startsWith('live as controller') && document.getElementById('qr').naturalWidth > 0 && document.getElementById('joinLink').href.includes('/j/')");
        await browser.EvalAsync("document.getElementById('bPublic').click(); document.getElementById('bVoice').click()");
        // The public list must show the session, and the voice state must show a controller token
        // that has not yet joined.
        await browser.WaitAsync("document.getElementById('pubList').textContent.includes('Evening circuit') && document.getElementById('voiceState').textContent.includes('CONTROLLER, not joined')");

        // The admin page makes a permanent room with the AI controller in training.
        await browser.EvalAsync("location.href = '/settings.html'");
        // The predicate logs in once the login form shows, with the AdminPassword from the
        // settings.
        await browser.WaitAsync("location.pathname === '/settings.html' && !document.getElementById('login').hidden && (f => (f.password.value = 'admin-pw', f.requestSubmit(), true))(document.getElementById('fLogin'))");
        // Text in the costs panel shows that the admin view has loaded, and then the
        // permanent-room form is sent with fixed codes and the AI enabled in training.
        await browser.WaitAsync("document.getElementById('costs').textContent && (f => (f.label.value = 'Training', f.code.value = '234 567 891', f.controllerCode.value = '418-205', f.enabled.checked = f.training.checked = true, f.requestSubmit(), true))(document.getElementById('fPerm'))");
        // The confirmation message repeats the code as it was typed, spaces included.
        await browser.WaitAsync("document.getElementById('msg').textContent === 'room 234 567 891 created'");

        // Controller: joined with the room's codes, a scenario card, the coverage and a trainer's note.
        await browser.EvalAsync("location.href = '/'");
        // The test joins the permanent room with the two codes that were chosen on the admin page.
        await browser.WaitAsync("location.pathname === '/' && !document.getElementById('room').hidden && (f => (f.code.value = '234 567 891', f.controllerCode.value = '418-205', f.requestSubmit(), true))(document.getElementById('fJoin'))");
        // last.room.code drops the spaces ('234 567 891' becomes '234567891'), and the scenario
        // card is sent with runway 25 once its unit field has a value.
        await browser.WaitAsync("document.getElementById('conn').textContent.startsWith('live as controller') && last.room && last.room.code === '234567891' && document.getElementById('fScen').unit.value && (f => (f.runway.value = '25', f.requestSubmit(), true))(document.getElementById('fScen'))");
        // Setting .value fires no change event, so the script calls the handler itself.
        await browser.EvalAsync("(c => { c.value = 'harsh'; c.onchange(); return 1; })(document.getElementById('cov'))");
        await browser.WaitAsync("document.getElementById('scens').textContent.includes('runway 25') && last.room.coverage === 'harsh'");
        // say('') clears #msg first, so the 'ok' awaited below comes from this submit and not from
        // an earlier one.
        await browser.EvalAsync("say(''); (f => { f.text.value = 'watch the QNH'; f.requestSubmit(); return 1; })(document.getElementById('fTrain'))");
        await browser.WaitAsync("document.getElementById('msg').textContent === 'ok'");
        await browser.EvalAsync("document.getElementById('bLeave').click()");
        await browser.WaitAsync("document.getElementById('roomInfo').textContent === 'left the session'");

        // The AI: a solo flight without the AI controller, where push-to-talk posts no call to the AI and shows no error;
        // then with it, where the spoken call is transcribed and answered; the AI log.
        await browser.EvalAsync("document.querySelector('[name=role][value=pilot]').click()");
        // This solo flight is started without ticking the AI box.
        await browser.EvalAsync("(f => { f.from.value = 'LSZG'; f.to.value = 'LSZB'; f.parking.value = '1'; f.callsign.value = 'HB-KLA'; f.requestSubmit(); return 1; })(document.getElementById('fStart'))");
        // Once the flight has no AI room, fetch is wrapped so that every requested URL is recorded
        // in window.posts and still sent, and then push-to-talk starts.
        await browser.WaitAsync("last.flight && last.room && !last.ai.room && (window.posts = [], window.fetch = (f => (u, o) => (posts.push(u), f(u, o)))(window.fetch), document.getElementById('bTalk').dispatchEvent(new PointerEvent('pointerdown')))");
        await Task.Delay(1500);
        await browser.EvalAsync("document.getElementById('bTalk').dispatchEvent(new PointerEvent('pointerup'))");
        // After release, rec (a page global) is cleared, no utterance was posted, and #msg keeps
        // its "ok" class, which means no error was shown.
        await browser.WaitAsync("!rec && !posts.some(u => u.startsWith('/api/ai/utterance')) && document.getElementById('msg').className === 'ok'");
        // Resubmitting fStart with another callsign and the AI box ticked starts a new flight with
        // the AI controller.
        await browser.EvalAsync("(f => { f.callsign.value = 'HB-KLM'; f.ai.checked = true; f.requestSubmit(); return 1; })(document.getElementById('fStart'))");
        // COM1 is tuned through the page's com1 command form once last.ai.room exists.
        await browser.WaitAsync("last.flight.callsign === 'HB-KLM' && last.ai.room && (f => (f.activeMhz.value = '121.825', f.requestSubmit(), true))(document.querySelector('[data-cmd=com1]'))");
        // The test talks only after the tuning shows in last.flight.
        await browser.WaitAsync("last.flight.com1Mhz === 121.825 && document.getElementById('bTalk').dispatchEvent(new PointerEvent('pointerdown'))");
        await Task.Delay(1500);
        await browser.EvalAsync("document.getElementById('bTalk').dispatchEvent(new PointerEvent('pointerup')); document.getElementById('bAiLog').click()");
        // "heard:" shows that the spoken call came back transcribed, and the AI log reports the AI
        // as enabled.
        await browser.WaitAsync("document.getElementById('msg').textContent.startsWith('heard:') && document.getElementById('aiOut').textContent.includes('enabled true')");

        // The admin page: usage, credits and the admin's log; the room listed, the costs of the spoken call, the trainer's note applied; an observer tab; an update found; logout.
        await browser.EvalAsync("location.href = '/settings.html'");
        // The admin is still logged in from before, so the log already records the login.
        await browser.WaitAsync("location.pathname === '/settings.html' && document.getElementById('log').textContent.includes('login') && document.getElementById('credits').textContent.includes('Deepgram') && document.getElementById('usage').textContent.includes('free')");
        // The room line includes coverage "harsh", which the controller set earlier, and the costs
        // line for the transcription provider counts the one spoken call.
        await browser.WaitAsync("document.getElementById('rooms').textContent.includes('Training · 234 567 891 · controller id 418-205 · permanent · AI harsh training') && /Deepgram \\(ears\\).* calls 1\\/1/.test(document.getElementById('costs').textContent)");
        // The script finds the correction by its text, writes the note "agreed" and clicks that
        // entry's button.
        await browser.EvalAsync("(li => { li.querySelector('input').value = 'agreed'; li.querySelector('button').click(); })([...document.querySelectorAll('#corrections li')].find(l => l.textContent.includes('watch the QNH')))");
        // The status filter is switched to "applied" through its handler, so the list shows the
        // correction that was just applied.
        await browser.WaitAsync("document.getElementById('msg').textContent === 'correction applied' && (c => (c.value = 'applied', c.onchange(), true))(document.getElementById('cStatus'))");
        await browser.WaitAsync("document.getElementById('corrections').textContent.includes('watch the QNH · applied (agreed)')");
        // window.open is replaced so the URL is stored instead of opening a window, and the second
        // button of the Training room's entry is clicked.
        await browser.EvalAsync("window.open = u => { window.opened = u; }; [...document.querySelectorAll('#rooms li')].find(l => l.textContent.includes('Training')).querySelectorAll('button')[1].click()");
        await browser.WaitAsync("window.opened");
        // The stored URL comes back as JSON and is decoded, and [1..] drops its leading slash
        // because BaseAddress already ends with one.
        await using (var tab = await Browser.OpenAsync(s.Http.BaseAddress + JsonSerializer.Deserialize<string>(await browser.EvalAsync("window.opened"))![1..]))
            await tab.WaitAsync("document.getElementById('conn').textContent.startsWith('live as controller') && document.getElementById('roomState').textContent.includes('observer')");
        await browser.EvalAsync("document.getElementById('bCheck').click()");
        // The check reports the version that the update stub offers.
        await browser.WaitAsync("document.getElementById('update').textContent.includes('available 99.0.0')");
        await browser.EvalAsync("document.getElementById('bLogout').click()");
        // After logout the login form shows again.
        await browser.WaitAsync("!document.getElementById('login').hidden && document.getElementById('msg').textContent === 'logged out'");
    }

    [Fact]
    public async Task RenderJob_TurnsAShortRecordedExamIntoAnMp4_ThroughTheReplayPage()
    {
        var kit = Directory.CreateTempSubdirectory("dormetor-kit-").FullName;
        // The kit expects tools under Windows file names, so symbolic links point those names at
        // the system's ffmpeg and Chromium.
        Link(Path.Combine(kit, "tools", "ffmpeg", "bin", "ffmpeg.exe"), "/usr/bin/ffmpeg");
        Link(Path.Combine(kit, "tools", "chromium", "chrome-win64", "chrome.exe"), ChromiumPath);
        using var s = new TestServer(st => { st.ExamKitFolder = kit; st.RecordingsFolder = Path.Combine(kit, "Recordings"); });

        // A pilot flying a simulated aircraft, through the page's own calls.
        var pilot = await SessionAsync(s);
        var flight = await SendAsync(s, pilot, HttpMethod.Post, "api/session/sim", new { callsign = "HBREN" });
        var exams = s.Server.Exams;
        // The examiner has a fresh random key, and Resume is called because a new exam starts
        // paused.
        var exam = exams.Start(ExamManager.ParticipantKey("examiner-" + Guid.NewGuid().ToString("N")));
        exams.Resume();
        // The pilot joins as a participant with the callsign and the flight id, and
        // student.Session identifies the pilot's recording below.
        var student = exams.AddParticipant(ExamManager.ParticipantKey(pilot), "HBREN", flight["id"]!.GetValue<string>());

        // A few seconds of the pilot's tab on /ws, which the server's exam recorder writes.
        using (var ws = new ClientWebSocket())
        {
            // A pilot socket on /ws is what the exam recorder writes, and its messages are simply
            // read and discarded.
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{s.Settings.ListenPort}/ws?session={pilot}&role=pilot"), CancellationToken.None);
            var buffer = new byte[1 << 16];
            // The clock is checked only after each receive returns, so the loop runs for at least
            // 4 s.
            for (var until = DateTime.UtcNow.AddSeconds(4); DateTime.UtcNow < until;)
                await ws.ReceiveAsync(buffer, CancellationToken.None);
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
        }
        exams.End("confirm");
        // Once the exam has ended, its folder must hold recorded state bytes for the pilot's
        // session.
        Assert.True(ExamRecorder.CountsIn(exams.ExamFolder(exam.Id))[student.Session].StateBytes > 0);

        // The controller's render call: ending the exam may have queued it already.
        var controller = s.Server.Flights.OpenRenderSession();
        // The replay, which the render films, shows the recorded transmissions.
        await using (var replay = await Browser.OpenAsync($"{s.Http.BaseAddress}replay.html?audio=0&exam={exam.Id}&p={student.Session}&session={controller}"))
            await replay.WaitAsync("document.documentElement.dataset.replay === 'ready' && (replay.seek(replay.durationMs), document.getElementById('tx').children.length > 0)");
        using (var post = new HttpRequestMessage(HttpMethod.Post, $"api/exams/{exam.Id}/render"))
        {
            post.Headers.Add("X-Session", controller);
            using var r = await s.Http.SendAsync(post);
            // A 409 is accepted as well, because ending the exam may already have queued the
            // render.
            Assert.True(r.IsSuccessStatusCode || (int)r.StatusCode == 409, await r.Content.ReadAsStringAsync());
        }
        JsonNode render = null!;
        // The job is polled once a second for up to 4 minutes and stops at "done" or "failed".
        for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromMinutes(4); await Task.Delay(1000))
        {
            render = (await SendAsync(s, controller, HttpMethod.Get, $"api/exams/{exam.Id}/render", null))["render"]!;
            if (render["state"]!.GetValue<string>() is "done" or "failed") break;
        }
        // On failure, the assert message is the whole render node as JSON.
        Assert.True(render["state"]!.GetValue<string>() == "done", render.ToJsonString());
        // Single requires exactly one output of kind "video".
        var video = render["outputs"]!.AsArray().Single(o => o!["kind"]!.GetValue<string>() == "video")!;
        Assert.True(new FileInfo(video["path"]!.GetValue<string>()).Length > 1000);
    }

    static void Link(string path, string target)
    {
        // The parent directories have to exist before the link can be made.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.CreateSymbolicLink(path, target);
    }

    static async Task<string> SessionAsync(TestServer s)
    {
        // The hello call hands out a new session id.
        using var r = await s.Http.PostAsync("api/session/hello", null);
        return (await r.Content.ReadFromJsonAsync<JsonObject>())!["session"]!.GetValue<string>();
    }

    static async Task<JsonNode> SendAsync(TestServer s, string session, HttpMethod method, string path, object? body)
    {
        // A null body sends the request without content.
        using var m = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        m.Headers.Add("X-Session", session);
        using var r = await s.Http.SendAsync(m);
        var text = await r.Content.ReadAsStringAsync();
        // On failure, the message carries the path and the response text.
        Assert.True(r.IsSuccessStatusCode, path + ": " + text);
        return JsonNode.Parse(text)!;
    }

    /// <summary>Headless Chromium on one page, driven over the DevTools protocol (Runtime.evaluate only).</summary>
    sealed class Browser : IAsyncDisposable
    {
        /// <summary>
        /// The Chromium process, which DisposeAsync kills together with its child processes.
        /// </summary>
        readonly Process _process;
        /// <summary>
        /// The temporary user-data directory, which is deleted on dispose.
        /// </summary>
        readonly string _profile;
        /// <summary>
        /// The DevTools websocket of the one page this Browser drives.
        /// </summary>
        readonly ClientWebSocket _socket = new();
        /// <summary>
        /// The last request id, used to match each reply to its call; calls must not overlap, since
        /// they share this socket.
        /// </summary>
        int _id;

        Browser(Process process, string profile) { _process = process; _profile = profile; }

        public static async Task<Browser> OpenAsync(string url)
        {
            // Each browser gets its own profile, so instances share no storage and each has its
            // own port file.
            var profile = Directory.CreateTempSubdirectory("dormetor-chromium-").FullName;
            var start = new ProcessStartInfo(ChromiumPath) { RedirectStandardError = true, RedirectStandardOutput = true };
            // Port 0 lets Chromium pick a free debugging port, the two fake media-stream flags
            // give the page a microphone without a device or a permission prompt, and the URL
            // comes last as the page to open.
            foreach (var a in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-background-networking",
                "--disable-component-update", "--disable-sync", "--no-first-run", "--remote-debugging-port=0",
                "--use-fake-device-for-media-stream", "--use-fake-ui-for-media-stream",
                "--user-data-dir=" + profile, "--window-size=1280,900", url })
                start.ArgumentList.Add(a);
            var b = new Browser(Process.Start(start)!, profile);
            // Reading both redirected streams keeps their pipes drained while Chromium runs.
            b._process.BeginErrorReadLine();
            b._process.BeginOutputReadLine();
            // Chromium writes the port it chose into the profile.
            var portFile = Path.Combine(profile, "DevToolsActivePort");
            // The port file is awaited for up to 150 tries of 100 ms, about 15 s, and if it never
            // appears ReadAllLines throws.
            for (var i = 0; i < 150 && !File.Exists(portFile); i++) await Task.Delay(100);
            // The first line of the file is the port.
            var port = File.ReadAllLines(portFile)[0];
            using var http = new HttpClient();
            string? ws = null;
            // The page target may not be listed yet, so /json/list is read up to 50 times, 100 ms
            // apart, and the first target of type "page" is used.
            for (var i = 0; i < 50 && ws is null; i++, await Task.Delay(100))
                ws = JsonNode.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/json/list"))!.AsArray()
                    .FirstOrDefault(t => t!["type"]!.GetValue<string>() == "page")?["webSocketDebuggerUrl"]?.GetValue<string>();
            await b._socket.ConnectAsync(new Uri(ws!), CancellationToken.None);
            return b;
        }

        /// <summary>The value of an expression, as JSON text.</summary>
        public async Task<string> EvalAsync(string expression)
        {
            // Each call has its own id, and the reply carrying that id is the answer.
            var id = ++_id;
            // returnByValue makes DevTools send the result as a serialized value and not as an
            // object handle.
            var call = JsonSerializer.Serialize(new { id, method = "Runtime.evaluate", @params = new { expression, returnByValue = true } });
            await _socket.SendAsync(Encoding.UTF8.GetBytes(call), WebSocketMessageType.Text, true, CancellationToken.None);
            var buffer = new byte[1 << 16];
            while (true)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult r;
                // Frames are read into one stream until EndOfMessage, so replies larger than the
                // 64 KiB buffer still parse.
                do { r = await _socket.ReceiveAsync(buffer, CancellationToken.None); message.Write(buffer, 0, r.Count); } while (!r.EndOfMessage);
                var answer = JsonNode.Parse(message.ToArray())!;
                // Events and replies to other ids are skipped.
                if (answer["id"]?.GetValue<int>() != id) continue;
                var value = answer["result"]?["result"]?["value"];
                // A reply without a value, such as for undefined, gives the text "null".
                return value?.ToJsonString() ?? "null";
            }
        }

        /// <summary>Polls an expression until it is true (30 s at most).</summary>
        public async Task WaitAsync(string expression)
        {
            for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(250))
                if (await EvalAsync("!!(" + expression + ")") == "true") return;
            // The failure message adds the page's #msg text, where the page shows its last status.
            Assert.Fail("the page never showed: " + expression + "\nmessage: " + await EvalAsync("document.getElementById('msg').textContent"));
        }

        public async ValueTask DisposeAsync()
        {
            _socket.Dispose();
            // InvalidOperationException is caught, which covers a process that has already exited.
            try { _process.Kill(entireProcessTree: true); await _process.WaitForExitAsync(); } catch (InvalidOperationException) { }
            _process.Dispose();
            // An IOException while deleting the profile is ignored, so dispose still completes.
            try { Directory.Delete(_profile, true); } catch (IOException) { }
        }
    }
}
