using System.Globalization;

using DORMETOR.Core.Ai;

namespace DORMETOR.App.Hosting;

/// <summary>
/// the credit numbers the monitor pane shows, one per provider: Anthropic has no read,
/// so its credit is configured and its left number is that minus what its price table
/// already charges; Deepgram reads the balance where it can; a failed read falls back
/// to the estimate, the configured credit minus the usage the ledger holds.
/// </summary>
public sealed class AiCredits {
  public const double DefaultCreditUsd = 200;

  public AiCredits(double anthropicCreditUsd, double deepgramCreditUsd, DeepgramBalance deepgram) {
    AnthropicCreditUsd = anthropicCreditUsd;
    DeepgramCreditUsd = deepgramCreditUsd;
    Deepgram = deepgram;
  }

  public double AnthropicCreditUsd { get; set; }

  public DeepgramBalance Deepgram { get; }

  public double DeepgramCreditUsd { get; set; }

  public static double CreditFor(AiPrices prices, string provider, string envValue) {
    // a configured value that parses and is not negative wins, zero included; otherwise the plan's
    // credit, otherwise 200
    if (double.TryParse(envValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var configured) && configured >= 0) {
      return configured;
    }
    var plan = prices.Plan(provider);
    // a plan with no credit, or a credit of zero or less, falls back to the default
    return plan is { CreditUsd: > 0 } ? plan.CreditUsd : DefaultCreditUsd;
  }

  /// <summary>
  /// Anthropic's record, the configured credit minus what the pricing table already
  /// charges; negative values stay, they are what running over looks like.
  /// </summary>
  public CreditInfo Anthropic(double usdThisMonth, DateTime now)
    => new(Math.Round(AnthropicCreditUsd - usdThisMonth, 4), AnthropicCreditUsd, "configured", now);

  /// <summary>
  /// Deepgram's record, the read balance when the last read brought one, else the
  /// configured credit minus the ledger's usage over the last 400 days.
  /// </summary>
  public async Task<CreditInfo> DeepgramAsync(CostLedger ledger, DateTime now, CancellationToken ct = default) {
    var read = Deepgram == null ? null : await Deepgram.RefreshAsync(ct);
    // a read balance of 0 still counts as read; read.Utc shows how old it is, since RefreshAsync
    // hands back the last good reading
    if (read?.Remaining is { } remaining) {
      return new(remaining, DeepgramCreditUsd, "api", read.Utc);
    }
    // the estimate covers the 400 days up to today
    var usd = ledger.Usd("deepgram", DateOnly.FromDateTime(now).AddDays(-400), DateOnly.FromDateTime(now), null, null);
    // e.g. a credit of 200 and 37.5 of ledger usage gives 162.5
    return new(Math.Round(DeepgramCreditUsd - usd, 4), DeepgramCreditUsd, "estimated", now);
  }
}
