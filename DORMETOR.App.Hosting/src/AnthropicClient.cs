/*
 * Sends one decision request per call to the Anthropic Messages endpoint and turns the reply into
 * a BrainResponse. DecideAsync builds the body once with BuildBody, which adds per-model thinking,
 * cache control on each system block and the fixed answer schema. It then posts the body with the
 * key and version headers. Busy and server statuses get one retry after a capped delay, while
 * other errors, exceptions and a second busy answer become failure outcomes rather than
 * exceptions; only caller cancellation is rethrown. Successful bodies go through Parse, which
 * takes the outcome from stop_reason and the first text block.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using DORMETOR.Core.Ai;
using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Hosting;

/// <summary>One decision per request, answered in a JSON schema. Busy and server errors get one retry.</summary>
public sealed class AnthropicClient : IBrainClient
{
    public const string DefaultBaseUrl = "https://api.anthropic.com/v1/messages";
    public const string ApiVersion = "2023-06-01";

    private readonly HttpClient _http;
    private readonly string _key;
    private readonly ILogger _log;
    /// <summary>
    /// Used when a busy or server answer carries no Retry-After header that can be read.
    /// </summary>
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromMilliseconds(800);
    /// <summary>
    /// Upper bound on every retry wait, including one the server asks for: with the defaults, a
    /// Retry-After of 5 seconds still waits only 2.
    /// </summary>
    public TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromSeconds(2);

    public AnthropicClient(string apiKey, ILogger log, HttpClient? http = null, string? baseUrl = null)
    {
        // A null or whitespace key becomes empty. That makes Available false, so DecideAsync
        // answers NoApiKey without sending anything.
        _key = (apiKey ?? "").Trim();
        _log = log;
        // The 15 second timeout applies only to the client created here; a supplied HttpClient
        // keeps its own timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // A null or blank baseUrl falls back to DefaultBaseUrl; any other value is used trimmed.
        BaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim();
    }

    public string BaseUrl { get; }
    public bool Available => _key.Length > 0;
    /// <summary>The most recent answer status of the API. For a diagnostic reading.</summary>
    public int? LastStatus { get; private set; }

    /// <summary>The API key from the secrets folder, starting from the given folders up to a parent. Null when there is none.</summary>
    public static string? KeyFromSecrets(params string?[] startFolders)
    {
        foreach (var start in startFolders)
        {
            if (string.IsNullOrWhiteSpace(start)) continue;
            var dir = new DirectoryInfo(start);
            // Checks the start folder and at most seven parents. From /a/b/c it tries
            // /a/b/c/secrets, /a/b/secrets, /a/secrets and /secrets, and the root ends the walk
            // early. Start folders are tried in the order given, and the first key found wins.
            for (int up = 0; up < 8 && dir != null; up++, dir = dir.Parent)
            {
                var f = Path.Combine(dir.FullName, "secrets", "anthropic.json");
                if (!File.Exists(f)) continue;
                // A file that cannot be read or parsed, or has no non-empty string apiKey, is
                // passed over, and the walk goes on to the next parent.
                try
                {
                    using var j = JsonDocument.Parse(File.ReadAllText(f));
                    if (j.RootElement.TryGetProperty("apiKey", out var el) && el.ValueKind == JsonValueKind.String)
                    {
                        var k = el.GetString();
                        if (!string.IsNullOrEmpty(k)) return k.Trim();
                    }
                }
                catch { }
            }
        }
        return null;
    }

    /// <summary>The thinking mode per model.</summary>
    public static JsonObject ThinkingFor(string model) => model.StartsWith("claude-sonnet-5-5", StringComparison.Ordinal)
        ? new JsonObject { ["type"] = "between_tools" }
        : new JsonObject { ["type"] = "disabled" };

    /// <summary>Ephemeral cache by default, with "1h" kept for one hour.</summary>
    public static JsonObject CacheControl(string? ttl) => ttl == "1h"
        ? new JsonObject { ["type"] = "ephemeral", ["ttl"] = "1h" }
        : new JsonObject { ["type"] = "ephemeral" };

    /// <summary>The request body, built as JSON.</summary>
    public static string BuildBody(BrainRequest r)
    {
        var sys = new JsonArray();
        // Every system string becomes its own text block with the same cache_control. A CacheTtl
        // of exactly "1h" adds a ttl, and any other value, null included, gets the default
        // ephemeral lifetime.
        foreach (var s in r.System) sys.Add(new JsonObject
        {
            ["type"] = "text", ["text"] = s, ["cache_control"] = CacheControl(r.CacheTtl)
        });
        // The schema is deep-cloned because a JsonNode can have only one parent, so attaching the
        // shared static node directly would fail on the second call. Thinking is enabled only for
        // model names with the prefix checked in ThinkingFor.
        var body = new JsonObject
        {
            ["model"] = r.Model,
            ["max_tokens"] = r.MaxTokens,
            ["system"] = sys,
            ["messages"] = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = r.User } },
            ["thinking"] = ThinkingFor(r.Model),
            ["output_config"] = new JsonObject
            {
                ["effort"] = r.Effort,
                ["format"] = new JsonObject { ["type"] = "json_schema", ["schema"] = Schema.DeepClone() }
            }
        };
        return body.ToJsonString();
    }

    public async Task<BrainResponse> DecideAsync(BrainRequest request, CancellationToken ct = default)
    {
        if (!Available) return new BrainResponse(BrainOutcome.NoApiKey, null, null, null, null, 0, "no key");
        // Serialized once before the loop, so a retry sends exactly the same body.
        var body = BuildBody(request);
        // One stopwatch spans both attempts and the retry wait, so the reported milliseconds are
        // the total time.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // A new message is built for each attempt, since HttpClient refuses to send the
                // same HttpRequestMessage twice.
                using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl);
                req.Headers.Add("x-api-key", _key);
                req.Headers.Add("anthropic-version", ApiVersion);
                req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
                using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
                var status = (int)res.StatusCode;
                // Set before the body is read, so it holds the status even when reading or parsing
                // throws later.
                LastStatus = status;
                var text = await res.Content.ReadAsStringAsync(ct);
                // Busy and server errors get one more attempt, after the Retry-After delay capped at MaxRetryDelay.
                if (status is 429 or 500 or 503 or 529)
                {
                    if (attempt == 1)
                    {
                        // The typed header supplies the delay when it is given in seconds.
                        // Otherwise the raw header is tried as a decimal number of seconds, and a
                        // date or a missing header falls back to RetryDelay. For example, a header
                        // of 10 yields 10 s, which the next step cuts to MaxRetryDelay.
                        var ra = res.Headers.RetryAfter?.Delta ?? (res.Headers.TryGetValues("retry-after", out var vv)
                            && double.TryParse(vv.FirstOrDefault(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var s)
                            ? TimeSpan.FromSeconds(s) : RetryDelay);
                        if (ra > MaxRetryDelay) ra = MaxRetryDelay;
                        _log.LogInformation("anthropic: HTTP {Status}, one retry in {Ms} ms", status, (int)ra.TotalMilliseconds);
                        // A zero or negative delay skips the wait and retries at once.
                        if (ra > TimeSpan.Zero) await Task.Delay(ra, ct);
                        continue;
                    }
                    // A second busy or server status ends the call as Overloaded rather than
                    // Failed, with the error text taken from the last body.
                    _log.LogWarning("anthropic: HTTP {Status} again after the retry ({Ms} ms): the rules answer", status, sw.ElapsedMilliseconds);
                    return new BrainResponse(BrainOutcome.Overloaded, null, null, null, status, sw.Elapsed.TotalMilliseconds, ErrorText(text, status), Attempts: attempt);
                }
                // Any other status outside 200 to 299, such as 400 or 401, fails at once without a
                // retry.
                if (status is < 200 or > 299)
                {
                    _log.LogWarning("anthropic: HTTP {Status} after {Ms} ms: {Error}", status, sw.ElapsedMilliseconds, ErrorText(text, status));
                    return new BrainResponse(BrainOutcome.Failed, null, null, null, status, sw.Elapsed.TotalMilliseconds, ErrorText(text, status), Attempts: attempt);
                }
                // Parse fills in the status and total time, and Attempts records whether the retry
                // was used. A 2xx body that is not valid JSON makes Parse throw, and the catch
                // below turns that into Failed.
                var parsed = Parse(text, status, sw.Elapsed.TotalMilliseconds) with { Attempts = attempt };
                _log.LogInformation("anthropic: {Model} {Outcome} in {Ms} ms, tokens in {In} out {Out} cache write {Cw} (1h {Cw1h}) read {Cr}",
                    request.Model, parsed.Outcome, sw.ElapsedMilliseconds, parsed.Usage?.InputTokens, parsed.Usage?.OutputTokens,
                    parsed.Usage?.CacheCreationTokens, parsed.Usage?.CacheCreation1hTokens, parsed.Usage?.CacheReadTokens);
                return parsed;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The filter lets an OperationCanceledException escape only when ct was cancelled.
                // An HttpClient timeout, which also surfaces as a cancellation, is therefore
                // reported as Failed, like any network or parse error.
                _log.LogWarning("anthropic: {Error} after {Ms} ms", ex.GetType().Name + ": " + ex.Message, sw.ElapsedMilliseconds);
                return new BrainResponse(BrainOutcome.Failed, null, null, null, null, sw.Elapsed.TotalMilliseconds, ex.GetType().Name + ": " + ex.Message, Attempts: attempt);
            }
        }
    }

    /// <summary>The type and message of an error body, or the start of the body when it is not an API error.</summary>
    public static string ErrorText(string body, int status)
    {
        try
        {
            // An empty or non-JSON body throws here and falls through to the truncated fallback.
            // So does a root or "error" value that is not an object.
            using var j = JsonDocument.Parse(body);
            // For example, status 400 with {"error":{"type":"t","message":"m"}} gives "HTTP 400 t:
            // m". A missing type or message leaves that part empty.
            if (j.RootElement.TryGetProperty("error", out var e))
                return $"HTTP {status} {(e.TryGetProperty("type", out var t) ? t.GetString() : "")}: {(e.TryGetProperty("message", out var m) ? m.GetString() : "")}";
        }
        catch { }
        // Bodies longer than 200 characters are cut to their first 200, so a 5000-character page
        // yields "HTTP 502: " plus 200 characters.
        return $"HTTP {status}: {(body.Length > 200 ? body[..200] : body)}";
    }

    /// <summary>The JSON schema of the answer; every object forbids additional properties.</summary>
    private static readonly JsonNode Schema = JsonNode.Parse("""
    {"type":"object","additionalProperties":false,"required":["intent","spoken","grade","action","feedback","confidence"],"properties":{
    "intent":{"type":"string","enum":["initial_call","position_report","readback","request","report_leaving","ready_departure","emergency","unintelligible","other"]},
    "spoken":{"type":"string","description":"the transmission, starting with the callsign exactly as written in the situation (HB-KLM, never HBKLM or spelled out), numbers as numerals; every number in it is also in its action field and every field value is in it; none of the banned words (go ahead, affirmative, roger wilco ...)"},
    "grade":{"type":"object","additionalProperties":false,"required":["pass","missing","wrongDigits"],"properties":{"pass":{"type":"boolean"},"missing":{"type":"array","items":{"type":"string"}},"wrongDigits":{"type":"array","items":{"type":"string"}}}},
    "action":{"type":"object","additionalProperties":false,"required":["kind","via","altFt","altLimit","qnh","squawk","report","expectMin","contact","runway","taxi","parking"],"properties":{
    "kind":{"type":"string","description":"exactly one of the legal kinds now of the situation; a granted request is CLEARED from a control unit, INFORMATION from an information unit","enum":["CLEARED","HOLD","REFUSED","ACK","SAY_AGAIN","READBACK_CORRECTION","INFORMATION","INSTRUCTION","CONTACT","TAXI","EMERGENCY","STANDBY"]},
    "via":{"description":"a point, route or chart town name of the situation, said in spoken; null otherwise","anyOf":[{"type":"string"},{"type":"null"}]},
    "altFt":{"description":"the level assigned or confirmed in spoken, feet AMSL (4500 = \"4500 feet\", 14500 = \"flight level 145\"); null unless spoken says exactly this level; never the present altitude of the aircraft unsaid","anyOf":[{"type":"integer"},{"type":"null"}]},
    "altLimit":{"anyOf":[{"type":"string","enum":["at","not_above","not_below","maintain"]},{"type":"null"}]},
    "qnh":{"description":"the QNH said in spoken (\"QNH 1017\" = 1017), one of the situation; null when spoken has no QNH","anyOf":[{"type":"integer"},{"type":"null"}]},
    "squawk":{"description":"a code assigned now and said in spoken: a free discrete code of the situation or 7000; never 7500 / 7600 / 7700 (7700 only with kind EMERGENCY asking for it); null otherwise, also when the pilot reports a code","anyOf":[{"type":"integer"},{"type":"null"}]},
    "report":{"type":"array","description":"names of the points or chart towns the pilot is to report, each said in spoken; never a circuit position or free text (final, downwind, base, intentions, endurance: spoken only, report []); empty when none","items":{"type":"string"}},
    "expectMin":{"anyOf":[{"type":"integer"},{"type":"null"}]},
    "contact":{"anyOf":[{"type":"object","additionalProperties":false,"required":["unit","freq"],"properties":{"unit":{"type":"string"},"freq":{"type":"string"}}},{"type":"null"}]},
    "runway":{"description":"the runway designator said in spoken (\"runway 25\" = \"25\"); null when spoken names no runway","anyOf":[{"type":"string"},{"type":"null"}]},
    "taxi":{"anyOf":[{"type":"object","additionalProperties":false,"required":["via","holdingPoint","holdShort"],"properties":{"via":{"type":"array","items":{"type":"string"}},"holdingPoint":{"anyOf":[{"type":"string"},{"type":"null"}]},"holdShort":{"anyOf":[{"type":"string"},{"type":"null"}]}}},{"type":"null"}]},
    "parking":{"anyOf":[{"type":"string"},{"type":"null"}]}}},
    "feedback":{"anyOf":[{"type":"string"},{"type":"null"}]},
    "confidence":{"type":"number"}}}
    """)!;

    /// <summary>The answer as the API returned it, read into text, token usage and an outcome.</summary>
    public static BrainResponse Parse(string json, int status = 200, double ms = 0)
    {
        using var j = JsonDocument.Parse(json);
        var root = j.RootElement;
        // stop_reason is kept only when it is a string. A null or absent value leaves the outcome
        // to depend on the text alone.
        string? stop = root.TryGetProperty("stop_reason", out var sr) && sr.ValueKind == JsonValueKind.String ? sr.GetString() : null;
        BrainUsage? usage = null;
        // usage stays null when the answer has no usage object.
        if (root.TryGetProperty("usage", out var uu) && uu.ValueKind == JsonValueKind.Object)
        {
            // A field that is missing, not a number or outside int range counts as 0, so a partial
            // usage object still yields a BrainUsage.
            int I(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
            // The one-hour cache-write count comes from the nested cache_creation object and is 0
            // when that object is absent.
            var cc1h = uu.TryGetProperty("cache_creation", out var ccd) && ccd.ValueKind == JsonValueKind.Object ? I(ccd, "ephemeral_1h_input_tokens") : 0;
            usage = new BrainUsage(I(uu, "input_tokens"), I(uu, "output_tokens"),
                I(uu, "cache_creation_input_tokens"), I(uu, "cache_read_input_tokens"), cc1h);
        }
        string? text = null;
        // Only the first block of type text is taken; later text blocks and blocks of other types
        // are ignored.
        if (root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
            foreach (var part in content.EnumerateArray())
                if (part.TryGetProperty("type", out var pt) && pt.GetString() == "text" && part.TryGetProperty("text", out var pv))
                { text = pv.GetString(); break; }

        // A refusal or max_tokens stop wins even when a text block exists, so refused or truncated
        // text is never returned as an Answer.
        var outcome = stop switch
        {
            "refusal" => BrainOutcome.Refusal,
            "max_tokens" => BrainOutcome.MaxTokens,
            _ => text != null ? BrainOutcome.Answer : BrainOutcome.NoAnswer
        };
        // A refusal note adds the stop_details category in parentheses when that category is a
        // string, for example "refusal (x)".
        string? note = outcome switch
        {
            BrainOutcome.Refusal => "refusal" + (root.TryGetProperty("stop_details", out var sd)
                && sd.ValueKind == JsonValueKind.Object && sd.TryGetProperty("category", out var c)
                && c.ValueKind == JsonValueKind.String ? " (" + c.GetString() + ")" : ""),
            BrainOutcome.MaxTokens => "cut at max_tokens",
            BrainOutcome.NoAnswer => "no text block in the answer",
            _ => null
        };
        // Text is passed on only for Answer; every other outcome carries null text and its note.
        return new BrainResponse(outcome, outcome == BrainOutcome.Answer ? text : null, usage, stop, status, ms, note);
    }

    internal static int ReadInt(JsonElement o, string n) =>
        o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
}
