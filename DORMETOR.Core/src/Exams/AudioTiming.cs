namespace DORMETOR.Core.Exams;

/// <summary>
/// How a recorded segment lines up with the server clock. The browser's recorder hands over a chunk every
/// <see cref="ChunkInterval"/>, and a segment is stamped when its first chunk arrives, so its audio began one
/// interval earlier unless the browser said when (its <c>t0</c>).
/// </summary>
public static class AudioTiming
{
    /// <summary>The recorder's timeslice: the audio one chunk holds.</summary>
    public static readonly TimeSpan ChunkInterval = TimeSpan.FromSeconds(5);

    /// <summary>The audio start of a segment whose first chunk arrived at <paramref name="startUtc"/>.</summary>
    public static DateTime SegmentStartUtc(DateTime startUtc) => startUtc - ChunkInterval;

    /// <summary>The browser's start stamp (epoch ms) as UTC; null when absent or not positive.</summary>
    public static DateTime? FromEpochMs(double? epochMs) =>
        epochMs is double ms && ms > 0 ? DateTime.UnixEpoch.AddMilliseconds(ms) : null;
}
