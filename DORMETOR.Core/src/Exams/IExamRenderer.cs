namespace DORMETOR.Core.Exams;

/// <summary>The video step of a render: one student's replay video (<see cref="ExamRenderer"/>).</summary>
public interface IExamRenderer
{
    Task<RenderOutput> RenderAsync(RenderJob job, IProgress<RenderNote>? progress, CancellationToken ct);
}
