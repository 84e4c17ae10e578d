/*
 * Immutable record types nested in the partial ApiEndpoints class; nullable members stay null when
 * no value is supplied.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DORMETOR.Core.Flights;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;

namespace DORMETOR.App.Hosting;

public static partial class ApiEndpoints
{
  public sealed record AltitudeRequest(double? AltFt, bool? Now = null);
  public sealed record SquawkRequest(int Code, string? Mode = null);
  /// <summary>
  /// Swap defaults to false, and both frequencies may be null independently.
  /// </summary>
  public sealed record Com1Request(double? ActiveMhz, double? StandbyMhz, bool Swap = false);
  public sealed record HoldRequest(string? Name, double? Lat, double? Lon, bool? Right);
  public sealed record HeadingRequest(double Deg);
  public sealed record TimeRequest(double Factor);
  public sealed record CallRequest(string Unit, string Text);
  public sealed record EmptyRequest();

  /// <summary>
  /// Callsign must be given to the constructor; Simulator defaults to null.
  /// </summary>
  public sealed record CallsignRequest(string Callsign, string? Simulator = null);
}
