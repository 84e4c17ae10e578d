/*
 * Declares three immutable records: a coordinate pair, a point list with two nullable numbers, and
 * a keypad result row.
 */
namespace DORMETOR.App.Hosting;

public static partial class ApiEndpoints
{
    public sealed record SuggestPoint(double Lat, double Lon);
    public sealed record SuggestRequest(System.Collections.Generic.List<SuggestPoint> Points, double? FieldsFt, double? SpeedKt);
    public sealed record KeypadRow(string F, string Unit, string Icao, string Type, double DistanceNm, bool Ai);
}
