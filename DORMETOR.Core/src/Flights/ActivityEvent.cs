namespace DORMETOR.Core.Flights;

/// <summary>DORMETOR's flight-history vocabulary — session connects and room
/// openings/joins/leaves, flight start/end.</summary>
public sealed record ActivityEvent
{
  public const string Connect = "connect", Disconnect = "disconnect";
  public const string Open = "open", Join = "join", Leave = "leave", Close = "close";
  /// <summary>
  /// FlightStart's value is "flight"; "start" belongs to the separate Start constant.
  /// </summary>
  public const string FlightStart = "flight", FlightEnd = "end", Start = "start";
  /// <summary>
  /// KindOf gives local for a null or default room, and solo-ai only for a private room with AI
  /// enabled.
  /// </summary>
  public const string KindPermanent = "permanent", KindController = "controller", KindSolo = "solo", KindSoloAi = "solo-ai", KindLocal = "local";

  public DateTime Utc { get; init; }
  /// <summary>One of the Kind* constants — permanent/controller rooms, solo (own-only), local.</summary>
  public required string Kind { get; init; }
  public string? Session { get; init; }
  /// <summary>"pilot" | "controller" (open/join).</summary>
  public string? Role { get; init; }
  /// <summary>Persistent device id (pseudonymous).</summary>
  public string? Device { get; init; }
  public string? Room { get; init; }
  public string? Code { get; init; }
  public string? RoomKind { get; init; }
  public string? Label { get; init; }
  /// <summary>
  /// Null means unset, which is distinct from false.
  /// </summary>
  public bool? Ai { get; init; }
  public string? Flight { get; init; }
  public string? Callsign { get; init; }
  /// <summary>Aircraft type.</summary>
  public string? Type { get; init; }
  public string? From { get; init; }
  public string? To { get; init; }
  /// <summary>Connect failure reason, or the leave reason.</summary>
  public string? Reason { get; init; }
  /// <summary>Set on rows merged in from an external room log.</summary>
  public bool? Imported { get; init; }

  /// <summary>Kind of <paramref name="room"/>: null or default room = Local; otherwise
  /// permanent, solo / solo-ai for private rooms, controller for the rest.</summary>
  public static string KindOf(Room? room) =>
    room is { IsDefault: false } ? (room.Permanent ? KindPermanent : room.Private ? (room.Ai.Enabled ? KindSoloAi : KindSolo) : KindController) : KindLocal;
}
