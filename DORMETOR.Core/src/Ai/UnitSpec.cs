using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Static facts about an ATC unit that form its FRQ page: frequency, callsign,
/// optional VFR start-up / fallback frequencies, operating hours (local time,
/// as the source publishes them), a free-text operational note, and optionally
/// the altitude above which the frequency changes.
///
/// Deliberately separate from <see cref="AtisBlock"/>: an ATIS has no
/// callsign at all, while a TWR/GND/APP unit always has one.
/// </summary>
public sealed record UnitSpec(
    [property: JsonPropertyName("freq")] string Freq,
    [property: JsonPropertyName("callsign")] string Callsign,
    [property: JsonPropertyName("vfrStartup")] string? VfrStartup = null,
    [property: JsonPropertyName("fallback")] string? Fallback = null,
    [property: JsonPropertyName("hours")] string? Hours = null,
    [property: JsonPropertyName("note")] string? Note = null,
    // Published-but-not-primary frequencies of the same unit.
    [property: JsonPropertyName("altFreqs")] List<string>? AltFreqs = null,
    // Frequency changes above this altitude in ft.
    [property: JsonPropertyName("crossingAboveFt")] double? CrossingAboveFt = null)
{
    /// <summary>
    /// Every frequency this unit is reachable on — primary first.
    /// </summary>
    public IEnumerable<string> AllFreqs() =>
        (Freq is { Length: > 0 } ? new[] { Freq } : Array.Empty<string>()).Concat(AltFreqs ?? []);
}
