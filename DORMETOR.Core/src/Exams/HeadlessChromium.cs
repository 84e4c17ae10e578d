using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Exams;

/// <summary>
/// A headless Chromium driven over the Chrome DevTools Protocol: one browser process with a fresh profile, one
/// WebSocket to its browser endpoint, and one page attached as a flattened session (its events carry the
/// <c>sessionId</c>). Calls on the page session or on the browser itself go through <see cref="SendAsync"/>; the
/// helpers below wrap the ones the renders and the Skybriefing download use.
///
/// <para>Every failure is a <see cref="RenderException"/>; once the link is gone every call says "the browser
/// connection closed" or "the browser is closed".</para>
/// </summary>
public sealed partial class HeadlessChromium : IAsyncDisposable
{
    /// <summary>How long the browser gets to print its DevTools address.</summary>
    public static readonly TimeSpan LaunchTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long one protocol call may take.</summary>
    public static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>How long a navigation waits for the page's load event (a page that never fires it is polled by the callers).</summary>
    public static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(30);

    private readonly Process _process;
    private readonly string _profile;
    private readonly ILogger _log;
    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentQueue<string> _stderrTail = new();
    private int _nextId;
    private string? _pageSession;
    private Task? _receive;
    private volatile bool _closed;
    private TaskCompletionSource? _load;

    /// <summary>A protocol event: method, params and the session it came on (null: the browser).</summary>
    public event Action<string, JsonElement, string?>? Event;

    /// <summary>A line the browser wrote to stderr.</summary>
    public event Action<string>? StderrLine;

    /// <summary>A screencast frame (JPEG bytes); acknowledged automatically.</summary>
    public event Action<byte[]>? ScreencastFrame;

    [GeneratedRegex(@"DevTools listening on (?<url>ws://\S+)")]
    private static partial Regex ListeningRegex();

    private HeadlessChromium(Process process, string profile, ILogger log)
    {
        _process = process;
        _profile = profile;
        _log = log;
    }

