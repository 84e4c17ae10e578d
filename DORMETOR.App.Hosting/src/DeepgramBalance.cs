using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Hosting;
/// <param name="Utc">reading time</param>
/// <param name="Provider">provider the balance belongs to (deepgram)</param>
/// <param name="Remaining">usd remaining, null when not read</param>
/// <param name="Projects">projects summed, zero when the answer failed</param>
/// <param name="Error">why no balance was read, null on success</param>
public sealed record CreditReading(
  [property: JsonPropertyName("utc")] DateTime Utc,
  [property: JsonPropertyName("provider")] string Provider,
  [property: JsonPropertyName("remaining")] double? Remaining,
  [property: JsonPropertyName("projects")] int Projects = 0,
  [property: JsonPropertyName("error")] string Error = null);

/// <summary>
/// the remaining credit in usd, read from the provider; asks one project after
/// the other, sums what is left; a key without the billing scope is asked again after a
/// long wait; readings are appended to the history file.
/// </summary>
public sealed class DeepgramBalance {
  /// <summary>
  /// the provider api base.
  /// </summary>
  public const string DefaultBaseUrl = "https://api.deepgram.com/v1/";

  /// <summary>
  /// asks an interval apart.
  /// </summary>
  public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(1);

  private static readonly JsonSerializerOptions Json = new() {
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  private readonly HttpClient _http;

  private readonly string _key;

  private readonly ILogger _log;

  private readonly SemaphoreSlim _one = new(1, 1);

  private bool _deniedLogged;

  public DeepgramBalance(string apiKey, ILogger log, HttpClient http = null, string baseUrl = null, string historyFile = null) {
    // a null or blank key makes Available false, and RefreshAsync then returns null without asking
    _key = (apiKey ?? "").Trim();
    _log = log;
    _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    var b = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim();
    // the trailing slash lets the relative paths below be appended as they are
    BaseUrl = b.EndsWith('/') ? b : b + "/";
    HistoryFile = string.IsNullOrWhiteSpace(historyFile) ? null : historyFile;
    Last = ReadLast();
  }

  public string BaseUrl { get; }

  public TimeSpan Interval { get; set; } = DefaultInterval;

  public TimeSpan DeniedInterval { get; set; } = TimeSpan.FromHours(24);

  public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

  /// <summary>
  /// the last attempt, read back from the history on start so a fresh start does not
  /// ask again.
  /// </summary>
  public CreditReading Last { get; private set; }

  /// <summary>
  /// the last reading that carried a balance, the monitor pane shows it when a new
  /// attempt was refused.
  /// </summary>
  public CreditReading LastGood { get; private set; }

  /// <summary>
  /// get requests that went out, with and without answers, for the cost bookkeeping.
  /// </summary>
  public int Requests { get; private set; }

  /// <summary>
  /// a project id to ask one project directly, when told; else all projects are listed.
  /// </summary>
  public string ProjectId { get; set; }

  public bool Available => _key.Length > 0;

  /// <summary>
  /// the balance may not be read with this key (the last attempt was answered with 401/403).
  /// </summary>
  public bool Denied {
    get {
      var r = Last;
      return r != null && IsDenied(r);
    }
  }

  /// <summary>
  /// the history path, null when the history is off.
  /// </summary>
  public string HistoryFile { get; }

  private static bool IsDenied(CreditReading r) {
    var e = r.Error;
    // matched on the error's tail, so the messages built in ReadAsync must keep ending with "HTTP
    // {status}"
    return e != null && (e.EndsWith("HTTP 401", StringComparison.Ordinal) || e.EndsWith("HTTP 403", StringComparison.Ordinal));
  }

  private TimeSpan WaitAfter(CreditReading r) => IsDenied(r) ? DeniedInterval : Interval;

  /// <summary>
  /// refreshes the balance when the wait is over; every failure becomes a reading on
  /// the record, and the last good reading is returned.
  /// </summary>
  public async Task<CreditReading> RefreshAsync(CancellationToken ct = default) {
    if (!Available) {
      return null;
    }
    var now = Clock();
    var last = Last;
    // a denied reading waits DeniedInterval (24 h by default) instead of Interval; since Last is
    // read back from the history, a refusal keeps the longer wait across a restart
    if (last != null && now - last.Utc < WaitAfter(last)) {
      return LastGood;
    }
    // a zero timeout means a second caller never queues behind a running read; it gets the last
    // good reading at once
    if (!await _one.WaitAsync(0, ct)) {
      return LastGood;
    }
    try {
      // checked again under the lock with a fresh clock, so a caller that passed the first check
      // while another read was finishing does not ask a second time
      last = Last; // picked up while another loop asked
      if (last != null && Clock() - last.Utc < WaitAfter(last)) {
        return LastGood;
      }
      // the reading is stamped with the time taken before the lock, which is the time the next
      // wait counts from
      var r = await ReadAsync(now, ct);
      Last = r;
      // a failed read leaves LastGood as it was, so the pane keeps showing the older balance
      if (r.Remaining.HasValue) {
        LastGood = r;
      }
      Append(r);
      if (IsDenied(r)) {
        // _deniedLogged only ever becomes true here, so the first refusal warns and every later
        // one logs at debug
        if (!_deniedLogged) {
          _log.LogWarning("deepgram balance: {Error}: the key may not read the balance (no billing scope); asked again in {Hours:0} h, the costs report estimates the credit meanwhile", r.Error, DeniedInterval.TotalHours);
        } else {
          _log.LogDebug("deepgram balance: {Error} (asked again in {Hours:0} h)", r.Error, DeniedInterval.TotalHours);
        }
        _deniedLogged = true;
      } else if (r.Error != null) {
        _log.LogWarning("deepgram balance: {Error} (next attempt in {Min:0} min)", r.Error, Interval.TotalMinutes);
      } else {
        _log.LogInformation("deepgram balance: {Usd} USD left over {Projects} project(s)", r.Remaining.HasValue ? r.Remaining.GetValueOrDefault().ToString("0.00", CultureInfo.InvariantCulture) : null, r.Projects);
      }
      return LastGood;
    } finally {
      _one.Release();
    }
  }

  /// <summary>
  /// reads the answers; the provider returns a <c>balances</c> amount per balance, a
  /// project may have none, the number is the sum of them all.
  /// </summary>
  private async Task<CreditReading> ReadAsync(DateTime now, CancellationToken ct) {
    try {
      var ids = new List<string>();
      if (!string.IsNullOrWhiteSpace(ProjectId)) {
        ids.Add(ProjectId.Trim());
      } else {
        var (s, b) = await GetAsync("projects", ct);
        if (s < 200 || s > 299) {
          return new(now, "deepgram", null, Error: $"GET /v1/projects: HTTP {s}");
        }
        using var list = JsonDocument.Parse(b);
        if (list.RootElement.TryGetProperty("projects", out var projects) && projects.ValueKind == JsonValueKind.Array) {
          foreach (var p in projects.EnumerateArray()) {
            if (p.TryGetProperty("project_id", out var id) && id.ValueKind == JsonValueKind.String) {
              var s2 = id.GetString();
              if (s2 is { Length: > 0 }) {
                ids.Add(s2);
              }
            }
          }
        }
        if (ids.Count == 0) {
          return new(now, "deepgram", null, Error: "the key lists no project");
        }
      }
      var usd = 0d;
      var asked = 0;
      foreach (var project in ids) {
        var (s, b) = await GetAsync("projects/" + Uri.EscapeDataString(project) + "/balances", ct);
        if (s < 200 || s > 299) {
          // one failing project drops the whole sum; asked holds how many projects were summed
          // before it
          return new(now, "deepgram", null, asked, $"GET /v1/projects/…/balances: HTTP {s}");
        }
        using var bal = JsonDocument.Parse(b);
        if (bal.RootElement.TryGetProperty("balances", out var balances) && balances.ValueKind == JsonValueKind.Array) {
          foreach (var item in balances.EnumerateArray()) {
            // an entry without a string units field counts as usd
            var units = item.TryGetProperty("units", out var un) && un.ValueKind == JsonValueKind.String
              ? un.GetString()
              : "usd";
            if (string.Equals(units, "usd", StringComparison.OrdinalIgnoreCase) && item.TryGetProperty("amount", out var amt) && amt.ValueKind == JsonValueKind.Number) {
              usd += amt.GetDouble();
            }
          }
        }
        asked++;
      }
      return new(now, "deepgram", Math.Round(usd, 4), asked);
    } catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) {
      return new(now, "deepgram", null, Error: $"{e.GetType().Name}: {e.Message}");
    }
  }

