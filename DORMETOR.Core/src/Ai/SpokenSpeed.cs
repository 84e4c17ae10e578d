namespace DORMETOR.Core.Ai;

/// <summary>Read-aloud speed; the names are persisted lower-case (<see cref="Spoken.SpeedName"/>).</summary>
public enum SpokenSpeed { Normal, Slow, Slower }
