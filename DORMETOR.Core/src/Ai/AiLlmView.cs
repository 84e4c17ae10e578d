/*
 * Read-only snapshot of language-model status, spend, limits and call counts.
 */
namespace DORMETOR.Core.Ai;

public sealed record AiLlmView(string Model, double UsdToday, double CacheHitRate, int CallsToday, int RejectedToday, bool Available, string Off, double UsdPerDay, double UsdMonth, double UsdPerMonth);
