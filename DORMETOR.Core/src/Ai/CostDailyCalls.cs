using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>日ごとの通話数内訳（chart 用。kind ごとの生の回数）。</summary>
public sealed record CostDailyCalls(
    [property: JsonPropertyName("text")] long Text,
    [property: JsonPropertyName("stt")] long Stt,
    [property: JsonPropertyName("tts")] long Tts);
