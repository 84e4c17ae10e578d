using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

/// <summary>
/// The thinking layer. It is asked when the work is ambiguous: an emergency, an utterance the
/// word templates did not take, or a request that fits no call shape. It picks the model,
/// books what each call costs against the month's cap and parses the model's decision.
/// </summary>
public sealed class Brain
{
    public const string HaikuModel = "claude-haiku-5-5";
    public const string SonnetModel = "claude-sonnet-5-5";
    public const double DefaultUsdPerMonth = 80;

    // The ceiling on a single turn's output tokens; the reply is a small JSON object.
    public int MaxTokens { get; set; } = 400;

    // How long the prompt-cache prefix is kept, instead of rewriting the input tokens on
    // every call. An hour is the default.
    public string CacheTtl { get; set; } = "1h";

    // Roll() must run inside this lock, so the month is set before anything reads the spend.
    private readonly object _gate = new();

    public IBrainClient Client { get; }
    public PromptBuilder Prompt { get; }
    public AiPrices Prices { get; }

    /// <summary>
    /// Zero or below turns off both caps, since both checks require it above zero. Worked: a cap of
    /// 80 with PermanentShare 0.5 stops the temporary share at 40.
    /// </summary>
    public double UsdPerMonth { get; set; }
    public string? UsageFile { get; }

    /// <summary>
    /// Only the five-minute spellings give "5m"; anything else, null included, falls back to "1h".
    /// </summary>
    public static string CacheTtlFrom(string? value) =>
        value?.Trim().ToLowerInvariant() is "5m" or "5" or "300" or "5min" ? "5m" : "1h";
    public bool Available => Client.Available;
    public CostLedger Costs { get; }

    /// <summary>Raised when spending is stopped at a budget cap, with its scope and detail.</summary>
    public event Action<string, string>? BudgetStopped;

    public Brain(IBrainClient client, PromptBuilder prompt, AiPrices? prices = null,
                 double usdPerMonth = DefaultUsdPerMonth, string? usageFile = null,
                 CostLedger? costs = null)
    {
        Client = client;
        Prompt = prompt;
        Prices = prices ?? AiPrices.Default;
        UsdPerMonth = usdPerMonth;
        // A blank path counts as no file, so the month's spend is then never read from or written
        // to disk.
        UsageFile = string.IsNullOrWhiteSpace(usageFile) ? null : usageFile;
        // One ledger: what was spent into it is what the page shows and the cap compares.
        Costs = costs ?? new CostLedger(null, Prices);
    }
    /// <summary>The share of the month's dollars held back from the temporary key; the
    /// temporary share ends at the rest of the cap.</summary>
    public double PermanentShare { get; set; } = 0.5;

    /// <summary>What has been spent this month - the ledger's Anthropic total plus whatever
    /// was carried in from the usage file. Recomputed rather than remembered, and rolled inside
    /// the gate.</summary>
    public double UsdThisMonth
    {
        get
        {
            lock (_gate)
            {
                Roll();
                return Costs.MonthUsd("anthropic", Clock()) + _carried;
            }
        }
    }

    /// <summary>True once the month's spend is at the cap.</summary>
    public bool MonthExceeded => UsdPerMonth > 0 && UsdThisMonth >= UsdPerMonth;

    /// <summary>True once the share the temporary key covers is spent, which is before the
    /// month's cap is reached.</summary>
    public bool TemporaryShareExceeded =>
        UsdPerMonth > 0 && UsdThisMonth >= UsdPerMonth * (1 - Math.Clamp(PermanentShare, 0.0, 1.0));

    /// <summary>The model for a turn: Sonnet when the settings ask for it, or in strict mode
    /// for a request or an emergency; Haiku otherwise.</summary>
    public static string ModelFor(AiSettings ai, string? intentHint) =>
        ai.Model == "sonnet" || (ai.Level == "strict" && intentHint is "request" or "emergency")
            ? SonnetModel : HaikuModel;

    /// <summary>
    /// A model id other than the two constants is returned unchanged.
    /// </summary>
    public static string AliasOf(string model) =>
        model == SonnetModel ? "sonnet" : model == HaikuModel ? "haiku" : model;

