/*
 * These are the records the cost report is serialized as, with JSON names fixed by
 * JsonPropertyName. CostReportView is the root that CostReport.Build returns, and the other
 * records nest inside it.
 */
using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>
/// One point per calendar day. The money fields are in USD, but PiperSeconds is seconds of
/// on-device voice rounded to one decimal.
/// </summary>
public sealed record CostDay(
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("anthropic")] double Anthropic,
    [property: JsonPropertyName("deepgramStt")] double DeepgramStt,
    [property: JsonPropertyName("deepgramTts")] double DeepgramTts,
    [property: JsonPropertyName("piperSeconds")] double PiperSeconds,
    [property: JsonPropertyName("total")] double Total,
    [property: JsonPropertyName("calls")] CostDailyCalls Calls);

/// <summary>
/// Label is "no room" when Room is empty, and otherwise may be an empty string. Month and Today are
/// USD, with Today included in Month.
/// </summary>
public sealed record CostRoom(
    [property: JsonPropertyName("room")] string Room,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("month")] double Month,
    [property: JsonPropertyName("today")] double Today);

// Month-end projection.
public sealed record CostProjection(
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("monthEnd")] double MonthEnd);

/// <summary>
/// AsOf is the time passed to Build. Providers keep the series table order, and Daily runs oldest
/// first.
/// </summary>
public sealed record CostReportView(
    [property: JsonPropertyName("asOf")] DateTime AsOf,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("providers")] IReadOnlyList<CostProviderView> Providers,
    [property: JsonPropertyName("daily")] IReadOnlyList<CostDay> Daily,
    [property: JsonPropertyName("byRoom")] IReadOnlyList<CostRoom> ByRoom,
    [property: JsonPropertyName("budget")] CostBudget Budget,
    [property: JsonPropertyName("projection")] CostProjection Projection);
