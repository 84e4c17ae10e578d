using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using DORMETOR.Core.Ai;

namespace DORMETOR.Core.Flights;

/// <summary>
/// Phraseology templates: every station call as a labelled pilot/controller exchange, "…"-marked where
/// the pilot must supply missing information. The templates load from a user-editable Phraseology.json
/// next to the app - edit the wording there and restart. Placeholders: {callsign} {type} {from} {to}
/// {position} {altitude} {level} {point} {unit} {frequency} {qnh} {squawk} {runway} {clock} {distance}
/// {relative} {direction} {other} - anything unknown or missing renders as "…".
/// </summary>
public static partial class Phraseology
{
    /// <summary>Written as Phraseology.json next to the app when missing (delete it to restore the defaults).</summary>
    public const string Defaults = """
        {
          "_comment": "Placeholders: {callsign} {type} {from} {to} {position} {altitude} {level} {point} {unit} {frequency} {qnh} {squawk} {runway} {clock} {distance} {relative} {direction} {other}. Edit freely; the file is read at start.",
          "ctr_entry": { "title": "Initial call before entering a CTR", "pilot": "{unit}, {callsign}, {type}, VFR from {from} to {to}, {position}, {altitude} ft, request entering the CTR via {point}", "controller": "{callsign}, {unit}, cleared to enter the CTR via {point}, {altitude} ft, QNH {qnh}, squawk {squawk}, report {point}", "readback": "Cleared to enter via {point}, {altitude} ft, QNH {qnh}, squawk {squawk}, will report {point}, {callsign}" },
          "tma_crossing": { "title": "TMA crossing request", "pilot": "{unit}, {callsign}, {type}, VFR from {from} to {to}, {position}, {altitude} ft, request crossing the TMA", "controller": "{callsign}, {unit}, cleared to cross the TMA, not above {altitude} ft, QNH {qnh}, squawk {squawk}", "readback": "Cleared to cross not above {altitude} ft, QNH {qnh}, squawk {squawk}, {callsign}" },
          "fis_contact": { "title": "Contact with the flight information service", "pilot": "{unit}, {callsign}, {type}, VFR from {from} to {to}, {position}, {altitude} ft, request flight information", "controller": "{callsign}, {unit}, roger, QNH {qnh}, squawk {squawk}, report {point}" },
          "fis_change": { "title": "Change of FIS sector", "controller": "{callsign}, contact {unit} {frequency}", "readback": "{unit} {frequency}, {callsign}" },
          "hold": { "title": "Holding instruction", "controller": "{callsign}, hold at {point}, {altitude} ft, expect {other} minutes delay", "readback": "Hold at {point}, {altitude} ft, {callsign}" },
          "remain_outside": { "title": "Remain outside controlled airspace", "controller": "{callsign}, remain outside controlled airspace, expect entry clearance in {other} minutes", "readback": "Remaining outside, {callsign}" },
          "refused": { "title": "Entry refused", "controller": "{callsign}, unable to approve entry, remain outside the CTR, {other}", "readback": "Remaining outside the CTR, {callsign}" },
          "traffic": { "title": "Traffic information", "controller": "{callsign}, traffic, {clock} o'clock, {distance} miles, {direction}, {relative}", "readback": "Looking out, {callsign}" },
          "squawk": { "title": "Squawk assignment", "controller": "{callsign}, squawk {squawk}", "readback": "Squawk {squawk}, {callsign}" },
          "leaving": { "title": "Leaving controlled airspace", "controller": "{callsign}, leaving the CTR, squawk 7000, contact {unit} {frequency}, goodbye", "readback": "Squawk 7000, {unit} {frequency}, {callsign}" },
          "radio_failure": { "title": "Radio failure (squawk 7600)", "pilot": "Transmitting blind: {callsign}, radio failure, {position}, {altitude} ft, continuing VFR to {to}, will land at {to}", "controller": "{callsign}, if you read, squawk ident; continue as cleared, land at {to}" },
          "blind_call": { "title": "Blind call at an uncontrolled aerodrome", "pilot": "{unit} traffic, {callsign}, {type}, {position}, {altitude} ft, joining downwind runway {runway}, {unit}" },
          "position_report": { "title": "Position report at a reporting point", "pilot": "{unit}, {callsign}, {point}, {altitude} ft", "controller": "{callsign}, roger, {other}" }
        }
        """;

    /// <summary>
    /// \w matches only letters, digits and underscore, so "{call sign}" or "{call-sign}" stays in
    /// the text as written.
    /// </summary>
    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex Placeholder();

    /// <summary>Fills the template; unknown or missing values render as "…" so the gap is visible.</summary>
    public static string Fill(string template, IReadOnlyDictionary<string, string> values) =>
        Placeholder().Replace(template, m => values.TryGetValue(m.Groups[1].Value, out string? v)
            && !string.IsNullOrWhiteSpace(v) ? v : "…");

    /// <summary>Loads the user's JSON (validated; the shipped default is the fallback).</summary>
    public static string LoadOrCreate(string userPath, string? shippedPath = null)
    {
        // A user file that exists and parses wins outright. A malformed one falls through to the
        // shipped text and is left on disk as written, keeping its edits.
        string? user = ValidJson(userPath);
        if (user != null)
        {
            return user;
        }
        // The shipped file is preferred; if it is absent or malformed, the built-in Defaults
        // constant is used.
        string shipped = ValidJson(shippedPath) ?? Defaults;
        try
        {
            // A bare file name gives an empty directory, meaning the current one, so no directory
            // is created.
            string? dir = Path.GetDirectoryName(userPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Writing the same text that is returned lets the next start read it back as the user
            // file.
            if (!File.Exists(userPath))
            {
                File.WriteAllText(userPath, shipped);
            }
        }
        catch { /* read-only install: the defaults are still returned */ }
        return shipped;
    }

    /// <summary>
    /// Returns the file text only when it parses as JSON. A null path, a missing file, a read error
    /// or a parse error all give null.
    /// </summary>
    internal static string? ValidJson(string? path)
    {
        try
        {
            if (path == null || !File.Exists(path))
            {
                return null;
            }
            string text = File.ReadAllText(path);
            using JsonDocument doc = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            // The original text is returned, not the parsed document, so it may still hold
            // comments and trailing commas that this parse tolerated.
            return text;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The spoken taxi clearance completed with what the clearance holds and the words leave out:
    /// the taxiways, the holding point and the hold short, each added once at the end.
    /// </summary>
    public static string AppendToTaxi(string spoken, AiTaxi taxi)
    {
        static bool Says(string text, string word) =>
            Regex.IsMatch(text, $@"(?<![\w-]){Regex.Escape(word)}(?![\w-])", RegexOptions.IgnoreCase);
        var text = spoken.TrimEnd().TrimEnd('.');
        if (taxi.Via is { Count: > 0 } via && !via.All(v => Says(text, v)))
            text += ", via " + string.Join(" ", via);
        if (!string.IsNullOrWhiteSpace(taxi.HoldingPoint) && !Says(text, taxi.HoldingPoint))
            text += ", holding point " + taxi.HoldingPoint;
        if (!string.IsNullOrWhiteSpace(taxi.HoldShort) && !Says(text, "hold short"))
            text += ", hold short of runway " + taxi.HoldShort;
        return text;
    }
}
