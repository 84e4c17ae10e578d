using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>通話回数（今日 / 月）。</summary>
public sealed record CostCalls(
    [property: JsonPropertyName("today")] long Today,
    [property: JsonPropertyName("month")] long Month);
