/*
 * Holds the state of one declared emergency: its kind, unit, start time and endurance follow-up
 * flags, plus its spoken form and a way to move its clock.
 */
namespace DORMETOR.Core.Ai;

public sealed class EmergencyState
{
    public const string Mayday = "MAYDAY";
    public const string Pan = "PAN";

    public int Step { get; set; } = 1;
    public string Kind { get; set; }
    public string Unit { get; set; }
    public DateTime SinceUtc { get; set; }
    public DateTime? EnduranceDueUtc { get; set; }
    public bool EnduranceAsked { get; set; }
    public bool EnduranceKnown { get; set; }

    /// <summary>
    /// Any kind other than Pan, including null, is spoken as MAYDAY.
    /// </summary>
    public string Spoken => Kind == Pan ? "PAN PAN" : Mayday;

    public EmergencyState(string kind, string unit, DateTime since)
    {
        Kind = kind;
        Unit = unit;
        SinceUtc = since;
    }

    /// <summary>
    /// Moves both timestamps by the same offset, so the endurance deadline keeps its distance from
    /// the start.
    /// </summary>
    public void Shift(TimeSpan by)
    {
        SinceUtc += by;
        if (EnduranceDueUtc is { } due) EnduranceDueUtc = due + by;
    }
}
