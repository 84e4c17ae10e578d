/*
 * Speaks radio text for a unit in a room. An implementation must supply Available and the basic
 * SayAsync; the default members route the richer overloads onto it, so overriding just SayAsync is
 * enough for SpeakAsync to work. Cancel, prepare and unprepare default to doing nothing.
 */
using DORMETOR.Core.Flights;


namespace DORMETOR.Core.Ai;

public interface IAiSpeaker {
    bool Available { get; }

    System.Threading.Tasks.Task<System.Nullable<int>> SayAsync(
        Room room, string unitKey, string text, SpokenSpeed speed, System.Threading.CancellationToken ct = default);

    /// <summary>
    /// By default rf is dropped and the overload without it is called.
    /// </summary>
    public System.Threading.Tasks.Task<System.Nullable<int>> SayAsync(
        Room room, string unitKey, string text, SpokenSpeed speed, System.Nullable<int> rf, System.Threading.CancellationToken ct = default)
        => SayAsync(room, unitKey, text, speed, ct);

    /// <summary>
    /// Picks the overload by whether rf has a value; id and freqMhz are not used by this default.
    /// </summary>
    public async System.Threading.Tasks.Task<AiSpoken> SpeakAsync(
        Room room, string unitKey, string text, SpokenSpeed speed, System.Nullable<int> rf, string id, System.Nullable<double> freqMhz, System.Threading.CancellationToken ct = default) {
        System.Nullable<int> ms;
        if (!rf.HasValue) {
            ms = await SayAsync(room, unitKey, text, speed, ct);
        }
        else {
            ms = await SayAsync(room, unitKey, text, speed, rf, ct);
        }

        // A null result from SayAsync yields a null AiSpoken; otherwise its value becomes the
        // first field, and the rest are null, 0 and false.
        if (!ms.HasValue) {
            return null;
        }

        return new AiSpoken(ms.Value, null, 0, false);
    }

    /// <summary>
    /// Reports false, meaning nothing was cancelled.
    /// </summary>
    public System.Threading.Tasks.Task<bool> CancelAsync(Room room, string unitKey, string id, System.Threading.CancellationToken ct = default)
        => System.Threading.Tasks.Task.FromResult(false);

    /// <summary>
    /// Preparation is a no-op by default, so a prepareId leaves nothing to release unless an
    /// implementation overrides this pair.
    /// </summary>
    public System.Threading.Tasks.Task PrepareAsync(Room room, string unitKey, string text, SpokenSpeed speed, string prepareId, System.Threading.CancellationToken ct = default)
        => System.Threading.Tasks.Task.CompletedTask;
    public System.Threading.Tasks.Task UnprepareAsync(Room room, string prepareId, System.Threading.CancellationToken ct = default)
        => System.Threading.Tasks.Task.CompletedTask;
    /// <summary>
    /// Ignores prepared and speaks the text as the unprepared overload would.
    /// </summary>
    public System.Threading.Tasks.Task<AiSpoken> SpeakAsync(Room room, string unitKey, string text, SpokenSpeed speed, System.Nullable<int> rf, string id, System.Nullable<double> freqMhz, string prepared, System.Threading.CancellationToken ct = default)
        => SpeakAsync(room, unitKey, text, speed, rf, id, freqMhz, ct);
}
