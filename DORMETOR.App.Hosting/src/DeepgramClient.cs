/*
 * Sends one recorded utterance to a speech-to-text HTTP endpoint and turns the JSON reply into a
 * Transcript. TranscribeAsync builds the query with BuildUrl from the current Model, Language and
 * keyterms, posts the raw audio with the key as a Token header, and passes a successful body to
 * Parse. Failures and timeouts are logged and returned as null; cancellation by the caller is
 * rethrown. LastStatus, LastTimedOut and Costs carry state from one call to the next.
 * KeyFromSecrets is a separate static lookup for the key before construction.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DORMETOR.Core.Ai;
using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Hosting;

/////////////////////////////////////////////////////
////  DEEPGRAM CLIENT — SPEECH-TO-TEXT              //
/////////////////////////////////////////////////////

/// <summary>
/// Speech-to-text over the Deepgram /listen endpoint: posts one utterance with its keyterms and
/// returns the transcript with per-word confidence and timing, or null when unavailable or failed.
/// </summary>
public sealed class DeepgramClient : ITranscriber
{
    /// <summary>
    /// A null or blank key becomes empty, which makes Available false, so every TranscribeAsync
    /// returns null without a request; the 6-second timeout applies only to the client created
    /// here, not to one passed in.
    /// </summary>
    public DeepgramClient(string apiKey, ILogger log, HttpClient? http = null, string? baseUrl = null)
    {
        _key  = (apiKey ?? "").Trim();
        _log  = log;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        BaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim();
    }

    public const string DefaultBaseUrl = "https://api.deepgram.com/v1/listen";

    private readonly HttpClient _http;
    private readonly string      _key;
    private readonly ILogger     _log;

    /// <summary>The endpoint actually posted to.</summary>
    public string BaseUrl { get; }

    public bool Available => _key.Length > 0;
    public int? LastStatus { get; private set; }

    /// <summary>Books the audio seconds of each successful call when set.</summary>
    public CostLedger? Costs { get; set; }

    /// <summary>Whether the last call gave up on the clock rather than on the API.</summary>
    public bool LastTimedOut { get; private set; }

    /// <summary>The model the next listen posts, switchable at runtime.</summary>
    public string Model { get; set; } = "nova-3";
    public string Language { get; set; } = "en";

    /// <summary>The listen URL for one keyterm list. Pure, because what is in it is the contract.</summary>
    public static string BuildUrl(string baseUrl, string model, string language,
        IReadOnlyList<string> keyterms)
    {
        // keyterm, not the nova-2 keywords parameter. smart_format off because it rewrites digits.
        var sb = new StringBuilder(baseUrl);
        // The separator depends on whether the base already has a query, so "…/listen" gets
        // "?model=…" while "…/listen?x=1" gets "&model=…".
        sb.Append(baseUrl.Contains('?') ? '&' : '?');
        sb.Append("model=").Append(Uri.EscapeDataString(model))
          .Append("&smart_format=false")
          .Append("&punctuate=false")
          .Append("&language=").Append(Uri.EscapeDataString(language));
        // Blank keyterms are skipped and the rest are trimmed and escaped, so [" foo bar ", ""]
        // adds just "&keyterm=foo%20bar"; an empty list adds nothing.
        foreach (var k in keyterms)
        {
            if (!string.IsNullOrWhiteSpace(k))
                sb.Append("&keyterm=").Append(Uri.EscapeDataString(k.Trim()));
        }
        return sb.ToString();
    }

    /// <summary>The key from a project's secrets/deepgram.json, walking up from the given folders.</summary>
    public static string? KeyFromSecrets(params string[] startFolders)
    {
        foreach (var start in startFolders)
        {
            if (string.IsNullOrWhiteSpace(start)) continue;
            var dir = new DirectoryInfo(start);
            // Checks the start folder and at most seven of its parents, stopping early at the
            // root; the first readable file with a non-empty string apiKey wins, and a file
            // without one lets the walk continue upward.
            for (int up = 0; up < 8 && dir is not null; up++, dir = dir.Parent)
            {
                var f = Path.Combine(dir.FullName, "secrets", "deepgram.json");
                if (!File.Exists(f)) continue;
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(f));
                    if (doc.RootElement.TryGetProperty("apiKey", out var k) && k.ValueKind == JsonValueKind.String &&
                        k.GetString() is { Length: > 0 } key)
                        return key.Trim();
                }
                catch { /* malformed secrets file is not fatal */ }
            }
        }
        return null;
    }

    public async Task<Transcript?> TranscribeAsync(byte[] audio, string contentType,
        IReadOnlyList<string> keyterms, CancellationToken ct = default)
    {
        if (!Available) return null;
        var url = BuildUrl(BaseUrl, Model, Language, keyterms);

        var sw = Stopwatch.StartNew();
        LastTimedOut = false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Token", _key);
            req.Content = new ByteArrayContent(audio);
            // Parameters after ';' are dropped, so "audio/webm;codecs=opus" is sent as
            // "audio/webm"; a blank or unparseable type also falls back to audio/webm.
            req.Content.Headers.ContentType = MediaTypeHeaderValue.TryParse(
                string.IsNullOrWhiteSpace(contentType) ? "audio/webm" : contentType.Split(';')[0].Trim(),
                out var mt) ? mt : new MediaTypeHeaderValue("audio/webm");

            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // Set only when a response arrives, so after an exception it still holds the status of
            // an earlier call.
            LastStatus = (int)res.StatusCode;
            var body = await res.Content.ReadAsStringAsync(ct);
            if (!res.IsSuccessStatusCode)
            {
                // The body is cut to its first 300 characters to keep the log line bounded.
                _log.LogWarning("deepgram: HTTP {Status} after {Ms} ms ({Bytes} bytes, {Keyterms} keyterms): {Body}",
                    (int)res.StatusCode, sw.ElapsedMilliseconds, audio.Length, keyterms.Count,
                    body.Length > 300 ? body[..300] : body);
                return null;
            }

            // A malformed body makes Parse throw, which the catch below turns into a logged null.
            var t = Parse(body, sw.Elapsed.TotalMilliseconds);
            // The duration the response reports, else measured from the audio, else a bound from its size.
            if (Costs is not null)
            {
                // Example: no metadata duration and a Measure result of null falls through to
                // BoundSeconds on the byte count.
                var seconds = t.AudioSeconds ?? AudioDuration.Measure(audio)
                    ?? AudioDuration.BoundSeconds(audio.Length);
                // A booking failure is only logged, so the transcript is still returned.
                try { Costs.BookStt(Model, seconds); }
                catch (Exception e) { _log.LogWarning("deepgram: the cost was not booked: {Error}", e.Message); }
            }
            _log.LogInformation("deepgram: {Ms} ms, {Bytes} bytes, {Keyterms} keyterms, confidence {Conf:0.00}: \"{Text}\"",
                sw.ElapsedMilliseconds, audio.Length, keyterms.Count, t.Confidence, t.Text);
            return t;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets caller cancellation propagate; any other OperationCanceledException,
            // such as the HttpClient timeout, is counted as a timeout.
            LastTimedOut = e is OperationCanceledException;
            _log.LogWarning("deepgram: {Error} after {Ms} ms ({Bytes} bytes)",
                e.GetType().Name + ": " + e.Message, sw.ElapsedMilliseconds, audio.Length);
            return null;
        }
    }

    /// <summary>Parses a /listen response. Public and pure, for evaluation and unit tests.</summary>
    public static Transcript Parse(string json, double ms = 0)
    {
        // Missing fields never throw here: they give an empty text, zero confidence or zero
        // timing, while ms and seconds are kept in every returned Transcript.
        using var doc  = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // metadata.duration is the audio this request decoded
        double? seconds = root.TryGetProperty("metadata", out var md) && md.ValueKind == JsonValueKind.Object
            && md.TryGetProperty("duration", out var dur) && dur.ValueKind == JsonValueKind.Number
                ? dur.GetDouble() : null;

        if (!root.TryGetProperty("results", out var results)
            || !results.TryGetProperty("channels", out var channels)
            || channels.GetArrayLength() == 0)
            return new Transcript("", 0, Array.Empty<TranscriptWord>(), "deepgram", ms, seconds);

        // A default JsonElement has ValueKind Undefined, so a missing alternatives property falls
        // into the empty-result branch below.
        var alts = channels[0].TryGetProperty("alternatives", out var a) ? a : default;
        if (alts.ValueKind != JsonValueKind.Array || alts.GetArrayLength() == 0)
            return new Transcript("", 0, Array.Empty<TranscriptWord>(), "deepgram", ms, seconds);

        // Only the first alternative of the first channel is read.
        var alt  = alts[0];
        var text = alt.TryGetProperty("transcript", out var t) ? t.GetString() ?? "" : "";
        var conf = alt.TryGetProperty("confidence", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetDouble() : 0.0;
        var words = new List<TranscriptWord>();
        if (alt.TryGetProperty("words", out var ws) && ws.ValueKind == JsonValueKind.Array)
            foreach (var w in ws.EnumerateArray())
                words.Add(new TranscriptWord(
                    w.TryGetProperty("word", out var wt) ? wt.GetString() ?? "" : "",
                    w.TryGetProperty("confidence", out var wc) && wc.ValueKind == JsonValueKind.Number ? wc.GetDouble() : 0.0,
                    w.TryGetProperty("start", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetDouble() : 0.0,
                    w.TryGetProperty("end", out var e)   && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0.0));
        // Only the overall text is trimmed; word strings are kept as the response gave them.
        return new Transcript(text.Trim(), conf, words, "deepgram", ms, seconds);
    }
}
