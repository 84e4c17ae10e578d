/*
 * Records for the result of grading one call: each problem ties a role to what was heard and a
 * rule id.
 */
namespace DORMETOR.Core.Ai;

public sealed record GradeProblem(
    string Role,
    string Item,
    string Heard,
    string RuleId,
    bool Blocking = true)
{
    /// <summary>
    /// Only null counts as missing; an empty Heard string does not.
    /// </summary>
    public bool Missing => Heard is null;
}

public sealed record CallGrade(
    bool Pass,
    bool Unintelligible,
    string Template,
    double WordScore,
    IReadOnlyList<GradeProblem> Problems,
    IReadOnlyList<string> RuleIds,
    double? NewLevelFt,
    string Feedback,
    string Severity)
{
    public bool NoCallsign =>
        Unintelligible
        && Problems.Any(p => p.Role == "callsign");

    /// <summary>
    /// True only for a failed but intelligible call whose blocking problems all concern the type,
    /// with at least one such problem.
    /// </summary>
    public bool OnlyTypeMissing =>
        !Pass && !Unintelligible
        && Problems.Any(p => p.Role == "type" && p.Blocking)
        && Problems.Where(p => p.Blocking).All(p => p.Role == "type");
}
