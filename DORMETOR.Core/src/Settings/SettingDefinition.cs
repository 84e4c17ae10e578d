using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DORMETOR.Core.Settings;

/// <summary>What kind of value a setting holds, and the editor (and validation) it gets: a number (with optional
/// min/max/step), a true/false switch, a choice, or free text. A unit-quantity is a number with a <see cref="SettingDefinition.Units"/> list.</summary>
public enum SettingType { Double, Int, Bool, Enum, String, Quantity = 6 }

/// <summary>A setting's destination: one value for the whole server, or a per-aerodrome or per-room copy with a fallback chain.</summary>
public enum SettingScope { Global, Aerodrome, Room }

/// <summary>A setting's definition, rendered by the back office settings page into the matching editor
/// (slider, switch, drop-down, text, or number plus unit switch) and grouped with the others it is meant for.
/// Declared single source of truth of the tunable settings: the back office page (Api/Admin/settings.html), the
/// validation in PutSettings, and the tuning documentation all read it. The server values live in
/// <c>server/data/settings.json</c> next to <c>accounts.json</c> (flat, secret, never served);
/// <c>SettingsRegistry</c> keeps them in memory and writes every change to the data directory.</summary>
/// <param name="Key">The dotted key (the settings.json location).</param>
/// <param name="Default">The built-in default; what the registry starts from when the file lacks the key.</param>
/// <param name="Unit">The stable unit key of a quantity (see <see cref="SettingsRegistry.Quantity"/>).</param>
/// <param name="Units">The switchable units, defaults first. Reference values are what makes two switches comparable: the UI warns when a threshold crosses a threshold with a different unit.</param>
/// <param name="Scope">Where the value lives: here, or in every aerodrome's (or room's) settings.json, with a fallback chain; the registry resolves it.</param>
/// <param name="Live">Whether the units apply the edit immediately (read per call); false: effective at their next setup (an AI pilot built when it appears).</param>
public sealed record SettingDefinition(
    string Key, string Group, string Label, string Help, SettingType Type, object Default,
    string? Unit = null, double? Min = null, double? Max = null, double? Step = null,
    IReadOnlyList<string>? Allowed = null, IReadOnlyList<QuantityUnit>? Units = null,
    SettingScope Scope = SettingScope.Global, bool Live = true, int MaxLength = 200)
{
    /// <summary>
    /// Matched after uppercasing, so a lowercase entry such as "lsgg" is accepted.
    /// </summary>
    static readonly Regex Icao = new("^[A-Z]{4}$", RegexOptions.Compiled);
    static readonly Regex RoomCode = new(@"^\d{9}$", RegexOptions.Compiled);

    /// <summary>Normalizes a typed aerodrome (uppercased) or room (digits) and rejects a malformed one.</summary>
    /// <returns>The error, or null; sets <paramref name="normalized"/> when the value is clean.</returns>
    public string? NormalizeTarget(string target, out string normalized)
    {
        // A null target is treated as empty, and an empty target fails both patterns below.
        normalized = (target ?? "").Trim();
        switch (Scope)
        {
            case SettingScope.Aerodrome:
                normalized = normalized.ToUpperInvariant();
                return Icao.IsMatch(normalized) ? null : "an aerodrome is four letters (ICAO), e.g. LSGG";
            case SettingScope.Room:
                // Every non-digit is dropped, letters included: "123 456-789" becomes "123456789".
                // Only then is the nine-digit rule applied.
                normalized = new string(normalized.Where(char.IsDigit).ToArray());
                return RoomCode.IsMatch(normalized) ? null : "a room is its 9-digit code";
            // Global settings take no target at all. Here normalized still holds the trimmed input
            // even though the target is rejected.
            default:
                return "this setting has no per-aerodrome or per-room values";
        }
    }

    /// <summary>One value as the JSON element a settings.json file holds.</summary>
    public static JsonElement ToJson(object value)
        => JsonSerializer.SerializeToElement(value, value.GetType(), AppSettings.JsonOptions);

    /// <summary>Reads one value as the definition's type (boxed double, int, bool, string or Quantity).</summary>
    /// <returns>The error, or null; sets <paramref name="value"/> when the value is valid.</returns>
    public string? Parse(JsonElement raw, out object? value)
    {
        value = null;
        switch (Type)
        {
            case SettingType.Double:
                if (!TryNumber(raw, out var d)) return "a number is required";
                if (Range(d) is { } dError) return dError;
                value = d;
                return null;
            case SettingType.Int:
                if (!TryNumber(raw, out var i) || i != Math.Floor(i)) return "a whole number is required";
                if (Range(i) is { } iError) return iError;
                value = (int)i;
                return null;
            case SettingType.Bool:
                if (raw.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return "true or false is required";
                value = raw.GetBoolean();
                return null;
            case SettingType.Enum:
                var choice = raw.ValueKind == JsonValueKind.String ? raw.GetString() : null;
                var match = Allowed?.FirstOrDefault(a => string.Equals(a, choice, StringComparison.OrdinalIgnoreCase));
                if (match is null) return "one of " + string.Join(", ", Allowed ?? []);
                value = match;
                return null;
            case SettingType.String:
                if (raw.ValueKind != JsonValueKind.String) return "a text is required";
                var text = raw.GetString()!.Trim();
                if (text.Length > MaxLength) return $"at most {MaxLength} characters";
                value = text;
                return null;
            case SettingType.Quantity:
                if (raw.ValueKind != JsonValueKind.Object
                    || !raw.TryGetProperty("value", out var qv) || !TryNumber(qv, out var q)
                    || !raw.TryGetProperty("unit", out var qu) || qu.ValueKind != JsonValueKind.String)
                    return "a value with a unit is required";
                var unit = Units?.FirstOrDefault(u => string.Equals(u.Unit, qu.GetString(), StringComparison.OrdinalIgnoreCase));
                if (unit is null) return "the unit is one of " + string.Join(", ", (Units ?? []).Select(u => u.Unit));
                if (double.IsNaN(q) || double.IsInfinity(q)) return "a number is required";
                if (q < unit.Min || q > unit.Max) return $"between {Fmt(unit.Min)} and {Fmt(unit.Max)} {unit.Unit}";
                value = new Quantity(q, unit.Unit);
                return null;
            default:
                return "unsupported setting type";
        }
    }

    string? Range(double d)
    {
        // NaN has to be caught here: every comparison with NaN is false, so it would slip through
        // the bounds check below.
        if (double.IsNaN(d) || double.IsInfinity(d)) return "a number is required";
        // && binds tighter than ||. An unset bound makes its comparison false, so it never
        // rejects. The message prints an unset bound as the double extreme.
        if (Min != null && d < Min || Max != null && d > Max)
            return $"between {Fmt(Min ?? double.MinValue)} and {Fmt(Max ?? double.MaxValue)}" + (Unit == null ? "" : " " + Unit);
        return null;
    }

    static bool TryNumber(JsonElement e, out double d)
    {
        d = 0;
        // Accepts a JSON number or a numeric string in invariant culture, so "12.5" passes and
        // "12,5" fails. On failure d is 0.
        return e.ValueKind == JsonValueKind.Number
            ? e.TryGetDouble(out d)
            : e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
    }

    /// <summary>
    /// Writes at most two decimals and drops trailing zeros: 13.333 becomes "13.33" and 20.0
    /// becomes "20".
    /// </summary>
    internal static string Fmt(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);
}
