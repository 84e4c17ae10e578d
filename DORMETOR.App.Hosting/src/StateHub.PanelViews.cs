/*
 * Nested records of StateHub hold value snapshots: nearby aerodromes and points with distance and
 * bearing, source connection state, sessions, clearances and advisories. Being records, they
 * compare by value.
 */
using System.Collections.Generic;

namespace DORMETOR.App.Hosting;

public sealed partial class StateHub
{
    /// <summary>
    /// Role is set only for an aerodrome of the flight's route (departure, touch-go, destination).
    /// </summary>
    public sealed partial record NearbyAerodrome(
        string Icao,
        string Name,
        string FullName,
        double Lat,
        double Lon,
        double DistanceNm,
        double BearingDeg,
        string Kind,
        string? Type,
        bool Published,
        string? Role = null);

    /// <summary>
    /// EtaSec defaults to 0 when omitted, so an unset ETA reads the same as zero seconds.
    /// AltitudeFt is nullable but has no default and must be passed explicitly.
    /// </summary>
    public sealed record NearbyPoint(
        string Icao,
        string Name,
        string FullName,
        double Lat,
        double Lon,
        double DistanceNm,
        double BearingDeg,
        string Kind,
        double? AltitudeFt,
        bool Compulsory,
        double EtaSec = 0);

    /// <summary>
    /// Connected and Status are separate fields, and nothing here keeps the flag and the text
    /// consistent.
    /// </summary>
    public sealed record SourceInfo(string Id, string Name, bool Connected, string Status);

    public sealed record SessionView(string Id, string Role, string FlightId, string Name);

    /// <summary>
    /// Path defaults to null. The type sets no length for each double array in it, and Utc is kept
    /// as a string, not a parsed time.
    /// </summary>
    public sealed record ClearanceView(
        string Unit,
        string UnitName,
        string Kind,
        string Text,
        string Utc,
        string Via,
        double? AltFt,
        string Report,
        IReadOnlyList<double[]>? Path = null);

    public sealed partial record AdvisoryView(string Kind, string Text, string Utc);
}
