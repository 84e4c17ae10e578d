using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using DORMETOR.Core.Geo;

namespace DORMETOR.Core.Ai;

/// <summary>
/// The prompt of the brain. The fixed block is the same bytes every turn, so it hits the prompt cache;
/// the room block holds what changes with the room (the procedures of the aerodromes served, the unit
/// templates of the roles in use, the corrections of the trainer); the user turn holds the situation of
/// one call and its transcript.
/// </summary>
public sealed class PromptBuilder
{
    /// <summary>Token budget of the fixed block: the embedded prompt parts together.</summary>
    public const int FixedBlockTokenBudget = 16000;

    /// <summary>Hard cap of distinct aerodromes in the room block.</summary>
    public const int MaxRoomAerodromes = 6;

    /// <summary>Per flight without a route, the aerodromes nearest to its position.</summary>
    public const int NearestPerAircraft = 2;

    /// <summary>Corridor of the cruise route, in nautical miles: just what a flight here will meet.</summary>
    public const double RouteCorridorNm = 10;

    /// <summary>
    /// Built once per process and shared by all instances, so every turn sends identical fixed
    /// bytes.
    /// </summary>
    private static string? _fixed;

    private readonly ProcedureStore _procedures;
    private readonly RtfTemplates _templates;
    private readonly CorrectionStore? _corrections;

    public PromptBuilder(ProcedureStore procedures, RtfTemplates templates, CorrectionStore? corrections = null)
    {
        _procedures = procedures;
        _templates = templates;
        _corrections = corrections;
    }

    /// <summary>The embedded prompt parts of the fixed block, in order.</summary>
    public static readonly string[] FixedParts =
        { "contract.md", "rulebook-core.md", "general-part10.md", "general-condensed.md" };

    /// <summary>A token, roughly: four characters. Good for the budget, not for a tape.</summary>
    public static int Tokens(string s) => (s.Length + 3) / 4;

    public static string Part(string name)
    {
        // Parts are looked up under the "prompt/" resource prefix; a missing part throws rather
        // than yielding an empty block.
        using var stream = typeof(PromptBuilder).Assembly.GetManifestResourceStream($"prompt/{name}")
            ?? throw new FileNotFoundException($"embedded prompt part {name}");
        // Line endings are normalized and the text trimmed so the fixed block has the same bytes
        // however the part was embedded; any difference would miss the prompt cache.
        return new StreamReader(stream).ReadToEnd().Replace("\r\n", "\n").Trim();
    }

    /// <summary>The fixed block: same bytes every turn, so the cache of the brain hits. No timestamp is in it.</summary>
    public static string FixedBlock => _fixed ??=
        string.Join("\n\n---\n\n", FixedParts.Select(Part)) + "\n";

    /// <summary>
    /// The blocks of the system, in the same positions every turn: the fixed block, then the room block.
    /// </summary>
    public IReadOnlyList<string> SystemBlocks(IEnumerable<string> aerodromes, IEnumerable<string> roles)
        => new[] { FixedBlock, RoomBlock(aerodromes, roles) };

