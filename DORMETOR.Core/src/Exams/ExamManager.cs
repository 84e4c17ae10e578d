using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using DORMETOR.Core.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Exams;

/// <summary>
/// The running-exam session and the folder of exams. One exam runs at a time, and each exam owns a directory:
///
/// <code>
/// Recordings/                             default; the preference points anywhere
///   2026-06-18-001/                       one exam: yyyy-MM-dd-NNN in local time
///     exam.json                           its manifest: times, codes, participants, pauses, segments, render state
///     data/                               recordings made while the exam runs (<see cref="DataFolder"/>)
/// </code>
///
/// Pausing opens a span on the manifest; the spans record which ranges are excluded from exam time. A pause still running
/// when the exam ends runs to the close.
///
/// The folder preference changes only while no exam runs or is open (<see cref="SetFolder"/>, persisted by the caller); a change
/// made meanwhile applies when the exam closes. Exams in another folder stop listing: nothing moves. At startup the manager
/// looks for an unended exam -- DORMETOR died mid-exam -- and loads it as open (<see cref="OpenExam"/>): the examiner either
/// resumes it or closes it (it stays in the list).
/// </summary>
public sealed partial class ExamManager
{
    public const string ManifestName = "exam.json";
    public const string ConfirmWord = "confirm";
    private readonly Func<IEnumerable<string>> _flightCodes;
    private readonly Func<DateTime> _clock;
    private readonly Random _random;
    private readonly Random? _codeRandom;
    private readonly ILogger _log;
    private readonly object _gate = new();
    private Exam? _current;
    private Exam? _open;
    private string? _folder;
    private readonly Func<string> _defaultFolder;
    private string? _pendingFolder;

    /// <summary>
    /// The exams' folder name under the data folder, the default preference.
    /// </summary>
    public const string RecordingsFolderName = "Recordings";

    public event Action<Exam>? Ended;
    public event Action<Exam>? Started;
    public event Action<Exam>? Paused;
    public event Action<Exam>? Resumed;

    public ExamManager(string? folder, Func<IEnumerable<string>> flightCodes, ILogger? log = null, Func<DateTime>? clock = null,
        Random? random = null, Func<string>? defaultFolder = null)
    {
        // A blank or whitespace preference counts as unset, so Folder falls back to the default.
        _folder = string.IsNullOrWhiteSpace(folder) ? null : folder;
        // This must be assigned before ScanForOpenExam runs, because Folder reads it.
        _defaultFolder = defaultFolder ?? (() => LegacyDefaultFolder);
        _flightCodes = flightCodes;
        _clock = clock ?? (() => DateTime.UtcNow);
        _random = random ?? Random.Shared;
        // Join and controller codes come from an injected Random, so a seeded Random repeats them.
        // With no Random given, they come from RandomNumberGenerator.
        _codeRandom = random;
        _log = log ?? NullLogger.Instance;
        ScanForOpenExam();
        NoteLegacyRecordings();
    }

    /// <summary>
    /// The Recordings folder under the default data folder: the fixed base preference, and where exams went before the folder
    /// preference existed.
    /// </summary>
    public static string LegacyDefaultFolder => Path.Combine(AppSettings.DefaultDataFolder, RecordingsFolderName);

    /// <summary>The default preference.</summary>
    public static string DefaultFolder => LegacyDefaultFolder;

    /// <summary>Where exams go and are listed from: the preference, else the default.</summary>
    public string Folder
    {
        get
        {
            lock (_gate)
            {
                return _folder ?? _defaultFolder();
            }
        }
    }

