/*
 * Records that describe one AI controller decision: an action kind string plus optional details
 * such as altitude, squawk, taxi route, parking or a handoff contact. Constants name the accepted
 * kinds, and a case-insensitive check tests a string against them.
 */
namespace DORMETOR.Core.Ai;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Typed output contract of an AI controller decision.
/// </summary>
public sealed record AiTaxi(
    IReadOnlyList<string>? Via, string? HoldingPoint, string? HoldShort);

public sealed record AiContact(string? Unit, string? Name, string? Freq);

/// <summary>
/// Only Kind is required. Every other field defaults to null, so a caller fills in just the details
/// that apply to that kind.
/// </summary>
public sealed record AiAction(
    string Kind,
    string? Via = null,
    double? AltFt = null,
    string? AltLimit = null,
    int? Qnh = null,
    int? Squawk = null,
    IReadOnlyList<string>? Report = null,
    int? ExpectMin = null,
    AiContact? Contact = null,
    string? Runway = null,
    string? Frequency = null,
    AiTaxi? TaxiClearance = null,
    string? Parking = null)
{
    public const string Cleared = "CLEARED";
    public const string Hold = "HOLD";
    public const string Refused = "REFUSED";
    public const string Ack = "ACK";
    public const string SayAgain = "SAY_AGAIN";
    public const string ReadbackCorrection = "READBACK_CORRECTION";
    public const string Information = "INFORMATION";
    public const string ContactKind = "CONTACT";
    public const string Emergency = "EMERGENCY";
    public const string Standby = "STANDBY";
    public const string None = "NONE";
    public const string Taxi = "TAXI";
    public const string Instruction = "INSTRUCTION";

    public static readonly string[] Kinds =
    {
        Cleared, Hold, Refused, Ack, SayAgain, ReadbackCorrection,
        Information, ContactKind, Emergency, Standby, None, Taxi, Instruction
    };

    /// <summary>
    /// A four-kind subset of Kinds. IsKind does not consult this array.
    /// </summary>
    public static readonly string[] ClearanceKinds = { Cleared, Hold, Refused, Ack };

    /// <summary>
    /// Upper-cases the input before the lookup, so "cleared" matches "CLEARED". Null returns false,
    /// and so does "taxi " because the trailing space is not trimmed.
    /// </summary>
    public static bool IsKind(string? k) =>
        k != null && Kinds.Contains(k.ToUpperInvariant());
}