    /// <summary>
    /// Starts the browser with a fresh profile folder (<paramref name="profilePrepare"/> may write into it first), a
    /// window of <paramref name="width"/> × <paramref name="height"/>, and attaches to its page.
    /// </summary>
    public static async Task<HeadlessChromium> LaunchAsync(string exe, int width, int height, ILogger log, CancellationToken ct,
        Action<string>? profilePrepare = null)
    {
        var profile = Path.Combine(Path.GetTempPath(), "dormetor-chromium-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(profile);
        profilePrepare?.Invoke(profile);
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = false,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in new[]
                 {
                     "--headless", "--no-sandbox", "--disable-gpu", "--disable-background-networking",
                     "--disable-component-update", "--disable-sync", "--no-first-run", "--no-default-browser-check",
                     "--disable-extensions", "--hide-scrollbars", "--mute-audio", "--remote-debugging-port=0",
                     "--user-data-dir=" + profile, $"--window-size={width},{height}", "about:blank",
                 })
            psi.ArgumentList.Add(a);

        Process process;
        try
        {
            process = Process.Start(psi) ?? throw new RenderException("the browser did not start: " + exe);
        }
        catch (Exception e) when (e is not RenderException)
        {
            TryDelete(profile);
            throw new RenderException($"the browser did not start ({exe}): {e.Message}");
        }

        var chrome = new HeadlessChromium(process, profile, log);
        var address = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not { } line) return;
            chrome._stderrTail.Enqueue(line);
            while (chrome._stderrTail.Count > 20) chrome._stderrTail.TryDequeue(out string? _);
            if (ListeningRegex().Match(line) is { Success: true } m) address.TrySetResult(m.Groups["url"].Value);
            try { chrome.StderrLine?.Invoke(line); } catch { /* a listener's fault is not the browser's */ }
        };
        process.OutputDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(LaunchTimeout);
            var exited = process.WaitForExitAsync(timeout.Token);
            if (await Task.WhenAny(address.Task, exited) != address.Task)
            {
                ct.ThrowIfCancellationRequested();
                throw new RenderException("the browser gave no DevTools address" + (process.HasExited ? $" (exit {process.ExitCode})" : "")
                                          + ": " + string.Join(" | ", chrome._stderrTail.TakeLast(4)));
            }
            await chrome._ws.ConnectAsync(new Uri(await address.Task), ct);
            chrome._receive = Task.Run(chrome.ReceiveLoopAsync);

            var targets = await chrome.SendAsync("Target.getTargets", null, false, ct);
            var page = targets.GetProperty("targetInfos").EnumerateArray()
                .Where(t => t.GetProperty("type").GetString() == "page")
                .Select(t => t.GetProperty("targetId").GetString()).FirstOrDefault()
                ?? (await chrome.SendAsync("Target.createTarget", new { url = "about:blank" }, false, ct)).GetProperty("targetId").GetString();
            var attached = await chrome.SendAsync("Target.attachToTarget", new { targetId = page, flatten = true }, false, ct);
            chrome._pageSession = attached.GetProperty("sessionId").GetString();
            await chrome.SendAsync("Page.enable", null, true, ct);
            await chrome.SendAsync("Emulation.setDeviceMetricsOverride",
                new { width, height, deviceScaleFactor = 1, mobile = false }, true, ct);
            log.LogInformation("chromium: started {Exe} ({Width}x{Height})", exe, width, height);
            return chrome;
        }
        catch (Exception e)
        {
            await chrome.DisposeAsync();
            if (e is RenderException or OperationCanceledException) throw;
            throw new RenderException("the browser could not be driven: " + e.Message);
        }
    }

    /// <summary>
    /// One protocol call; <paramref name="onPageSession"/> sends it on the page session, otherwise to the browser.
    /// Returns the call's <c>result</c>.
    /// </summary>
    public async Task<JsonElement> SendAsync(string method, object? parameters, bool onPageSession, CancellationToken ct)
    {
        if (_closed)
            throw new RenderException("the browser is closed");
        var id = Interlocked.Increment(ref _nextId);
        var done = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = done;
        try
        {
            var message = new Dictionary<string, object?> { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new { } };
            if (onPageSession)
                message["sessionId"] = _pageSession ?? throw new RenderException("no page is attached");
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
            await _sendGate.WaitAsync(ct);
            try
            {
                await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct);
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException)
            {
                throw new RenderException("the browser connection closed: " + e.Message);
            }
            finally
            {
                _sendGate.Release();
            }
            try
            {
                return await done.Task.WaitAsync(CallTimeout, ct);
            }
            catch (TimeoutException)
            {
                throw new RenderException($"{method}: no answer in {CallTimeout.TotalSeconds:F0} s");
            }
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>Headers sent with every request of the page.</summary>
    public async Task SetExtraHeadersAsync(IDictionary<string, string> headers, CancellationToken ct)
    {
        await SendAsync("Network.enable", null, true, ct);
        await SendAsync("Network.setExtraHTTPHeaders", new { headers }, true, ct);
    }

    /// <summary>A script run in every document the page loads, before its own scripts.</summary>
    public Task AddInitScriptAsync(string source, CancellationToken ct) =>
        SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source }, true, ct);

    /// <summary>Opens a URL and waits for its load event (at most <see cref="LoadTimeout"/>).</summary>
    public async Task NavigateAsync(string url, CancellationToken ct)
    {
        var load = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _load = load;
        var r = await SendAsync("Page.navigate", new { url }, true, ct);
        if (r.TryGetProperty("errorText", out var error) && error.GetString() is { Length: > 0 } text)
            throw new RenderException($"{url} did not open: {text}");
        try { await load.Task.WaitAsync(LoadTimeout, ct); }
        catch (TimeoutException) { _log.LogDebug("chromium: no load event from {Url} in {Sec} s", url, LoadTimeout.TotalSeconds); }
    }

    /// <summary>Runs a script in the page and returns its value, after awaiting it when it is a promise.</summary>
    public async Task<JsonElement> EvaluateAsync(string expression, CancellationToken ct)
    {
        var r = await SendAsync("Runtime.evaluate", new { expression, awaitPromise = true, returnByValue = true, userGesture = true }, true, ct);
        if (r.TryGetProperty("exceptionDetails", out var ex))
        {
            var text = ex.TryGetProperty("exception", out var e) && e.TryGetProperty("description", out var d) ? d.GetString()
                : ex.TryGetProperty("text", out var t) ? t.GetString() : "error";
            throw new RenderException("script failed: " + text);
        }
        return r.TryGetProperty("result", out var result) && result.TryGetProperty("value", out var value) ? value : default;
    }

    /// <summary>The script's value as text: a string as it is, null/undefined as "", anything else as its JSON.</summary>
    public async Task<string> EvaluateStringAsync(string expression, CancellationToken ct)
    {
        var v = await EvaluateAsync(expression, ct);
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Undefined or JsonValueKind.Null => "",
            _ => v.GetRawText(),
        };
    }

    /// <summary>The script's value as a number; 0 when it is not one.</summary>
    public async Task<double> EvaluateNumberAsync(string expression, CancellationToken ct)
    {
        var v = await EvaluateAsync(expression, ct);
        return v.ValueKind == JsonValueKind.Number ? v.GetDouble()
            : v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    /// <summary>Starts sending the page's frames as JPEG through <see cref="ScreencastFrame"/>.</summary>
    public Task StartScreencastAsync(int width, int height, int jpegQuality, CancellationToken ct) =>
        SendAsync("Page.startScreencast", new { format = "jpeg", quality = jpegQuality, maxWidth = width, maxHeight = height, everyNthFrame = 1 }, true, ct);

    public Task StopScreencastAsync(CancellationToken ct) => SendAsync("Page.stopScreencast", null, true, ct);

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (!_stop.IsCancellationRequested && _ws.State == WebSocketState.Open)
            {
                var r = await _ws.ReceiveAsync(buffer, _stop.Token);
                if (r.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage)
                    continue;
                Dispatch(message.GetBuffer().AsSpan(0, (int)message.Length));
                message.SetLength(0);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException or ObjectDisposedException)
        {
        }
        finally
        {
            _closed = true;
            foreach (var p in _pending.Values)
                p.TrySetException(new RenderException("the browser connection closed"));
        }
    }

    private void Dispatch(ReadOnlySpan<byte> json)
    {
        using var doc = JsonDocument.Parse(json.ToArray());
        var root = doc.RootElement;
        if (root.TryGetProperty("id", out var idElement))
        {
            if (!_pending.TryGetValue(idElement.GetInt32(), out var waiter))
                return;
            if (root.TryGetProperty("error", out var error))
                waiter.TrySetException(new RenderException(error.TryGetProperty("message", out var m) ? m.GetString() ?? "protocol error" : error.GetRawText()));
            else
                waiter.TrySetResult(root.TryGetProperty("result", out var result) ? result.Clone() : default);
            return;
        }
        var method = root.GetProperty("method").GetString() ?? "";
        var p = root.TryGetProperty("params", out var ps) ? ps.Clone() : default;
        var session = root.TryGetProperty("sessionId", out var s) ? s.GetString() : null;
        if (session == _pageSession)
        {
            if (method == "Page.loadEventFired")
                _load?.TrySetResult();
            else if (method == "Page.screencastFrame")
            {
                _ = SendAsync("Page.screencastFrameAck", new { sessionId = p.GetProperty("sessionId").GetInt32() }, true, CancellationToken.None)
                    .ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                try { ScreencastFrame?.Invoke(Convert.FromBase64String(p.GetProperty("data").GetString() ?? "")); }
                catch (Exception e) { _log.LogDebug(e, "chromium: a screencast listener failed"); }
            }
        }
        try { Event?.Invoke(method, p, session); }
        catch (Exception e) { _log.LogDebug(e, "chromium: an event listener failed on {Method}", method); }
    }

    /// <summary>Closes the browser (politely, then by force) and removes its profile folder.</summary>
    public async ValueTask DisposeAsync()
    {
        if (!_closed && _ws.State == WebSocketState.Open)
        {
            try { await SendAsync("Browser.close", null, false, new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token); }
            catch { /* the browser went away first */ }
        }
        _closed = true;
        try { using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5)); await _process.WaitForExitAsync(wait.Token); }
        catch { /* still running: killed below */ }
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); }
        catch { /* already gone */ }
        _stop.Cancel();
        if (_receive != null)
            try { await _receive; } catch { /* closed */ }
        _ws.Dispose();
        _process.Dispose();
        TryDelete(_profile);
    }

    private static void TryDelete(string dir)
    {
        try { Directory.Delete(dir, true); }
        catch { /* the browser may still hold a file for a moment */ }
    }
}
