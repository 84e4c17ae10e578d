using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>
/// One published ATIS record. An airport with a split schedule (e.g. a day and a
/// night frequency) publishes two separate blocks.
///
/// No callsign field - an ATIS has no callsign, unlike <see cref="UnitSpec"/>.
///
/// Hours: local time as the source prints it.
/// <c>Split</c>: null = no split at all; false = explicit continuous-with-no-alternative.
/// Null and false are different schedules and are never collapsed.
/// </summary>
public sealed record AtisBlock(
    [property: JsonPropertyName("freq")] string Freq,
    [property: JsonPropertyName("hours")] string? Hours = null,
    [property: JsonPropertyName("split")] bool? Split = null,
    [property: JsonPropertyName("transitionLevel")] int? TransitionLevel = null,
    [property: JsonPropertyName("local")] List<string>? Local = null,
    [property: JsonPropertyName("note")] string? Note = null);
