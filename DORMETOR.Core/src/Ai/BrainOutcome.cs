namespace DORMETOR.Core.Ai;

/// <summary>
/// How one brain call ended. The provider's words (<see cref="Answer"/>, <see cref="Failed"/>, …) are
/// the same values as the brain's, so a provider's answer is parsed as <see cref="Ok"/>.
/// </summary>
public enum BrainOutcome
{
    Ok, Invalid, HttpError, Unavailable, RateLimited, MaxTokens, Refusal,
    Answer = Ok, NoAnswer = Invalid, Failed = HttpError, NoApiKey = Unavailable, Overloaded = RateLimited,
}
