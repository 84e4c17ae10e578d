namespace DORMETOR.Core.Exams;

/// <summary>
/// One per-participant render: the exam and its folder, the participant, the session audio,
/// where to write, and the output frame's height.
/// </summary>
public record RenderJob(
    Exam Exam,
    string ExamFolder,
    ExamParticipant Participant,
    string SessionAudioPath,
    string OutputPath,
    int VideoHeight);
