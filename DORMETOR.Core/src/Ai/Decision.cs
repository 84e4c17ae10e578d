namespace DORMETOR.Core.Ai;

/// <summary>
/// What the ATC-AI should say next. Two kinds of speech, kept separate on purpose:
/// <para>
/// <see cref="Spoken"/> is the literal radio message for the AI.
/// </para>
/// <para>
/// <see cref="Feedback"/> is the translated plain-English line shown for the student.
/// </para>
/// </summary>
/// <param name="Intent">What the pilot is asking for / doing.</param>
/// <param name="Action">The state machine action to take.</param>
/// <param name="Spoken">The literal sub-phrase the AI will say.</param>
/// <param name="Feedback">The plain-English line for the student.</param>
/// <param name="Template">Template that renders the ATC line.</param>
/// <param name="Unit">Unit placeholder on ATC's side.</param>
/// <param name="ClearanceUnit">Clearance unit placeholder on ATC's side.</param>
/// <param name="FlightId">Flight identification placeholder.</param>
/// <param name="Callsign">Callsign placeholder.</param>
/// <param name="Readback">Key fragments the pilot's next transmission must contain.</param>
/// <param name="MustReadBack">True for instructions that must be read back.</param>
/// <param name="NextState">State to move to once the decision has been applied.</param>
/// <param name="Unsolicited">True for unsolicited transmissions.</param>
/// <param name="Confidence">Confidence of the decision, 0..1.</param>
/// <param name="Source">Where the decision came from.</param>
/// <param name="HandsToFis">True when the decision hands the flight over to FIS.</param>
public sealed record Decision(
    string Intent,
    AiAction Action,
    string? Spoken,
    string? Feedback,
    string Template,
    string Unit,
    string ClearanceUnit,
    string? FlightId,
    string? Callsign,
    IReadOnlyList<string> Readback,
    bool MustReadBack,
    string NextState,
    bool Unsolicited = false,
    double Confidence = 1.0,
    string Source = "rules",
    bool HandsToFis = false);
