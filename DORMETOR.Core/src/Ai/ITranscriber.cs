namespace DORMETOR.Core.Ai;

/// <summary>Speech to text for pilot calls.</summary>
public interface ITranscriber
{
    /// <summary>Whether the transcriber can be used (e.g. a key is set).</summary>
    bool Available { get; }

    /// <summary>Transcribes one recorded call, biased towards the key terms; <c>null</c> when nothing came back.</summary>
    Task<Transcript?> TranscribeAsync(byte[] audio, string contentType, IReadOnlyList<string> keyterms,
        CancellationToken ct = default);
}
