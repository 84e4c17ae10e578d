using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Updates;

// Checks the published update manifest for a newer build and says so. It never downloads or
// installs; this client exists only to read the manifest.
//
// Versions are "major.minor.build[.revision]" and compare with System.Version, so 7.0.109 is
// newer than 7.0.102.
public sealed class UpdateChecker : IDisposable
{
    // Used when no manifest URL (or only whitespace) is given.
    public const string DefaultManifestUrl = "https://dormetor.com/update/manifest.xml";

    public static readonly TimeSpan DefaultInitialDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan DefaultInterval     = TimeSpan.FromHours(6);

    /// <summary>
    /// Takes an optional "v" and one to four numeric parts, and ignores anything after them:
    /// "v7.0.109-beta" reads as 7.0.109.
    /// </summary>
    static readonly Regex LeadingVersion = new(@"^\s*v?(\d+(?:\.\d+){0,3})", RegexOptions.Compiled);

    readonly HttpClient _http;
    readonly ILogger _log;
    readonly HashSet<string> _loggedErrors = new();
    readonly object _gate = new();
    readonly SemaphoreSlim _checking = new(1, 1);

    public UpdateChecker(string? manifestUrl, string runningVersion, ILogger? log = null,
                         HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        ManifestUrl = string.IsNullOrWhiteSpace(manifestUrl) ? DefaultManifestUrl : manifestUrl.Trim();
        Current     = ParseVersion(runningVersion);
        CurrentText = runningVersion;
        _log        = log ?? NullLogger.Instance;
        // disposeHandler false leaves a supplied handler owned by the caller; Dispose won't close
        // it.
        _http       = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.Timeout = timeout ?? TimeSpan.FromSeconds(10);
        // ToString(3) gives e.g. "DORMETOR/7.0.109", without the revision.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DORMETOR/" + Current.ToString(3));
    }

    public string ManifestUrl { get; }
    public Version Current { get; }
    public string CurrentText { get; }

    // Latest = what the manifest says (kept even when nothing is newer); Available = a strictly
    // newer version, null once up to date.
    public UpdateInfo? Latest { get; private set; }
    public UpdateInfo? Available { get; private set; }
    public DateTimeOffset? LastChecked { get; private set; }
    public string? LastError { get; private set; }

    // Fires on the checker's own thread when a check finds an update NOT already available.
    // Never fired on failed checks.
    public event Action<UpdateInfo>? UpdateFound;

