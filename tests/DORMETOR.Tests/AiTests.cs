/*
 * Unit checks for the AI's parts on their own: the Normalizer turning spoken words into callsign,
 * unit, points, levels and numbers; the Grader's readback verdicts; GroundRules; the RadioLife
 * state machine; the Validator that refuses what a unit may not say; the Brain booking costs into
 * a CostLedger under a monthly cap; and the ATIS text built from the shipped procedures. The
 * normalizer tests share one context with a single callsign, two unit names, one point and four
 * taxiways.
 */
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Flights;

namespace DORMETOR.Tests;

public class AiTests
{
    static readonly NormalizerContext Ctx = new(["HB-KFA"], ["Grenchen Tower", "Grenchen Ground"], ["ECHO"], ["A", "B", "C", "D"]);

    [Fact]
    public void Normalizer_ReadsCallsignFrequencyLevelAndRunway()
    {
        var n = new Normalizer();
        // Phonetic letters become "HB-KFA", "Cessna one seventy two" the token "c172", and spelled
        // digits the altitude 3500, runway "25" and QNH 1013.
        var c = n.Normalize("Grenchen Tower, Hotel Bravo Kilo Foxtrot Alfa, Cessna one seventy two, ECHO, "
            + "three thousand five hundred feet, runway two five, QNH one zero one three", Ctx);
        Assert.Equal("HB-KFA", c.Callsign);
        Assert.Equal("hbkfa", c.Tokens[c.CallsignIndex]);
        Assert.Equal("Grenchen Tower", c.Unit);
        Assert.Contains("c172", c.Tokens);
        Assert.Equal(["ECHO"], c.Points);
        Assert.Equal(3500, c.AltitudeFt);
        Assert.Equal("25", c.Runway);
        Assert.Equal(1013, c.Qnh);

        // Spelled digits with "point" read as the frequency "121.825"; only the last three letters
        // of the callsign count as a fragment, and the call raises the two flags asserted below.
        var f = n.Normalize("one two one point eight two five, roger wilco, Kilo Foxtrot Alfa", Ctx);
        Assert.Equal("121.825", f.Frequency);
        Assert.True(f.CallsignFragment);
        Assert.Equal(["E-L10", "E-L5"], f.Flags);
        Assert.Equal(75, n.Normalize("climbing flight level seven five, HB-KFA", Ctx).FlightLevel);
        // Glued taxiways are split against the chart's ids.
        Assert.Equal(["A1", "B2"], n.Normalize("taxi via A1B2, HB-KFA", Ctx with { ChartIds = ["A1", "B2"] }).Taxiways);
    }

    [Fact]
    public void Readback_HoldShortWordingAndWrongQnh_AreCorrected()
    {
        // The four items are what the pilot must read back; the first reply says "bravo one" and
        // "zero seven" and still matches the written items.
        var g = new Grader();
        var items = new[] { "holding point B1", "runway 07", "holding short of runway 07", "QNH 1013" };
        var ok = g.GradeReadback(items, g.Normalizer.Normalize("holding point bravo one runway zero seven, holding short runway 07, QNH 1013, HB-KFA", Ctx), "HB-KFA", Ctx, false);
        Assert.True(ok.Correct, ok.Feedback);

        // Saying "hold short" where "holding short" is expected fails with a HoldingShort
        // correction tied to rule CH-5.2.
        var wording = g.GradeReadback(items, g.Normalizer.Normalize("holding point B1 runway 07, hold short runway 07, QNH 1013, HB-KFA", Ctx), "HB-KFA", Ctx, true);
        Assert.False(wording.Correct);
        Assert.Equal(ReadbackCorrection.HoldingShort, wording.Correction!.Kind);
        Assert.Contains("CH-5.2", wording.RuleIds);

        // QNH 1012 against the expected 1013 gives a Negative correction naming "QNH 1013", and
        // only that item has a problem; the other three are untouched.
        var qnh = g.GradeReadback(items, g.Normalizer.Normalize("holding point B1 runway 07, holding short runway 07, QNH 1012, HB-KFA", Ctx), "HB-KFA", Ctx, false);
        Assert.Equal(ReadbackCorrection.Negative, qnh.Correction!.Kind);
        Assert.Equal("QNH 1013", qnh.Correction.Item);
        Assert.Equal(["holding point B1", "runway 07", "holding short of runway 07"], (IEnumerable<string>)items.Where(i => !qnh.Problems.Any(p => p.Item == i)));
    }

