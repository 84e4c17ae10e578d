namespace DORMETOR.Core.Ai;

/// <summary>One verdict, with enough reason to say why and to let a hand-off be named from the prompt.</summary>
public sealed record GroundVerdict(GroundVerdictKind Kind, string? Reason = null, string? ContactRole = null)
{
    /// <summary>
    /// One shared verdict with no reason or hand-off, used for every allowed call.
    /// </summary>
    public static readonly GroundVerdict Ok = new(GroundVerdictKind.Allowed);
    /// <summary>
    /// True only for the Allowed kind, whatever reason or contact role is attached.
    /// </summary>
    public bool Allowed => Kind == GroundVerdictKind.Allowed;
}

/// <summary>
/// What the radio transmission is about, as far as the rules need to know.
/// </summary>
public sealed record GroundRuleContext(
    string      GroundRole = "GND",
    string      TowerRole  = "TWR",
    /// <summary>The holding point named in the transmission, e.g. "Papa-2". Null when none.</summary>
    string?     HoldingPoint = null,
    /// <summary>The runway involved in the clearance, e.g. "26R". Null when none.</summary>
    string?     Runway = null,
    /// <summary>A runway the aircraft's path to its stand crosses. Null when none is known.</summary>
    string?     CrossRunway = null,
    bool        PathCrosses = false,
    string?     At = null,
    /// <summary>The stand, or the parking it has been directed to. Null when the call is not about a stand.</summary>
    string?     Parking = null,
    bool        Cleared = false,
    bool        TakeOffCleared = false,
    IReadOnlyList<string>? Stands = null);
