/*
 * Defines settings audits: each rule has an id, a description and a check that reads a settings
 * view and yields issues.
 */
namespace DORMETOR.Core.Settings;

/// <summary>
/// Severity is a plain string and nothing here restricts it to the Error or Warning constants.
/// </summary>
public sealed record SettingIssue(string Severity, string Message, IReadOnlyList<string> Keys)
{
    public const string Error = "error";
    public const string Warning = "warning";
}

/// <summary>One automatic audit of the settings.</summary>
public sealed record SettingRule(string Id, string Description, Func<ISettingsView, IEnumerable<SettingIssue>> Check);
