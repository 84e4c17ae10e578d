namespace DORMETOR.Core.Ai;

/// <summary>
/// The debrief journal entry: one teaching line per GRADED EVENT, with its kind, state, unit,
/// text, feedback, rule ids and grading details, shown to the pilot at debrief.
/// </summary>
public sealed record DebriefItem(
    string Utc, string Kind, string State, string Unit,
    string Text, string Feedback, IReadOnlyList<string> Rules,
    string Severity, string Template,
    string Verdict = null, string Waived = null,
    DateTime? At = null, int Seq = 0, bool Counted = false,
    string Why = null,
    bool Struck = false,
    string Phase = null)
{
    /// <summary>
    /// Kind takes one of these strings. The record does not check it, so any other value is kept
    /// exactly as given.
    /// </summary>
    public const string KindGrade = "grade";
    public const string KindWatchdog = "watchdog";
    public const string KindClearance = "clearance";
    public const string KindReadback = "readback";
    public const string KindEmergency = "emergency";
    public const string KindEvent = "event";
}
