/*
 * Text reads "steady " or "flashing ", then the colour, a colon and the meaning.
 */
namespace DORMETOR.Core.Ai;

public sealed record LightSignal(
    string Color,
    bool Flashing,
    string Meaning,
    string Aerodrome,
    DateTime Utc)
{
    public string Text => (Flashing ? "flashing " : "steady ") + Color + ": " + Meaning;
}
