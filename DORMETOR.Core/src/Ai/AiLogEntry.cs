namespace DORMETOR.Core.Ai;

/// <summary>One ATC Assistant logfile record.</summary>
public sealed record AiLogEntry(
    DateTime Utc,
    string Room,
    string Kind,
    string? Flight,
    string? Callsign,
    string? Unit,
    string? State,
    string? Template,
    string? Text,
    string? Spoken,
    string? Intent,
    string? Action,
    IReadOnlyList<string> Problems,
    string? Feedback,
    double? Ms,
    string? Note,
    AiLlmLog? Llm = null);

/// <summary>The LLM telemetry attached to a log record.</summary>
public sealed record AiLlmLog(
    string? Model,
    string Reason,
    string Outcome,
    int? Status,
    int Attempts,
    double Ms,
    int InputTokens,
    int OutputTokens,
    int CacheWriteTokens,
    int CacheReadTokens,
    bool CacheHit,
    double CostUsd,
    string Verdict,
    string? Kind = null,
    string? Spoken = null,
    string? Intent = null,
    IReadOnlyList<string>? Problems = null,
    string? Fallback = null,
    string? Error = null,
    bool? GradePass = null);
