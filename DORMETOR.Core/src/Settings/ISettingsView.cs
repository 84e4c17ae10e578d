namespace DORMETOR.Core.Settings;

/// <summary>A read-only view of the tunable settings: the published set, or a candidate set the rules check
/// before a change is committed.</summary>
public interface ISettingsView
{
    /// <summary>The effective value (the target's override, else the base value, else the default).</summary>
    object? Get(string key, string? target = null);

    /// <summary>Targets that carry their own override of a scoped setting.</summary>
    IReadOnlyCollection<string> Targets(string key);
}
