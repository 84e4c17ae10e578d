using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>
/// One published stand / ramp area. `spoken` is the phraseology name ("stand 28",
/// "apron 1") — the renderer does NOT guess prefixes off bare numbers;
/// "spoken" is what ATC speaks.
///
/// Kind: "GA" = general-aviation areas by default. Sector is an optional per-marker
/// field naming the published sector the position lies in.
///
/// Note: an operator's free text about a position that no other field models.
///
/// Approx: the position is not exactly published, only approximated.
/// </summary>
public sealed record ParkingPosition(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("spoken")] string Spoken,
    [property: JsonPropertyName("lat")] double Lat,
    [property: JsonPropertyName("lon")] double Lon,
    [property: JsonPropertyName("kind")] string Kind = "GA",
    [property: JsonPropertyName("sector")] string? Sector = null,
    [property: JsonPropertyName("approx")] bool Approx = false,
    [property: JsonPropertyName("note")] string? Note = null);
