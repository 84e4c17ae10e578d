/*
 * Converts between wall-clock time and exam time, which leaves out pauses. Merged turns the pauses
 * into sorted, non-overlapping spans clipped to a window. ExamMs subtracts those spans from the
 * elapsed wall time, the duration helpers clamp that result at zero, and WallUtc walks the same
 * spans to go from exam time back to wall time.
 */
namespace DORMETOR.Core.Exams;

public static class ExamClock
{
    public static IReadOnlyList<(DateTime A, DateTime B)> Merged(DateTime startUtc, IEnumerable<ExamPause> pauses, DateTime untilUtc)
    {
        var spans = new List<(DateTime A, DateTime B)>();
        foreach (var p in pauses)
        {
            // Each pause is clipped to startUtc..untilUtc, and an open pause runs to untilUtc; a
            // span left empty or inverted is dropped.
            var a = p.StartUtc < startUtc ? startUtc : p.StartUtc;
            var b = p.EndUtc ?? untilUtc;
            if (b > untilUtc) b = untilUtc;
            if (b > a) spans.Add((a, b));
        }
        spans.Sort((x, y) => x.A.CompareTo(y.A));
        var merged = new List<(DateTime A, DateTime B)>();
        foreach (var s in spans)
        {
            // Touching or overlapping spans are joined, so 10:05–10:10 and 10:08–10:12 become
            // 10:05–10:12 and no paused time is subtracted twice.
            if (merged.Count > 0 && s.A <= merged[^1].B)
            { if (s.B > merged[^1].B) merged[^1] = (merged[^1].A, s.B); }
            else merged.Add(s);
        }
        return merged;
    }

    public static double ExamMs(DateTime startUtc, IEnumerable<ExamPause> pauses, DateTime wallUtc)
    {
        if (wallUtc <= startUtc) return (wallUtc - startUtc).TotalMilliseconds;
        var pausedMs = TimeSpan.Zero;
        foreach (var (a, b) in Merged(startUtc, pauses, wallUtc))
            pausedMs += b - a;
        return (wallUtc - startUtc - pausedMs).TotalMilliseconds;
    }

    public static double ExamMs(Exam exam, DateTime wallUtc) => ExamMs(exam.StartUtc, exam.Pauses, wallUtc);

    public static bool InPause(IEnumerable<ExamPause> pauses, DateTime wallUtc) =>
        pauses.Any(p => wallUtc >= p.StartUtc && (p.EndUtc == null || wallUtc < p.EndUtc));

    public static double ActiveDurationMs(DateTime startUtc, IEnumerable<ExamPause> pauses, DateTime endUtc) =>
        Math.Max(0, ExamMs(startUtc, pauses, endUtc));

    public static double ActiveDurationMs(Exam exam, DateTime? endUtc = null) =>
        ActiveDurationMs(exam.StartUtc, exam.Pauses, endUtc ?? exam.EndUtc ?? exam.StartUtc);

    public static DateTime WallUtc(DateTime startUtc, IEnumerable<ExamPause> pauses, double examMs)
    {
        var wall = startUtc.AddMilliseconds(examMs);
        if (examMs < 0) return wall;
        foreach (var (a, b) in Merged(startUtc, pauses, startUtc.AddYears(100)))
        {
            // Each merged pause that starts at or before the shifted wall time pushes it later by
            // that pause's length, which inverts ExamMs; an open pause is clipped 100 years after
            // start.
            if (a > wall) break;
            wall += b - a;
        }
        return wall;
    }
}
