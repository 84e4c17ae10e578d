namespace DORMETOR.Core.Sources;

/// <summary>
/// Click sulla carta di terra: istante UTC, nodo, nome, esito (accettato o no) e nota libera.
/// </summary>
public sealed record GroundClick(DateTime Utc, string? Node, string? Name, bool Accepted, string Note);
