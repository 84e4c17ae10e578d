namespace DORMETOR.Core.Ai;

/// <summary>One flightplan-mode flight as the brain sees it. SelectedAircraft +
/// Atc; the lit light is a fixture-referenced type, never raw geometry.</summary>
public sealed record AiFlightView(string State, AiExpected Expected, string Feedback,
    AiDecisionView? Last, bool Readback, bool SayAgain, string? UnitOnCom1,
    string? UnitOnCom1Name, bool Human, HeardCall? Heard = null,
    int? Signal = null, LightSignal? Light = null, string? Special = null,
    bool OnFinal = false, bool Debrief = false, IReadOnlyList<string>? Awaiting = null);
