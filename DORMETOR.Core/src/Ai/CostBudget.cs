using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>月の予算と1日あたり上限。</summary>
public sealed record CostBudget(
    [property: JsonPropertyName("monthlyCapUsd")] double MonthlyCapUsd,
    [property: JsonPropertyName("usedMonth")] double UsedMonth,
    [property: JsonPropertyName("permanentShare")] double PermanentShare,
    [property: JsonPropertyName("perRoomUsdPerDay")] double PerRoomUsdPerDay);
