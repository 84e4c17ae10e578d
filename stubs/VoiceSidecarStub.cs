// Stand-in for the voice sidecar (Piper / Deepgram Aura-2 into the LiveKit room) at the routes VoiceSidecar posts:
// say, prepare, unprepare, cancel, carrier, atis, atis/stop, room/drop, reset, GET health. The text is rendered
// with Debian's espeak-ng (apt-get install espeak-ng) to a WAV whose real length is the duration reported; renders
// are cached by text, voice and speed. Nothing is published into a room: the clips can be fetched at
// GET /clips/{id}.wav, and what plays where is kept in memory.
// Start: dotnet run --project stubs -- voice [--port 8703] [--espeak espeak-ng]
// DORMETOR: VoiceSidecarUrl = http://127.0.0.1:8703 (DORMETOR_VOICE_URL or DORMETOR_VOICESIDECARURL)
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Stubs;

public static class VoiceSidecarStub
{
    public const int DefaultPort = 8703;

    sealed record Clip(string Id, string File, int DurationMs, int RenderMs, long Chars, bool Cached);

    public static async Task RunAsync(string[] args, CancellationToken ct)
    {
        string? Opt(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var app = await StartAsync(int.Parse(Opt("--port") ?? DefaultPort.ToString()), Opt("--espeak") ?? "espeak-ng");
        Console.WriteLine($"voice sidecar stand-in: {app.Urls.First()}/say (espeak-ng)");
        await app.WaitForShutdownAsync(ct);
    }

    public static async Task<WebApplication> StartAsync(int port, string espeak = "espeak-ng")
    {
        var folder = Directory.CreateTempSubdirectory("dormetor-voice-").FullName;
        var bootId = Guid.NewGuid().ToString("N")[..12];
        long hits = 0, misses = 0;
        var clips = new ConcurrentDictionary<string, Clip>();           // clip id -> clip
        var prepared = new ConcurrentDictionary<string, Clip>();        // room/prepare id -> clip
        var playing = new ConcurrentDictionary<string, (Clip Clip, DateTime Until)>();  // room/unit or room/atis:ICAO
        var carriers = new ConcurrentDictionary<string, string?>();     // room/station -> frequency
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();

        // Persona voice "en_GB-…" / "en_US-…" and sex pick the espeak voice; the speed name and persona speed the rate.
        async Task<Clip> Render(JsonNode b)
        {
            var text = b["text"]?.GetValue<string>() ?? "";
            var persona = b["persona"];
            var voice = (persona?["voiceId"]?.GetValue<string>() ?? "").StartsWith("en_US", StringComparison.OrdinalIgnoreCase) ? "en-us" : "en-gb";
            voice += persona?["sex"]?.GetValue<string>() == "female" ? "+f3" : "+m3";
            var factor = persona?["speed"]?.GetValue<double>() ?? 1;
            if (factor is < 0.3 or > 3) factor = 1;
            var wpm = (int)((b["speed"]?.GetValue<string>() switch { "slow" => 150, "slower" => 130, _ => 175 }) * factor);
            var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{voice}|{wpm}|{text}")))[..20];
            var file = Path.Combine(folder, key + ".wav");
            var cached = File.Exists(file);
            var sw = Stopwatch.StartNew();
            if (cached) Interlocked.Increment(ref hits);
            else
            {
                Interlocked.Increment(ref misses);
                var start = new ProcessStartInfo(espeak) { RedirectStandardError = true, UseShellExecute = false };
                foreach (var a in new[] { "-v", voice, "-s", wpm.ToString(), "-w", file + ".part", text }) start.ArgumentList.Add(a);
                using var p = Process.Start(start)!;
                var error = await p.StandardError.ReadToEndAsync();
                await p.WaitForExitAsync();
                if (p.ExitCode != 0) throw new InvalidOperationException($"{espeak} failed: {error.Trim()}");
                File.Move(file + ".part", file, true);
            }
            var clip = new Clip(b["id"]?.GetValue<string>() is { Length: > 0 } id ? id : Guid.NewGuid().ToString("N")[..12], file,
                DurationMs(File.ReadAllBytes(file)), (int)sw.ElapsedMilliseconds, 0, cached);   // chars: what the engine billed; Piper bills none
            clips[clip.Id] = clip;
            return clip;
        }
        object Result(Clip c, JsonNode b, bool wasPrepared) => new
        {
            id = c.Id, durationMs = c.DurationMs, renderMs = wasPrepared ? (int?)null : c.RenderMs, playedMs = 0, prepared = wasPrepared,
            cached = c.Cached, engine = "piper", chars = c.Chars, segmentsRendered = c.Cached ? 0 : 1, segmentsCached = c.Cached ? 1 : 0,
            fallback = b["engine"]?.GetValue<string>() == "aura" ? "espeak-ng stand-in" : null,
        };
        async Task<JsonNode> Body(HttpRequest r) => await JsonNode.ParseAsync(r.Body) ?? new JsonObject();
        string S(JsonNode b, string name) => b[name]?.GetValue<string>() ?? "";

        app.MapGet("/health", () => new
        {
            ok = true, bootId, segmentFiles = Directory.GetFiles(folder, "*.wav").Length, segmentHits = hits, segmentMisses = misses,
            segmentHitRate = hits + misses == 0 ? 0 : (double)hits / (hits + misses),
        });
        app.MapPost("/say", async (HttpRequest r) =>
        {
            var b = await Body(r);
            // A prepared transmission is played as it was rendered; an unknown one is rendered now.
            Clip? clip = null;
            var wasPrepared = b["prepared"]?.GetValue<string>() is { Length: > 0 } pid && prepared.TryRemove(S(b, "room") + "/" + pid, out clip);
            clip = wasPrepared ? clip! : await Render(b);
            playing[S(b, "room") + "/" + S(b, "unit")] = (clip, DateTime.UtcNow.AddMilliseconds(clip.DurationMs));
            return Results.Json(Result(clip, b, wasPrepared));
        });
        app.MapPost("/prepare", async (HttpRequest r) =>
        {
            var b = await Body(r);
            prepared[S(b, "room") + "/" + S(b, "id")] = await Render(b);
            return Results.Json(new { ok = true });
        });
        app.MapPost("/unprepare", async (HttpRequest r) =>
        {
            var b = await Body(r);
            return Results.Json(new { chars = prepared.TryRemove(S(b, "room") + "/" + S(b, "id"), out var c) ? c.Chars : 0 });
        });
        app.MapPost("/cancel", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var key = S(b, "room") + "/" + S(b, "unit");
            var cancelled = playing.TryGetValue(key, out var p) && (S(b, "id").Length == 0 || p.Clip.Id == S(b, "id")) && playing.TryRemove(key, out _);
            return Results.Json(new { ok = true, cancelled });
        });
        app.MapPost("/carrier", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var key = S(b, "room") + "/" + S(b, "station");
            if (b["on"]?.GetValue<bool>() == true) carriers[key] = b["freq"]?.GetValue<string>();
            else carriers.TryRemove(key, out _);
            return Results.Json(new { ok = true });
        });
        app.MapPost("/atis", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var clip = await Render(b);
            playing[S(b, "room") + "/atis:" + S(b, "icao")] = (clip, DateTime.MaxValue);  // loops until stopped
            return Results.Json(Result(clip, b, false));
        });
        app.MapPost("/atis/stop", async (HttpRequest r) =>
        {
            var b = await Body(r);
            return Results.Json(new { ok = true, stopped = playing.TryRemove(S(b, "room") + "/atis:" + S(b, "icao"), out _) });
        });
        app.MapPost("/room/drop", async (HttpRequest r) =>
        {
            var room = S(await Body(r), "room") + "/";
            foreach (var map in new System.Collections.IDictionary[] { prepared, playing, carriers })
                foreach (var k in map.Keys.Cast<string>().Where(k => k.StartsWith(room)).ToList()) map.Remove(k);
            return Results.Json(new { ok = true });
        });
        app.MapPost("/reset", () =>
        {
            prepared.Clear(); playing.Clear(); carriers.Clear();
            return Results.Json(new { ok = true });
        });
        app.MapGet("/clips/{id}.wav", (string id) => clips.TryGetValue(id, out var c) ? Results.File(c.File, "audio/wav") : Results.NotFound());
        await app.StartAsync();
        return app;
    }

    /// <summary>The length of a PCM WAV: the data chunk's size over the format's byte rate.</summary>
    static int DurationMs(byte[] wav)
    {
        int byteRate = 0;
        for (int at = 12; at + 8 <= wav.Length;)
        {
            var id = Encoding.ASCII.GetString(wav, at, 4);
            var size = BitConverter.ToInt32(wav, at + 4);
            if (id == "fmt ") byteRate = BitConverter.ToInt32(wav, at + 16);
            // espeak-ng writing to a file leaves the data size as the rest of the file when it cannot seek back.
            if (id == "data" && byteRate > 0) return (int)(Math.Min((uint)size, (uint)(wav.Length - at - 8)) * 1000L / byteRate);
            at += 8 + size + (size & 1);
        }
        return 0;
    }
}
