/*
 * Mutable holder pairing an optional departure and arrival with a list of text notes.
 */
namespace DORMETOR.Core.Ai;

public sealed class AutoRoutePlan
{
    public AutoDeparture? Departure { get; set; }
    public AutoArrival? Arrival    { get; set; }
    public List<string> Notes      { get; } = new();
}
