namespace DORMETOR.Core.Ai;

/// <summary>A provider that makes one decision per request.</summary>
public interface IBrainClient
{
    /// <summary>Whether the provider can be called (e.g. a key is set).</summary>
    bool Available { get; }

    /// <summary>
    /// Apart from caller cancellation, the Anthropic client reports every failure as an outcome in
    /// the response.
    /// </summary>
    Task<BrainResponse> DecideAsync(BrainRequest request, CancellationToken ct = default);
}
