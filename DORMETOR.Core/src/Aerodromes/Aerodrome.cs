namespace DORMETOR.Core.Aerodromes;

/// <summary>
/// One aerodrome/heliport from the catalogue.
/// </summary>
public sealed record Aerodrome(
    string Icao,
    string Name,
    double Lat,
    double Lon,
    double ElevationFt,
    string Folder,
    IReadOnlyList<AerodromeDocument> Documents,
    Dictionary<string, string>? Frequencies = null,
    bool? Heliport = null)
{
    public string? FrequencyFor(string airspaceType)
        => FrequencyParser.ForAirspaceType(Frequencies, airspaceType);

    /// <summary>
    /// A position of (0, 0) is treated as missing, not as a real coordinate.
    /// </summary>
    public bool HasPosition => Lat != 0 || Lon != 0;

    /// <summary>Explicit heliport flag, otherwise guessed from "HEL" in the name.</summary>
    public bool IsHeliport => Heliport ?? Name.Contains("HEL", StringComparison.Ordinal);

    /// <summary>
    /// True only when chart documents are attached.
    /// </summary>
    public bool FromManuals => Documents.Count > 0;
}
