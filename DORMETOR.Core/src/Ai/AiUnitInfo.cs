namespace DORMETOR.Core.Ai;

/// <summary>
/// Unveränderliche Infos zur Bodenstelle, die der KI-Service als Übergabe
/// erhält. Der Aufrufer (Host) hält die Bodenstellen; bewusst nur Referenz
/// über den Key.
/// </summary>
public sealed record AiUnitInfo(
    string Key,
    string Name,
    string Freq,
    string Role,
    string Icao,
    bool Human);
