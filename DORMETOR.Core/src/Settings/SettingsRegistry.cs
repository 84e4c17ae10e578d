/*
 * Holds the program's adjustable settings as a map of changed values over catalog defaults, keyed
 * case-insensitively, with optional per-target overrides for scoped settings. Reads go through
 * Effective against the current map without locking. Set and Reset build a candidate map under
 * _gate, run every rule against it, and swap it in only if no error names the changed key. Each
 * committed change is then saved to registry.json, appended to the audit file, logged and raised
 * through Changed. With no folder, everything stays in memory and nothing is loaded or written.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Settings;

public sealed class SettingsRegistry : ISettingsView
{
    /// <summary>
    /// Caps the in-memory changelog, the number of audit-file lines read back at start-up, and the
    /// limit accepted by Audit.
    /// </summary>
    public const int AuditCapacity = 500;

    /// <summary>File name next to appsettings.json; only changes are stored.</summary>
    public const string FileName = "registry.json";
    /// <summary>
    /// The audit file holds one compact JSON object per committed change and is only ever appended
    /// to.
    /// </summary>
    public const string AuditFileName = "audit.jsonl";

    /// <summary>
    /// Case-insensitive lookup of definitions by key, built from _ordered in the constructor.
    /// </summary>
    private readonly Dictionary<string, SettingDefinition> _defs;
    /// <summary>
    /// Definition order drives both the page grouping in View and the key order Save writes.
    /// </summary>
    private readonly IReadOnlyList<SettingDefinition> _ordered;
    private readonly IReadOnlyList<SettingRule> _rules;
    /// <summary>
    /// Null means the registry is in-memory only: Load, Save and AppendAudit all skip the file
    /// system.
    /// </summary>
    private readonly string? _folder;
    private readonly ILogger _log;
    /// <summary>
    /// Serializes Apply and Audit so that commits, file writes and changelog updates happen one at
    /// a time.
    /// </summary>
    private readonly object _gate = new();

    // atomically replaced on every change after the invariant check, so readers are lock-free
    private volatile Dictionary<string, Entry> _values = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys found in the file with no matching definition, kept as raw JSON so Save writes them
    /// back first.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _unknown = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Newest entry first: both Apply and Load add at the front.
    /// </summary>
    private readonly LinkedList<AuditEntry> _audit = new();

    /// <summary>signals (key, target|null) once per committed setting change, outside the lock and
    /// after anything the change depends on (the config file, commit time) is durable</summary>
    public event Action<string, string?>? Changed;

    /// <summary>injectable for tests; the changelog stamps changes with it</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Definitions and rules fall back to the catalog when not given; two keys differing only in
    /// case make the ToDictionary call throw. The file is read only when a folder is given.
    /// </summary>
    public SettingsRegistry(string? folder = null,
        IEnumerable<SettingDefinition>? definitions = null,
        IEnumerable<SettingRule>? rules = null, ILogger? log = null)
    {
        _ordered = (definitions ?? SettingsCatalog.Definitions).ToList();
        _defs = _ordered.ToDictionary(d => d.Key, StringComparer.OrdinalIgnoreCase);
        _rules = (rules ?? SettingsCatalog.Rules).ToList();
        _folder = folder;
        _log = log ?? NullLogger.Instance;
        if (_folder != null) Load();
    }

    public IReadOnlyList<SettingDefinition> Definitions => _ordered;
    public IReadOnlyList<SettingRule> Rules => _rules;
    /// <summary>
    /// Returns null for an unknown key instead of throwing, unlike Get.
    /// </summary>
    public SettingDefinition? Definition(string key) => _defs.TryGetValue(key, out var d) ? d : null;

    public string? FilePath => _folder is null ? null : Path.Combine(_folder, FileName);
    public string? AuditPath => _folder is null ? null : Path.Combine(_folder, AuditFileName);

    // ---- reads ------------------------------------------------------------------------

    public object? Get(string key, string? target = null) => Effective(_values, key, target);

    /// <summary>targets that carry their own override of a scoped setting (display labels)</summary>
    public IReadOnlyCollection<string> Targets(string key) =>
        _values.TryGetValue(key, out var e) ? e.Overrides.Keys.ToList() : [];

    /// <summary>
    /// The boxed value must be exactly T, so an int setting read through Double throws
    /// InvalidCastException rather than converting.
    /// </summary>
    public T Get<T>(string key, string? target = null) =>
        Get(key, target) is T v ? v : throw new InvalidCastException(
            $"setting {key} is not a {typeof(T).Name}");

    public Quantity Quantity(string key, string? target = null) => Get<Quantity>(key, target);
    public double Double(string key, string? target = null) => Get<double>(key, target);
    public int Int(string key, string? target = null) => Get<int>(key, target);
    public bool Bool(string key, string? target = null) => Get<bool>(key, target);
    public string String(string key, string? target = null) => Get<string>(key, target);
    /// <summary>
    /// Durations are stored as seconds, so a stored 90.0 becomes 1 minute 30 seconds.
    /// </summary>
    public TimeSpan Duration(string key, string? target = null) => TimeSpan.FromSeconds(Get<double>(key, target));

    /// <summary>
    /// Without a target, this is true when no base value is set, even if target overrides exist.
    /// With a target, the given string is looked up as is, case-insensitively, among the override
    /// keys.
    /// </summary>
    public bool IsDefault(string key, string? target = null) =>
        !_values.TryGetValue(key, out var e) || (target is not null
            ? !e.Overrides.ContainsKey(target)
            : e.Value is null);

    /// <summary>
    /// Resolution order is: unknown key throws; no entry gives the default; then a matching target
    /// override; then the base value; then the default. For example, with base 5 and override
    /// "b"=7, target "B" gives 7 (the override keys ignore case), target "c" gives 5, and no target
    /// gives 5.
    /// </summary>
    private object? Effective(IReadOnlyDictionary<string, Entry> values, string key, string? target)
    {
        if (!_defs.TryGetValue(key, out var def)) throw new KeyNotFoundException($"unknown setting {key}");
        if (!values.TryGetValue(key, out var e)) return def.Default;
        // Overrides are consulted only for non-global scopes and only when the target normalizes
        // without error; otherwise the base value applies.
        if (target is not null && def.Scope != SettingScope.Global
            && def.NormalizeTarget(target, out var norm) is null && e.Overrides.TryGetValue(norm, out var o))
            return o;
        return e.Value ?? def.Default;
    }

    /// <summary>
    /// Runs every rule against the live map, returning warnings and errors for all keys.
    /// </summary>
    public IReadOnlyList<SettingIssue> Issues() => Check(new CandidateView(this, _values));
    private List<SettingIssue> Check(ISettingsView view) =>
        _rules.SelectMany(r => r.Check(view)).ToList();

    // ---- changes ----------------------------------------------------------------------

    /// <summary>sets a key globally (<paramref name="target"/> null) or for one target; the
    /// resulting set is validated first and a failing change is reported without touching anything</summary>
    public ChangeResult Set(string key, JsonElement raw, string? target, string by)
    {
        // An unknown key is flagged NotFound so callers can tell it apart from a rejected value.
        if (!_defs.TryGetValue(key, out var def))
            return new ChangeResult(false, $"unknown setting {key}", [], NotFound: true);
        var parsed = def.Parse(raw, out var value);
        // A parse error is prefixed with the setting's label and nothing is changed.
        if (parsed is not null) return new ChangeResult(false, $"{def.Label}: {parsed}", []);

        string? norm = null;
        // A blank or whitespace target is treated as no target, so the change is global.
        if (target is not null && !string.IsNullOrWhiteSpace(target))
        {
            if (def.NormalizeTarget(target, out norm) is { } scopeError) return new ChangeResult(false, scopeError, []);
        }
        return Apply(def, norm, value, by, "set");
    }

    /// <summary>
    /// Passing a null value into Apply clears the base value when there is no target, or removes
    /// only that target's override otherwise.
    /// </summary>
    public ChangeResult Reset(string key, string? target, string by)
    {
        if (!_defs.TryGetValue(key, out var def))
            return new ChangeResult(false, $"unknown setting {key}", [], NotFound: true);
        string? norm = null;
        if (target is not null && !string.IsNullOrWhiteSpace(target))
        {
            if (def.NormalizeTarget(target, out norm) is { } scopeError) return new ChangeResult(false, scopeError, []);
        }
        return Apply(def, norm, null, by, "reset");
    }

    private ChangeResult Apply(SettingDefinition def, string? target, object? value, string by, string action)
    {
        List<SettingIssue> all;
        AuditEntry audit;
        lock (_gate)
        {
            // The snapshot is taken under the lock, so no other commit can slip in between reading
            // it and replacing _values.
            var snapshot = _values;
            snapshot.TryGetValue(def.Key, out var current);
            // A fresh override dictionary is built so the published Entry, which lock-free readers
            // may hold, is never mutated.
            var overrides = new Dictionary<string, object?>(current?.Overrides ?? new Dictionary<string, object?>(),
                StringComparer.OrdinalIgnoreCase);
            object? newBase = current?.Value;
            if (target is null) newBase = value;
            else if (value is null) overrides.Remove(target);
            else overrides[target] = value;

            // The old value is the effective one for this target before the change, which is what
            // the audit records.
            var old = Effective(snapshot, def.Key, target);
            var candidate = new Dictionary<string, Entry>(snapshot, StringComparer.OrdinalIgnoreCase);
            // When neither a base value nor any override remains, the key is dropped so it reads
            // as default and disappears from the file.
            if (newBase is null && overrides.Count == 0) candidate.Remove(def.Key);
            else candidate[def.Key] = new Entry(newBase, overrides, Clock(), by);

            all = Check(new CandidateView(this, candidate));
            // Only errors naming this key block the change; existing errors on unrelated keys, and
            // all warnings, let it through and are returned in Issues.
            var errors = all.Where(i =>
                i.Severity == "error" && i.Keys.Contains(def.Key, StringComparer.OrdinalIgnoreCase)).ToList();
            if (errors.Count > 0)
                return new ChangeResult(false, string.Join(" ", errors.Select(x => x.Message)), all);

            // Publishing the candidate is a single volatile reference write, so readers see either
            // the whole old map or the whole new one.
            _values = candidate;
            // Clock is called again here, so the audit time can differ slightly from the entry's
            // ChangedUtc.
            audit = new AuditEntry(Clock(), by, action, def.Key, target,
                SettingDefinition.ToJson(old), SettingDefinition.ToJson(Effective(candidate, def.Key, target)));
            _audit.AddFirst(audit);
            while (_audit.Count > AuditCapacity) _audit.RemoveLast();
            // Save and AppendAudit run inside the lock so the file and the audit lines follow
            // commit order; their failures are logged, not thrown, and the commit stands.
            Save();
            AppendAudit(audit);
        }
        _log.LogInformation("setting {Key}{Target} {Action} by {By}: {Old} -> {New}",
            def.Key, target is null ? "" : "[" + target + "]", action, by, audit.Old?.GetRawText(), audit.New?.GetRawText());
        // A throwing handler is logged and does not turn a committed change into a failure.
        try { Changed?.Invoke(def.Key, target); }
        catch (Exception ex) { _log.LogWarning(ex, "settings Changed handler failed"); }
        return new ChangeResult(true, null, all);
    }

    public IReadOnlyList<AuditEntry> Audit(int limit = 100)
    {
        // The limit is clamped, so 0 returns one entry and 1000 returns at most 500.
        lock (_gate) return _audit.Take(Math.Clamp(limit, 1, AuditCapacity)).ToList();
    }

    // ---- the wire view the admin page renders -------------------------------------------

    public SettingView Describe(SettingDefinition d)
    {
        // The row shows the base value or the default; target overrides are listed separately and
        // do not change Value.
        _values.TryGetValue(d.Key, out var e);
        // page order, not capture order: two admins must see the same list
        var targetOverrides = (e?.Overrides ?? new Dictionary<string, object?>())
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .ToDictionary(kv => kv.Key, kv => SettingDefinition.ToJson(kv.Value));
        return new SettingView(d.Key, d.Group, d.Label, d.Help, d.Type.ToString().ToLowerInvariant(),
            d.Unit, d.Min, d.Max, d.Step, d.Allowed, d.Units, d.Scope.ToString().ToLowerInvariant(), d.Live,
            SettingDefinition.ToJson(d.Default), SettingDefinition.ToJson(e?.Value ?? d.Default),
            e?.Value is null, targetOverrides, e?.ChangedUtc, e?.ChangedBy);
    }

    /// <summary>the whole page in one read: ordered groups, current values and cross-setting issues</summary>
    public RegistryView View()
    {
        // GroupBy keeps groups in the order their first definition appears, with definitions in
        // catalog order inside each group.
        var groups = _ordered.GroupBy(d => d.Group)
            .Select(g => new GroupView(g.Key, g.Select(Describe).ToList())).ToList();
        return new RegistryView(groups, Issues(), FilePath);
    }

    // ---- persistence ---------------------------------------------------------------------

    private void Load()
    {
        // The expected shape is a root "values" object mapping each key to value, overrides,
        // changedUtc and changedBy; comments and trailing commas are tolerated.
        var path = FilePath;
        var loaded = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path),
                    new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (doc.RootElement.TryGetProperty("values", out var values) && values.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in values.EnumerateObject())
                    {
                        if (!_defs.TryGetValue(prop.Name, out var def))
                        {
                            // kept as written so a newer build's keys survive a save
                            _unknown[prop.Name] = prop.Value.Clone();
                            continue;
                        }

                        object? value = null;
                        if (prop.Value.TryGetProperty("value", out var raw) && raw.ValueKind != JsonValueKind.Null)
                        {
                            // An unparsable stored value is logged and dropped, so the default
                            // applies while valid overrides for the key still load.
                            var error = def.Parse(raw, out var parsed);
                            if (error is not null)
                                _log.LogWarning("setting {Key} in {Path} ignored ({Error}): the default applies",
                                    def.Key, path, error);
                            else value = parsed;
                        }

                        var overrides = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                        // Overrides stored for a global-scope setting are ignored without a
                        // warning.
                        if (prop.Value.TryGetProperty("overrides", out var over) && over.ValueKind == JsonValueKind.Object
                            && def.Scope != SettingScope.Global)
                        {
                            foreach (var o in over.EnumerateObject())
                            {
                                // An override is dropped if its target fails to normalize or its
                                // value fails to parse; valid ones are keyed by normalized target.
                                if (def.NormalizeTarget(o.Name, out var norm) is not null || def.Parse(o.Value, out var ov) is not null)
                                    _log.LogWarning("setting {Key}[{Target}] in {Path} ignored", def.Key, o.Name, path);
                                else overrides[norm] = ov;
                            }
                        }

                        DateTime? changedUtc = prop.Value.TryGetProperty("changedUtc", out var when)
                            && when.ValueKind == JsonValueKind.String && when.TryGetDateTime(out var stamp)
                            ? stamp.ToUniversalTime() : null;
                        var changedBy = prop.Value.TryGetProperty("changedBy", out var who)
                            && who.ValueKind == JsonValueKind.String ? who.GetString() : null;
                        // An entry with neither a value nor an override is not kept, so its
                        // changedUtc and changedBy are lost.
                        if (value is not null || overrides.Count > 0)
                            loaded[def.Key] = new Entry(value, overrides, changedUtc, changedBy);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure leaves only the entries read before it, which are still installed below.
            _log.LogWarning(ex, "settings registry {Path} not read: defaults", path);
            // The next save rewrites the registry with only the entries read, so a copy of the
            // unreadable file is kept beside it.
            try { if (File.Exists(path)) File.Copy(path!, path + ".bad", overwrite: true); }
            catch (Exception copyEx) { _log.LogWarning(copyEx, "settings registry {Path} not copied", path); }
        }
        _values = loaded;

        try
        {
            var auditPath = AuditPath;
            if (File.Exists(auditPath))
            {
                // Only the last AuditCapacity lines are read; adding each at the front leaves the
                // newest first, matching Apply.
                foreach (var line in File.ReadLines(auditPath).TakeLast(AuditCapacity))
                {
                    try
                    {
                        var entry = JsonSerializer.Deserialize<AuditEntry>(line, AppSettings.JsonOptions);
                        if (entry is not null) _audit.AddFirst(entry);
                    }
                    catch (JsonException)
                    {
                        // a torn or foreign line is skipped
                    }
                }
            }
        }
        catch (Exception ex) { _log.LogWarning(ex, "settings audit not read"); }
    }

    private void Save()
    {
        // An in-memory registry never writes.
        if (_folder is null) return;
        try
        {
            Directory.CreateDirectory(_folder);
            var values = new JsonObject();
            foreach (var (key, raw) in _unknown)
                values[key] = JsonNode.Parse(raw.GetRawText());
            foreach (var def in _ordered)
            {
                if (!_values.TryGetValue(def.Key, out var e)) continue;
                var node = new JsonObject
                {
                    ["value"] = e.Value is null ? null : JsonNode.Parse(SettingDefinition.ToJson(e.Value).GetRawText()),
                    ["changedUtc"] = e.ChangedUtc?.ToString("O"),
                    ["changedBy"] = e.ChangedBy,
                };
                if (e.Overrides.Count > 0)
                {
                    var overrides = new JsonObject();
                    // Overrides are written in ordinal key order so the file's contents do not
                    // depend on the order changes were made.
                    foreach (var (target, v) in e.Overrides.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                        overrides[target] = JsonNode.Parse(SettingDefinition.ToJson(v).GetRawText());
                    node["overrides"] = overrides;
                }
                values[def.Key] = node;
            }

            var root = new JsonObject
            {
                ["version"] = 1,
                ["note"] = "DORMETOR settings registry: only the values changed on the admin page; delete a key to go back to its default",
                ["values"] = values,
            };
            var path = FilePath!;
            var tmp = path + ".tmp";
            // Writing to a temporary file and then moving it over the target means a reader sees
            // either the old file or the complete new one.
            File.WriteAllText(tmp, root.ToJsonString(AppSettings.JsonOptions));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) { _log.LogWarning(ex, "settings registry not written to {Folder}", _folder); }
    }

    private void AppendAudit(AuditEntry entry)
    {
        if (_folder is null) return;
        try
        {
            Directory.CreateDirectory(_folder);
            // Indentation is turned off so each entry stays on one line, which is what Load reads
            // back line by line.
            File.AppendAllText(AuditPath!, JsonSerializer.Serialize(entry,
                new JsonSerializerOptions(AppSettings.JsonOptions) { WriteIndented = false }) + "\n");
        }
        catch (Exception ex) { _log.LogWarning(ex, "settings audit not written"); }
    }

    /// <summary>
    /// A null Value means only overrides are set; override keys are normalized targets compared
    /// without regard to case.
    /// </summary>
    private sealed record Entry(object? Value, IReadOnlyDictionary<string, object?> Overrides,
        DateTime? ChangedUtc, string? ChangedBy);

    /// <summary>
    /// Old and New are the effective values for the target, as JSON, before and after the change.
    /// </summary>
    public sealed record AuditEntry(DateTime Utc, string By, string Action, string Key, string? Target,
        JsonElement? Old, JsonElement? New);

    /// <summary>
    /// Lets the rules read a proposed map through the same resolution as live reads, before
    /// anything is committed.
    /// </summary>
    private sealed class CandidateView(SettingsRegistry r, IReadOnlyDictionary<string, Entry> values) : ISettingsView
    {
        public object? Get(string key, string? target = null) => r.Effective(values, key, target);
        public IReadOnlyCollection<string> Targets(string key) =>
            values.TryGetValue(key, out var e) ? e.Overrides.Keys.ToList() : [];
    }

    /// <summary>
    /// Issues lists every rule finding for the candidate or live map, including on failure;
    /// NotFound is set only for unknown keys.
    /// </summary>
    public sealed record ChangeResult(bool Ok, string? Error, IReadOnlyList<SettingIssue> Issues, bool NotFound = false);

    /// <summary>one setting, as the admin page renders a row: current value and, for scoped settings,
    /// the per-target overrides that currently win over the shown default</summary>
    public sealed record SettingView(string Key, string Group, string Label, string? Help, string Type,
        string? Unit, double? Min, double? Max, double? Step, IReadOnlyList<string>? Allowed,
        IReadOnlyList<QuantityUnit>? Units, string Scope, bool Live, JsonElement Default, JsonElement Value,
        bool IsDefault, IReadOnlyDictionary<string, JsonElement> Overrides, DateTime? ChangedUtc, string? ChangedBy);

    /// <summary>settings under one heading, in definition order</summary>
    public sealed record GroupView(string Name, IReadOnlyList<SettingView> Settings);

    /// <summary>whole page: ordered groups, every setting's current state and cross-setting issues</summary>
    public sealed record RegistryView(IReadOnlyList<GroupView> Groups, IReadOnlyList<SettingIssue> Issues, string? File);
}
