namespace DORMETOR.Core.Ai;

/// <summary>
/// One booked cost line of <c>costs.jsonl</c>: a quantity of one unit at one price, for one room
/// and flight. Lines of one provider call share <paramref name="Call"/>.
/// </summary>
public sealed record CostEntry(
    DateTime Utc, string? Room, string Provider, string Kind, string? Model,
    double Quantity, string Unit, double Price, double Usd,
    string? Flight, bool Cached, string? Call, string? Label);

/// <summary>The room, flight and label that <see cref="CostLedger.For"/> binds to the work that follows.</summary>
public sealed record CostContext(string? Room, string? Flight, string? Label);
