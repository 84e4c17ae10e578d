namespace DORMETOR.Core.Exams;

/// <summary>Examen : codes, participants, segments de capture, pauses et rendu.</summary>
public sealed record Exam
{
    public string Id { get; init; } = "";

    /// Code apprenant : 6 chiffres, affiché au format « 123-456 ».
    public string Code { get; init; } = "";

    public string ControllerCode { get; init; } = "";
    public DateTime StartUtc { get; init; }
    public string ExaminerSession { get; init; } = "";
    public List<ExamParticipant> Participants { get; init; } = new();
    public List<ExamSegment> Segments { get; init; } = new();
    public DateTime? EndUtc { get; set; }
    public string? EndReason { get; set; }
    /// <summary>Plages de pause ; la dernière sans fin signifie que l'examen est en pause.</summary>
    public List<ExamPause> Pauses { get; init; } = new();
    public ExamRender Render { get; set; } = new();

    /// <summary>
    /// Paused is kept out of JSON and derived from Pauses alone, so after reload the exam reads as
    /// paused only if its last pause has no EndUtc.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Paused => Pauses.Count > 0 && Pauses[^1].EndUtc == null;
    /// <summary>
    /// Not stored; recomputed from Code on every read.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string CodeText => FormatCode(Code);
    [System.Text.Json.Serialization.JsonIgnore]
    public string ControllerCodeText => FormatCode(ControllerCode);

    /// <summary>
    /// Only a code of exactly six characters is split, e.g. "123456" becomes "123-456"; any other
    /// length, including empty, is returned unchanged.
    /// </summary>
    public static string FormatCode(string code)
        => code.Length == 6 ? $"{code[..3]}-{code[3..]}" : code;
}

public sealed record ExamParticipant(
    string Session, string Label, DateTime JoinedUtc, string? FlightId = null);

/// Un segment de capture audio d'un participant.
public sealed record ExamSegment(
    string Participant, int Segment, DateTime StartUtc,
    string Extension, long Bytes, int Chunks,
    DateTime? AudioStartUtc = null)
{
    /// <summary>Début audio effectif : AudioStartUtc s'il est connu, sinon déduit de StartUtc.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime EffectiveAudioStartUtc => AudioStartUtc ?? AudioTiming.SegmentStartUtc(StartUtc);
}

/// <summary>État du rendu téléchargeable de l'examen.</summary>
public sealed record ExamRender
{
    /// <summary>
    /// A render never updated reports "none".
    /// </summary>
    public string State { get; set; } = "none";
    public string? Step { get; set; }
    public string? Participant { get; set; }
    public int Percent { get; set; }
    public string? Error { get; set; }
    public DateTime? StartedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    public List<string> Log { get; set; } = new();
    public List<RenderOutput> Outputs { get; set; } = new();
}
