using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>One runway's holding point: Id is e.g. "RWY 18R"; Runway names the runway
/// (or runways, separated by '/') it serves. Approx: the position is not exactly
/// published, only approximated.
/// </summary>
public sealed record HoldingPoint(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("runway")] string Runway,
    [property: JsonPropertyName("lat")] double Lat,
    [property: JsonPropertyName("lon")] double Lon,
    [property: JsonPropertyName("approx")] bool Approx = false,
    [property: JsonPropertyName("note")] string? Note = null)
{
    /// <summary>Does this point serve <paramref name="runway"/> - a point shared by
    /// several runways is published with their designators separated by '/'
    /// ("08/26"); any of them matches, case-insensitively.
    /// </summary>
    public bool Serves(string runway) =>
        Runway != null
        && Runway.Split('/').Any(r => r.Equals(runway, StringComparison.OrdinalIgnoreCase));
}
