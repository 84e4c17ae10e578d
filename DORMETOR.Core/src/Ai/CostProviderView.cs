using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>プロバイダ1行。</summary>
public sealed record CostProviderView(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("today")] double Today,
    [property: JsonPropertyName("month")] double Month,
    [property: JsonPropertyName("projectedMonth")] double ProjectedMonth,
    [property: JsonPropertyName("calls")] CostCalls Calls,
    [property: JsonPropertyName("quantity")] CostQuantity Quantity,
    [property: JsonPropertyName("cacheHitRate")] double? CacheHitRate,
    [property: JsonPropertyName("credit")] CreditInfo Credit);
