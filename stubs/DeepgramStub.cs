// Stand-in for Deepgram: speech to text (POST /v1/listen) as DeepgramClient posts it, and the billing routes
// DeepgramBalance reads (GET /v1/projects, GET /v1/projects/{id}/balances). The transcript is carried by the upload
// itself, in its comment: the LIST/INFO ICMT chunk of a WAV, the Vorbis comment of an Ogg (COMMENT= or DESCRIPTION=)
// or the COMMENT tag of a WebM, which is what `ffmpeg -i in.wav -metadata comment="Grenchen Tower HB-KLM ..." out.wav`
// writes. Words come back lowercase without punctuation (punctuate=false), keyterms in their own spelling, spread over
// the audio's real length; every listen takes its minutes off the balance.
// Start: dotnet run --project stubs -- deepgram [--port 8702] [--balance 200]
// DORMETOR: DeepgramKey = any non-empty key (DORMETOR_DEEPGRAMKEY); listen URL http://127.0.0.1:8702/v1/listen,
// balance base URL http://127.0.0.1:8702/v1/
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Stubs;

public static class DeepgramStub
{
    public const int DefaultPort = 8702;
    public const string ProjectId = "dormetor-stand-in";
    /// <summary>The pre-recorded price of nova-3, in USD a minute.</summary>
    public const double UsdPerMinute = 0.0043;

