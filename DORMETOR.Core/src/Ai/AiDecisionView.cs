namespace DORMETOR.Core.Ai;

/// <summary>
/// LEIA-Fahrplansicht einer KI-Durchsage — reine Ansicht, NIE Sprech-Wahrheit.
/// Was gilt (Template / Einheit / UTC / Sprech-Text) holt der GUI-Host aus dem
/// LEIA-Record (<c>AudioMessages</c>) über die ULID-Rückreferenz.
/// </summary>
public sealed record AiDecisionView(
    string Kind,       // created | reused
    string Spoken,     // Sprech-Text laut Manifest/Werkstatt (200-OK-Schritte)
    string Template,   // null bei G-Label/frei
    string Unit,       // TWR | RAD_RM | NTS | DEL | ATIS/[APP|DEL]
    string UnitName,
    string Utc,        // ISO-UTC mit Offset
    bool Voice,
    bool Unreadable = false);
