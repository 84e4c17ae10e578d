using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>
/// 決済（クレジット）残高。供給元で扱いが違うので source で明示する:
///   source=fetched  : APIから取れた値（例: OpenRouter の残高 = credits - usage）
///   source=configured: 手入力した“見立て額”。絶対額は保証されない目安
///   source=unknown  : 取得不可（手入力も無し）
/// </summary>
public sealed record CreditInfo(
    [property: JsonPropertyName("remaining")] double? Remaining,
    [property: JsonPropertyName("total")] double Total,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("asOf")] DateTime AsOf);