    public static async Task RunAsync(string[] args, CancellationToken ct)
    {
        string? Opt(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var app = await StartAsync(int.Parse(Opt("--port") ?? DefaultPort.ToString()),
            double.Parse(Opt("--balance") ?? "200", System.Globalization.CultureInfo.InvariantCulture));
        Console.WriteLine($"deepgram stand-in: {app.Urls.First()}/v1/listen and /v1/projects");
        await app.WaitForShutdownAsync(ct);
    }

    public static async Task<WebApplication> StartAsync(int port, double balanceUsd = 200)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var balance = balanceUsd;
        var gate = new object();
        bool Authorized(HttpRequest r) => r.Headers.Authorization.ToString() is { } a && a.StartsWith("Token ") && a.Length > 6;
        IResult Denied() => Results.Json(new { err_code = "INVALID_AUTH", err_msg = "Invalid credentials." }, statusCode: 401);

        app.MapPost("/v1/listen", async (HttpRequest r) =>
        {
            if (!Authorized(r)) return Denied();
            using var ms = new MemoryStream();
            await r.Body.CopyToAsync(ms);
            var audio = ms.ToArray();
            var (comment, seconds) = Read(audio);
            // Keyterms come back in their own spelling, every other word lowercase without punctuation.
            var spelling = r.Query["keyterm"].SelectMany(k => (k ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .GroupBy(k => Plain(k)).ToDictionary(g => g.Key, g => g.First());
            var words = (comment ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Plain).Where(w => w.Length > 0)
                .Select(w => spelling.TryGetValue(w, out var k) ? (k, 0.99) : (w, 0.9)).ToList();
            var length = seconds ?? words.Count * 0.4;
            var step = words.Count == 0 ? 0 : length / words.Count;
            lock (gate) balance = Math.Max(0, balance - length / 60 * UsdPerMinute);
            return Results.Json(new
            {
                metadata = new { request_id = Guid.NewGuid().ToString(), duration = Math.Round(length, 3), channels = 1, models = new[] { r.Query["model"].ToString() } },
                results = new
                {
                    channels = new[] { new { alternatives = new[] { new
                    {
                        transcript = string.Join(" ", words.Select(w => w.Item1)),
                        confidence = words.Count == 0 ? 0 : Math.Round(words.Average(w => w.Item2), 3),
                        words = words.Select((w, i) => new { word = w.Item1, start = Math.Round(i * step, 3), end = Math.Round((i + 1) * step, 3), confidence = w.Item2 }),
                    } } } },
                },
            });
        });
        app.MapGet("/v1/projects", (HttpRequest r) => Authorized(r)
            ? Results.Json(new { projects = new[] { new { project_id = ProjectId, name = "DORMETOR stand-in" } } }) : Denied());
        app.MapGet("/v1/projects/{id}/balances", (HttpRequest r, string id) => !Authorized(r) ? Denied()
            : id != ProjectId ? Results.Json(new { err_code = "NOT_FOUND", err_msg = "Project not found." }, statusCode: 404)
            : Results.Json(new { balances = new[] { new { balance_id = "balance-1", amount = Math.Round(balance, 4), units = "usd", purchase_order_id = "stand-in" } } }));
        await app.StartAsync();
        return app;
    }

    static string Plain(string word) => Regex.Replace(word.ToLowerInvariant(), @"[^\p{L}\p{N}'-]|^[-']+|[-']+$", "");

    /// <summary>The comment an upload carries and its length in seconds, where the container tells them.</summary>
    public static (string? Comment, double? Seconds) Read(byte[] a)
    {
        var latin = Encoding.Latin1.GetString(a);
        if (latin.StartsWith("RIFF") && latin.AsSpan(8).StartsWith("WAVE"))
        {
            string? comment = null; double? seconds = null; int byteRate = 0;
            for (int at = 12; at + 8 <= a.Length;)
            {
                var id = latin.Substring(at, 4);
                var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(a.AsSpan(at + 4)), (uint)(a.Length - at - 8));
                if (id == "fmt " && size >= 12) byteRate = BinaryPrimitives.ReadInt32LittleEndian(a.AsSpan(at + 16));
                if (id == "data" && byteRate > 0) seconds = (double)size / byteRate;
                if (id == "LIST" && latin.Substring(at + 8, 4) == "INFO")
                    for (int sub = at + 12; sub + 8 <= at + 8 + size;)
                    {
                        var len = (int)BinaryPrimitives.ReadUInt32LittleEndian(a.AsSpan(sub + 4));
                        if (latin.Substring(sub, 4) == "ICMT") comment = Encoding.UTF8.GetString(a, sub + 8, Math.Min(len, a.Length - sub - 8)).TrimEnd('\0');
                        sub += 8 + len + (len & 1);
                    }
                at += 8 + size + (size & 1);
            }
            return (comment, seconds);
        }
        if (latin.StartsWith("OggS"))
        {
            // Vorbis comments are length-prefixed "KEY=value"; the last page's granule position is the end in 48 kHz samples.
            var m = Regex.Match(latin, "(?i)(comment|description)=");
            string? comment = null;
            if (m.Success)
            {
                var len = BinaryPrimitives.ReadInt32LittleEndian(a.AsSpan(m.Index - 4));
                comment = Encoding.UTF8.GetString(a, m.Index + m.Length, len - m.Length);
            }
            var last = latin.LastIndexOf("OggS", StringComparison.Ordinal);
            var preSkip = latin.IndexOf("OpusHead", StringComparison.Ordinal) is var h and >= 0 ? BinaryPrimitives.ReadUInt16LittleEndian(a.AsSpan(h + 10)) : 0;
            return (comment, (BinaryPrimitives.ReadInt64LittleEndian(a.AsSpan(last + 6)) - preSkip) / 48000.0);
        }
        if (a.Length > 4 && BinaryPrimitives.ReadUInt32BigEndian(a) == 0x1A45DFA3)
        {
            // Matroska: TagName "COMMENT" followed by its TagString (0x4487); Duration (0x4489) is a float of milliseconds.
            string? comment = null; double? seconds = null;
            var tag = latin.IndexOf("COMMENT", StringComparison.Ordinal);
            if (tag >= 0 && latin.IndexOf("\u0044\u0087", tag, StringComparison.Ordinal) is var s and >= 0)
                comment = (a[s + 2] & 0x80) != 0 ? Encoding.UTF8.GetString(a, s + 3, a[s + 2] & 0x7F)
                    : Encoding.UTF8.GetString(a, s + 4, (a[s + 2] & 0x3F) << 8 | a[s + 3]);
            var d = latin.IndexOf("\u0044\u0089", StringComparison.Ordinal);
            if (d >= 0 && a[d + 2] == 0x88) seconds = BinaryPrimitives.ReadDoubleBigEndian(a.AsSpan(d + 3)) / 1000;
            else if (d >= 0 && a[d + 2] == 0x84) seconds = BinaryPrimitives.ReadSingleBigEndian(a.AsSpan(d + 3)) / 1000;
            return (comment, seconds);
        }
        return (null, null);
    }
}
