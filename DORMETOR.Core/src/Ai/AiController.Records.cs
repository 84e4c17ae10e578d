using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Owns every synthetic unit's per-frequency agent and routes each pilot call to it.
/// Each agent has its OWN context (own callsign + readback hypothesis, own status
/// decision, own say-again counter) so units sharing a frequency can't cross-contaminate
/// — one taxiing airplane can't answer a different airplane's call. The airport knowledge
/// (taxi graph, runways, surfaces) is shared, not duplicated.
///
/// Co-frequency arbitration: an agent that hears the system met a pilot's call (the reply
/// or taxi clearance) sees <see cref="TrafficListener.wasJustHeard"/> and stays silent —
/// only the addressed aircraft, which is no counterpart yet, transmits. Earlier versions
/// drew a disposition lottery (heard → sometimes answered anyway) which produced the
/// "same unit answers first and then again with clarifying questions" report; now there are
/// only two outcomes: silence, or one reply.
/// </summary>
public sealed partial class AiController {
    /// <summary>One pilot utterance with the per-loop values computed ONCE (E9) — the same
    /// local time, clock state, unit and normalizer context the fast path used, so sharing
    /// them with the slow path is byte-identical to recomputing them.</summary>
    public sealed record UtteranceClass(
        UtterancePath Path,
        DateTime Now,
        RadioLife Life,
        UnitAgent Com1,
        NormalizerContext Ctx,
        NormalizedCall Call,
        CallGrade? Best = null,
        string? BestUnit = null,
        Decision? Readback = null,
        ReadbackGrade? ReadbackGrade = null)
    {
        /// <summary>The player answers this transmission regardless (ATC + dev mode), so a
        /// partly-matching addressed call goes to the agent even below the address floor —
        /// its reprompt/apology machinery takes it from there.</summary>
        public bool AnswerAnyway { get; init; }
    }

    /// <summary>One call an agent has committed to: the readback hypothesis it will
    /// accept, and the decision it will hand out when accepted. Cleared on accept or
    /// on a player-chosen restatement; kept across requests otherwise.</summary>
    private sealed partial record HoldShortAnswer {
    }

    /// <summary>
    /// A transmission on the air as far as the arbitration hook can tell: which agent, the
    /// flight it was built for (null for one no unit owns), who it was from, and when it was
    /// KEYED. A few are kept for <see cref="AudibleFor"/>. Everything the pilot speaks is made
    /// on one unit's flight, so the connection target saying it is this unit's to hold to.
    /// </summary>
    private sealed record OnAir(UnitAgent Agent, Flight? Flight, Decision Decision, DateTime SentUtc,
        DateTime? CallUtc = null);

    /// <summary>
    /// The last transmission OUR agents transmitted, with its retention deadline. This is
    /// communication echo's memory (ForPilot.md §3): the one feed the mic IS (ForAi.md §5)
    /// can be anything a pilot said, so "the pilot restates our readback" is only knowable
    /// from this note.
    /// </summary>
    private sealed record Audible(DateTime Until, double Com1, string Id);

    /// <summary>
    /// A mutable class rather than a record, so every holder of one reference sees the same Unit
    /// and Count as they change. A new instance starts with Unit null and Count zero. Nothing in
    /// this type resets either field or checks that Count belongs to the current Unit, so the code
    /// that uses it has to keep the two in step.
    /// </summary>
    private sealed class SayAgainRun {
        public string? Unit;
        public int Count;
    }
}
