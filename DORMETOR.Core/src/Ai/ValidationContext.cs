/*
 * Bundles values under one record with no logic of its own: positional parameters, most optional
 * and defaulting to null or false, plus init-only properties and a few with public setters that
 * can change after construction.
 */
using System.Text.Json;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Record equality compares each member's value, but the sets and lists compare by reference, not
/// by content.
/// </summary>
public sealed record ValidationContext(
    string UnitOnCom1, string State,
    IReadOnlySet<string> LegalKinds,
    IReadOnlySet<string>? Points = null,
    double? AltMinFt = null, double? AltMaxFt = null, int? CardQnh = null,
    Func<int, bool>? SquawkFree = null, SquawkSpec? Squawks = null,
    AiContact? ExpectedContact = null, bool InformationUnit = false)
{
    public bool FromModel { get; init; }
    /// <summary>
    /// These strings have no default, so each stays null unless set in an initializer.
    /// </summary>
    public string Role { get; init; }
    public bool? EstablishingCall { get; init; }
    public string UnitIcao { get; init; }
    public string ClearanceKey { get; init; }
    public IReadOnlySet<string>? Towns { get; init; } = null;
    public IReadOnlySet<int>? AllowedQnh { get; init; } = null;
    /// <summary>
    /// Unlike the init-only members, these use set, so any holder can change them later.
    /// </summary>
    public double? TrackMagDeg { get; set; } = null;
    public double? AglFt { get; set; } = null;
    public double? CurrentAltFt { get; set; } = null;
    public IReadOnlyDictionary<string, string>? KnownUnits { get; set; } = null;
    public IReadOnlySet<string>? TaxiElements { get; set; } = null;
    public bool? HoldShortDue { get; init; } = null;
    public IReadOnlyList<string>? ReadbackRight { get; init; } = null;
    public IReadOnlyList<AiContact>? UnclearedOnPath { get; init; } = null;
    public IReadOnlySet<string>? ClearancePoints { get; set; } = null;
    public IReadOnlySet<string>? Runways { get; set; } = null;
}
