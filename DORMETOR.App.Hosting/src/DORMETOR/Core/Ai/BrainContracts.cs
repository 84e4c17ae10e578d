namespace DORMETOR.Core.Ai;

/// <summary>Everything a decision needs: model, system blocks, the user turn, effort, token limit and cache lifetime.</summary>
public sealed record BrainRequest(
    string Model,
    IReadOnlyList<string> System,
    string User,
    string Effort,
    int MaxTokens,
    string CacheTtl);

/// <summary>Token counts as the API returned them.</summary>
public sealed record BrainUsage(
    int InputTokens,
    int OutputTokens,
    int CacheCreationTokens,
    int CacheReadTokens,
    int CacheCreation1hTokens = 0);
