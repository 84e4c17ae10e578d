/*
 * Immutable records carrying a login outcome, per-file EVFR download progress, and a final
 * download summary.
 */
using System.Collections.Generic;

namespace DORMETOR.Core.Aerodromes;

public sealed record SkybriefingLogin(bool Ok, string Message);

public sealed record EvfrProgress(
    int Index,
    int Count,
    string FileName,
    long Bytes,
    long? Total,
    string Line);

public sealed record EvfrDownloadReport(
    int Downloaded,
    int Placed,
    int Skipped,
    long Bytes,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Lines
)
{
    /// <summary>
    /// False if any error was recorded or no file was placed, even after downloads.
    /// </summary>
    public bool Ok => Errors.Count == 0 && Placed > 0;
}
