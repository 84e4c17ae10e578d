namespace DORMETOR.Core.Geo;

/// <summary>Ground elevation at a position, from what is at hand now.</summary>
public interface ITerrain
{
    /// <summary>Feet AMSL; null when the ground there is not known (yet).</summary>
    double? ElevationFt(double lat, double lon);
}
