namespace DORMETOR.Core.Exams;

/// <summary>The audio step of a render: the tracks and the session soundtrack of an ended exam (<see cref="AudioMixer"/>).</summary>
public interface IAudioMixer
{
    Task<AudioMixer.MixResult> MixAsync(Exam exam, string examFolder, string sessionAudio, IProgress<RenderNote>? progress, CancellationToken ct);
}
