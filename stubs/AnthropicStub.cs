// Stand-in for the Anthropic Messages API (POST /v1/messages) as AnthropicClient calls it: x-api-key and
// anthropic-version headers, system blocks with cache_control, one user message, output_config.format json_schema.
// It answers in the request's schema with a plain reading of the last user message: a field labelled in the
// text ("name: value", "name 0.93") takes that value, an enum the value the text names first (the pilot's
// transcript before the situation), the transmission text the callsign and unit of the situation; usage counts
// about four characters a token, and the system blocks are written to the prompt cache once and read after.
// Start: dotnet run --project stubs -- anthropic [--port 8701]
// DORMETOR: AnthropicKey = any non-empty key (DORMETOR_ANTHROPICKEY), the client's base URL http://127.0.0.1:8701/v1/messages
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Stubs;

public static class AnthropicStub
{
    public const int DefaultPort = 8701;

    public static async Task RunAsync(string[] args, CancellationToken ct)
    {
        string? Opt(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var app = await StartAsync(int.Parse(Opt("--port") ?? DefaultPort.ToString()));
        Console.WriteLine($"anthropic stand-in: {app.Urls.First()}/v1/messages");
        await app.WaitForShutdownAsync(ct);
    }

    public static async Task<WebApplication> StartAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var cached = new ConcurrentDictionary<string, bool>();
        app.MapPost("/v1/messages", async (HttpRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Headers["x-api-key"]))
                return Error(401, "authentication_error", "x-api-key header is required");
            if (string.IsNullOrWhiteSpace(r.Headers["anthropic-version"]))
                return Error(400, "invalid_request_error", "anthropic-version header is required");
            JsonNode? body;
            try { body = await JsonNode.ParseAsync(r.Body); }
            catch (JsonException e) { return Error(400, "invalid_request_error", e.Message); }
            var model = body?["model"]?.GetValue<string>();
            var user = (body?["messages"] as JsonArray)?.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"] switch
            {
                JsonValue v => v.GetValue<string>(),
                JsonArray parts => string.Join("\n", parts.Select(p => p?["text"]?.GetValue<string>()).OfType<string>()),
                _ => null,
            };
            if (model is null || user is null) return Error(400, "invalid_request_error", "model and a user message are required");
            var schema = body!["output_config"]?["format"]?["schema"];
            var text = schema is null ? Reply(user) : Fill(schema, "", user)?.ToJsonString() ?? "null";

            // The system blocks are the cached prefix: written on first sight, read from then on.
            var system = (body["system"] as JsonArray ?? []).Select(b => b?["text"]?.GetValue<string>() ?? "").ToList();
            var prefix = Tokens(string.Concat(system));
            var hit = system.Count > 0 && !cached.TryAdd(model + "\n" + string.Join("\n", system), true);
            var oneHour = body["system"]?[0]?["cache_control"]?["ttl"]?.GetValue<string>() == "1h";
            var max = body["max_tokens"]?.GetValue<int>() ?? 4096;
            var stop = "end_turn";
            if (Tokens(text) > max) { text = text[..Math.Min(text.Length, max * 4)]; stop = "max_tokens"; }
            var written = system.Count > 0 && !hit ? prefix : 0;
            return Results.Json(new
            {
                id = "msg_" + Guid.NewGuid().ToString("N")[..24], type = "message", role = "assistant", model,
                content = new[] { new { type = "text", text } }, stop_reason = stop, stop_sequence = (string?)null,
                usage = new
                {
                    input_tokens = Tokens(user), output_tokens = Tokens(text),
                    cache_creation_input_tokens = written, cache_read_input_tokens = hit ? prefix : 0,
                    cache_creation = new { ephemeral_5m_input_tokens = oneHour ? 0 : written, ephemeral_1h_input_tokens = oneHour ? written : 0 },
                },
            });
        });
        await app.StartAsync();
        return app;
    }

    static IResult Error(int status, string type, string message)
        => Results.Json(new { type = "error", error = new { type, message } }, statusCode: status);

    static int Tokens(string text) => (text.Length + 3) / 4;

    /// <summary>The value of <paramref name="schema"/> for the field <paramref name="name"/>, read from <paramref name="text"/>.</summary>
    static JsonNode? Fill(JsonNode schema, string name, string text)
    {
        if (schema["anyOf"] is JsonArray any)
        {
            // A nullable field is filled only when the text labels it.
            var some = any.Where(s => s?["type"]?.GetValue<string>() != "null").OfType<JsonNode>().ToList();
            var nullable = some.Count < any.Count;
            foreach (var s in some)
                if (!nullable || Labelled(name, text, s["type"]?.GetValue<string>()) is not null) return Fill(s, name, text);
            return null;
        }
        var type = schema["type"]?.GetValue<string>();
        if (schema["enum"] is JsonArray values)
        {
            var names = values.Select(v => v!.GetValue<string>()).ToList();
            // The pilot's words first, then the whole message; the earliest value named wins.
            foreach (var part in new[] { Transcript(text), text })
            {
                var found = names.Select(v => (v, at: Regex.Match(part ?? "", $@"(?<![\w-]){Regex.Escape(v)}(?![\w-])")))
                    .Where(x => x.at.Success).OrderBy(x => x.at.Index).Select(x => x.v).FirstOrDefault();
                if (found is not null) return found;
            }
            return names[0];
        }
        switch (type)
        {
            case "object":
                var o = new JsonObject();
                var props = schema["properties"] as JsonObject ?? [];
                var required = (schema["required"] as JsonArray)?.Select(n => n!.GetValue<string>()) ?? props.Select(p => p.Key);
                foreach (var key in required)
                    o[key] = props[key] is { } p ? Fill(p, key, text) : null;
                return o;
            case "array": return new JsonArray();
            case "boolean": return true;
            case "integer": return int.TryParse(Labelled(name, text, type), out var i) ? i : 0;
            case "number": return double.TryParse(Labelled(name, text, type), CultureInfo.InvariantCulture, out var d) ? d : 0;
            default: return Labelled(name, text, type) ?? Reply(text);
        }
    }

    /// <summary>The value the text gives the field: "name: value" on a line, or a number after the name.</summary>
    static string? Labelled(string name, string text, string? type)
    {
        if (name.Length == 0) return null;
        var pattern = type is "integer" or "number"
            ? $@"(?<![\w-]){Regex.Escape(name)}\s*[:=]?\s*(-?\d+(?:\.\d+)?)(?![\d.]*\w)"
            : $@"(?m)^\s*{Regex.Escape(name)}\s*:\s*(.+?)\s*$";
        var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>The pilot's words: the quoted text of the TRANSCRIPT line, when there is one.</summary>
    static string? Transcript(string text) => Regex.Match(text, "TRANSCRIPT[^\\n]*?\"(.*)\"") is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>A transmission: the callsign and the unit of the situation, in radio characters only.</summary>
    static string Reply(string text)
    {
        var callsign = Regex.Match(text, @"(?m)^flight:\s*(\S+)").Groups[1].Value;
        var unit = Regex.Match(text, "(?m)^unit on COM1:\\s*\\S+\\s+\"([^\"]*)\"").Groups[1].Value;
        var reply = string.Join(", ", new[] { callsign, unit }.Where(s => s.Length > 0));
        if (reply.Length == 0) reply = Transcript(text) ?? text.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        return Regex.Replace(reply, @"[^\p{L}\p{N} ,.'/-]", "").Trim();
    }
}
