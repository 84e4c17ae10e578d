using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DORMETOR.Core.Ai;

/// <summary>One stretch where the ground path runs on / along / overlapping a runway: either a localized
/// hold-short intersection crossing, or a taxiway that runs along the runway for a great stretch.</summary>
public sealed record GroundCrossing(
    string Runway,            // the runway the move runs on / over
    List<string> Runways,     // both ends (same strip) when known, else [Runway]
    int HoldIndex,            // Nodes index of the hold-short node nearest where the run starts (-1 if n/a)
    string? HoldNode,         // that hold node's id, when Nodes[HoldIndex] is one
    string? HoldName,         // its label, when known
    double HoldAlongM,        // metres along the runway (from runway start) where the move's run begins
    int EntryIndex,           // first Nodes index on the runway
    int ExitIndex,            // last Nodes index on the runway
    string? Taxiway);         // the named taxiway the crossing runs along (else null)
