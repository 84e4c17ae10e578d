/*
 * Holds one parsed radio call as an immutable record, with its raw and cleaned text, token list,
 * extracted fields and flags, plus helpers that search the tokens by exact match.
 */
namespace DORMETOR.Core.Ai;

/// <summary>
/// A null RunwayRoles is treated as empty by RunwaysFor, which then yields no designators.
/// </summary>
public sealed record NormalizedCall(
    string Raw, string Text, IReadOnlyList<string> Tokens,
    string? Callsign, int CallsignIndex, string? Unit, string? Runway, int? Qnh, string? Frequency,
    int? Squawk, int? AltitudeFt, int? FlightLevel, string? LevelVerb, string? Heading, string? Turn,
    IReadOnlyList<string> Points, IReadOnlyList<string> Taxiways, string? HoldingPoint, string? Atis,
    bool HoldingShort, bool Holding, bool Wilco, bool Roger,
    bool SayAgain, bool Affirm, bool Negative, bool PanPan, bool Mayday,
    IReadOnlyList<string> Flags,
    IReadOnlyList<(string Role, string Designator)>? RunwayRoles = null,
    bool CallsignFragment = false)
{
    /// <summary>Runway designators tagged with the given role.</summary>
    public IEnumerable<string> RunwaysFor(string role)
        => (RunwayRoles ?? Array.Empty<(string, string)>()).Where(r => r.Role == role).Select(r => r.Designator);

    public bool Emergency => PanPan || Mayday;
    /// <summary>
    /// Returns the first index at or after from whose token equals the argument exactly and
    /// case-sensitively, or -1; a negative from is clamped to 0.
    /// </summary>
    public int IndexOf(string token, int from = 0)
    {
        for (int i = Math.Max(0, from); i < Tokens.Count; i++) if (Tokens[i] == token) return i;
        return -1;
    }
    /// <summary>
    /// Searches from index 0, so true means the token appears anywhere in Tokens.
    /// </summary>
    public bool Has(string token) => IndexOf(token) >= 0;
}
