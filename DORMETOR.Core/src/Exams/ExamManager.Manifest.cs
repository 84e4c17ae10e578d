using System.Text.Json;

namespace DORMETOR.Core.Exams;

public sealed partial class ExamManager
{
    /// <summary>
    /// Writes an exam's manifest (under <see cref="_gate"/>). The text goes to a temporary file that is then moved over
    /// <see cref="ManifestName"/>, so a crash mid-write leaves the previous manifest, never a truncated one.
    /// </summary>
    private void Save(Exam exam)
    {
        var folder = ExamFolder(exam.Id);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, ManifestName);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(exam, Json));
        File.Move(tmp, path, overwrite: true);
    }
}