    // Plain words a pilot uses to describe trouble without a trigger phrase.
    public static readonly Regex PlainEmergency = new(
        @"\b(engine (failure|failed|fail|problems?|trouble|is running rough|running rough|rough)" +
        @"|rough running|fire|smoke|smell of (smoke|fuel|burning)|burning smell|bird ?strike" +
        @"|forced landing|(sick|ill|unwell|injured) passenger|passenger (is )?(sick|ill|unwell|injured)" +
        @"|medical (emergency|problem)|fuel (leak|emergency|starvation)|low fuel|ditching" +
        @"|unsafe gear|gear (problem|unsafe)|electrical (failure|fire|smell|problem)" +
        @"|loss of (oil pressure|power)|oil pressure|icing|lost" +
        @"|uncertain of (my |our )?position|incapacitat\w*|(receiver|radio|transmitter) failure" +
        @"|transmitting blind)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // The words a request is made with.
    static readonly Regex RequestWord = new(
        @"\b(request(ing)?|can (we|i)|could (we|i)|unable|negative|confirm)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Why the brain may be asked at all. Null means the utterance belongs to no
    /// reason and the brain is not asked.</summary>
    public static string? ReasonFor(UtterancePath path, string? transcript, bool emergencyDeclared,
                                    double? bestWordScore = null) =>
        path switch
        {
            UtterancePath.Emergency => "emergency",
            UtterancePath.Unintelligible or UtterancePath.Pass when transcript != null && PlainEmergency.IsMatch(transcript)
                => "emergency_plain",
            UtterancePath.Nothing or UtterancePath.Fail => transcript != null && PlainEmergency.IsMatch(transcript)
                ? "emergency_plain"
                : emergencyDeclared ? "emergency_dialogue"
                // A failed call whose best word template reached the bar, and which holds no
                // request word, is not a request.
                : path == UtterancePath.Fail && bestWordScore is >= MatchedTemplateScore
                  && (transcript == null || !RequestWord.IsMatch(transcript))
                    ? null : "free_request",
            _ => null,
        };

    /// <summary>The word template's bar for taking a call shape.</summary>
    public const double MatchedTemplateScore = 0.6;

    /// <summary>The intent the prompt is told, from the reason the brain is being asked.</summary>
    public static string IntentHint(string reason) =>
        reason.StartsWith("emergency", StringComparison.Ordinal) ? "emergency" : "request";

    /// <summary>One call, without a fallback. Its cost is booked into the ledger and the
    /// model's reply is parsed into a decision.</summary>
    public async Task<BrainResult> DecideAsync(string model, IReadOnlyList<string> system, string user,
                                               CancellationToken ct = default)
    {
        BrainResponse r;
        try
        {
            // Without a client no call is made; the Unavailable response has no usage, so nothing
            // is booked.
            r = Client.Available
                ? await Client.DecideAsync(new BrainRequest(model, system, user, MaxTokens, "low", CacheTtl), ct)
                : new BrainResponse(BrainOutcome.Unavailable, null, null, null, null, 0, "no key", 1);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, becomes an HttpError result, so this method
            // does not throw for a failed call.
            r = new BrainResponse(BrainOutcome.HttpError, null, null, null, null, 0, ex.GetType().Name + ": " + ex.Message, 1);
        }

        // Roll inside the gate, so the month is set before the spend is booked.
        lock (_gate) Roll();
        // Usage is booked whatever the outcome, since a reply that fails to parse has still been
        // paid for.
        var usd = r.Usage is { } u ? Costs.BookAnthropic(model, u, Prices, Clock()) : 0;
        // The usage file is rewritten only when the spend actually grew.
        if (usd > 0) AddSpend();

        LlmDecision? parsed = null;
        var error = r.Error;
        if (r.Outcome == BrainOutcome.Ok)
        {
            // Only an Ok reply is parsed. A parse failure replaces the error with its reason, and
            // the decision stays null.
            parsed = LlmDecision.Parse(r.Json, out var why);
            if (parsed == null) error = why;
        }
        return new BrainResult(model, r, parsed, usd, error);
    }

    /// <summary>Tell whoever holds the connection that spending was stopped.</summary>
    public void NotifyStop(string scope, string detail)
    {
        try { BudgetStopped?.Invoke(scope, detail); } catch { /* a handler that fails must not cost the pilot's cue */ }
    }

    // --- the month's account, kept as a number ---------------------------------------------
    private double _carried;
    /// <summary>
    /// Empty until the first Roll; _loaded, not this value, decides whether the file is read.
    /// </summary>
    private string _month = "";
    private bool _loaded;

    /// <summary>The clock the spend month is read from.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    private void Roll()
    {
        // The month key uses the invariant culture, so it compares equal to the key saved in the
        // file on any machine.
        var month = Clock().ToString("yyyy-MM", CultureInfo.InvariantCulture);
        if (!_loaded)
        {
            _loaded = true;
            _month = month;
            // On first use only, the file's total beyond what the ledger already holds is carried.
            // Worked: file 12.50 and ledger 10.00 carry 2.50; if the ledger holds more, nothing is
            // carried.
            var carry = ReadUsage(month) - Costs.MonthUsd("anthropic", Clock());
            _carried = carry > 1e-6 ? carry : 0;   // float noise is a rounding error, not a carry
        }
        else if (month != _month)
        {
            // A new month drops the carry and does not read the file again.
            _month = month;
            _carried = 0;
        }
    }

    /// <summary>
    /// Rolling first makes the saved month match the clock at the moment of the write.
    /// </summary>
    private void AddSpend() { lock (_gate) { Roll(); SaveUsage(); } }

    private double ReadUsage(string month)
    {
        if (UsageFile == null || !File.Exists(UsageFile)) return 0;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(UsageFile));
            // A file written for another month reads as zero.
            if (doc.RootElement.TryGetProperty("month", out var m) && m.GetString() == month &&
                doc.RootElement.TryGetProperty("usd", out var u) && u.TryGetDouble(out var v)) return v;
        }
        catch { /* an unreadable file is an empty month, not an exception in a cue handler */ }
        return 0;
    }

    private void SaveUsage()
    {
        if (UsageFile == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UsageFile)!);
            // "src" names the ledger file the month's lines are kept in.
            var carry = Costs.MonthUsd("anthropic", Clock()) + _carried;
            // The sum saved is the same sum UsdThisMonth reports, rounded to six places.
            File.WriteAllText(UsageFile, JsonSerializer.Serialize(
                new { month = _month, usd = Math.Round(carry, 6), src = "costs.jsonl" }));
        }
        catch { /* saving is best-effort; a missing folder must not cost the pilot their cue */ }
    }
}
