using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DORMETOR.App.Hosting;

/// <summary>The course-of-action worksheets a deliverable came with, and the team's answers to
/// them. Plain files, because a decision made in a review room is an artifact like a replay:
/// version it, hand it off, read it later.</summary>
public sealed class ReviewStore
{
    public const int MaxText = 16_000, MaxReviewer = 60;
    public const string Accept = "accept", Other = "other";
    /// <summary>
    /// Ids start with a lowercase letter or digit and then use only lowercase letters, digits and
    /// hyphens, at most 64 characters in all. A valid id has no dot or slash, so used as a file
    /// name it stays inside its folder.
    /// </summary>
    private static readonly Regex IdRx = new(@"^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.Compiled);
    private readonly string[] _batchFolders;
    private readonly string _answersFolder;
    private readonly object _gate = new();

    /// <param name="answersFolder">Where the per-batch answers are kept.</param>
    /// <param name="batchFolders">Folders scanned for *.json worksheet batches.</param>
    public ReviewStore(string answersFolder, params string[] batchFolders)
    {
        _answersFolder = answersFolder;
        _batchFolders = batchFolders.Where(f => !string.IsNullOrWhiteSpace(f)).ToArray();
    }

    public static bool ValidId(string? id) => id is not null && IdRx.IsMatch(id);

    /// <summary>Every loadable batch, newest first. A batch in a later folder replaces one of
    /// the same id from an earlier folder.</summary>
    public IReadOnlyList<ReviewBatch> Batches()
    {
        // A later assignment overwrites an earlier one, so for a repeated id the last folder
        // listed wins.
        var all = new Dictionary<string, ReviewBatch>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in _batchFolders)
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var f in Directory.EnumerateFiles(dir, "*.json"))
            {
                try
                {
                    // Every file is reread on every call, Batch and Answer included, so a batch
                    // dropped into a folder appears on the next request.
                    var b = JsonSerializer.Deserialize<ReviewBatch>(File.ReadAllText(f), Json);
                    // A file that fails to parse, has an id outside the pattern or has no
                    // questions is skipped without an error.
                    if (b is not null && ValidId(b.Id) && b.Questions is { Count: > 0 })
                        all[b.Id] = b;
                }
                catch { /* skip a bad batch, keep the rest */ }
            }
        }
        // Dates compare as ordinal text, so newest first holds for a sortable form such as
        // yyyy-MM-dd. Equal dates fall back to id ascending.
        return all.Values.OrderByDescending(b => b.Date, StringComparer.Ordinal)
            .ThenBy(b => b.Id, StringComparer.Ordinal).ToList();
    }

    public ReviewBatch? Batch(string id) =>
        Batches().FirstOrDefault(b => b.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The lowercased id names the file, so a lookup by "ab" and by "AB" reads the same answers.
    /// </summary>
    private string AnswersFile(string id) =>
        Path.Combine(_answersFolder, id.ToLowerInvariant() + ".json");

    public ReviewAnswers AnswersOf(string id)
    {
        lock (_gate)
        {
            var f = AnswersFile(id);
            try
            {
                // A missing file, or one that parses to null, yields an empty answer set for the
                // id.
                if (File.Exists(f))
                    return JsonSerializer.Deserialize<ReviewAnswers>(File.ReadAllText(f), Json) ?? new() { Batch = id };
            }
            catch { /* READ fallback: a corrupt answers file must not brick the worksheet */ }
            return new() { Batch = id };
        }
    }

    /// <summary>Record one answer. Decisions are accept / other; in `other` the reviewer
    /// describes the alternative instead. Resubmitting a question simply replaces it.</summary>
    public ReviewAnswers? Answer(string batchId, string questionId, string decision,
        string? text, string? reviewer, DateTime now, out string? error)
    {
        error = null;
        var b = Batch(batchId);
        if (b is null) { error = "unknown batch"; return null; }
        if (!b.Questions.Any(q => q.Id.Equals(questionId, StringComparison.OrdinalIgnoreCase)))
        { error = "unknown question"; return null; }
        // " Accept " becomes "accept". A null decision stays null and fails the check below.
        var decision_n = decision?.Trim().ToLowerInvariant();
        var text_n = Clean(text, MaxText);
        if (decision_n is not (Accept or Other)) { error = "decision must be accept or other"; return null; }
        // Text is optional on accept. On other it must still hold something after Clean, so
        // whitespace or control characters alone count as missing.
        if (decision_n == Other && string.IsNullOrWhiteSpace(text_n))
        { error = "describe the other course of action"; return null; }
        lock (_gate)
        {
            // Read and write under one lock, so two concurrent answers in this process do not drop
            // each other's write. The lock is re-entrant, so AnswersOf taking it again does not
            // deadlock.
            var cur = AnswersOf(b.Id);
            cur.Batch = b.Id;
            // Stored under the question id exactly as the caller sent it.
            cur.Answers[questionId] = new(decision_n, text_n, Clean(reviewer, MaxReviewer), now);
            Save(cur);
            return cur;
        }
    }

    /// <summary>Mark the whole worksheet reviewed (appendix C's completion ceremony).</summary>
    public ReviewAnswers? Submit(string batchId, string? reviewer, DateTime now)
    {
        var b = Batch(batchId);
        if (b is null) return null;
        lock (_gate)
        {
            var cur = AnswersOf(b.Id);
            cur.Batch = b.Id;
            // A second submit overwrites the time and reviewer of the first and leaves the answers
            // as they are.
            cur.SubmittedUtc = now;
            cur.SubmittedBy = Clean(reviewer, MaxReviewer);
            Save(cur);
            return cur;
        }
    }

    /// <summary>The room-wide scratchpad file, beside (never inside) the answer folder.</summary>
    private string RemarksFile => Path.Combine(
        Path.GetDirectoryName(_answersFolder) ?? _answersFolder, "remarks.json");

    /// <summary>The team's thinking-aloud notes, newest first.</summary>
    public IReadOnlyList<ReviewRemark> Remarks()
    {
        lock (_gate)
        {
            try
            {
                if (File.Exists(RemarksFile))
                    return (JsonSerializer.Deserialize<List<ReviewRemark>>(File.ReadAllText(RemarksFile), Json)
                        ?? []).OrderByDescending(r => r.Utc).ToList();
            }
            catch { /* READ fallback: a corrupt scratchpad must not brick the worksheet */ }
            return [];
        }
    }

    public ReviewRemark? AddRemark(string? text, string? reviewer, DateTime now, out string? error)
    {
        error = null;
        var t = Clean(text, MaxText);
        if (t is null) { error = "write the remark first"; return null; }
        lock (_gate)
        {
            var all = Remarks().ToList();
            // Numbering follows the count read back: the third remark becomes R3.
            var r = new ReviewRemark("R" + (all.Count + 1), t, Clean(reviewer, MaxReviewer), now);
            all.Add(r);
            Directory.CreateDirectory(Path.GetDirectoryName(RemarksFile)!);
            var tmp = RemarksFile + ".tmp";
            // Stored oldest first. Remarks sorts newest first on every read.
            File.WriteAllText(tmp, JsonSerializer.Serialize(all.OrderBy(x => x.Utc).ToList(), Json));
            // Writing a temporary file and then moving it over the target means a reader sees
            // either the old file or the new one, never a partial one.
            File.Move(tmp, RemarksFile, overwrite: true);
            return r;
        }
    }

    private void Save(ReviewAnswers a)
    {
        Directory.CreateDirectory(_answersFolder);
        var file = AnswersFile(a.Batch);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(a, Json));
        File.Move(tmp, file, overwrite: true);
    }

    public static string? Clean(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Newlines stay, and every other control character goes, tabs and carriage returns
        // included. "a\r\nb" becomes "a\nb". The result is trimmed, then cut to max characters. It
        // is null when nothing remains.
        var t = new string(s.Where(c => c == '\n' || !char.IsControl(c)).ToArray()).Trim();
        return t.Length == 0 ? null : t.Length <= max ? t : t[..max];
    }

    /// <summary>The appendix-C record as plain text.</summary>
    public string Export(ReviewBatch b)
    {
        var a = AnswersOf(b.Id);
        var sb = new StringBuilder();
        sb.AppendLine($"# Review {b.Id}: {b.Title}").AppendLine();
        sb.AppendLine(a.SubmittedUtc is { } d ? $"Marked reviewed {d:yyyy-MM-dd HH:mm}Z by {a.SubmittedBy ?? "?"}." : "Not marked reviewed yet.").AppendLine();
        foreach (var q in b.Questions)
        {
            sb.AppendLine($"## {q.Id} · {q.Title}");
            sb.AppendLine($"- Proposal: {q.Proposal}");
            // Questions print in batch order. Newlines in answer text become spaces, so each
            // answer stays on one list line.
            if (a.Answers.TryGetValue(q.Id, out var ans))
                sb.AppendLine(ans.Decision == Accept
                    ? $"- **Accepted** ({ans.Reviewer ?? "?"}, {ans.Utc:yyyy-MM-dd HH:mm}Z)" + (ans.Text is null ? "" : $": {ans.Text.Replace("\n", " ")}")
                    : $"- **Other** ({ans.Reviewer ?? "?"}, {ans.Utc:yyyy-MM-dd HH:mm}Z): {ans.Text?.Replace("\n", " ")}");
            else sb.AppendLine("- not answered");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Hand-edited batch files may carry comments and trailing commas, and property names match in
    /// any case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };
}
