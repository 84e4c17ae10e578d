/*
 * Records for speech-recognition results: per-word confidence and timing, plus whole-transcript
 * text, confidence, engine label and timing.
 */
namespace DORMETOR.Core.Ai;

public sealed record TranscriptWord(string Word, double Confidence, double Start, double End);

public sealed record Transcript(
    string Text,
    double Confidence,
    IReadOnlyList<TranscriptWord> Words,
    string Engine = "fake",
    double Ms = 0,
    double? AudioSeconds = null)
{
    /// <summary>
    /// True when Text is null, empty or whitespace only, whatever Words holds.
    /// </summary>
    public bool Empty => string.IsNullOrWhiteSpace(Text);
}