    /// <summary>
    /// The room block of the system: the procedures of the aerodromes asked for, the templates of the roles
    /// in use, the corrections of the trainer. "*" in a template addresses every unit.
    /// </summary>
    public string RoomBlock(IEnumerable<string> aerodromes, IEnumerable<string> roles)
    {
        // Blank codes are dropped, and the rest are trimmed, uppercased, deduplicated and sorted
        // ordinally. The same set of aerodromes in any order or case therefore yields the same
        // room block.
        var airports = aerodromes.Where(a => a.Trim().Length > 0).Select(a => a.Trim().ToUpperInvariant())
            .Distinct(StringComparer.Ordinal).OrderBy(a => a, StringComparer.Ordinal).ToList();
        // "*" is always added so templates addressed to every unit pass the filter below.
        var unitRoles = roles.Select(r => r.ToUpperInvariant()).Append("*").ToHashSet(StringComparer.Ordinal);

        var sb = new StringBuilder();
        sb.Append("# The room's data: procedures, unit templates, the trainer's applied corrections\n\n")
          .Append("These are the Swiss data of this session. They win over both rulebooks. ")
          .Append("Points, routes, holding points, taxiways, parking positions and frequencies ")
          .Append("exist only if they are written here or in the situation.\n\n")
          .Append("## Aerodromes served: ").Append(airports.Count == 0 ? "none" : string.Join(", ", airports)).Append('\n');

        foreach (var icao in airports)
        {
            var proc = _procedures.For(icao);
            // An aerodrome without a procedure file is still listed, so the brain knows it has no
            // procedures there.
            if (proc is null) { sb.Append("\n### ").Append(icao).Append(": no procedure file (the frequency table and the ICAO chart only)\n"); continue; }
            sb.Append("\n### ").Append(icao).Append(' ').Append(proc.Name ?? "").Append('\n');
            sb.Append(RenderProcedures(proc)).Append('\n');
        }

        // The FIS data is written whatever aerodromes are served.
        if (_procedures.Fis is { } fis)
            sb.Append("\n### FIS and Alps Radar (_fis.json)\n")
              .Append(JsonSerializer.Serialize(new { fis.West, fis.East, fis.AlpsRadar, fis.Squawks, fis.BoundaryNames }, Compact))
              .Append('\n');

        sb.Append("\n## Unit templates (rtf-templates.json) of the roles in use: ")
          .Append(string.Join(", ", unitRoles.Where(r => r != "*").OrderBy(r => r, StringComparer.Ordinal)))
          .Append(" and every unit (*)\n")
          .Append("Format: id [unit] PILOT: expected call | ATC: answer | readback: items in order | kind | next. ")
          .Append("Placeholders in braces are the live values of the situation; a [segment] is dropped when its value is missing.\n");
        // Sorted by key so the block does not depend on the dictionary's enumeration order.
        foreach (var (id, t) in _templates.All.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // A template without a unit counts as "*" and is always included. The comparison is on
            // uppercase on both sides.
            if (!unitRoles.Contains((t.Unit ?? "*").ToUpperInvariant())) continue;
            sb.Append("- ").Append(id).Append(" [").Append(t.Unit ?? "*").Append("] ");
            if (t.Pilot != null) sb.Append("PILOT: ").Append(t.Pilot).Append(" | ");
            sb.Append("ATC: ").Append(t.Atc ?? "(blind: nobody answers)");
            if (t.Readback is { Count: > 0 } items) sb.Append(" | readback: ").Append(string.Join("; ", items));
            sb.Append(" | ").Append(t.KindOrNone).Append(" | ").Append(t.Next ?? "stay").Append('\n');
        }

        var corrections = AppliedCorrections(airports);
        sb.Append("\n## The trainer's applied corrections (reviewed; follow them)\n");
        if (corrections.Count == 0) sb.Append("none\n");
        foreach (var line in corrections)
            sb.Append("- ").Append(line).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Spatial pruning of the room block: the departure and destination of each flight, the aerodromes its route
    /// passes within <see cref="RouteCorridorNm"/>, the aerodromes of the units, and for a flight without a route
    /// the <see cref="NearestPerAircraft"/> aerodromes nearest to its position; capped at <paramref name="cap"/>.
    /// </summary>
    public static IReadOnlyList<string> RelevantAerodromes(
        IEnumerable<RoomFlight> flights,
        IEnumerable<string> unitAerodromes,
        IReadOnlyDictionary<string, (double Lat, double Lon)> withProcedures,
        int cap = MaxRoomAerodromes)
    {
        var picked = new List<string>();
        void Add(string? icao)
        {
            // Once the cap is reached every later Add is ignored, so the call order below sets
            // priority: endpoints, then route corridor, then unit aerodromes, then nearest fields.
            // Only four-character codes are kept, and duplicates are skipped.
            if (string.IsNullOrWhiteSpace(icao) || picked.Count >= cap) return;
            var x = icao.Trim().ToUpperInvariant();
            if (x.Length == 4 && !picked.Contains(x, StringComparer.Ordinal)) picked.Add(x);
        }

        // Materialized because the flights are walked three times.
        var fl = flights.ToList();
        foreach (var f in fl) { Add(f.Departure); Add(f.Destination); }

        // Along the fitted route: the airfields its cruise passes near.
        foreach (var f in fl)
            if (f.Route is { Count: >= 2 } route)
                foreach (var x in withProcedures
                    .Select(kv => (kv.Key, Dist: DistanceToRouteNm(kv.Value.Lat, kv.Value.Lon, route)))
                    .Where(x => x.Dist <= RouteCorridorNm).OrderBy(x => x.Dist).ThenBy(x => x.Key, StringComparer.Ordinal))
                    Add(x.Key);

        foreach (var a in unitAerodromes.Where(u => u != null)
            .Select(u => u.ToUpperInvariant()).Distinct().OrderBy(u => u, StringComparer.Ordinal))
            Add(a);

        // The nearest fields are used only for a flight that has a position but no route of at
        // least two points.
        foreach (var f in fl)
            if (f.Lat is { } lat && f.Lon is { } lon && f.Route is not { Count: >= 2 })
                foreach (var kv in withProcedures.OrderBy(kv => GeoMath.DistanceNm(lat, lon, kv.Value.Lat, kv.Value.Lon)).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(NearestPerAircraft))
                    Add(kv.Key);

        // The result is sorted, so the picking order decides only which codes survive the cap,
        // never their position in the room block.
        return picked.OrderBy(a => a, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Distance from a point to a polyline, in nautical miles, on a flat projection around the point.
    /// </summary>
    public static double DistanceToRouteNm(double lat, double lon, IReadOnlyList<(double Lat, double Lon)> route)
    {
        // With an empty route nothing falls inside the corridor.
        if (route.Count == 0) return double.MaxValue;
        // Flat projection centred on the point. One degree of latitude is 60 NM, and longitude is
        // scaled by cos(lat). At 47° that is about 0.68, so one degree of longitude is about 41
        // NM. The point sits at the origin, so a distance is just the length of a projected
        // vector.
        var k = Math.Cos(lat * Math.PI / 180);
        (double X, double Y) Project((double Lat, double Lon) p) => ((p.Lon - lon) * 60 * k, (p.Lat - lat) * 60);

        var best = double.MaxValue;
        for (var i = 0; i < route.Count; i++)
        {
            var (ax, ay) = Project(route[i]);
            // The last point, or the only point of a one-point route, is measured on its own.
            if (i + 1 == route.Count) { best = Math.Min(best, Math.Sqrt(ax * ax + ay * ay)); break; }
            var (bx, by) = Project(route[i + 1]);
            var vx = bx - ax; var vy = by - ay;
            var vv = vx * vx + vy * vy;
            // t is the projection of the origin onto the segment, clamped to its ends. A
            // zero-length segment uses its start point instead of dividing by zero.
            var t = vv <= 1e-12 ? 0 : Math.Clamp(-(ax * vx + ay * vy) / vv, 0, 1);
            var cx = ax + t * vx; var cy = ay + t * vy;
            best = Math.Min(best, Math.Sqrt(cx * cx + cy * cy));
        }
        return best;
    }

    /// <summary>Renders one procedure file as one line per field: its name, then its value as compact JSON.</summary>
    public static string RenderProcedures(AerodromeProcedures p)
    {
        var sb = new StringBuilder();
        // A null field produces no line at all.
        void Put(string name, object? value) { if (value == null) return; sb.Append(name).Append(": ").Append(JsonSerializer.Serialize(value, Compact)).Append('\n'); }
        Put("elevationFt", p.ElevationFt);
        Put("runways", p.Runways);
        Put("units", p.Units);
        Put("atis", p.Atis);
        Put("parking", p.Parking?.Select(x => new { x.Id, x.Spoken, x.Kind, x.Sector, x.Note }));
        // Only the taxiway names, sorted, are rendered; their contents are not.
        Put("taxiways", p.Taxiways == null ? null : p.Taxiways.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Put("taxiwayNotes", p.TaxiwayNotes);
        Put("holdingPoints", p.HoldingPoints?.Select(h => new { h.Id, h.Runway, h.Note }));
        Put("taxiRoutes", p.TaxiRoutes);
        Put("departures", p.Departures);
        Put("departureNotes", p.DepartureNotes);
        Put("arrivals", p.Arrivals);
        Put("arrivalNotes", p.ArrivalNotes);
        Put("firstCall", p.FirstCall);
        Put("firstCallNm", p.FirstCallNm);
        Put("afisSectors", p.AfisSectors);
        Put("circuits", p.Circuits);
        Put("circuitRestrictions", p.CircuitRestrictions);
        Put("vacate", p.Vacate);
        Put("vacateCandidates", p.VacateCandidates);
        Put("vacateNote", p.VacateNote);
        // Flags appear only when true; false is never written.
        if (p.GroundTime) Put("groundTime", true);
        if (p.TaxiRequestIncludesRoute) Put("taxiRequestIncludesRoute", true);
        if (p.TowerOnly) Put("towerOnly", true);
        Put("crossing", p.Crossing);
        Put("notes", p.Notes);
        // The trailing newline is trimmed because the caller appends its own.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Corrections of the trainer that are applied, oldest first; one tied to an aerodrome outside the room is
    /// left out. A <c>Note</c> next to a <c>Text</c> is appended as its review.
    /// </summary>
    public IReadOnlyList<string> AppliedCorrections(IReadOnlyCollection<string> aerodromes)
    {
        // Without a correction store the room block reports "none".
        if (_corrections == null) return Array.Empty<string>();
        var lines = new List<string>();
        // The Id breaks ties between equal times so the order is stable from turn to turn.
        foreach (var c in _corrections.List("applied").OrderBy(c => c.Utc).ThenBy(c => c.Id, StringComparer.Ordinal))
        {
            // A correction without a unit has an empty role and airfield, so it is never filtered
            // out and is labelled "all".
            var (role, airfield) = c.Unit == null ? ("", "") : Regions.Split(c.Unit);
            // A correction is dropped only when the room has aerodromes and its airfield is a
            // four-character code outside them. Any other correction is kept. Matching ignores
            // case.
            if (aerodromes.Count > 0 && airfield.Length == 4 && !aerodromes.Contains(airfield, StringComparer.OrdinalIgnoreCase)) continue;
            // Note and Text give "text (review: note)"; a Note alone is used as is; otherwise the
            // Text.
            var line = OneLine(c.Note is { Length: > 0 } n
                ? c.Text is { Length: > 0 } t ? t + " (review: " + n + ")" : n
                : c.Text);
            // A blank correction yields null and is skipped. The label is the airfield and role
            // when present, else "all".
            if (line != null) lines.Add($"[{(airfield.Length > 0 ? airfield + " " : "")}{(role.Length > 0 ? role : "all")}] {line}");
        }
        return lines;
    }

    private static string? OneLine(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Splitting on null splits on any whitespace, so newlines and runs of spaces collapse to
        // single spaces.
        var t = string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Capped at 300 characters plus " ..." so one correction cannot swell the room block.
        return t.Length <= 300 ? t : t[..300] + " ...";
    }

    private static readonly JsonSerializerOptions Compact = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = false };

    /// <summary>
    /// A missing value prints as "?". Invariant culture keeps a dot as the decimal sign; "000" pads
    /// a track of 5 to "005".
    /// </summary>
    private static string F(double? v, string fmt = "0") => v?.ToString(fmt, CultureInfo.InvariantCulture) ?? "?";

    /// <summary>One turn of the brain as a user message: the situation of the flight and the transcript of the call.</summary>
    public static string UserTurn(BrainSituation s)
    {
        var sb = new StringBuilder();
        sb.Append("SITUATION\n");
        sb.Append($"unit on COM1: {s.UnitKey} \"{s.UnitName}\" {s.UnitFreq ?? "?"} (role {s.UnitRole}{(s.InformationUnit ? ", information service: never clears" : "")})\n");
        sb.Append($"flight: {s.Callsign} {s.AircraftType ?? "?"}, VFR from {s.Departure ?? "?"} to {s.Destination ?? "?"}{(s.Route is { Length: > 0 } r ? ", route " + r : "")}\n");
        sb.Append($"radio-life state: {s.State}; expected calls: {(s.ExpectedCalls.Count == 0 ? "none" : string.Join(" || ", s.ExpectedCalls))}\n");
        // The note about "roger" is added only when ACK is not a legal kind.
        sb.Append($"legal kinds now: {string.Join(" ", s.LegalKinds)} (action.kind must be one of these; any other kind is rejected{(s.LegalKinds.Contains("ACK") ? "" : "; ACK is not among them: a \"roger\" answer is INFORMATION")})\n");
        sb.Append($"handover target: {(s.Handover is { } x ? $"{x.Unit} \"{x.Name}\" {x.Freq}" : "none")}\n");
        sb.Append($"position: {s.Position}; altitude {F(s.AltitudeFt)} ft AMSL ({F(s.AglFt)} ft AGL), ground speed {F(s.GroundSpeedKt)} kt, magnetic track {F(s.TrackMagDeg, "000")}\n");
        sb.Append($"airspace: {(s.Airspace.Count == 0 ? "none" : string.Join("; ", s.Airspace))}\n");
        sb.Append($"clearances held: {(s.Clearances.Count == 0 ? "none" : string.Join("; ", s.Clearances))}\n");
        // Without an assigned code the flight is shown on 7000.
        sb.Append($"transponder: {s.Squawk ?? "7000 (none assigned)"}\n");
        foreach (var c in s.Cards) sb.Append($"aerodrome card: {c}\n");
        sb.Append($"regional QNH (the Information gives it): {s.RegionalQnh}\n");
        // D4 pads each code to four digits, for example 42 becomes "0042".
        sb.Append($"free discrete squawks: {(s.FreeSquawks.Count == 0 ? "none" : string.Join(" ", s.FreeSquawks.Select(q => q.ToString("D4", CultureInfo.InvariantCulture))))}\n");
        sb.Append($"units of the room (key \"name\" frequency): {string.Join("; ", s.Units)}\n");
        sb.Append($"other traffic on this unit: {(s.Traffic.Count == 0 ? "none" : string.Join("; ", s.Traffic))}\n");
        sb.Append($"pending readback: {s.PendingReadback ?? "none"}\n");
        sb.Append($"emergency declared: {s.Emergency ?? "none"}\n");
        sb.Append("last exchanges of this flight on this unit (oldest first):\n");
        if (s.Exchanges.Count == 0) sb.Append("  none\n");
        foreach (var e in s.Exchanges) sb.Append("  ").Append(e).Append('\n');
        sb.Append($"why you are asked: {s.Reason}{(s.GraderNote is { Length: > 0 } g ? " (" + g + ")" : "")}\n");
        if (s.GradingLevel is { Length: > 0 } level)
            sb.Append($"grading level: {level} ({level switch { "strict" => "a clearance exists only once its readback is right; correct every wrong or missing item", "basic" => "answer the call anyway; corrections go to feedback only, never on frequency", _ => "an unclear call gets say again; a wrong readback is corrected, the clearance stands after the second miss" }})\n");
        sb.Append('\n');
        sb.Append($"TRANSCRIPT (speech to text, confidence {s.Confidence.ToString("0.00", CultureInfo.InvariantCulture)}): \"{s.Transcript}\"\n");
        if (s.Normalized is { Length: > 0 })
            sb.Append($"normalized: \"{s.Normalized}\"\n");
        sb.Append($"\nAnswer with the decision JSON for the unit on COM1. Check before answering: spoken uses only letters, figures, spaces and , . - ' / (no other sign); spoken starts with \"{s.Callsign}\"; action.kind is exactly one of {string.Join(", ", s.LegalKinds)}; every number in spoken is in its field (altFt, qnh, runway, squawk, contact.freq) and every field is in spoken; a frequency only in a CONTACT; squawk never 7500 / 7600 / 7700 unless kind EMERGENCY asks for 7700; report only names of points or towns.");
        return sb.ToString();
    }

    /// <summary>A flight reduced to what the room choice reads: its two endpoints, its position, and its cruise track.</summary>
    public readonly record struct RoomFlight(string? Departure, string? Destination, double? Lat, double? Lon, IReadOnlyList<(double Lat, double Lon)>? Route = null);
}
