/*
 * Bundles four lists of airspace hits: inside, ahead, vertical and abeam.
 */
namespace DORMETOR.Core.Airspaces;

public sealed record AirspaceSituation(
    IReadOnlyList<AirspaceHit> Inside,
    IReadOnlyList<AirspaceHit> Ahead,
    IReadOnlyList<AirspaceHit> Vertical,
    IReadOnlyList<AirspaceHit> Abeam
);
