using System.Text.Json.Serialization;
using DORMETOR.Core.Ai;

namespace DORMETOR.App.Hosting;

/// <summary>The per-connection and per-room shapes of <see cref="StateHub"/>.</summary>
public sealed partial class StateHub
{
    /// <summary>A room's own view of its controller-fitting AI.</summary>
    public sealed record AiRoomView(bool Enabled, string Level, bool Voice,
        string Status, IReadOnlyList<AiUnitInfo> Units, bool Paused, bool Training = false,
        bool Ears = false, AiLlmView? Llm = null, string Coverage = "realistic");

    /// <summary>One row of a room listing: the identity, the per-code invite URLs, caps, headcounts and
    /// expiry of a room.</summary>
    public sealed record RoomView(string Id, string Code, string CodeText,
        string ControllerCode, string ControllerCodeText,
        string JoinUrl, bool Private, int Flights, int MaxFlights,
        int Pilots, int Controllers, DateTime CreatedUtc,
        DateTime? EndsUtc = null, bool Permanent = false, bool Public = false,
        string? Label = null, bool Manuals = false, int Rf = 1, bool PartyLine = true,
        string Kind = "controller", bool Ai = false,
        string? Coverage = null,
        string GroundMode = "auto");
}
