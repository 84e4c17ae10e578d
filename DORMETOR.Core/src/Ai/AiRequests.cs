using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>Výsledek kontroly zprávy vrácený modelem: zda prošla, co chybí a které číslice jsou chybné.</summary>
public sealed record LlmGrade(
        [property: JsonPropertyName("pass")] bool Pass,
        [property: JsonPropertyName("missing")] List<string> Missing,
        [property: JsonPropertyName("wrongDigits")] List<string> WrongDigits);

/// <summary>Návrh pojíždění vrácený modelem: trasa, místo vyčkání a hranice, před kterou zastavit.</summary>
public sealed record LlmTaxi(
        [property: JsonPropertyName("via")] List<string> Via,
        [property: JsonPropertyName("holdingPoint")] string? HoldingPoint,
        [property: JsonPropertyName("holdShort")] string? HoldShort);

/// <summary>Navrhované spojení vrácené modelem: stanoviště a kmitočet.</summary>
public sealed record LlmContact(
        [property: JsonPropertyName("unit")] string? Unit,
        [property: JsonPropertyName("freq")] string? Freq);