    /// <summary>
    /// Notes exams recorded under <see cref="LegacyDefaultFolder"/> while the preference points to an empty folder elsewhere:
    /// the list does not show them, and nothing moves them.
    /// </summary>
    private void NoteLegacyRecordings()
    {
        try
        {
            var legacy = LegacyDefaultFolder;
            var current = Folder;
            // Full paths are compared ignoring case, so a relative or differently cased spelling
            // of the same folder is not reported.
            if (string.Equals(Path.GetFullPath(legacy), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase))
                return;
            bool IsExam(string d) =>
                IsValidId(Path.GetFileName(d)) && File.Exists(Path.Combine(d, ManifestName));
            // The legacy folder counts only id-named folders that hold a manifest. The current
            // folder counts any id-named folder, even one without a manifest.
            var legacyCount = Directory.Exists(legacy) ? Directory.EnumerateDirectories(legacy).Count(IsExam) : 0;
            if (legacyCount == 0)
                return;
            var currentCount = Directory.Exists(current)
                ? Directory.EnumerateDirectories(current).Count(d => IsValidId(Path.GetFileName(d))) : 0;
            if (currentCount == 0)
                _log.LogInformation("{Count} earlier exam recording(s) are in {Legacy}; the Recordings folder is now {Folder}: move them there to list them",
                    legacyCount, legacy, current);
        }
        catch (Exception e)
        {
            // Any failure here, such as an invalid path, is only logged, so the constructor never
            // throws from this check.
            _log.LogDebug(e, "legacy recordings not checked");
        }
    }

