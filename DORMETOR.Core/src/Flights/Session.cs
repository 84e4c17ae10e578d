using System.Security.Cryptography;

namespace DORMETOR.Core.Flights;

/// <summary>
/// One connected client.
/// </summary>
public sealed class Session
{
    /// <summary>
    /// Flight ids compare ignoring case, so "ab1" and "AB1" count as one flight. Every access locks
    /// the set because FlightId may be set while HasFlown reads.
    /// </summary>
    private readonly HashSet<string> _flown = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The flight this session last drove, with how it wound up.</summary>
    public EndedFlight? LastEnded { get; set; }

    public required string Id { get; init; }
    public string? Name { get; set; }
    public string? Device { get; set; }

    /// <summary>Flight this session drives.</summary>
    private string? _flightId;

    /// <summary>
    /// The flight a session is currently driving. Setting it also remembers the
    /// flight in <see cref="_flown"/>, so <see cref="HasFlown"/> can answer for any
    /// flight driven during this connection.
    /// </summary>
    public string? FlightId
    {
        get => _flightId;
        set
        {
            _flightId = value;
            // Setting null keeps the history, so HasFlown stays true after the session moves off a
            // flight.
            if (value is not null) lock (_flown) _flown.Add(value);
        }
    }

    /// <summary>True once this session has driven the given flight.</summary>
    public bool HasFlown(string? flightId)
    {
        if (flightId is null) return false;
        lock (_flown) return _flown.Contains(flightId);
    }

    /// <summary>
    /// Connected displays on this session.
    /// </summary>
    public int Connections { get; set; }

    /// <summary>A display is connected. See <see cref="Connections"/>.</summary>
    public bool Connected => Connections > 0;
    public bool AtcAuthorised { get; set; }

    /// <summary>The session's voice address. See <see cref="VoiceId"/>.</summary>
    private string? _voiceId;

    /// <summary>
    /// Voice channel this session is on.
    /// </summary>
    private string? _roomId;

    /// <summary>
    /// Raised when the channel changes, with the old and the new channel.
    /// </summary>
    internal Action<Session, string?, string?>? RoomChanged;

    public string? RoomId
    {
        get => _roomId;
        set
        {
            var old = _roomId;
            _roomId = value;
            // Raised only on a real change, so assigning the current channel again stays silent.
            // Handlers run after the field is written, so RoomId already reads the new value.
            if (old != value) RoomChanged?.Invoke(this, old, value);
        }
    }

    /// <summary>Onlooker connection — watching only.</summary>
    public bool Observer { get; set; }

    /// <summary>
    /// The session's voice address — a token no one else knows, handed to its own
    /// client. Created once, on first use.
    /// </summary>
    public string VoiceId
    {
        get
        {
            // Two threads may each build a token here, but only the first one stored is kept, so
            // every caller gets the same address.
            if (_voiceId is null) Interlocked.CompareExchange(ref _voiceId, NewVoiceId(), null);
            return _voiceId!;
        }
    }

    /// <summary>A fresh voice address — unguessable and safe to put in a URL.</summary>
    public static string NewVoiceId() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(9)).Replace('+', '-').Replace('/', '_');

    public string Role { get; set; } = "pilot";
    public DateTime ConnectedUtc { get; init; } = DateTime.UtcNow;
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
}
