namespace DORMETOR.App.Hosting;

public sealed partial class StateHub
{
    // ---------------------------------------------------------------
    // View types for the phone.
    // ---------------------------------------------------------------
    /// <summary>
    /// One chart node as the phone reads it: its id, the name on the
    /// node, its kind and its position.
    /// </summary>
    public sealed record GroundNodeView(string Id, string Name, string Kind, double Lat, double Lon);

    /// <summary>
    /// One tap on the chart, acknowledged — which node, what the tap
    /// meant there, whether it was accepted.
    /// </summary>
    public sealed record GroundClickView(
        string? Utc, string? Node, string? Name, bool Accepted, string? Note,
        double? Lat = null, double? Lon = null);
}