    /// <summary>
    /// Sets the folder. Deferred while an exam runs or is open, applied when it closes; the caller persists.
    /// </summary>
    /// <returns>Whether the folder changed now (``false``: it applies after the running exam).</returns>
    /// <exception cref="ArgumentException">The folder is empty.</exception>
    public bool SetFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            throw new ArgumentException("folder required", nameof(folder));
        lock (_gate)
        {
            // An open exam defers the change as well as a running one, so the exam's folder does
            // not move under it.
            if (_current != null || _open != null)
            {
                _pendingFolder = folder;
                _log.LogInformation("recordings folder {Folder} applies after the running exam", folder);
                return false;
            }
            _folder = folder;
            _pendingFolder = null;
            _log.LogInformation("recordings folder: {Folder}", folder);
            return true;
        }
    }

    /// <summary>Applies a folder change deferred to the end of an exam (under <see cref="_gate"/>).</summary>
    private void ApplyPendingFolder()
    {
        if (_pendingFolder == null || _current != null || _open != null)
            return;
        _folder = _pendingFolder;
        _pendingFolder = null;
        _log.LogInformation("recordings folder: {Folder}", _folder);
    }

    /// <summary>An unended pause is open on the current exam.</summary>
    public bool IsPaused
    {
        get { lock (_gate) return _current?.Paused == true; }
    }

    /// <summary>An exam's exam seconds: elapsed minus its pauses, to <paramref name="exam"/>'s end, or to now when it has none.</summary>
    public double ActiveSec(Exam exam)
    {
        lock (_gate)
            return Math.Max(0, ExamClock.ActiveDurationMs(exam, exam.EndUtc ?? _clock()) / 1000);
    }

    /// <summary>A copy of <paramref name="exam"/>'s pause spans, running ones with no end.</summary>
    public IReadOnlyList<ExamPause> PausesOf(Exam exam)
    {
        lock (_gate)
            return exam.Pauses.ToList();
    }

    /// <summary>
    /// Pauses the running exam: a span opens and time from now on is not counted. Ignored when one is already open.
    /// </summary>
    /// <returns>The paused exam.</returns>
    /// <exception cref="InvalidOperationException">No exam is running.</exception>
    public Exam Pause()
    {
        Exam exam;
        bool opened;
        lock (_gate)
        {
            exam = _current ?? throw new InvalidOperationException("no exam is running");
            opened = OpenPauseLocked(exam, _clock());
        }
        // Events are raised after the lock is released, so handlers never run while holding _gate.
        if (opened)
            RaisePaused(exam);
        return exam;
    }

    /// <summary>Opens a pause starting at now (under <see cref="_gate"/>); false when one is already open.</summary>
    private bool OpenPauseLocked(Exam exam, DateTime now)
    {
        if (exam.Paused)
            return false;
        exam.Pauses.Add(new ExamPause(now, null));
        Save(exam);
        return true;
    }

    /// <summary>Closes the open pause at now (under <see cref="_gate"/>); false when none is open.</summary>
    private bool ClosePauseLocked(Exam exam, DateTime now)
    {
        if (!exam.Paused)
            return false;
        // The open span is always the last one, because OpenPauseLocked adds a span only when none
        // is open.
        var pause = exam.Pauses[^1];
        // The end is clamped to the start, so a clock that stepped back gives a zero-length span,
        // never a negative one: a pause started at 10:00:05 and closed when the clock reads
        // 10:00:03 ends at 10:00:05.
        exam.Pauses[^1] = pause with { EndUtc = now < pause.StartUtc ? pause.StartUtc : now };
        Save(exam);
        return true;
    }

    /// <summary>Logs a pause and raises Paused; a failing handler is logged.</summary>
    private void RaisePaused(Exam exam)
    {
        _log.LogInformation("exam {Id} paused", exam.Id);
        try { Paused?.Invoke(exam); }
        catch (Exception e) { _log.LogWarning(e, "exam {Id}: a pause handler failed", exam.Id); }
    }

    /// <summary>
    /// Resumes the running exam: the open pause ends and its seconds count again. A no-op when none is open.
    /// </summary>
    /// <returns>The exam.</returns>
    /// <exception cref="InvalidOperationException">No exam is running.</exception>
    public Exam Resume()
    {
        Exam exam;
        bool closed;
        lock (_gate)
        {
            exam = _current ?? throw new InvalidOperationException("no exam is running");
            closed = ClosePauseLocked(exam, _clock());
        }
        if (closed)
        {
            _log.LogInformation("exam {Id} resumed after a pause of {Sec:F0} s", exam.Id,
                (exam.Pauses[^1].EndUtc!.Value - exam.Pauses[^1].StartUtc).TotalSeconds);
            try { Resumed?.Invoke(exam); }
            catch (Exception e) { _log.LogWarning(e, "exam {Id}: a resume handler failed", exam.Id); }
        }
        return exam;
    }

    /// <summary>
    /// Whether <paramref name="session"/> is among the running exam's participants.
    /// </summary>
    public bool IsParticipant(string? session)
    {
        // A null or empty session never matches, even if a card holds an empty session.
        if (string.IsNullOrEmpty(session))
            return false;
        lock (_gate)
            return _current != null && _current.Participants.Any(p => p.Session == session);
    }

    /// <summary>The running exam, null when none.</summary>
    public Exam? Current
    {
        get { lock (_gate) return _current; }
    }

    /// <summary>An unended exam loaded at startup, waiting for the examiner's resume/close; null otherwise.</summary>
    public Exam? OpenExam
    {
        get { lock (_gate) return _open; }
    }

    /// <summary>An exam is running.</summary>
    public bool Active => Current != null;

    /// <summary>The folder of an exam by id (whether it exists or not).</summary>
    public string ExamFolder(string id) => Path.Combine(Folder, id);

    /// <summary>An exam's data folder.</summary>
    public string DataFolder(string id) => Path.Combine(ExamFolder(id), "data");

    /// <summary>Exam elapsed in seconds, clamped at zero (a clock nudged backwards leaving the exam at zero).</summary>
    public double ElapsedSec(Exam exam) => Math.Max(0, (_clock() - exam.StartUtc).TotalSeconds);

    /// <summary>Whether the text is the confirmation word: end and delete need it spelled out (case and outer spaces ignored).</summary>
    public static bool IsConfirmed(string? text) => string.Equals(text?.Trim(), ConfirmWord, StringComparison.OrdinalIgnoreCase);

    /// <summary>An exam id is the date it started (local time) and a 3-digit sequence: yyyy-MM-dd-NNN.</summary>
    [GeneratedRegex(@"^(\d{4}-\d{2}-\d{2})-(\d{3})$")]
    private static partial Regex IdPattern();

    /// <summary>Whether the text is in an exam id's form (a pattern test: the exam's folder need not exist).</summary>
    public static bool IsValidId(string? id) => id != null && IdPattern().IsMatch(id);

    /// <summary>
    /// Starts a new exam: the next id for the local date, a join code and a controller code, the examiner as first participant
    /// and the manifest written. The exam starts paused; Started and Paused are raised.
    /// </summary>
    /// <exception cref="InvalidOperationException">An exam is already running or open.</exception>
    public Exam Start(string examinerSession)
    {
        Exam exam;
        lock (_gate)
        {
            if (_current != null)
                throw new InvalidOperationException("exam " + _current.Id + " is running");
            if (_open != null)
                throw new InvalidOperationException("exam " + _open.Id + " is open: resume or close it first");
            Directory.CreateDirectory(Folder);
            var utc = _clock();
            var code = NewCode();
            exam = new Exam
            {
                Id = NextId(utc), Code = code, ControllerCode = NewCode(code), StartUtc = utc, ExaminerSession = examinerSession,
            };
            exam.Participants.Add(new ExamParticipant(examinerSession, "EXAMINER", utc, null));
            // The exam starts paused, so time before the examiner's first resume is not counted.
            exam.Pauses.Add(new ExamPause(utc, null)); // open until the examiner resumes
            Directory.CreateDirectory(ExamFolder(exam.Id));
            // The manifest is written before the exam becomes current. If writing throws, no exam
            // is left running.
            Save(exam);
            _current = exam;
            _log.LogInformation("exam {Id} started (code {Code}) in {Folder}", exam.Id, exam.CodeText, ExamFolder(exam.Id));
        }
        RaiseStarted(exam);
        RaisePaused(exam);
        return exam;
    }

    /// <summary>Raises Started; a failing handler is logged.</summary>
    private void RaiseStarted(Exam exam)
    {
        try { Started?.Invoke(exam); }
        catch (Exception e) { _log.LogWarning(e, "exam {Id}: a start handler failed", exam.Id); }
    }

    /// <summary>
    /// Ends the running exam: the manifest takes the end time and reason, an open pause closes at the end, and Ended is raised.
    /// The folder keeps the recordings.
    /// </summary>
    /// <exception cref="ArgumentException">The text is not the confirm word.</exception>
    /// <exception cref="InvalidOperationException">No exam is running.</exception>
    public Exam End(string? confirmText)
    {
        // The word is checked before the lock, so wrong text throws even when no exam is running.
        if (!IsConfirmed(confirmText))
            throw new ArgumentException("type confirm to end the exam", nameof(confirmText));
        Exam exam;
        lock (_gate)
        {
            exam = _current ?? throw new InvalidOperationException("no exam is running");
            exam.EndUtc = _clock();
            exam.EndReason = ConfirmWord;
            // EndUtc is set first, so an open pause closes at exactly the end time.
            ClosePauseLocked(exam, exam.EndUtc.Value); // the last span runs to the end
            Save(exam);
            _current = null;
            _log.LogInformation("exam {Id} ended after {Min:F0} min ({Active:F0} min of exam time)",
                exam.Id, (exam.EndUtc.Value - exam.StartUtc).TotalMinutes, ExamClock.ActiveDurationMs(exam) / 60_000);
            // This runs after _current is cleared, because ApplyPendingFolder returns while an
            // exam is running or open.
            ApplyPendingFolder(); // a folder preference set during the exam applies now
        }
        // Raised outside the lock like Started.
        try { Ended?.Invoke(exam); }
        catch (Exception e) { _log.LogWarning(e, "exam {Id}: an end handler failed", exam.Id); }
        return exam;
    }

    /// <summary>
    /// Resumes the open exam after DORMETOR restarted: it becomes current again, paused, and Started and Paused are raised.
    /// </summary>
    /// <exception cref="InvalidOperationException">An exam is already running, or none is open.</exception>
    public Exam ResumeOpen()
    {
        Exam exam;
        lock (_gate)
        {
            if (_current != null)
                throw new InvalidOperationException("exam " + _current.Id + " is running");
            exam = _open ?? throw new InvalidOperationException("no open exam");
            _open = null;
            // Once the exam is current again, a pending folder stays deferred until it ends.
            _current = exam;
            // Resumed paused; a span already open is kept.
            if (!exam.Paused)
                exam.Pauses.Add(new ExamPause(_clock(), null));
            Save(exam);
            _log.LogInformation("exam {Id} resumed after a restart (paused: RESUME when ready)", exam.Id);
        }
        RaiseStarted(exam);
        RaisePaused(exam);
        return exam;
    }

    /// <summary>
    /// Closes the open exam instead of resuming: it stays in the list with its data, ended now.
    /// </summary>
    /// <exception cref="InvalidOperationException">No exam is open.</exception>
    public Exam CloseOpen()
    {
        lock (_gate)
        {
            var exam = _open ?? throw new InvalidOperationException("no open exam");
            exam.EndUtc = _clock();
            exam.EndReason = "closed after restart";
            ClosePauseLocked(exam, exam.EndUtc.Value); // a span running at the restart closes now
            Save(exam);
            _open = null;
            _log.LogInformation("exam {Id} closed after a restart", exam.Id);
            ApplyPendingFolder(); // a folder preference deferred at the restart applies now
            return exam;
        }
    }

    /// <summary>A participant's stable key: "t-" and the first 12 hex digits of the SHA-256 of its client key, keeping client keys out of the exam's JSON.</summary>
    public static string ParticipantKey(string session)=>
        "t-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(session)))[..12].ToLowerInvariant();

    /// <summary>The <see cref="ParticipantKey"/> of a session, null for none.</summary>
    public static string? ParticipantKeyOf(string? session)=>session is null ? null : ParticipantKey(session);

    /// <summary>
    /// Records a join or renaming in the running exam's participant list. A card is found by its flight id, else by its session;
    /// a found card with the same label and flight id is returned unchanged, otherwise it is relabelled (and takes the new flight id).
    /// An unknown participant is added.
    /// </summary>
    /// <exception cref="InvalidOperationException">No exam is running.</exception>
    public ExamParticipant AddParticipant(string session, string label, string? flightId = null)
    {
        lock (_gate)
        {
            var exam = _current ?? throw new InvalidOperationException("no exam is running");
            // The flight id is looked up first, so a participant rejoining under a new session
            // finds its old card. The card keeps its first session, because only the label and
            // flight id are replaced.
            var index = flightId is { } id ? exam.Participants.FindIndex(p => p.FlightId == id) : -1;
            if (index < 0)
                index = exam.Participants.FindIndex(p => p.Session == session);
            if (index >= 0)
            {
                var card = exam.Participants[index];
                // A null flight id matches any stored one, so a rename without a flight id keeps
                // the card's existing flight id.
                if (card.Label == label && (card.FlightId == flightId || flightId == null))
                    return card;
                exam.Participants[index] = card with { Label = label, FlightId = flightId ?? card.FlightId };
            }
            else
            {
                exam.Participants.Add(new ExamParticipant(session, label, _clock(), flightId));
                index = exam.Participants.Count - 1;
            }
            // The manifest is written only when a card was added or changed.
            Save(exam);
            return exam.Participants[index];
        }
    }

    /// <summary>The participant's session, null outside the current exam. The flight id wins, so a key that named several cards still finds this one.</summary>
    public string? ParticipantOf(string? session, string? flightId)
    {
        lock (_gate)
        {
            if (_current == null || session == null)
                return null;
            if (flightId != null && _current.Participants.FirstOrDefault(p => p.FlightId == flightId) is { } named)
                return named.Session;
            // This returns the caller's own session when it is on a card, else null.
            return _current.Participants.FirstOrDefault(p => p.Session == session)?.Session;
        }
    }

    /// <summary>A copy of <paramref name="exam"/>'s participants, first join first.</summary>
    public IReadOnlyList<ExamParticipant> ParticipantsOf(Exam exam)
    {
        lock (_gate)
            return exam.Participants.ToList();
    }

    /// <summary>A copy of <paramref name="exam"/>'s segments.</summary>
    public IReadOnlyList<ExamSegment> SegmentsOf(Exam exam)
    {
        lock (_gate)
            return exam.Segments.ToList();
    }

    /// <summary>Persists the running exam's manifest (segments and times change after Start() writes it).</summary>
    public void SaveCurrent()
    {
        lock (_gate)
        {
            if (_current != null)
                Save(_current);
        }
    }

    /// <summary>Applies a change to the running exam's manifest and writes it; false when no exam is running.</summary>
    public bool UpdateCurrent(Action<Exam> change)
    {
        lock (_gate)
        {
            if (_current == null)
                return false;
            // The change runs under the lock. If it throws, the manifest is not written, but
            // anything it already changed stays in memory.
            change(_current);
            Save(_current);
            return true;
        }
    }

    /// <summary>Applies a change to the named exam's manifest (running, open or ended) and writes it; false when the id is unknown.</summary>
    public bool Update(string id, Action<Exam> change)
    {
        lock (_gate)
        {
            // Get takes the same lock again, which is allowed on the same thread. For an ended
            // exam, the change applies to a freshly read copy, and that copy is written back.
            var exam = Get(id);
            if (exam == null)
                return false;
            change(exam);
            Save(exam);
            return true;
        }
    }

    /// <summary>Applies a change to the render block of the named exam and writes it.</summary>
    public bool UpdateRender(string id, Action<ExamRender> change) => Update(id, e => change(e.Render));

    /// <summary>All exams in the folder, newest id first, with their render state.</summary>
    public IReadOnlyList<ExamSummary> List()
    {
        lock (_gate)
            return ReadAll()
                .OrderByDescending(e => e.Id, StringComparer.Ordinal)
                .Select(e => new ExamSummary(e.Id, e.Code, e.StartUtc, e.EndUtc, e.Participants.ToList(), e.Render.State))
                .ToList();
    }

    /// <summary>An exam's manifest, null when the id is unknown or malformed.</summary>
    public Exam? Get(string id)
    {
        if (!IsValidId(id))
            return null;
        lock (_gate)
        {
            if (_current?.Id == id)
                return _current;
            if (_open?.Id == id)
                return _open;
            // Each call reads a new instance of an ended exam from disk, so changes to it are lost
            // unless they are written back.
            return Read(Path.Combine(ExamFolder(id), ManifestName));
        }
    }

    /// <summary>Deletes an exam and its recordings; only on the examiner's say-so (the word confirm). Unknown ids return false.</summary>
    /// <exception cref="ArgumentException">The text is not the confirm word.</exception>
    /// <exception cref="InvalidOperationException">Deleting the running exam.</exception>
    public bool Delete(string id, string? confirmText)
    {
        // The confirm word is checked first, so wrong text throws even for a malformed or unknown
        // id.
        if (!IsConfirmed(confirmText))
            throw new ArgumentException("type confirm to delete the exam", nameof(confirmText));
        if (!IsValidId(id))
            return false;
        lock (_gate)
        {
            // Only the running exam is protected; an open exam can be deleted.
            if (_current?.Id == id)
                throw new InvalidOperationException("the running exam cannot be deleted: end it first");
            var folder = ExamFolder(id);
            if (!Directory.Exists(folder))
                return false;
            // The recursive delete removes the manifest and every recording in the data folder.
            Directory.Delete(folder, true);
            // The open exam is cleared only after its folder is gone, so a failed delete leaves it
            // open.
            if (_open?.Id == id)
                _open = null; // an open exam waiting for the examiner is deleted like any other
            ApplyPendingFolder(); // a folder preference deferred while it was open applies now
            _log.LogInformation("exam {Id} deleted", id);
            return true;
        }
    }

    /// <summary>
    /// At startup, loads the newest unended exam as <see cref="OpenExam"/> (DORMETOR died mid-exam) and closes any older
    /// unended ones without raising events: none is running yet.
    /// </summary>
    private void ScanForOpenExam()
    {
        lock (_gate)
        {
            // The newest id wins, and ids sort as text in date order.
            var unended = ReadAll().Where(e => e.EndUtc == null).OrderByDescending(e => e.Id, StringComparer.Ordinal).ToList();
            if (unended.Count == 0)
                return;
            _open = unended[0];
            _log.LogInformation("exam {Id} was open when DORMETOR restarted: waiting for resume or close", _open.Id);
            foreach (var stale in unended.Skip(1)) // at most one should ever be open
            {
                // Every stale exam is closed at the same clock reading.
                stale.EndUtc = _clock();
                stale.EndReason = "closed after restart";
                ClosePauseLocked(stale, stale.EndUtc.Value);
                Save(stale);
            }
        }
    }

    private IEnumerable<Exam> ReadAll()
    {
        if (!Directory.Exists(Folder))
            yield break;
        foreach (var dir in Directory.EnumerateDirectories(Folder))
        {
            var id = Path.GetFileName(dir);
            if (!IsValidId(id))
                continue;
            // The running exam is taken from memory, so the list shows changes that have not been
            // saved yet.
            var exam = _current?.Id == id ? _current : Read(Path.Combine(dir, ManifestName));
            if (exam != null)
                yield return exam;
        }
    }

    private Exam? Read(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            // A manifest with no id or an empty id is skipped, like one that fails to parse.
            return JsonSerializer.Deserialize<Exam>(File.ReadAllText(path), Json) is { Id.Length: > 0 } exam ? exam : null;
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "exam manifest not read: {Path}", path);
            return null;
        }
    }

    /// <summary>yyyy-MM-dd (local) plus the sequence after the largest 3-digit folder of that date.</summary>
    private string NextId(DateTime utcNow)
    {
        // Ids use the local date, although the clock gives UTC.
        var day = utcNow.ToLocalTime().ToString("yyyy-MM-dd");
        var highest = 0;
        if (Directory.Exists(Folder))
        {
            foreach (var dir in Directory.EnumerateDirectories(Folder))
            {
                var match = IdPattern().Match(Path.GetFileName(dir));
                // Only folders from the same local date count, and gaps are not reused: with 001
                // and 003 present, the next id is 004.
                if (match.Success && match.Groups[1].Value == day)
                    highest = Math.Max(highest, int.Parse(match.Groups[2].Value));
            }
        }
        // D3 pads the sequence to three digits, so 7 becomes "007".
        return $"{day}-{highest + 1:D3}";
    }

    /// <summary>Six random digits, distinct from the flights' codes and from the given ones.</summary>
    private string NewCode(params string[] except)
    {
        // The flight codes are read once per call, and the join code is passed in, so the
        // controller code always differs from it.
        var taken = _flightCodes().Concat(except).ToHashSet(StringComparer.Ordinal);
        string code;
        do
            code = (_codeRandom?.Next(100_000, 1_000_000) ?? RandomNumberGenerator.GetInt32(100_000, 1_000_000)).ToString();
        while (taken.Contains(code));
        return code;
    }

    /// <summary>
    /// Nulls are written, so a running exam's manifest holds an explicit null end time, which
    /// ScanForOpenExam tests. Comments and trailing commas are tolerated when reading a manifest
    /// edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