    [Fact]
    public void GroundRules_JudgeTheRequestAtThePlace()
    {
        // A taxi request at the stand made to the tower is sent to ground; ready for departure
        // from the stand is refused by ground; a holding-short report while taxiing gets "say
        // again position"; a radio check needs no place or role.
        Assert.Equal(GroundVerdictKind.Contact, GroundRules.Check(GroundPlace.Stand, GroundRequest.Taxi, "TWR").Kind);
        Assert.Equal("GND", GroundRules.Check(GroundPlace.Stand, GroundRequest.Taxi, "TWR").ContactRole);
        Assert.True(GroundRules.Check(GroundPlace.HoldingPoint, GroundRequest.ReadyForDeparture, "TWR").Allowed);
        Assert.Equal(GroundVerdictKind.Negative, GroundRules.Check(GroundPlace.Stand, GroundRequest.ReadyForDeparture, "GND").Kind);
        Assert.Equal(GroundVerdictKind.SayAgainPosition, GroundRules.Check(GroundPlace.Taxiing, GroundRequest.HoldingShortReport, "GND").Kind);
        Assert.True(GroundRules.Check(GroundPlace.None, GroundRequest.RadioCheck, null).Allowed);
    }

    [Fact]
    public void RadioLife_MovesThroughTheStatesItsTablesName()
    {
        var t0 = new DateTime(2026, 6, 1, 10, 0, 0, DateTimeKind.Utc);
        var life = new RadioLife("f1", RadioState.Parked, t0);
        // Moving to the same state keeps both the say-again count and the time the state began.
        life.SayAgainCount = 2;
        life.MoveTo(RadioState.Parked, t0.AddMinutes(1));
        Assert.Equal(2, life.SayAgainCount);
        Assert.Equal(t0, life.StateSinceUtc);
        // A real change resets the count to 0 and stamps the new time.
        life.MoveTo(RadioState.Taxiing, t0.AddMinutes(2));
        Assert.Equal((RadioState.Taxiing, t0.AddMinutes(2), 0), (life.State, life.StateSinceUtc, life.SayAgainCount));
        Assert.True(life.OnGround);
        life.MoveTo(RadioState.EnRoute, t0.AddMinutes(9));
        Assert.True(life.WithFis);
        // Twenty-four states, each surviving a Name/Parse round trip and having an entry in the
        // rules table.
        Assert.Equal(24, Enum.GetValues<RadioState>().Length);
        Assert.All(Enum.GetValues<RadioState>(), s => Assert.Equal(s, RadioLife.Parse(RadioLife.Name(s))));
        Assert.All(Enum.GetValues<RadioState>(), s => Assert.True(RadioLife.Rules.ContainsKey(s)));
        // every template's next state is one of them
        Assert.All(RtfTemplates.Default.All.Values.Where(t => t.NextState != null), t => Assert.NotNull(RadioLife.Parse(t.NextState)));
    }

    [Fact]
    public void Validator_RefusesWhatTheUnitMayNotSay()
    {
        static Decision D(AiAction a, string spoken = "HB-KFA, roger", string unit = "TWR|LSZG") =>
            new("other", a, spoken, null, "LLM", unit, unit, "f1", "HB-KFA", [], false, "EN_ROUTE");
        // The tower at LSZG, inbound, may only ACK, CLEAR or give INFORMATION, knows only ECHO,
        // expects QNH 1013, treats every squawk as free and reserves four codes.
        var c = new ValidationContext("TWR|LSZG", "INBOUND", new HashSet<string> { "ACK", "CLEARED", "INFORMATION" },
            new HashSet<string> { "ECHO" }, CardQnh: 1013, SquawkFree: _ => true, Squawks: new SquawkSpec(Reserved: [7000, 7500, 7600, 7700]));
        // An ACK with plain words breaks no rule; each Single case below breaks exactly one: TAXI
        // not allowed, wrong unit, QNH 1009 against 1013, the reserved 7700, the unknown point
        // LYSS, and the "!" outside the spoken characters.
        Assert.Empty(Validator.Check(D(new AiAction("ACK")), c));
        Assert.Single(Validator.Check(D(new AiAction("TAXI")), c));
        Assert.Single(Validator.Check(D(new AiAction("ACK"), unit: "GND|LSZG"), c));
        Assert.Single(Validator.Check(D(new AiAction("CLEARED", Qnh: 1009), "HB-KFA, QNH 1009"), c));
        Assert.Single(Validator.Check(D(new AiAction("INFORMATION", Squawk: 7700), "HB-KFA, squawk 7700"), c));
        Assert.Single(Validator.Check(D(new AiAction("INFORMATION", Report: ["LYSS"]), "HB-KFA, report LYSS"), c));
        Assert.Single(Validator.Check(D(new AiAction("ACK"), "HB-KFA, roger!"), c));
        Assert.True(Validator.SpokenChars.IsMatch("roger; 5"));
    }

