using System.Collections.Generic;

namespace DORMETOR.Core.Ai;

/// <summary>The brain's own view of a transmission: the unit, the aircraft, its state,
/// the expected calls, the disclosed situation and the transcript as one immutable
/// snapshot, used as the brain's grading input.</summary>
public sealed record BrainSituation(
    string UnitKey, string UnitName, string UnitFreq, string UnitRole,
    bool InformationUnit, string Callsign, string AircraftType,
    string Departure, string Destination, string Route, string State,
    IReadOnlyList<string> ExpectedCalls, IReadOnlyList<string> LegalKinds,
    AiContact Handover,
    // The disclosed state: position, altitude, airspace, clearances held.
    string Position, double? AltitudeFt, double? AglFt, double? GroundSpeedKt, double? TrackMagDeg,
    IReadOnlyList<string> Airspace, IReadOnlyList<string> Clearances,
    string Squawk, IReadOnlyList<string> Cards,
    int RegionalQnh,
    IReadOnlyList<string> Units, IReadOnlyList<string> Traffic, IReadOnlyList<string> Exchanges,
    string PendingReadback,
    string Emergency,
    // Free squawk codes for a squawk assignment.
    IReadOnlyList<int> FreeSquawks,
    string Reason, string GraderNote,
    // The unedited transmission, its recognition confidence and its normalized form.
    string Transcript, double Confidence, string Normalized,
    string GradingLevel = null);
