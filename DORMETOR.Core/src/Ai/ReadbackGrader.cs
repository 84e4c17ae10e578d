using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Ai;

/// <summary>A correction for a readback. <c>Item</c> is what was <i>wrong</i>,
/// which may not be what was <i>missing</i>.</summary>
/// <param name="Kind">Classified mistake; one of the constants below.</param>
/// <param name="Item">The clearance item it concerns.</param>
/// <param name="Correct">The full, correct readback.</param>
public sealed record ReadbackCorrection(string Kind, string Item, string Correct)
{
    /// <summary>
    /// One of the Kind values. Kind is a plain string and the record never checks it against these
    /// constants, so editing this text changes what every new correction carries.
    /// </summary>
    public const string Negative = "negative";

    /// <summary>Item left out entirely.</summary>
    public const string Missing = "missing";

    /// <summary>The hold-short.</summary>
    public const string HoldingShort = "holdingShort";

    /// <summary>
    /// The Kind used when the callsign is the mistake. Like the other constants, it is just the
    /// literal text stored in Kind.
    /// </summary>
    public const string Callsign = "callsign";

    /// <summary>Every item present but in the wrong sequence.</summary>
    public const string Order = "order";
}

/// <summary>The result of grading a readback: correct or not, the correction,
/// the problems found and how many clearance items were heard.</summary>
public sealed record ReadbackGrade(
    bool Correct,
    ReadbackCorrection? Correction,
    IReadOnlyList<GradeProblem> Problems,
    bool OrderWrong,
    IReadOnlyList<string> RuleIds,
    string Feedback,
    string Severity,
    int Items = 0,
    int Heard = 0)
{
    /// <summary>True when there are items and at least half of them were heard.</summary>
    public bool CarriesItems => Items > 0 && Heard * 2 >= Items;
}

/// <summary>An expected value and the check applied to it.</summary>
public sealed record PositionSlot(string Expected, PositionCheck Check);
