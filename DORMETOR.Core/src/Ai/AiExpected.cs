namespace DORMETOR.Core.Ai;

/// <summary>
/// Vollständige Eingangsgröße des KI-Pfads, vom aufrufenden Host an
/// <c>InstructorAiService.Propose</c> geliefert (siehe ANL_KI-INTEGRATION_ADAPTER.md,
/// Abschnitt 1). Der KI-Service hängt NICHT an LeiaStore/LeiaSchedule — die
/// deterministische Referenz wird ihm als fertiges Konstrukt hereingereicht.
/// </summary>
public sealed record AiExpected(
    string Template,            // "A0001".."A0030"
    string Text,                // Sprechtext laut Manifest/Werkstatt (Prompt-Evidenz)
    string Unit,                // TWR | RAD_RM | NTS | DEL | ATIS/[APP|DEL]
    string UnitName,
    string Freq,                // z. B. "119,300 MHz"; "-" bei NTS/DEL/ATIS
    string Title,
    AiExpected? Alt = null,     // erwartete Alternative (ATIS-Template A0030)
    string? Label = null);      // G-Label bei A0030
