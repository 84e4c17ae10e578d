using System.Globalization;
using System.Text.Json.Serialization;

namespace DORMETOR.Core.Settings;

/// <summary>A number the user recognises as a duration or a distance rather than a figure.</summary>
public readonly record struct Quantity(
    [property: JsonPropertyName("value")] double Value,
    [property: JsonPropertyName("unit")] string Unit)
{
    public const string Minutes = "min";
    public const string NauticalMiles = "NM";

    /// <summary>Reference groundspeed, used to read a distance against a plan's minutes.</summary>
    public const double ReferenceKt = 100d;

    public static Quantity Min(double v) => new(v, Minutes);
    public static Quantity Nm(double v) => new(v, NauticalMiles);

    /// <summary>
    /// Unit matching ignores case, so "nm" is a distance; every other unit, null included, is read
    /// as minutes.
    /// </summary>
    [JsonIgnore] public bool IsDistance =>
        string.Equals(Unit, NauticalMiles, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Durations compare in seconds: 5 min covers an ETA up to 300 s plus marginSec. Only the
    /// margin for the unit applies.
    /// </summary>
    public bool Covers(double etaSec, double distanceNm, double marginSec = 0, double marginNm = 0)
        => IsDistance ? distanceNm <= Value + marginNm : etaSec <= Value * 60 + marginSec;

    /// <summary>Range from a quantity: a distance is itself, a duration converts through the
    /// supplied groundspeed.</summary>
    public double ReachNm(double groundSpeedKt)
        => IsDistance ? Value : Math.Max(0, groundSpeedKt) * Value / 60;

    /// <summary>Where a quantity still needs minutes for arithmetic against a plan's ETA.</summary>
    [JsonIgnore] public double ReferenceMinutes =>
        IsDistance ? Value / ReferenceKt * 60d : Value;

    /// <summary>
    /// Invariant culture keeps "12.5 NM" the same whatever the machine's locale.
    /// </summary>
    public override string ToString() =>
        Value.ToString("0.##", CultureInfo.InvariantCulture) + " " + Unit;
}

/// <summary>One dial per unit.</summary>
public sealed record QuantityUnit(string Unit, string Label, double Min, double Max, double Step = 0.5);