    sealed class FakeBrain : IBrainClient
    {
        public bool Available => true;
        /// <summary>
        /// Always answers with an ACK, booking 20 000 input, 500 output and 10 000 cache-read
        /// tokens.
        /// </summary>
        public Task<BrainResponse> DecideAsync(BrainRequest request, CancellationToken ct = default) =>
            Task.FromResult(new BrainResponse(BrainOutcome.Answer,
                """{"intent":"other","grade":{"pass":true,"missing":[],"wrongDigits":[]},"action":{"kind":"ACK","via":null,"altFt":null,"altLimit":null,"qnh":null,"squawk":null,"report":[],"expectMin":null,"contact":null,"runway":null,"taxi":null,"parking":null},"spoken":"HB-KFA, roger","feedback":null,"confidence":0.9}""",
                new BrainUsage(20_000, 500, CacheReadTokens: 10_000), "end_turn", 200, 12));
    }

    [Fact]
    public async Task CostLedger_BooksTheBrainsCall_AndTheMonthCapTurnsItOff()
    {
        // One fixed instant for ledger and brain, so both calls are booked in the same month.
        var now = new DateTime(2026, 6, 1, 10, 0, 0, DateTimeKind.Utc);
        var ledger = new CostLedger(null, clock: () => now);
        // The cap is 0.04 USD a month.
        var brain = new Brain(new FakeBrain(), new PromptBuilder(new ProcedureStore(), RtfTemplates.Default), usdPerMonth: 0.04, costs: ledger)
            { Clock = () => now };
        Assert.False(brain.MonthExceeded);
        var r = await brain.DecideAsync(Brain.HaikuModel, ["system"], "user");
        Assert.Equal("ACK", r.Decision!.Action.Kind);
        // 20k in at $1, 500 out at $5 and 10k cache reads at $0.10 per million
        Assert.Equal(0.0235, ledger.MonthUsd("anthropic", now), 6);
        Assert.Equal(3, ledger.Entries(DateOnly.FromDateTime(now), DateOnly.FromDateTime(now)).Count(e => e.Provider == "anthropic"));
        // 0.0235 is still under the 0.04 cap; the second call brings the month to 0.047 and over
        // it.
        Assert.False(brain.MonthExceeded);
        await brain.DecideAsync(Brain.HaikuModel, ["system"], "user");
        Assert.True(brain.MonthExceeded);
    }

    [Fact]
    public void Atis_ForGrenchen_ReadsTheShippedProcedures()
    {
        var procedures = new ProcedureStore();
        procedures.Load(Path.Combine(AppContext.BaseDirectory, "data"));
        // An empty result means the shipped procedure files have no problems.
        Assert.Empty(procedures.Validate());
        var lszg = procedures.For("LSZG")!;
        var room = new Room { Id = "default", Code = "123456789", ControllerCode = "123456" };
        var now = new DateTime(2026, 6, 1, 10, 0, 0, DateTimeKind.Utc);
        // The runway comes from the room, the procedures and the weather at the given time; the
        // third value is not needed.
        var (rwy, wx, _) = Atis.RunwayInUse(room, "LSZG", procedures, new AerodromeIndex(null), now);
        Assert.Contains(rwy, lszg.Runways);
        // The letter "A" is read out as "ALFA", and the circuit wording comes from the procedures'
        // ATIS part.
        var b = Atis.Build("LSZG", "Grenchen", "A", rwy, wx, lszg.Atis);
        Assert.StartsWith($"Grenchen information ALFA, runway {rwy} in use, transition level 80, wind ", b.Text);
        Assert.Contains($"QNH {wx.QnhHpa}", b.Text);
        Assert.Contains("circuit north of the runway", b.Text);
    }
}
