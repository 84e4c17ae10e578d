using DORMETOR.Core.Exams;

namespace DORMETOR.App.Hosting;

public sealed partial class StateHub
{
    /// <summary>One logged event of a flight: time of day (UTC), kind, text, position and the unit it
    /// concerns.</summary>
    public sealed record EventView(string Utc, string Kind, string Text, double Lat, double Lon, double AltFt, string? Unit);

    /// <summary>The exam block of the consoles. With no exam running, only <see cref="Open"/> is set.</summary>
    public sealed record ExamView(string? Id, string? Code, DateTime? StartUtc, double ElapsedSec,
        IReadOnlyList<ExamParticipantView> Participants, ExamOpenView? Open,
        bool Paused = false, double ActiveSec = 0, string? ControllerCode = null);

    /// <summary>The exam left open (ended by a restart, not closed), which can be resumed.</summary>
    public sealed record ExamOpenView(string Id, string Code, DateTime StartUtc);

    /// <summary>One participant of an exam; Mic is set only while the exam runs.</summary>
    public sealed record ExamParticipantView(string Session, string Label, DateTime JoinedUtc, string? FlightId,
        AudioStore.MicView? Mic);
}
