/*
 * Checks the AI radio controller end to end through a FlightManager, from a pilot's call to the
 * reply, the readback grade and the debrief. Manager builds the manager on the shipped procedures
 * and a temp aerodromes folder. AtGrenchen starts the simulated flight and swaps in an AI clock
 * that moves ten seconds per read. Inbound then puts the aircraft in the air so the ticks of
 * Refresh hand it over. Tests feed typed or transcribed calls through CallMade or OnUtteranceAsync
 * and read the pending decision, the AI log, the debrief or a stored correction. Two small nested
 * classes give fixed brain and transcriber replies.
 */
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Settings;

namespace DORMETOR.Tests;

public class AiControllerTests
{
    /// <summary>The manager with the AI's services on the shipped Grenchen procedures, AI on in the main room,
    /// an aerodromes folder that knows Grenchen's position, tower and reporting points, and the weather
    /// held at a westerly wind (258/10), so runway 25 is in use whenever the tests run.</summary>
    static FlightManager Manager(ITranscriber? ears = null, IBrainClient? brain = null)
    {
        var procedures = new ProcedureStore();
        // Procedures come from the data folder copied next to the test binaries, so the shipped
        // Grenchen files are what every test here runs on.
        procedures.Load(Path.Combine(AppContext.BaseDirectory, "data"));
        // A fresh temp root on each call keeps the aerodrome files of one test from leaking into
        // another.
        var root = Directory.CreateTempSubdirectory("dormetor-ai-").FullName;
        var lszg = Directory.CreateDirectory(Path.Combine(root, "LSZG Grenchen")).FullName;
        // The tower frequency written here, 120.100, is the one the inbound handover must read out
        // in InboundFlight_GetsTheInformationsHandoverFromTheTick.
        File.WriteAllText(Path.Combine(lszg, AerodromeIndex.ExtraFileName),
            """{ "elevationFt": 1411, "arp": [47.1816, 7.4172], "frequencies": { "TWR": ["120.100"] } }""");
        // Two reporting points, E/ECHO and W/WHISKEY, with no routes or notes.
        File.WriteAllText(Path.Combine(lszg, AerodromeIndex.PointsFileName), """
            { "points": [ { "name": "E", "fullName": "ECHO", "lat": 47.16, "lon": 7.47 },
                          { "name": "W", "fullName": "WHISKEY", "lat": 47.17, "lon": 7.33 } ], "routes": [], "notes": [] }
            """);
        // The delegate argument throws, so a test that reaches it fails at once, and the airspace
        // monitor gets an empty list.
        var fm = new FlightManager(new AppSettings(), new AerodromeIndex(root), _ => throw new NotSupportedException(),
            new AirspaceMonitor(() => []));
        // Without a brain client the Brain slot stays null, and the typed tower call below gets a
        // templated answer; with one, the client is wrapped with a prompt builder over the same
        // procedures and templates.
        fm.AiServices = new AiServices(procedures, RtfTemplates.Default, null!, null, Transcriber: ears,
            Brain: brain is null ? null : new Brain(brain, new PromptBuilder(procedures, RtfTemplates.Default)));
        fm.DefaultRoom.Ai.Enabled = true;
        // The fixed UTC instant pins the frozen weather, and the "runway 25" assertions rely on
        // it.
        fm.FreezeWeather(new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc));
        return fm;
    }

    /// <summary>The settings' simulated aircraft, parked at Grenchen on the tower frequency; each AI tick of
    /// <see cref="FlightManager.Refresh"/> is ten seconds on.</summary>
    static async Task<(FlightManager, Flight, AiController)> AtGrenchen(ITranscriber? ears = null, IBrainClient? brain = null)
    {
        var fm = Manager(ears, brain);
        // An empty start request takes the plan from the settings, and a null session id has the
        // manager issue a new session.
        var f = await fm.StartSimFlightAsync(fm.IssueSession(null, out _).Id, new SimStartRequest("", "", [], null, null));
        // The flight's State is filled asynchronously; this polls up to 100 × 20 ms, about two
        // seconds, and goes on even if it stays null.
        for (var i = 0; i < 100 && f.State is null; i++) await Task.Delay(20);
        var t = DateTime.UtcNow;
        // Each read adds ten seconds to the captured t and returns it, so the first read gives
        // start + 10 s and the second start + 20 s.
        fm.AiClock = () => t += TimeSpan.FromSeconds(10);
        // A zero interval lets every Refresh run an AI tick, which the tick counts in Inbound and
        // in the tests depend on.
        fm.AiTickInterval = TimeSpan.Zero;
        return (fm, f, fm.AiOf(f)!);
    }

    /// <summary>The same aircraft from Zurich, airborne 3 NM from Grenchen: two ticks hand it to the tower.</summary>
    static async Task<(FlightManager, Flight, AiController)> Inbound(ITranscriber? ears = null)
    {
        var (fm, f, ai) = await AtGrenchen(ears);
        (f.Departure, f.Destination) = ("LSZH", "LSZG");
        // In the simulator, jumping to waypoint 1 puts the aircraft in the air, as FlightsTests
        // also checks.
        Assert.True(fm.JumpTo(f.Id, 1));
        // Waits, again up to about two seconds, until the state reports the aircraft off the
        // ground before the ticks run.
        for (var i = 0; i < 100 && f.State is not { OnGround: false }; i++) await Task.Delay(20);
        fm.Refresh();
        fm.Refresh();
        return (fm, f, ai);
    }

    [Fact]
    public async Task TypedCall_ToTheTower_GetsTheTemplatedAnswer_AndTheReadbackIsGraded()
    {
        var (fm, f, ai) = await AtGrenchen();
        await using var _ = fm;
        // The unit key joins role and aerodrome as "TWR|LSZG"; the call is only queued here, and
        // the Refresh after it produces the pending decision.
        Assert.True(fm.CallMade(f.Id, "TWR|LSZG", $"Grenchen Tower, {f.Callsign}, ready for departure"));
        fm.Refresh();
        var life = ai.LifeOf(f.Id)!;
        var d = life.Pending!;
        Assert.Equal("TWR.departure.ready", d.Template);
        Assert.StartsWith($"{f.Callsign}, wind ", d.Spoken);
        Assert.Contains("runway 25", d.Readback);

        // The reply is the expected readback items joined by commas with the callsign appended,
        // e.g. "…, runway 25, <callsign>", which grades as a readback and clears the pending
        // decision.
        var r = await ai.OnUtteranceAsync(f, new Transcript(string.Join(", ", d.Readback) + ", " + f.Callsign, 0.9, []));
        Assert.Equal("readback", r.Heard!.Verdict);
        Assert.Null(life.Pending);
    }

    [Fact]
    public async Task InboundFlight_GetsTheInformationsHandoverFromTheTick()
    {
        var (fm, f, ai) = await Inbound();
        await using var _ = fm;
        // Single fails if the two ticks produced more than one transmission, so this also checks
        // that the handover is not repeated.
        var said = ai.Log.Recent.Single(e => e.Kind == "spoken");
        Assert.Equal(("FIS.handover.arrival", $"{f.Callsign}, contact Grenchen Tower 120.100"), (said.Template, said.Spoken));
        Assert.Equal(RadioState.ArrivalCall, ai.LifeOf(f.Id)!.State);
        Assert.DoesNotContain(ai.Log.Recent, e => e.Kind == "error");   // no watchdog failed
    }

    [Fact]
    public async Task SpokenCall_IsTranscribedWithTheFlightsWords_AndAnswered()
    {
        // Passing the transcriber through Inbound gives the AI ears, which the next assertion
        // reads back.
        var ears = new Ears();
        var (fm, f, ai) = await Inbound(ears);
        await using var _ = fm;
        Assert.True(ai.Ears);
        ears.Text = $"Grenchen Tower, {f.Callsign}, {f.AircraftType}, Bueren, 4500 feet, for landing";
        // KeytermsFor lists the flight's words for the transcriber; Ears stores them so the test
        // can check the callsign and the unit name are among them.
        var t = await ears.TranscribeAsync([1, 2, 3], "audio/webm", ai.KeytermsFor(f));
        Assert.Contains(f.Callsign, ears.Keyterms!);
        Assert.Contains("Grenchen Tower", ears.Keyterms!);

        // After the handover the flight is in the arrival-call state, so the initial call is
        // answered with the tower's arrival template.
        var r = await ai.OnUtteranceAsync(f, t!);
        Assert.Equal("TWR.arrival.initial", r.Decision!.Template);
        Assert.StartsWith($"{f.Callsign}, runway 25, QNH ", r.Decision.Spoken);
    }

    [Fact]
    public async Task TrainersSay_IsSpokenByTheUnit_AndStoredAsACorrection()
    {
        var (fm, f, ai) = await AtGrenchen();
        await using var _ = fm;
        // Corrections go to their own temp folder; the second store opened on it below proves the
        // correction was written to disk, not just kept in memory.
        var folder = Directory.CreateTempSubdirectory("dormetor-corr-").FullName;
        var o = ai.Trainer("say", f, "TWR|LSZG", $"{f.Callsign}, check the QNH 1015", "s1", new CorrectionStore(folder));
        Assert.Equal((200, "TWR|LSZG"), (o.Status, o.Unit));
        var stored = new CorrectionStore(folder).Get(o.Correction!.Id)!;
        Assert.Equal(("say", f.Id, "s1"), (stored.Kind, stored.FlightId, stored.Session));
        // The trainer's line is looked for in the log only after a Refresh has run.
        fm.Refresh();
        Assert.Contains(ai.Log.Recent, e => e.Kind == "spoken" && e.Spoken == $"{f.Callsign}, check the QNH 1015");
    }

    [Fact]
    public async Task FailedCall_IsRecordedInTheDebrief_AndAStrikeTakesItOut()
    {
        var (fm, f, ai) = await AtGrenchen();
        await using var _ = fm;
        // A call with only the callsign and "ready" is graded as failed and leaves a grade item
        // with at least one rule in the debrief.
        await ai.OnUtteranceAsync(f, new Transcript($"{f.Callsign}, ready", 0.9, []));
        var view = fm.Debriefs.ViewOf(f.Id)!;
        var item = view.Items.Single(i => i.Kind == DebriefItem.KindGrade);
        Assert.NotEmpty(item.Rules);
        Assert.True(view.Major + view.Minor + view.Critical > 0);

        // Striking the item by its sequence number moves it into the struck count and drops the
        // major, minor and critical totals back to zero.
        Assert.True(fm.Debriefs.Strike(f.Id, item.Seq, true));
        var struck = fm.Debriefs.ViewOf(f.Id)!;
        Assert.Equal(1, struck.Struck);
        Assert.Equal(0, struck.Major + struck.Minor + struck.Critical);
    }

    [Fact]
    public async Task BrainsTaxiClearance_IsSpokenWithItsTaxiwaysAndHoldingPoint()
    {
        var (fm, f, ai) = await AtGrenchen(brain: new TaxiBrain());
        await using var _ = fm;
        var r = await ai.OnUtteranceAsync(f, new Transcript($"Grenchen Tower, {f.Callsign}, at stand 1, request a photo flight over the Weissenstein", 0.9, []));
        // The brain's spoken text is only "taxi to holding point C1"; the ", via A C" ending comes
        // from the taxiways in its TAXI action.
        Assert.EndsWith("taxi to holding point C1, via A C", r.Decision!.Spoken);
    }

    /// <summary>
    /// Returns the same TAXI answer for runway 25 whatever the request holds.
    /// </summary>
    sealed class TaxiBrain : IBrainClient
    {
        public bool Available => true;
        public Task<BrainResponse> DecideAsync(BrainRequest request, CancellationToken ct = default) =>
            Task.FromResult(new BrainResponse(BrainOutcome.Answer,
                """{"intent":"request","grade":null,"action":{"kind":"TAXI","via":null,"altFt":null,"altLimit":null,"qnh":null,"squawk":null,"report":[],"expectMin":null,"contact":null,"runway":"25","taxi":{"via":["A","C"],"holdingPoint":"C1","holdShort":null},"parking":null},"spoken":"taxi to holding point C1","feedback":null,"confidence":0.9}""",
                new BrainUsage(2_000, 50), "end_turn", 200, 12));
    }

    sealed class Ears : ITranscriber
    {
        /// <summary>
        /// Set by the test before the transcription it should return.
        /// </summary>
        public string Text = "";
        public IReadOnlyList<string>? Keyterms;
        public bool Available => true;
        public Task<Transcript?> TranscribeAsync(byte[] audio, string contentType, IReadOnlyList<string> keyterms, CancellationToken ct = default)
        {
            // Kept so the test can inspect the words the controller asked for.
            Keyterms = keyterms;
            return Task.FromResult<Transcript?>(new Transcript(Text, 0.95, [], "test"));
        }
    }
}
