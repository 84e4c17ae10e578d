using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DORMETOR.Core.Flights;

/// <summary>
/// Lookup of a Swiss aircraft (<c>HB-…</c>) in the public federal aircraft register backend.
/// <para>
/// Non-Swiss callsigns are rejected up front; answered lookups (hit or miss) are cached
/// ~1 day, failed requests are not cached. The backend's array order is not reliable,
/// so the match is chosen by registration, never by index.
/// </para>
/// </summary>
public sealed partial class AircraftRegistry
{
  private readonly HttpClient _http;
  /// <summary>
  /// A stored null value is a confirmed miss and is served from the cache like a hit.
  /// </summary>
  private readonly ConcurrentDictionary<string, (DateTime Utc, RegisteredAircraft? Value)> _cache = new(StringComparer.OrdinalIgnoreCase);
  public const string BackendUrl = "https://app02.bazl.admin.ch/web/bazl-backend/lfr";

  public AircraftRegistry(HttpClient? http = null)
  {
    // The 8-second timeout applies only to a client created here; an injected client keeps its
    // own.
    _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    // The check keeps a shared client from getting a second User-Agent header.
    if (!_http.DefaultRequestHeaders.Contains("User-Agent"))
      _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "DORMETOR/1.0");
  }

  /// <summary>Normalize/validate a registration to Swiss form (<c>HB-</c> + 3/4
  /// chars) — null for anything that isn't a Swiss aircraft.</summary>
  public static string? Normalize(string? registration)
  {
    if (string.IsNullOrWhiteSpace(registration)) return null;
    // Spaces are dropped and the regex allows a missing hyphen, so "hb abc" becomes "HB-ABC".
    var r = registration.Trim().ToUpperInvariant().Replace(" ", "");
    var m = SwissReg().Match(r);
    return m.Success ? "HB-" + m.Groups["suffix"].Value : null;
  }

  public async Task<RegisteredAircraft?> LookupAsync(string? registration, CancellationToken ct)
  {
    var reg = Normalize(registration);
    if (reg is null) return null;
    if (_cache.TryGetValue(reg, out var hit) && DateTime.UtcNow - hit.Utc < TimeSpan.FromDays(1)) return hit.Value;
    RegisteredAircraft? result = null;
    try
    {
      var body = new { client = 5, clientMode = 1, feature = "registration", lang = "en", criteria = new { registration = reg, queryTerms = new[] { "registered" } } };
      using var resp = await _http.PostAsJsonAsync(BackendUrl, body, ct).ConfigureAwait(false);
      // Returning before the cache write means a failed status is retried on the next call.
      if (!resp.IsSuccessStatusCode) return null;
      result = Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false), reg);
    }
    catch when (!ct.IsCancellationRequested) { return null; }
    // Past 500 entries the whole cache is dropped, bounding its size.
    if (_cache.Count > 500) _cache.Clear();
    _cache[reg] = (DateTime.UtcNow, result);
    return result;
  }

  /// <summary>Parse a register search response and pick the entry whose
  /// <c>registration</c> exactly matches; nothing is attributed when the
  /// queried registration isn't in the response.</summary>
  public static RegisteredAircraft? Parse(string json, string registration)
  {
    using var doc = JsonDocument.Parse(json);
    // A non-array body yields null, which the caller then caches as a miss.
    if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
    foreach (var e in doc.RootElement.EnumerateArray())
    {
      var reg = Str(e, "registration");
      // A null registration never matches, so reg is non-null below.
      if (string.Equals(reg, registration, StringComparison.OrdinalIgnoreCase))
        return new(reg!, Str(e, "icaoCode"), Str(e, "aircraftModelType"), Str(e, "manufacturer"));
    }
    return null;
  }

  /// <summary>
  /// Blank and "N/A" fields count as absent.
  /// </summary>
  private static string? Str(JsonElement e, string name) =>
    e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) && v.GetString() != "N/A" ? v.GetString() : null;

  [GeneratedRegex(@"^HB-?(?<suffix>[A-Z0-9]{3,4})$")]
  private static partial Regex SwissReg();
}

/// <summary>Subset of the register fields — ICAO type code, model and manufacturer.</summary>
public sealed record RegisteredAircraft(string Registration, string? IcaoType, string? Model, string? Manufacturer);
