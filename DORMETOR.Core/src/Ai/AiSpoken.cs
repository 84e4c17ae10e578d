using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;

namespace DORMETOR.Core.Ai;

/// <summary>What the AI just spoke: the estimated playback length the pending-reply gate uses
/// before the engine reports the actual one, and the render time. A speaker that can say when
/// playback really ended (Prepared) reports the played length too.</summary>
public sealed record AiSpoken(int DurationMs, int? RenderMs = null, int PlayedMs = 0, bool Prepared = false);
