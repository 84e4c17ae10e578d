namespace DORMETOR.Core.Airspaces;

/// <summary>
/// The reference of a vertical limit. Msl and Amsl are one value under two names: the data says
/// AMSL, the formatting says MSL. Sfc counts from the ground like Agl.
/// </summary>
public enum LimitRef
{
    Msl,
    Amsl = Msl,
    Agl,
    Fl,
    Sfc,
}
