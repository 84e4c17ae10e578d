/*
 * One airspace found near the aircraft, with its distance and ETA; unless set otherwise, it counts
 * as active with alert severity.
 */
namespace DORMETOR.Core.Airspaces;

public sealed record AirspaceHit(
    string Name,
    string Designator,
    string Type,
    string Lower,
    string Upper,
    double DistanceNm,
    double EtaSec,
    string? Frequency = null,
    string? Relation = null,
    string? Severity = "alert",
    string? Class = null,
    bool Hx = false,
    double? EntryAltFt = null,
    bool Active = true
)
{
    /// <summary>
    /// Key tells areas apart by designator and name; UnitKey groups hits by type and unit.
    /// </summary>
    public string Key => $"{Designator}|{Name}";
    public string UnitKey => $"{Type}|{Airspace.UnitOf(Designator)}";
}
