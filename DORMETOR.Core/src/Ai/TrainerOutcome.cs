namespace DORMETOR.Core.Ai;

/// <summary>What one trainer must do after a decision.</summary>
public sealed record TrainerOutcome(int Status, string? Error,
    Correction? Correction = null, string? Spoken = null, string? Unit = null,
    string? UnitName = null, int Dropped = 0);
