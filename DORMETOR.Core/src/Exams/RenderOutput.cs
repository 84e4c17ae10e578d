/*
 * Immutable records for a rendered output file, an exam summary and an exam pause; a pause with a
 * null end is still open.
 */
namespace DORMETOR.Core.Exams;

public sealed record RenderOutput(
    string Kind,
    string Participant,
    string Label,
    string Path,
    long Bytes,
    DateTime Utc);

public sealed record ExamSummary(
    string Id,
    string Code,
    DateTime StartUtc,
    DateTime? EndUtc,
    IReadOnlyList<ExamParticipant> Participants,
    string RenderState);

public sealed record ExamPause(DateTime StartUtc, DateTime? EndUtc = null);
