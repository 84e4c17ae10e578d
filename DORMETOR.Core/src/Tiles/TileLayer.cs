namespace DORMETOR.Core.Tiles;

/// <summary>
/// A background map layer offered to the embedded terminal (MapTab). The terminal shows the
/// attribution. The default WMTS URL pattern is
/// https://wmts.geo.admin.ch/1.0.0/{WmtsLayer}/default/current/3857/{z}/{x}/{y}.{format} (Web Mercator, XYZ scheme);
/// a layer with a <c>UrlTemplate</c> uses that template instead.
/// </summary>
public sealed record TileLayer(string Id, string Title, string WmtsLayer, string Format, int MaxZoom, string Attribution, string? UrlTemplate = null)
{
    /// <summary>
    /// Any Format other than "jpeg" is served as PNG, so a new image format needs its own branch
    /// here.
    /// </summary>
    public string ContentType => Format == "jpeg" ? "image/jpeg" : "image/png";

    /// <summary>
    /// Only {z}, {x} and {y} are replaced, as plain text; any other token in a template stays in
    /// the URL literally.
    /// </summary>
    public string UpstreamUrl(int z, int x, int y) =>
        UrlTemplate is not null
            ? UrlTemplate.Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString())
            : $"https://wmts.geo.admin.ch/1.0.0/{WmtsLayer}/default/current/3857/{z}/{x}/{y}.{Format}";
}
