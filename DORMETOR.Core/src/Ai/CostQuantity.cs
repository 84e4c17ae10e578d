using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>
/// 数量（種別ごとに数える: トークン / 文字 / 分）。
/// </summary>
public sealed record CostQuantity(
    [property: JsonPropertyName("today")] string Today,
    [property: JsonPropertyName("month")] string Month);
