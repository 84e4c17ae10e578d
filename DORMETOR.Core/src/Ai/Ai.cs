/*
 * Reads a language model's answer about one radio call into typed records, and pins the JSON
 * Schema that answer is asked to follow. Parse takes the raw text, strips an optional ``` fence,
 * and deserializes it into LlmDecision, with its action in LlmAction. It then rejects answers
 * without an action kind or spoken text, and returns a copy whose intent, kind and spoken text are
 * normalized. BrainResult pairs a backend response with the decision parsed from it and its cost.
 * Its Outcome turns an Ok response into Invalid when no decision came out of it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai;

/// <summary>One decision of the model on a radio call: the intent it read, its grade of
/// the call, the station's action and the transmission to speak.</summary>
public sealed record LlmDecision(
    [property: JsonPropertyName("intent")] string Intent,
    [property: JsonPropertyName("grade")] LlmGrade Grade,
    [property: JsonPropertyName("action")] LlmAction Action,
    [property: JsonPropertyName("spoken")] string Spoken,
    [property: JsonPropertyName("feedback")] string? Feedback,
    [property: JsonPropertyName("confidence")] double Confidence)
{
    /// <summary>
    /// Holds the same nine values, in the same order, as the intent enum inside SchemaJson, so a
    /// change to one must be made in the other. Parse does not check an intent against this list,
    /// so an unlisted intent passes through lowercased.
    /// </summary>
    public static readonly string[] Intents =
    {
        "initial_call", "position_report", "readback", "request", "report_leaving",
        "ready_departure", "emergency", "unintelligible", "other",
    };

    /// <summary>The pinned JSON Schema of a decision, one member per line. `action` is an
    /// object with every key required and nullable (null for a field this action does not
    /// use). This string is the wire protocol.</summary>
    public const string SchemaJson =
        "{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"intent\",\"spoken\"," +
        "\"grade\",\"action\",\"feedback\",\"confidence\"],\"properties\":{\r\n" +
        "\"intent\":{\"type\":\"string\",\"enum\":[" +
        "\"initial_call\",\"position_report\",\"readback\",\"request\",\"report_leaving\"," +
        "\"ready_departure\",\"emergency\",\"unintelligible\",\"other\"]},\r\n" +
        "\"spoken\":{\"type\":\"string\",\"description\":\"the transmission, starting with the " +
        "callsign exactly as written in the situation (HB-KLM, never HBKLM or spelled out), " +
        "numbers as numerals; every number in it is also in its action field and every field " +
        "value is in it; none of the banned words (go ahead, affirmative, roger wilco ...)\"},\r\n" +
        "\"grade\":{\"type\":\"object\",\"additionalProperties\":false,\"required\":" +
        "[\"pass\",\"missing\",\"wrongDigits\"],\"properties\":{\"pass\":{\"type\":\"boolean\"}," +
        "\"missing\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"wrongDigits\":" +
        "{\"type\":\"array\",\"items\":{\"type\":\"string\"}}}},\r\n" +
        "\"action\":{\"type\":\"object\",\"additionalProperties\":false,\"required\":[" +
        "\"kind\",\"via\",\"altFt\",\"altLimit\",\"qnh\",\"squawk\",\"report\",\"expectMin\"," +
        "\"contact\",\"runway\",\"taxi\",\"parking\"],\"properties\":{\r\n" +
        "\"kind\":{\"type\":\"string\",\"description\":\"exactly one of the legal kinds now " +
        "of the situation; a granted request is CLEARED from a control unit, INFORMATION from " +
        "an information unit\",\"enum\":[\"CLEARED\",\"HOLD\",\"REFUSED\",\"ACK\",\"SAY_AGAIN\"," +
        "\"READBACK_CORRECTION\",\"INFORMATION\",\"INSTRUCTION\",\"CONTACT\",\"TAXI\"," +
        "\"EMERGENCY\",\"STANDBY\"]},\r\n" +
        "\"via\":{\"description\":\"a point, route or chart town name of the situation, said " +
        "in spoken; null otherwise\",\"anyOf\":[{\"type\":\"string\"},{\"type\":\"null\"}]},\r\n" +
        "\"altFt\":{\"description\":\"the level assigned or confirmed in spoken, feet AMSL " +
        "(4500 = \\\"4500 feet\\\", 14500 = \\\"flight level 145\\\"); null unless spoken says " +
        "exactly this level; never the present altitude of the aircraft unsaid\",\"anyOf\":" +
        "[{\"type\":\"integer\"},{\"type\":\"null\"}]},\r\n" +
        "\"altLimit\":{\"anyOf\":[{\"type\":\"string\",\"enum\":[\"at\",\"not_above\"," +
        "\"not_below\",\"maintain\"]},{\"type\":\"null\"}]},\r\n" +
        "\"qnh\":{\"description\":\"the QNH said in spoken (\\\"QNH 1017\\\" = 1017), one of " +
        "the situation; null when spoken has no QNH\",\"anyOf\":[{\"type\":\"integer\"}," +
        "{\"type\":\"null\"}]},\r\n" +
        "\"squawk\":{\"description\":\"a code assigned now and said in spoken: a free discrete " +
        "code of the situation or 7000; never 7500 / 7600 / 7700 (7700 only with kind " +
        "EMERGENCY asking for it); null otherwise, also when the pilot reports a code\"," +
        "\"anyOf\":[{\"type\":\"integer\"},{\"type\":\"null\"}]},\r\n" +
        "\"report\":{\"type\":\"array\",\"description\":\"names of the points or chart towns " +
        "the pilot is to report, each said in spoken; never a circuit position or free text " +
        "(final, downwind, base, intentions, endurance: spoken only, report []); empty when " +
        "none\",\"items\":{\"type\":\"string\"}},\r\n" +
        "\"expectMin\":{\"anyOf\":[{\"type\":\"integer\"},{\"type\":\"null\"}]},\r\n" +
        "\"contact\":{\"anyOf\":[{\"type\":\"object\",\"additionalProperties\":false," +
        "\"required\":[\"unit\",\"freq\"],\"properties\":{\"unit\":{\"type\":\"string\"}," +
        "\"freq\":{\"type\":\"string\"}}},{\"type\":\"null\"}]},\r\n" +
        "\"runway\":{\"description\":\"the runway designator said in spoken (\\\"runway 25\\\" " +
        "= \\\"25\\\"); null when spoken names no runway\",\"anyOf\":[{\"type\":\"string\"}," +
        "{\"type\":\"null\"}]},\r\n" +
        "\"taxi\":{\"anyOf\":[{\"type\":\"object\",\"additionalProperties\":false," +
        "\"required\":[\"via\",\"holdingPoint\",\"holdShort\"],\"properties\":" +
        "{\"via\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"holdingPoint\":" +
        "{\"anyOf\":[{\"type\":\"string\"},{\"type\":\"null\"}]},\"holdShort\":" +
        "{\"anyOf\":[{\"type\":\"string\"},{\"type\":\"null\"}]}}},{\"type\":\"null\"}]},\r\n" +
        "\"parking\":{\"anyOf\":[{\"type\":\"string\"},{\"type\":\"null\"}]}}},\r\n" +
        "\"feedback\":{\"anyOf\":[{\"type\":\"string\"},{\"type\":\"null\"}]},\r\n" +
        "\"confidence\":{\"type\":\"number\"}}}";

    /// <summary>
    /// Case-insensitive names let "Spoken" or "SPOKEN" bind as well as "spoken".
    /// AllowReadingFromString lets a quoted number such as "1017" fill Qnh or a numeric AltFt
    /// instead of failing the whole parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>Parses a brain answer. Tolerates a ```json fence but
    /// fails closed otherwise; unknown values parse, the validator reports them.
    /// Intent and action kind are normalized to canonical casing.</summary>
    public static LlmDecision? Parse(string? json, out string? error)
    {
        // Cleared first so every successful return leaves error null.
        error = null;
        // A null, empty or whitespace-only answer fails here, before any JSON work.
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "empty answer";
            return null;
        }

        // Trimming first lets a fence that follows leading blank lines or spaces still be seen by
        // the StartsWith check.
        var text = json.Trim();
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            // The first newline ends the opening fence line, so a language tag such as json after
            // the backticks is skipped with it.
            var nl = text.IndexOf('\n');
            var end = text.LastIndexOf("```", StringComparison.Ordinal);
            // For "```json\n{...}\n```", only the text between the first newline and the last
            // fence is kept, then trimmed. With no newline, or no closing fence after it, the text
            // stays as it is and the deserializer fails on the backticks, giving an invalid JSON
            // error.
            if (nl > 0 && end > nl) text = text[(nl + 1)..end].Trim();
        }

        try
        {
            // A JSON property that is absent leaves the matching constructor parameter null or
            // default. This is why the checks below run even though the type declares Spoken as
            // non-null.
            var d = JsonSerializer.Deserialize<LlmDecision>(text, Json);
            // A bare JSON literal null deserializes to a null record rather than throwing.
            if (d is null) { error = "null decision"; return null; }
            // A missing action object, or a kind that is empty or blank, fails closed because the
            // action kind is what the decision is acted on by.
            if (d.Action is null || string.IsNullOrWhiteSpace(d.Action.Kind))
            { error = "no action kind"; return null; }
            // An empty string still passes this check; only an absent or null spoken field is
            // rejected.
            if (d.Spoken is null) { error = "no spoken text"; return null; }
            // Returns a normalized copy. For example, intent " Readback " becomes "readback", a
            // blank intent becomes "other", kind "cleared " becomes "CLEARED", and spoken loses
            // its outer whitespace. Grade and the other action fields are passed through
            // unchanged.
            return d with
            {
                Intent = string.IsNullOrWhiteSpace(d.Intent) ? "other" : d.Intent.Trim().ToLowerInvariant(),
                Action = d.Action with { Kind = d.Action.Kind.Trim().ToUpperInvariant() },
                Spoken = d.Spoken.Trim(),
            };
        }
        catch (JsonException ex)
        {
            // Malformed JSON and type mismatches, such as a string where the action object
            // belongs, both end here with the serializer's message appended.
            error = "invalid JSON: " + ex.Message;
            return null;
        }
    }

}

/// <summary>The action a decision maps to: the command vocabulary the validator keys
/// off.</summary>
public sealed record LlmAction(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("via")] string? Via = null,
    [property: JsonPropertyName("altFt")] double? AltFt = null,
    [property: JsonPropertyName("altLimit")] string? AltLimit = null,
    [property: JsonPropertyName("qnh")] int? Qnh = null,
    [property: JsonPropertyName("squawk")] int? Squawk = null,
    [property: JsonPropertyName("report")] List<string>? Report = null,
    [property: JsonPropertyName("expectMin")] int? ExpectMin = null,
    [property: JsonPropertyName("contact")] LlmContact? Contact = null,
    [property: JsonPropertyName("runway")] string? Runway = null,
    [property: JsonPropertyName("taxi")] LlmTaxi? Taxi = null,
    [property: JsonPropertyName("parking")] string? Parking = null);

/// <summary>
/// Holds one model call: the model name, the backend response, the parsed decision (null when
/// parsing failed), the cost in US dollars, and an error text. For example, a response whose
/// outcome is Ok but whose decision is null reports Invalid. Any other response outcome is reported
/// as it stands, whether or not a decision was parsed.
/// </summary>
public sealed record BrainResult(
    string Model,
    BrainResponse Response,
    LlmDecision? Decision,
    double CostUsd,
    string? Error)
{
    /// <summary>The backend's outcome, except that an Ok answer which did not parse to a
    /// decision counts as Invalid.</summary>
    public BrainOutcome Outcome =>
        Decision is null && Response.Outcome == BrainOutcome.Ok ? BrainOutcome.Invalid : Response.Outcome;
}
