/*
 * Defines an explicit deconstruction for the `/ws/atc` message record so it can be split into its
 * twenty fields by position. The properties declared here are each seeded from the positional
 * parameter of the same name. `Deconstruct` hands back Type and Session first, then these
 * properties in declaration order. A caller's positional pattern or `var (...)` therefore has to
 * follow that exact order.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebSockets;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Exams;
using static DORMETOR.Core.Exams.AudioStore;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Sources;

namespace DORMETOR.App.Hosting;

public sealed partial class StateHub
{
    /// <summary>The <c>/ws/atc</c> message.</summary>
    public sealed partial record AtcMessage
    {
        /// <summary>
        /// Each property repeats a positional parameter name and is initialized from that
        /// parameter, while `init` still lets an object initializer or a `with` expression replace
        /// the value.
        /// </summary>
        public IReadOnlyList<AtcFlightView> Flights { get; init; } = Flights;
        public IReadOnlyList<UnitView> Units { get; init; } = Units;
        public IReadOnlyList<ScenarioCard> Scenarios { get; init; } = Scenarios;
        public int Clients { get; init; } = Clients;
        public int Pilots { get; init; } = Pilots;
        public int Controllers { get; init; } = Controllers;
        /// <summary>
        /// ServerTime is carried as a string, not a date type, so clients receive whatever text the
        /// constructor was given.
        /// </summary>
        public string ServerTime { get; init; } = ServerTime;
        public ExamView? Exam { get; init; } = Exam;
        /// <summary>
        /// Exam, TimeFactor, Room, Edition, Voice, Ai and RoomPausedSince are nullable and may come
        /// back null from `Deconstruct`; Observer, ExamKit and RoomPaused are plain bools and never
        /// do.
        /// </summary>
        public double? TimeFactor { get; init; } = TimeFactor;
        public MicView ExaminerMic { get; init; } = ExaminerMic;
        public bool ExamKit { get; init; } = ExamKit;
        public RoomView? Room { get; init; } = Room;
        public string? Edition { get; init; } = Edition;
        public bool Observer { get; init; } = Observer;
        public VoiceBlock? Voice { get; init; } = Voice;
        public AiRoomView? Ai { get; init; } = Ai;
        public bool RoomPaused { get; init; } = RoomPaused;
        public string? RoomPausedSince { get; init; } = RoomPausedSince;

        /// <summary>
        /// The twenty out values are assigned in four tuple groups of five. Group order matters:
        /// for example, Clients is the sixth output, so moving a property would silently shift
        /// every later position for existing callers.
        /// </summary>
        public void Deconstruct(
            out string Type,
            out SessionView? Session,
            out IReadOnlyList<AtcFlightView> Flights,
            out IReadOnlyList<UnitView> Units,
            out IReadOnlyList<ScenarioCard> Scenarios,
            out int Clients,
            out int Pilots,
            out int Controllers,
            out string ServerTime,
            out ExamView? Exam,
            out double? TimeFactor,
            out MicView ExaminerMic,
            out bool ExamKit,
            out RoomView? Room,
            out string? Edition,
            out bool Observer,
            out VoiceBlock? Voice,
            out AiRoomView? Ai,
            out bool RoomPaused,
            out string? RoomPausedSince)
        {
            (Type, Session, Flights, Units, Scenarios) =
                (this.Type, this.Session, this.Flights, this.Units, this.Scenarios);
            (Clients, Pilots, Controllers, ServerTime, Exam) =
                (this.Clients, this.Pilots, this.Controllers, this.ServerTime, this.Exam);
            (TimeFactor, ExaminerMic, ExamKit, Room, Edition) =
                (this.TimeFactor, this.ExaminerMic, this.ExamKit, this.Room, this.Edition);
            (Observer, Voice, Ai, RoomPaused, RoomPausedSince) =
                (this.Observer, this.Voice, this.Ai, this.RoomPaused, this.RoomPausedSince);
        }
    }
}