  private async Task<(int, string)> GetAsync(string path, CancellationToken ct) {
    // counted before sending, so requests that throw or time out are counted too
    var asked = Requests;
    Requests = asked + 1;
    using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
    req.Headers.Authorization = new("Token", _key);
    using var res = await _http.SendAsync(req, ct);
    return ((int)res.StatusCode, await res.Content.ReadAsStringAsync(ct));
  }

  private void Append(CreditReading r) {
    if (HistoryFile == null) {
      return;
    }
    try {
      // GetFullPath makes sure a bare file name still yields a directory to create
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(HistoryFile)));
      // one json object per line; WhenWritingNull leaves out a null remaining and the error of a
      // good reading
      File.AppendAllText(HistoryFile, JsonSerializer.Serialize(r, Json) + "\n");
    } catch (Exception e) {
      _log.LogWarning("deepgram balance: {File} not written: {Error}", HistoryFile, e.Message);
    }
  }

  private CreditReading ReadLast() {
    if (HistoryFile == null || !File.Exists(HistoryFile)) {
      return null;
    }
    try {
      CreditReading last = null;
      // the whole file is walked; the last deepgram line becomes Last, the last one with a balance
      // becomes LastGood
      foreach (var line in File.ReadLines(HistoryFile)) {
        if (string.IsNullOrWhiteSpace(line)) {
          continue;
        }
        try {
          var r = JsonSerializer.Deserialize<CreditReading>(line, Json);
          if (r is null || r.Provider != "deepgram") {
            continue;
          }
          last = r;
          if (r.Remaining.HasValue) {
            LastGood = r;
          }
        } catch {
          // a torn line, the rest of the file holds on
        }
      }
      return last;
    } catch {
      return null;
    }
  }
}
