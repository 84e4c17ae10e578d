/*
 * Shapes the review data for JSON using System.Text.Json, with each property mapped to a fixed
 * lower-case field name. A batch holds its questions, and each question can carry an optional
 * thread of remarks. Answers and general remarks are stored in separate records that carry the
 * reviewer's name and a UTC time. ReviewAnswers gathers one sitting's answers in a dictionary that
 * is keyed by string.
 */
using System.Text.Json.Serialization;

namespace DORMETOR.App.Hosting;

/// <summary>One remark in a question's back‑and‑forth thread.</summary>
public sealed record ReviewLine(
    [property: JsonPropertyName("utc")]  string Utc,
    [property: JsonPropertyName("who")]  string Who,
    [property: JsonPropertyName("unit")] string Unit,
    [property: JsonPropertyName("text")] string Text
);

/// <summary>A question put to a reviewer.</summary>
public sealed record ReviewQuestion(
    [property: JsonPropertyName("id")]        string Id,
    [property: JsonPropertyName("title")]     string Title,
    [property: JsonPropertyName("proposal")]  string Proposal,
    [property: JsonPropertyName("tag")]       string? Tag       = null,
    [property: JsonPropertyName("flight")]    string? Flight    = null,
    [property: JsonPropertyName("situation")] string? Situation = null,
    [property: JsonPropertyName("rulebook")]  string? Rulebook  = null,
    [property: JsonPropertyName("ask")]       string? Ask       = null,
    [property: JsonPropertyName("status")]    string? Status    = null,
    [property: JsonPropertyName("lines")]     IReadOnlyList<ReviewLine>? Lines = null);

/// <summary>A review sitting addressed to the reviewer.</summary>
public sealed record ReviewBatch(
    [property: JsonPropertyName("id")]        string Id,
    [property: JsonPropertyName("title")]     string Title,
    [property: JsonPropertyName("date")]      string Date,
    [property: JsonPropertyName("questions")] IReadOnlyList<ReviewQuestion> Questions,
    [property: JsonPropertyName("intro")]     string? Intro  = null,
    [property: JsonPropertyName("source")]    string? Source = null);

/// <summary>One answer on one question.</summary>
public sealed record ReviewAnswer(
    [property: JsonPropertyName("decision")] string Decision,
    [property: JsonPropertyName("text")]     string Text,
    [property: JsonPropertyName("reviewer")] string Reviewer,
    [property: JsonPropertyName("utc")]      DateTime Utc);

/// <summary>General remark not tied to a single question.</summary>
public sealed record ReviewRemark(
    [property: JsonPropertyName("id")]       string Id,
    [property: JsonPropertyName("text")]     string Text,
    [property: JsonPropertyName("reviewer")] string Reviewer,
    [property: JsonPropertyName("utc")]      DateTime Utc);

/// <summary>Everything the reviewer has answered for one sitting.</summary>
public sealed class ReviewAnswers
{
    /// <summary>
    /// Starts as an empty string rather than null, so a new object built in code has a batch value
    /// before one is assigned.
    /// </summary>
    [JsonPropertyName("batch")]
    public string Batch { get; set; } = "";

    /// <summary>
    /// For a dictionary created by this initializer, keys match ordinally and ignore case, so "Q1"
    /// and "q1" refer to the same entry.
    /// </summary>
    [JsonPropertyName("answers")]
    public Dictionary<string, ReviewAnswer> Answers { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Nullable, so an instance can exist and be serialized without a submission time; this class
    /// never sets it.
    /// </summary>
    [JsonPropertyName("submittedUtc")]
    public DateTime? SubmittedUtc { get; set; }

    /// <summary>
    /// Nullable like SubmittedUtc, and likewise left unset by this class.
    /// </summary>
    [JsonPropertyName("submittedBy")]
    public string? SubmittedBy { get; set; }
}
