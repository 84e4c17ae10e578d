using DORMETOR.Core.Ai;
using System.Collections.Concurrent;

namespace DORMETOR.Core.Flights;

/// <summary> One controlling room. Its id is its one-word address in the flow (uris, [id]! wires, logs). </summary>
public sealed class Room
{
    public required string Id { get; init; }
    /// <summary> Nine digits. The room code: what this room is called, and the passport out to any station. Role-independent. </summary>
    public required string Code { get; init; }
    /// <summary> Nine digits. The controller welcome pack: reuse it and the physical controller is back in his seat, with the same controls. </summary>
    public required string ControllerCode { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime LastControllerSeenUtc { get; set; }
    /// <summary> Unlisted: hidden from rooms_list and invisible to others. Joinable by QR / deep link alone. </summary>
    public bool Private { get; init; }
    public string? CreatorAddress { get; set; }
    /// <summary> Since when no station has been aboard. The janitor shuts the room after the configured grace. </summary>
    public DateTime? EmptySinceUtc { get; set; }
    /// <summary> Closed (by the janitor, or NOW). It stays in memory for a retention period so the controller may still take his recording home. </summary>
    public DateTime? ClosedUtc { get; set; }
    /// <summary> Why it was closed: "limit 90m", "empty 3m", "now"; shown to whoever comes nosing around. </summary>
    public string? ClosedReason { get; set; }
    public bool Paused { get; set; }
    public DateTime? PausedSinceUtc { get; set; }
    /// <summary>
    /// This is an ordinal, case-sensitive match against the id.
    /// </summary>
    public bool IsDefault => Id == "default";
    /// <summary> "123 456 789", as spoken. </summary>
    public string CodeText => FormatCode(Code);
    /// <summary>
    /// Only a six-character code is split, for example "123456" becomes "123-456". Codes of any
    /// other length come back unchanged.
    /// </summary>
    public string ControllerCodeText => ControllerCode.Length == 6 ? ControllerCode[..3] + "-" + ControllerCode[3..] : ControllerCode;
    /// <summary>
    /// Codes that are not exactly nine characters come back unchanged.
    /// </summary>
    public static string FormatCode(string code) => code.Length == 9 ? $"{code[..3]} {code[3..6]} {code[6..]}" : code;
    /// <summary> Only the digits of <paramref name="s"/> (empty for null). </summary>
    public static string Digits(string s) => new((s ?? "").Where(char.IsDigit).ToArray());
    /// <summary> Permanent rooms: created once, not closed like the others. </summary>
    public bool Permanent { get; init; }
    // The live room: label, who may join, when it ends.
    public string? Label { get; set; }
    public bool Public { get; set; }
    /// <summary> Manual stations (outside DORMETOR) may use this room: they chat and listen, but nobody's CPDLC moves. </summary>
    public bool Manuals { get; set; }
    public DateTime? EndsUtc { get; set; }
    public bool EndingWarned { get; set; }
    /// <summary>
    /// An enabled AI ground staff makes the room Ai whatever its other flags. Otherwise Permanent
    /// is checked before Private, so a permanent private room reads as Permanent, not Solo.
    /// </summary>
    public RoomKind Kind { get => !Ai.Enabled ? Permanent ? RoomKind.Permanent : Private ? RoomKind.Solo : RoomKind.Controller : RoomKind.Ai; }
    public string KindText => Kind.ToString().ToLowerInvariant();
    public TimeSpan? TimeLimit { get; set; }
    /// <summary> Close the room when empty for this long (a reloading station keeps it alive). </summary>
    public TimeSpan? CloseWhenEmptyAfter { get; set; }
    /// <summary> The wind/altimeter in force for the current block (see WeatherAt). </summary>
    public WeatherSet? Weather { get; set; }
    /// <summary>
    /// Any change makes the next WeatherAt call recompute, even when the time block has not moved.
    /// </summary>
    public int WeatherEpoch { get; set; }
    /// <summary>
    /// When set, weather is pinned to this moment's block rather than the current clock.
    /// </summary>
    public DateTime? WeatherFrozenAtUtc { get; set; }
    /// <summary> WeatherSet of the room's current weather situation, for the time at <paramref name="utc"/>.
    /// A Weather frozen mid-flight (WeatherFrozenAtUtc set) is returned for that moment; otherwise it
    /// is (re)computed for the clock's block, advancing with WeatherEpoch. </summary>
    public WeatherSet WeatherAt(DateTime utc)
    {
        // A frozen moment wins over the clock, so the block stops advancing while
        // WeatherFrozenAtUtc is set.
        var block = WeatherSet.BlockOf(WeatherFrozenAtUtc ?? utc);
        // Epoch and the cached set are read once, so the staleness check and the returned value
        // use the same snapshot.
        var epoch = WeatherEpoch;
        var w = Weather;
        // The cached set is rebuilt when either the block or the epoch differs. Bumping
        // WeatherEpoch therefore forces fresh weather within the same block.
        if (w is null || w.Block != block || w.Epoch != epoch) Weather = w = WeatherSet.ForBlock(Code, block, epoch);
        return w;
    }
    /// <summary> Scenarios in queue: id → card (for the Flights display and for matching the pilot's read-back to the real id). </summary>
    public ConcurrentDictionary<string, ScenarioCard> Scenarios { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary> Stations passive: they do not control (own clock playing), but stay in the router. </summary>
    public ConcurrentDictionary<string, bool> InactiveUnits { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary> Scenario delivery radius in flight levels (0 = none): how far away an aircraft may be before the ATC gets the scenario. </summary>
    public int RfLevel { get; set; } = 1;
    /// <summary> Party line: the room's conversations (ATC↔pilots, and crew's internal radio) are shown to everybody in it. </summary>
    public bool PartyLine { get; set; } = true;
    /// <summary> The room's AI ground staff: off by default. </summary>
    public AiSettings Ai { get; init; } = new();
    /// <summary> Voice engine usage per UTC day. </summary>
    public VoiceUsage VoiceUsage { get; } = new();
    /// <summary> Time acceleration override. </summary>
    public double TimeFactorOverrideRaw;
}

/// <summary> The room's AI ground staff (point 62.5.6). </summary>
public sealed class AiSettings
{
    public const string LevelBasic = "basic", LevelStandard = "standard", LevelStrict = "strict";
    public const string VoiceRegional = "regional", VoiceNeutral = "neutral";
    public const string ModelHaiku = "haiku", ModelSonnet = "sonnet";
    public const string GroundAuto = "auto", GroundTap = "tap";
    public static readonly string[] Levels = [LevelBasic, LevelStandard, LevelStrict];
    public static readonly string[] Voices = [VoiceRegional, VoiceNeutral];
    public static readonly string[] Models = [ModelHaiku, ModelSonnet];
    public static readonly string[] GroundModes = [GroundAuto, GroundTap];

    public bool Enabled { get; set; }
    public List<string> Aerodromes { get; set; } = [];
    public string Level { get; set; } = LevelStandard;
    public string Voice { get; set; } = VoiceRegional;
    public string Model { get; set; } = ModelHaiku;
    public string VoiceEngine { get; set; } = "piper"; // options see VoiceEngines.Engines
    /// <summary> "segments": phrase by phrase (pipelined, interruptible, cacheable);
    /// "sentence": the whole sentence in one go (Aura-2 English prosody spanning the bleeps). </summary>
    public string VoiceAssembly { get; set; } = "segments";
    public AiBudget Budget { get; set; } = new();
    public bool PartyLine { get; set; }
    /// <summary> The ground can be switched off to talk to a pilot alone. </summary>
    public bool Training { get; set; }
    /// <summary> Pilots who register in THIS room: the ground answers them even with the room's partyline off. </summary>
    public List<string> UnitsHuman { get; set; } = [];
    /// <summary> "realistic" (everyone who calls); "selective" (others only with a call to attend). </summary>
    public string Coverage { get; set; } = "realistic";
    /// <summary> Per-aerodrome voice casting: aerodrome code → persona code. </summary>
    private Dictionary<string, VoicePersona> _casting = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, VoicePersona> Casting
    {
        get => _casting;
        // The setter always copies into a new case-insensitive dictionary, and null becomes empty.
        // Keys that differ only in case make the copy throw.
        set => _casting = new(value ?? new Dictionary<string, VoicePersona>(), StringComparer.OrdinalIgnoreCase);
    }
    /// <summary> "auto": ordinary Read-Backs commit on their own; critical ones still take a click.
    /// "tap": every Read-Back, even an ordinary one, is a move the pilot first sees by hand. </summary>
    public string GroundMode { get; set; } = GroundAuto;

    /// <summary>
    /// Input is trimmed and matched case-insensitively, and the canonical spelling is returned.
    /// Null, blank or unknown values fall back to the default.
    /// </summary>
    public static string NormalizeLevel(string? s) => Levels.FirstOrDefault(l => l.Equals(s?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? LevelStandard;
    public static string NormalizeVoice(string? s) => Voices.FirstOrDefault(l => l.Equals(s?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? VoiceRegional;
    public static string NormalizeModel(string? s) => Models.FirstOrDefault(l => l.Equals(s?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? ModelHaiku;
    /// <summary>
    /// An engine is accepted only if VoiceEngines.Engines lists it. Otherwise it falls back to
    /// "piper".
    /// </summary>
    public static string NormalizeEngine(string? s) => VoiceEngines.Engines.FirstOrDefault(l => l.Equals(s?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "piper";
    public static string NormalizeGroundMode(string? s) => GroundModes.FirstOrDefault(l => l.Equals(s?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? GroundAuto;
    public static string NormalizeAssembly(string? s) => VoiceEngines.Assemblies.FirstOrDefault(l => l.Equals(s?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "segments";
    /// <summary> Aerodrome codes as announced: four ICAO letters or digits, upper case, without duplicates. </summary>
    public static List<string> CleanAerodromes(IEnumerable<string>? codes) => (codes ?? [])
        .Select(c => (c ?? "").Trim().ToUpperInvariant())
        .Where(c => c.Length == 4 && c.All(char.IsLetterOrDigit))
        .Distinct().ToList();
    /// <summary> Values clamped to known, within range. </summary>
    public AiSettings Normalized() => new()
    {
        Enabled = Enabled,
        Aerodromes = CleanAerodromes(Aerodromes),
        Level = NormalizeLevel(Level),
        Voice = NormalizeVoice(Voice),
        Model = NormalizeModel(Model),
        VoiceEngine = NormalizeEngine(VoiceEngine),
        VoiceAssembly = NormalizeAssembly(VoiceAssembly),
        Budget = new AiBudget
        {
            CallsPerHour = Math.Max(0, Budget?.CallsPerHour ?? 0),
            TtsSecPerHour = Math.Max(0, Budget?.TtsSecPerHour ?? 0),
            UsdPerDay = Math.Max(0, Budget?.UsdPerDay ?? 0)
        },
        PartyLine = PartyLine,
        Training = Training,
        GroundMode = NormalizeGroundMode(GroundMode),
        Coverage = Ai.Coverage.NormalizeMode(Coverage),
        UnitsHuman = (UnitsHuman ?? [])
            .Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
        Casting = new(Casting ?? new Dictionary<string, VoicePersona>(), StringComparer.OrdinalIgnoreCase)
    };
    /// <summary>
    /// Aerodromes, Level, Voice and Model are printed as stored. Only GroundMode and Coverage are
    /// normalised here. The default "realistic" coverage adds nothing. Example: "ABCD · standard ·
    /// regional · haiku".
    /// </summary>
    public string Summary() => (Aerodromes.Count > 0 ? string.Join(", ", Aerodromes) : "no aerodrome") + $" · {Level} · {Voice} · {Model}"
        + (VoiceEngine == "aura" ? " · Aura-2" : "")
        + (VoiceAssembly == "sentence" ? " · whole sentences" : "")
        + (PartyLine ? " · party line" : "") + (Training ? " · training" : "")
        + (NormalizeGroundMode(GroundMode) == GroundTap ? " · tap taxi" : "")
        + (Ai.Coverage.NormalizeMode(Coverage) != "realistic" ? $" · coverage {Ai.Coverage.NormalizeMode(Coverage)}" : "");
}

/// <summary> Cost ceilings of the room. Exceeded: the ground says the standard phrase and logs (point 10.2). </summary>
public sealed class AiBudget
{
    /// <summary> Model invocations per hour (0 = unlimited). </summary>
    public int CallsPerHour { get; set; } = 200;
    /// <summary> Seconds of synthesised speech per hour (0 = unlimited). </summary>
    public int TtsSecPerHour { get; set; } = 1800;
    /// <summary> USD per UTC day (0 = unlimited). </summary>
    public double UsdPerDay { get; set; } = 5.0;
}

/// <summary> HTTP error of the room admin (folds into the 40x answer instead of a 500). </summary>
public sealed class RoomException(int status, string message) : InvalidOperationException(message)
{
    public int Status { get; } = status;
}

/// <summary> The sims of one room: O(1) sim by id, and room-scoped events by membership
/// rather than a scan of everything everywhere. </summary>
internal sealed class RoomIndex<T> where T : class
{
    private readonly Func<T, string> _id;
    private readonly IEqualityComparer<string> _comparer;
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, T>> _byRoom = new();
    /// <summary>
    /// Ids are case-sensitive unless a comparer is given.
    /// </summary>
    public RoomIndex(Func<T, string> id, IEqualityComparer<string>? comparer = null) { _id = id; _comparer = comparer ?? StringComparer.Ordinal; }
    /// <summary>
    /// The room's map is created with the index comparer on first use. A second item with the same
    /// id replaces the first.
    /// </summary>
    public void Add(string room, T item) => _byRoom.GetOrAdd(room, _ => new(_comparer))[_id(item)] = item;
    /// <summary>
    /// This removes the entry only while that id still maps to this item, by the value's default
    /// equality. Another item stored under the same id stays in place.
    /// </summary>
    public void Remove(string room, T item) { if (_byRoom.TryGetValue(room, out var d)) d.TryRemove(new KeyValuePair<string, T>(_id(item), item)); }
    /// <summary>
    /// Moving within one room changes nothing. Otherwise the item is removed before it is added, so
    /// it ends up in the target room only.
    /// </summary>
    public void Move(string from, string to, T item) { if (from == to) return; Remove(from, item); Add(to, item); }
    /// <summary>
    /// This returns a snapshot array, empty for an unknown room. Later changes to the index do not
    /// show in it.
    /// </summary>
    public IReadOnlyCollection<T> In(string room) => _byRoom.TryGetValue(room, out var d) ? d.Values.ToArray() : Array.Empty<T>();
    /// <summary>
    /// Only an empty room map is discarded. A room that still holds sims keeps its entry.
    /// </summary>
    public void Drop(string room) { if (_byRoom.TryGetValue(room, out var d) && d.IsEmpty) _byRoom.TryRemove(room, out _); }
}
