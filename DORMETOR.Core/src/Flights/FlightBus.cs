/*
 * Immutable positional records carrying flight events, clearances, advisories, scenario cards and
 * ended flights, compared by value.
 */
namespace DORMETOR.Core.Flights;

public sealed record FlightEvent(DateTime Utc, string Kind, string Text,
    double Lat, double Lon, double AltFt, string? Unit = null);

public sealed record Clearance(string Unit, string Kind, string Text,
    DateTime Utc, string? Via = null, double? AltFt = null, string? Report = null,
    IReadOnlyList<double[]>? Path = null);

/// <summary>The kind a landing or route clearance is stored under (see <see cref="FlightManager.Clearance"/>).</summary>
public static class ClearanceKinds
{
    /// <summary>
    /// Both constants hold the same string, so a landing clearance and a route clearance cannot be
    /// told apart by Kind alone.
    /// </summary>
    public const string Landing = "CLEARED", Route = "CLEARED";
}

public sealed record Advisory(string Kind, string Text, DateTime Utc, DateTime Until);
/// <summary>
/// When omitted, Utc is DateTime.MinValue and Locals is null rather than an empty dictionary.
/// </summary>
public sealed record ScenarioCard(string Unit, string? Runway, string? Atis,
    double? QnhHpa, string? Wind, double? TransitionAltFt, string? Notes, DateTime Utc = default,
    Dictionary<string, bool>? Locals = null);
public sealed record EndedFlight(string FlightId, string Callsign, string Reason, DateTime Utc);
