namespace DORMETOR.Core.Ai;

/// <summary>
/// How one pilot utterance is handled. The members from <see cref="Rules"/> to
/// <see cref="Confirmation"/> are the calls the rules matched to a template; the controller tests
/// that range, so the order matters.
/// </summary>
public enum UtterancePath
{
    Silence, Nobody, NoContact, Emergency, SayAgain, Restate, Ack, Establish, Readback, PositionReport,
    Unintelligible, Nothing,
    Rules, Fail, Pass, Confirmation,
}
