namespace DORMETOR.Core.Ai;

/// <summary>
/// What the route had before a captured utterance is scored: which flight was
/// talking, on which side of the conversation, and on which radio -- the same
/// facts the room's learn file records per line.
/// </summary>
public sealed record UtteranceMeta(
    DateTime Utc, string Room, string FlightId, string Callsign, string Session,
    double Freq, string Unit, double DurationMs, string Transcript,
    double? Confidence, string Verdict, string? Feedback, string Engine);
