/*
 * Immutable request records grouped on ApiEndpoints, each holding the values one control call
 * carries; most members are nullable, so a value that was never given stays null rather than
 * becoming zero or false.
 */
using System.Collections.Generic;
using DORMETOR.Core.Flights;
namespace DORMETOR.App.Hosting;

public static partial class ApiEndpoints
{
    public sealed record RouteRequest(List<RoutePoint>? Route, int NextIndex);
    public sealed record AckRequest(string? Designator, string? Name);
    public sealed record ClearanceRequest(
        string? Unit, string? Kind, string? Via, double? AltFt,
        string? Report, string? Text);
    public sealed record AssignSquawkRequest(int? Code);
    public sealed record ActiveRequest(bool Active);
    public sealed record ExamRequest(bool? On);
    public sealed record AtcCodeRequest(string? Code);
    public sealed record ConfirmRequest(string? Confirm);
    public sealed record TimeFactorRequest(double? Factor);
    public sealed record RoomPauseRequest(bool? Paused);
    /// <summary>
    /// Room has a default, so a caller may build this record with a code alone.
    /// </summary>
    public sealed record RejoinRequest(string? Code, string? Room = null);
    /// <summary>
    /// Index is required, while Lat and Lon default to null.
    /// </summary>
    public sealed record JumpRequest(int Index, double? Lat = null, double? Lon = null);
}
