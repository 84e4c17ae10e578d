namespace DORMETOR.Core.Ai
{
    /// <summary>
    /// Voice-backend usage: characters and cost today and in total, per-backend
    /// counts, fallbacks, and how often the rendered segment cache actually hits.
    /// </summary>
    public sealed record VoiceUsageView(
        long CharsToday,
        double UsdToday,
        long CharsTotal,
        double UsdTotal,
        int Piper,
        int Aura,
        int Fallbacks,
        string LastFallback,
        int SegmentsRendered,
        int SegmentsCached,
        double? SegmentHitRate);
}