    // "0.8.5" from a friendly string; a bare number that Version can't read (9070100 ->
    // 9070100.0.0.0) still reads; anything unparseable is 0.0.0.0 (sorts oldest, offers nothing).
    public static Version ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new Version(0, 0, 0, 0);
        var m = LeadingVersion.Match(text);
        if (!m.Success || !Version.TryParse(m.Groups[1].Value, out var v))
        {
            // A bare number without a dot matches the regex but fails Version.TryParse, which
            // needs at least two parts. So "9070100" lands here.
            return int.TryParse(text.Trim(), out var stamp)
                ? new Version(stamp, 0, 0, 0)
                : new Version(0, 0, 0, 0);
        }
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }

    // The manifest XML. Null for unparseable -- including a root that isn't <dormetor>, so an HTML
    // error page can never pass as an empty manifest. An unparseable minVersion means no floor,
    // never a crash. notesUrl is returned exactly as published, never fetched here.
    public static UpdateInfo? ParseManifest(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            var doc  = System.Xml.Linq.XDocument.Parse(xml);
            var root = doc.Root;
            string Text(string name) => (root?.Element(name)?.Value ?? "").Trim();

            if (root is null || root.Name.LocalName != "dormetor") return null;
            var versionText = Text("version");
            var url = Text("url");
            if (!LeadingVersion.IsMatch(versionText) || url.Length == 0) return null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out _)) return null;

            long size = 0;
            var sizeText = Text("size");
            // A non-integer or negative size rejects the whole manifest, while an unreadable
            // published date is only dropped.
            if (sizeText.Length > 0 && (!long.TryParse(sizeText, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out size) || size < 0))
                return null;

            DateOnly? published = null;
            var publishedText = Text("published");
            if (publishedText.Length > 0 && DateOnly.TryParseExact(publishedText, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)) published = d;

            var minVersionText = Text("minVersion");
            var minVersion = minVersionText.Length > 0 && LeadingVersion.IsMatch(minVersionText)
                ? ParseVersion(minVersionText) : null;

            return new UpdateInfo(ParseVersion(versionText), versionText, published, url, size,
                                  Text("sha256").ToLowerInvariant(), minVersion, Text("notes"), Text("notesUrl"));
        }
        catch (Exception) { return null; }
    }

    // The one rule, testable without HTTP: offer only a strictly newer version (running up to date
    // -> null).
    public static UpdateInfo? NewerThan(UpdateInfo? latest, Version running)
        => latest is not null && latest.Version > running ? latest : null;

    // One check: GET the manifest, judge, then raise the event. A failed or invalid manifest reads
    // as not available; cancellation ends the check with null.
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        // Serialises checks, so the background loop and a manual call never overlap. The wait sits
        // outside the try, so Release runs only after the semaphore was acquired.
        await _checking.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string text;
            try
            {
                // Reads only the headers first, so a failing status is rejected before any body is
                // downloaded.
                using var response = await _http.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Fail($"manifest {ManifestUrl}: HTTP {(int)response.StatusCode}");
                    return null;
                }
                text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's cancellation escapes, to the outer catch that returns null. An
                // HttpClient timeout also throws OperationCanceledException, but with ct not
                // cancelled it is recorded as a failure.
                throw;
            }
            catch (Exception ex)
            {
                Fail($"manifest {ManifestUrl}: {ex.GetBaseException().Message}");
                return null;
            }

            var latest = ParseManifest(text);
            if (latest is null)
            {
                Fail($"manifest {ManifestUrl}: not a valid DORMETOR manifest");
                return null;
            }

            var available = NewerThan(latest, Current);
            bool fresh;
            lock (_gate)
            {
                // Fires only when the offered version changes, so a periodic check that finds the
                // same update again stays silent.
                fresh = available is not null && (Available is null || Available.Version != available.Version);
                Latest = latest;
                Available = available;
                LastChecked = DateTimeOffset.UtcNow;
                LastError = null;
            }

            _log.LogInformation("update check: running {Running}, website {Latest}{State}",
                CurrentText, latest.VersionText, available is null ? " (up to date)" : " (update available)");

            if (fresh)
            {
                // A throwing subscriber must not fail the check or end the background loop, so its
                // exception is only logged.
                try { UpdateFound?.Invoke(available!); }
                catch (Exception ex) { _log.LogDebug(ex, "UpdateFound handler failed"); }
            }
            return available;
        }
        catch (OperationCanceledException) { return null; }
        finally { _checking.Release(); }
    }

    // Every failed attempt still stamps LastChecked, but each distinct failure message is logged
    // only once.
    void Fail(string message)
    {
        bool first;
        lock (_gate)
        {
            LastChecked = DateTimeOffset.UtcNow;
            LastError = message;
        }
        // The set is never cleared, so a message is logged once per instance. Different status
        // codes are different messages and each logs once.
        lock (_loggedErrors) first = _loggedErrors.Add(message);
        if (first) _log.LogDebug("update check failed: {Message}", message);
    }

    // Background check, first at `initialDelay`, then every `interval`. Cancel at shutdown so
    // there's no noisy exception.
    public Task Start(CancellationToken ct, TimeSpan? initialDelay = null, TimeSpan? interval = null)
    {
        var first = initialDelay ?? DefaultInitialDelay;
        var every = interval ?? DefaultInterval;
        return Task.Run(async () =>
        {
            try
            {
                // Cancelling during either delay or a check ends the loop quietly, since
                // CheckAsync returns null and the while test then stops.
                await Task.Delay(first, ct).ConfigureAwait(false);
                while (!ct.IsCancellationRequested)
                {
                    await CheckAsync(ct).ConfigureAwait(false);
                    await Task.Delay(every, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { /* shutting down */ }
        }, ct);
    }

    public void Dispose()
    {
        _http.Dispose();
        _checking.Dispose();
    }
}
