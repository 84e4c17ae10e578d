using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Ai;

/// <summary>
/// The AI's control room: owns the unit agents and the radio life of each flight.
/// Thread-safe by one gate — callers go through <see cref="Locked{T}"/>.
/// </summary>
public sealed partial class AiController
{
    public T Locked<T>(Func<T> action)
    {
        // This is the same gate SignalOf and CountTts take. C# lock is reentrant on one thread, so
        // an action that calls SignalOf does not deadlock.
        lock (_gate)
            return action();
    }

    /// <summary>
    /// Keys are held weakly: a stay vanishes once its RadioLife is no longer referenced elsewhere.
    /// </summary>
    private readonly ConditionalWeakTable<RadioLife, AlpsStay> _alpsStays = new();

    public TimeSpan OffRouteArrivalGrace { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>How far outside a field's station (and the CTR/TMA around it) a departure
    /// may still be tied to it by the no-suitable-field answer — the brain's cover radius.</summary>
    public double DepartureCoverOutsideNm { get; set; } = 10;

    /// <summary>One speaker per (unit, callsign): a transmission already in the air is
    /// joined, not duplicated.</summary>
    private readonly ConcurrentDictionary<string, OnAir> _onAir = new();
    /// <summary>
    /// This uses ordinal comparison, case-sensitive, unlike the unit and flight maps around it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _warnedVolume =
        new(StringComparer.Ordinal);

    private readonly object _promptGate = new();

    /// <summary>A pilot transmission in the air — joined by every unit that answers it.</summary>
    private readonly ConcurrentDictionary<string, OnAir> _answersOnAir = new();

    /// <summary>When each human unit was last heard keying on COM1.</summary>
    private readonly ConcurrentDictionary<string, DateTime> _heardUtc
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How long the brain has to answer before the scripted line speaks alone.</summary>
    public TimeSpan BrainDeadline { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>The same, for a shout — urgency runs out faster than chat.</summary>
    public TimeSpan BrainEmergencyDeadline { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Flight ids match regardless of case, so LifeOf("ab1") finds "AB1".
    /// </summary>
    private readonly ConcurrentDictionary<string, RadioLife> _lives
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, UnitAgent> _agents
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    /// <summary>
    /// This is keyed by Decision identity, not equality, and weak, so an effect goes away with its
    /// decision.
    /// </summary>
    private readonly ConditionalWeakTable<Decision, Action> _effects = new();
    public AiBudgetCounters Budget { get; } = new();
    public FlightQuota Quotas { get; } = new();

    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    public Random Rng { get; set; } = Random.Shared;

    /// <summary>How long the unit waits after being spoken to before it transmits.</summary>
    public TimeSpan AnswerDelayMin { get; set; } = TimeSpan.FromSeconds(1.5);
    public TimeSpan AnswerDelayMax { get; set; } = TimeSpan.FromSeconds(4);

    /// <summary>How long a wilco readback may take before the unit nags.</summary>
    public TimeSpan ReadbackWait { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How long the readback hold survives a guard respond-timeout.</summary>
    public TimeSpan ReadbackNagGrace { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>How long a fresh flight waits before the tower waits for the first call.</summary>
    public TimeSpan FirstCallWait { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>How long the pilot may be silent before the tower asks between instructions.</summary>
    public TimeSpan SilenceWait { get; set; } = TimeSpan.FromMinutes(20);

    /// <summary>The one narrow repeat the pilot gets for a transmission busted by two owners.</summary>
    public TimeSpan BustRepeat { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>The holding-out timeout's floor for a HUMAN unit.</summary>
    public TimeSpan HumanFloor { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>Whether an AI unit may hold off transmitting when a human's the controller
    /// on its slot.</summary>
    public bool HumanTimers { get; set; } = true;

    /// <summary>The AI's patience for a HUMAN unit that has fallen silent for its own slot.</summary>
    public TimeSpan HumanUnitsGrace { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>A unit that keyed but died without talking is no longer in front of its
    /// microphone — the next instruction keys it again.</summary>
    public TimeSpan KeyedGrace { get; set; } = TimeSpan.FromSeconds(6);

    /// <summary>How many times a unit corrects out loud when the pilot reads a
    /// runway back wrongly, before the rest is the pilot's problem.</summary>
    public int RunwayRestateMax { get; set; } = 2;

    /// <summary>How long a heard line is audible — the AI stands off while a human's line
    /// sits in front of its microphone, so they never speak together.</summary>
    public TimeSpan ListenWait { get; set; } = TimeSpan.FromSeconds(4);

    /// <summary>How long a unit's OWN just-aired transmission is still FRESH on the ears.</summary>
    public TimeSpan ListenOwnWait { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>How long a call from an UNCONTROLLED unit stays fresh.</summary>
    public TimeSpan ListenOther { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>When an AI unit's latest spoken line happened, by unit.</summary>
    private readonly ConcurrentDictionary<string, DateTime> _callUtc
        = new(StringComparer.OrdinalIgnoreCase);

    public bool PrepareRenders { get; set; } = true;
    public TimeSpan AudibleWhileRendering { get; set; } = TimeSpan.FromSeconds(25);
    public TimeSpan AudibleTail { get; set; } = TimeSpan.FromSeconds(3);
    private readonly ConcurrentDictionary<(string, string), Audible> _audible = new();

    private readonly ConcurrentDictionary<string, System.Collections.Generic.List<(DateTime AtUtc, double Com1)>> _com1History
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Per flight: a staged say-again run.</summary>
    private readonly ConditionalWeakTable<RadioLife, SayAgainRun> _sayAgainRuns = new();

    /// <summary>The editable say-again sentence, by Decision identity. Weak: cached
    /// decisions and retired ones take their entry with them.</summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Decision, Decision>
        _sayAgainSwap = new();

    /// <summary>How long a turn's transcript record stays in flight.</summary>
    public TimeSpan TranscriptInFlightMax { get; set; } = TimeSpan.FromSeconds(10);

    private readonly ConcurrentDictionary<string, FlightDebrief> _debriefs = new(StringComparer.OrdinalIgnoreCase);
    public TimeSpan DebriefKeep { get; set; } = TimeSpan.FromHours(24);
    /// <summary>The grace lives in Flights.DebriefScoring so the admin tab and its unit
    /// tests share ONE statement.</summary>
    public TimeSpan DebriefJumpGrace { get; set; } = DebriefScoring.JumpGrace;
    /// <summary>How long the plane may keep talking after an emergency the crew does not
    /// declare.</summary>
    public TimeSpan EnduranceAfter { get; set; } = TimeSpan.FromSeconds(30);

    public TimeSpan StopTransmittingRepeat { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>Which callsigns are currently seen as paused, with when it was last seen.</summary>
    private readonly Dictionary<string, DateTime> _pilotPausedSeen
        = new(StringComparer.OrdinalIgnoreCase);
    public TimeSpan PositionReportWait { get; set; } = TimeSpan.FromSeconds(90);
    public TimeSpan PositionReportGrace { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan PositionNamedWindow { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan OffRouteWait { get; set; } = TimeSpan.FromSeconds(20);
    public double OffRouteNm { get; set; } = 2;
    public TimeSpan OffRouteJumpGrace { get; set; } = TimeSpan.FromSeconds(60);
    public TimeSpan OffRouteJumpMinGrace { get; set; } = TimeSpan.FromSeconds(15);
    public TimeSpan AltitudeWait { get; set; } = TimeSpan.FromSeconds(20);
    public TimeSpan SquawkWait { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan TrafficRepeat { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>How long a confirmed go-around waits before the tower asks again.</summary>
    public TimeSpan TouchGoBackWait { get; set; } = TimeSpan.FromMinutes(2);

    public AiController(FlightManager fm, Room room, AiServices services, AerodromeIndex aerodromes, ILogger? log = null)
    {
        _fm = fm;
        Room = room;
        _s = services;
        _aerodromes = aerodromes;
        _log = log ?? NullLogger.Instance;
        // The lambda reads Clock on every call instead of capturing the delegate now. A Clock
        // swapped in after construction still reaches the log and the coverage model.
        Log = new AiLog(services.LogFolder, _log) { Clock = () => Clock() };
        // The first budget hour starts when the controller is built.
        Budget.HourStartUtc = Clock();
        // This is taken once at construction. Voice still re-checks the speaker on every read, so
        // a speaker that drops out later silences it too.
        VoiceAvailable = services.Speaker?.Available ?? false;
        // Missing normalizer or rules fall back to a fresh Normalizer and the default rules, so
        // the grader always has both.
        _grader = new Grader(services.Normalizer ?? new Normalizer(),
                             services.Rules ?? RtfRules.Default);
        // This uses the same late-bound clock as the log, so coverage timing follows a replaced
        // Clock.
        CoverageModel = new Coverage(services.Procedures, aerodromes, fm.Terrain) { Clock = () => Clock() };
    }

    /// <summary>The radio-range and link model — one per controller.</summary>
    public Coverage CoverageModel { get; }
    /// <summary>
    /// This is rebuilt from the room settings on each read, so a coverage change applies from the
    /// next call.
    /// </summary>
    public CoverageParams CoverageNow => CoverageParams.For(Room.Ai.Coverage);

    /// <summary>The link quality between a flight and a unit under the current coverage.</summary>
    public LinkQuality LinkOf(DORMETOR.Core.Flights.Flight f, string unitKey, Random? rng = null) =>
        CoverageModel.Link(f, unitKey, CoverageNow, rng);

    /// <summary>The pilot's roll level for one transmission from this unit.</summary>
    public int RfLevelOf(DORMETOR.Core.Flights.Flight f, string unitKey, Random rng) =>
        Coverage.LevelFor(LinkOf(f, unitKey, rng).Quality, Room.RfLevel, CoverageNow);

    /// <summary>Signal bars of the plane's radio at its position, for the pilot glass and
    /// the operator lists. The bars are cached per flight and unit for five seconds, so
    /// every refresh in that time reads the same value. Off = no bars.</summary>
    public int? SignalOf(DORMETOR.Core.Flights.Flight f)
    {
        lock (_gate)
            return SignalOfLocked(f);
    }

    private int? SignalOfLocked(DORMETOR.Core.Flights.Flight f)
    {
        // The life is read before the mode check, but it is used only when coverage is on and a
        // unit is on COM1.
        RadioLife? life = LifeOf(f.Id);
        if (CoverageNow.Mode == "off")
            return null;
        UnitAgent? unit = AgentOnCom1(f);
        if (unit is null)
            return null;
        // One clock read serves both the age test and the new stamp, so the five-second window
        // starts exactly when the value was computed.
        DateTime now = Clock();
        // The cached bars count only while the same unit is still on COM1 and they are under five
        // seconds old. A flight retuned to another unit gets fresh bars at once, even inside the
        // five seconds.
        if (life is not null && life.SignalUnit == unit.Key && life.SignalBars.HasValue &&
            now - life.SignalUtc < TimeSpan.FromSeconds(5))
            return life.SignalBars.Value;

        // Bars come from BaseQuality, and no rng is passed, unlike the per-transmission roll in
        // RfLevelOf. This keeps the pilot glass from flickering between refreshes.
        int bars = Coverage.Bars(LinkOf(f, unit.Key).BaseQuality, CoverageNow);
        // A flight with no radio life gets no cache, so its bars are worked out anew on every
        // call.
        if (life is not null)
        {
            life.SignalBars = bars;
            life.SignalUnit = unit.Key;
            life.SignalUtc = now;
        }
        return bars;
    }

    public DORMETOR.Core.Flights.Room Room { get; }
    public AiLog Log { get; }
    public bool Voice => VoiceAvailable && !OverBudget && _s.Speaker?.Available == true;

    /// <summary>Counts spoken seconds against the hourly and total budget.</summary>
    public void CountTts(double ms)
    {
        // Zero or negative durations are ignored, so the counters never go down.
        if (ms <= 0)
            return;
        lock (_gate)
        {
            // The budget is rolled to the current clock under the gate before the seconds are
            // added. The add and the hour bookkeeping never interleave with another caller.
            Budget.Roll(Clock());
            // Milliseconds become seconds here, for example 2500 ms adds 2.5 to both the hourly
            // and the total count.
            Budget.TtsSecThisHour += ms / 1000d;
            Budget.TtsSecTotal += ms / 1000d;
        }
    }

    /// <summary>False when the voice pipeline can never work on this machine.</summary>
    public bool VoiceAvailable { get; private set; }

    /// <summary>Over budget: the brain is off, lines are scripted.</summary>
    public bool OverBudget => Budget.Exceeded(Room.Ai.Budget);

    /// <summary>
    /// This returns a sorted copy: later agent changes do not show through in a list already handed
    /// out.
    /// </summary>
    public IReadOnlyList<UnitAgent> Agents => _agents.Values.OrderBy(a => a.Key).ToList();

    public RadioLife? LifeOf(string flightId) =>
        _lives.TryGetValue(flightId, out var l) ? l : null;
}
