namespace DORMETOR.Core.Ai;

/// <summary>
/// Options for spoken output: whether digits are spoken the ICAO way, and the playback speed.
/// </summary>
public sealed record SpokenOptions(
    bool IcaoDigits = false,
    SpokenSpeed Speed = SpokenSpeed.Normal)
{
    /// <summary>
    /// Shared instance with plain digits at normal speed.
    /// </summary>
    public static readonly SpokenOptions Default = new();
}
