using System.Globalization;
using System.Text.RegularExpressions;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Sources;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Ai;

/// <summary>
/// The AI controller: answers the pilot's radio calls with the ATC phrases of the unit called.
/// </summary>
public sealed partial class AiController
{
    public const double MagneticVariationDeg = 3; // magnetic variation, east

    private readonly FlightManager _fm;
    private readonly AiServices _s;
    private readonly AerodromeIndex _aerodromes;
    private readonly ILogger _log;
    private DateTime? _pausedSince;
    private bool _noticePending;
    private int _speaking;
    private readonly Grader _grader;
    private int _earsFailures;
    private long _ticks;
    private DateTime? _noControllerSince;
    private string? _llmOffSaid;
    private string? _promptKey;
    private IReadOnlyList<string> _promptAerodromes = Array.Empty<string>();
    private const string UnavailableNotice = "AI controller unavailable, continue with the call button";

    /// <summary>Margin, nm, before the next point at which a turn is started.</summary>
    public const double FisMinMarginNm = 5;
    private const double FisStepNm = 0.25;   // search grid step
    private const double FisSearchNm = 40;
    public const string SupersededNote = "dropped: superseded by a newer call";
    public const int SayAgainsBeforePrompt = 2;

    /// <summary>(cycle, revision, countries, aerodromes) \u2192 the polygons it was built from.</summary>
    private (int Cycle, int Rev, int Countries, List<PositionPlace> Places)? _chartPlaces;

    public const string HoldShortWordingRule = "CH-5.2";
    /// <summary>point \u2192 "TWR|ICAO" / "DEPTWR|ICAO" / "GND|ICAO": the owner whose sector a published
    /// point uses.</summary>
    private Dictionary<ReportingPoint, string> _pointOwner = new(ReferenceEqualityComparer.Instance);
    /// <summary>Longest pilot call the trainer takes, in characters.</summary>
    public const int TrainerSayMax = 400;
    /// <summary>Longest trainer note, in characters.</summary>
    public const int TrainerNoteMax = 2000;

    private const double TransitEntryMaxNm = 25;
    private const double TransitMaxAngleDeg = 45;
    private const double TransitExitMaxNm = 8;
    private const double TransitFarEndMaxNm = 5;

    /// <summary>
    /// There is one stay per radio life, created on the first request.
    /// </summary>
    internal AlpsStay StayOf(RadioLife life) => _alpsStays.GetValue(life, _ => new AlpsStay());

    /// <summary>The highest level, in feet, an utterance names (flight level or feet); null when it names none.</summary>
    internal static double? LevelsSaidMaxFt(string t)
    {
        if (string.IsNullOrEmpty(t)) return null;
        // Flight levels are scaled by 100 to feet, so FL135 becomes 13500, and the result is
        // compared with feet said outright.
        var lv = AlpsFlRx.Matches(t).Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 100)
            .Concat(AlpsFeetRx.Matches(t).Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)))
            .ToList();
        return lv.Count > 0 ? lv.Max() : null;
    }

    /// <summary>The level floor of the Alpine band: FL130 south of the Alpine split, FL100 north;
    /// the FIS policy overrides.</summary>
    private double AlpsFloorFt(Flight f)
    {
        var S = f.State;
        var south = S == null || AlpineSplit.IsSouth(S.Latitude, S.Longitude);
        // The policy and the fallback both give a flight level, so the result is scaled to feet.
        return (_s.Procedures.Fis is { } fc ? fc.AlpsThresholdFl(south) : (south ? 130 : 100)) * 100.0;   // FL130 south / FL100 north
    }

    /// <summary>Which half of the Alpine band the aircraft is in: "ALPS|W" or "ALPS|E"; east when no FIS policy is set.</summary>
    private string AlpsSideAt(Flight f)
        => (_s.Procedures.Fis?.IsWest(f.State?.Latitude ?? 47, f.State?.Longitude ?? 8) ?? false) ? "ALPS|W" : "ALPS|E";

    private string AlpsUnitOf(Flight f, RadioLife life) => StayOf(life).Unit ?? AlpsSideAt(f);
    /// <summary>
    /// The west half maps to the LSAG CTA and every other key to LSAZ.
    /// </summary>
    private static string AlpsCtaKey(string alpsKey) => alpsKey.EndsWith("|W", StringComparison.Ordinal) ? "CTA|LSAG" : "CTA|LSAZ";

    /// <summary>An Alpine request: a request that names the Alpine band, or asks for a level at or
    /// above the band's floor.</summary>
    private bool IsAlpsRequest(Flight f, string t)
    {
        if (!AlpsRequestRx.IsMatch(t)) return false;
        if (AlpsNamedRx.IsMatch(t)) return true;
        if (AlpsClimbRx.IsMatch(t) && LevelsSaidMaxFt(t) is { } lv && lv >= AlpsFloorFt(f)) return true;
        return false;
    }

    /// <summary>The planned cruise altitude: the simulated plan's, else the highest en-route waypoint,
    /// else the current altitude.</summary>
    private static double PlanCruiseFt(Flight f) => (f.Source as SimulatedSource)?.Plan.CruiseAltFt
        ?? f.Route.Where(w => !w.Land && !w.TouchGo).Select(w => w.AltFt).DefaultIfEmpty(f.State?.AltitudeMslFt ?? 0).Max();

    private double AlpsClearedLevelFt(Flight f, string t)
    {
        var floor = AlpsFloorFt(f);
        // A spoken level must lie strictly above the floor and at most 19500 ft. A level equal to
        // the floor is not taken, and the plan's cruise is tried next.
        if (LevelsSaidMaxFt(t) is { } lv && lv > floor && lv <= 19500) return lv;
        var cruise = PlanCruiseFt(f);
        if (cruise > floor && cruise <= 19500) return cruise;
        // Track minus the east variation gives the magnetic track; under 180 degrees counts as
        // eastbound for choosing the level.
        var east = GeoMath.NormalizeDeg((f.State?.TrackDeg ?? 0) - MagneticVariationDeg) < 180;   // magnetic track, for the semicircular level
        var level = Math.Floor(floor / 1000) * 1000 + 500;
        // Semicircular rule: odd thousands plus 500 eastbound, even thousands plus 500 westbound.
        // A 13000 ft floor gives 13500 east and 14500 west; a 10000 ft floor gives 11500 east and
        // 10500 west.
        if ((int)(level / 1000) % 2 == 1 != east) level += 1000;                  // odd thousands east, even west
        return level;
    }

    /// <summary>Whether the arrival call is due: at the first-call point (within 2 nm, or nearer the
    /// field than the point is), else near the field and inside the arrival window.</summary>
    private bool ArrivalDueFor(Flight f, RadioLife life, string arr)
    {
        if (FirstCallPoint(f, life, arr) is { } p && f.State is { } S)
        {
            var d = GeoMath.DistanceNm(S.Latitude, S.Longitude, p.Lat, p.Lon);
            var toField = Field(arr);
            var acrossNm = toField is { HasPosition: true }
                ? GeoMath.DistanceNm(p.Lat, p.Lon, toField.Lat, toField.Lon) : double.MaxValue;
            // The 0.5 nm keeps the call from falling due merely at the point's own distance from
            // the field.
            return d <= 2 || NearField(arr, acrossNm - 0.5, f);
        }
        // Without a first-call point, the unit's first-call distance plus 2 nm is used, with 8 nm
        // when none is set.
        return NearField(arr, (_s.Procedures.For(arr)?.FirstCallNm ?? 8) + 2, f) && InArrivalWindow(f, arr);
    }

    /// <summary>The controller after the Alpine band: the destination's own TWR/AFIS once its arrival
    /// call is due, else the FIS unit ahead.</summary>
    private AiContact AlpsNext(Flight f, RadioLife life)
    {
        // The destination's own unit takes over only once its arrival call is due; until then the
        // aircraft goes to the FIS unit ahead.
        if (IcaoOf(f.Destination) is { } arr && RoleAt(arr) is "TWR" or "AFIS" && ArrivalDueFor(f, life, arr))
            return ContactOf((RoleAt(arr) == "AFIS" ? "AFIS|" : "TWR|") + arr);
        var (k, icao, u, _) = FisAhead(f);
        return new AiContact(k, icao, u);
    }

    /// <summary>When the Alpine controller hands over to the destination's own unit, the destination,
    /// its CTR and TMA count as announced and the arrival call is scheduled.</summary>
    private void AlpsToArrival(Flight f, RadioLife life, AiContact next, DateTime now)
    {
        // This applies only when the next unit belongs to the destination. Otherwise, such as for
        // a FIS handover, nothing is marked.
        if (IcaoOf(f.Destination) is not { } arr || Regions.Split(next.Unit).Item2 != arr) return;
        life.Warned.Add("DEST|" + arr);
        foreach (var k in new[] { "CTR|" + arr, "TMA|" + arr })
            life.Warned.Add(k);
        FirstCallDue(f, life, now, AudioOf(PilotCall));
    }

    /// <summary>Only a simulated aircraft takes the cleared level.</summary>
    private void AlpsSetLevel(Flight f, double ft) { if (f.IsSimulated) _fm.SetAltitude(f.Id, ft, false); }

    /// <summary>The Alpine unit a pilot's call on an Alpine frequency is for; null when it is not for one.</summary>
    private string? AlpsCalledKey(RadioLife life, UnitAgent com1, string unitKey, string? text)
    {
        if (com1 == null || com1.Role != "ALPS") return null;
        // While already in the Alpine state, a call to the clearing unit or the current unit stays
        // with the current unit.
        if (life.State == RadioState.Alps && (unitKey.Equals(life.ClearanceKey, StringComparison.OrdinalIgnoreCase)
                                              || unitKey.Equals(life.UnitKey, StringComparison.OrdinalIgnoreCase)))
            return life.UnitKey;
        // A call keyed to any Alpine unit goes to the unit actually tuned.
        if (AgentKeyOf(unitKey).StartsWith("ALPS|", StringComparison.Ordinal)) return com1.Key;
        // Under FIS, a call to the clearing unit is for the Alpine controller unless it is only an information report.
        if (life.WithFis && unitKey.Equals(life.ClearanceKey ?? life.UnitKey, StringComparison.OrdinalIgnoreCase)
            && (text is null || !AlpsInformationRx.IsMatch(text))) return com1.Key;
        return null;
    }

    /// <summary>The Alpine request template the call matches: a FIS Alpine request or an Alpine entry request.</summary>
    private string? AlpsRequestTemplate(RadioLife life, UnitAgent com1, string text)
    {
        var f = _fm.FlightsIn(Room.Id).FirstOrDefault(x => x.Id == life.FlightId);
        if (f == null) return null;
        if (com1.Role == "FIS" && life.WithFis && life.State is RadioState.FisInitial or RadioState.EnRoute
            or RadioState.Warning or RadioState.FisChange && IsAlpsRequest(f, text))
            return "FIS.alps";
        if (com1.Role == "ALPS" && life.WithFis && !StayOf(life).Cleared && AlpsRequestRx.IsMatch(text) && AlpsNamedRx.IsMatch(text))
            return "ALPS.enter";
        return null;
    }

    /// <summary>The Alpine rules: an Alpine request to FIS, or any call to an Alpine controller.</summary>
    private Decision AlpsRules(Flight f, RadioLife life, UnitAgent agent, string t, DateTime now)
    {
        var fisOffer = agent.Role == "FIS" && life.WithFis
            && life.State is RadioState.FisInitial or RadioState.EnRoute or RadioState.Warning or RadioState.FisChange;
        if (fisOffer && IsAlpsRequest(f, t)) return AlpsDecision(f, life, agent, t, now);
        if (agent.Role == "ALPS" && (life.WithFis || life.State == RadioState.Alps))
            return AlpsDecision(f, life, agent, t, now);
        return null;
    }

    /// <summary>The Alpine policy: FIS offers the Alpine unit; the Alpine unit clears the aircraft in
    /// with squawk and level, then handles climbs, descents and leaving.</summary>
    private Decision AlpsDecision(Flight f, RadioLife life, UnitAgent agent, string t, DateTime now)
    {
        var s = StayOf(life);
        if (agent.Role != "ALPS")
        {
            // Once cleared, the stay keeps its unit, and a later FIS offer names that unit instead
            // of the side at the current position.
            if (!s.Cleared) s.Unit = AlpsSideAt(f);
            s.Offered = true;
            return Build(f, life, agent, "FIS.alps", null, "request", null, null, null, null, null,
                ContactOf(s.Unit ?? AlpsSideAt(f)));
        }
        // Leaving is checked before descent and climb, so a call that also names a descent is
        // taken as leaving.
        if (s.Cleared && AlpsLeavingRx.IsMatch(t) && !IsLeaveRequest(t))
        {
            // Leaving the band: hand over to the next controller.
            var next = AlpsNext(f, life);
            s.Next = next;
            AlpsToArrival(f, life, next, now);
            return Build(f, life, agent, "ALPS.leave", null, "report_leaving", null, 7000, null, null, null, next);
        }
        if (s.Cleared && AlpsDescentRx.IsMatch(t))
        {
            var mDown = AlpsDescentToRx.Match(t);
            // Without a named target, the current altitude is rounded to the nearest 500 ft and
            // lowered by 2000 ft, but never below 3500 ft. For example, 9300 gives 7500, and an
            // unknown altitude (5000) gives 3500.
            var alt = mDown.Success ? LevelsSaidMaxFt(mDown.Groups["v"].Value)!.Value
                : Math.Max(3500, Math.Round((f.State?.AltitudeMslFt ?? 5000) / 500) * 500 - 2000);
            s.DescentCleared = true;
            // A fresh descent clearance restarts the below-floor tracking.
            s.BelowSince = null;
            return Effect(Build(f, life, agent, "ALPS.descent", new() { ["altitude"] = alt.ToString("0", CultureInfo.InvariantCulture) }, "request", null, null, null, null, null, null,
                alt, "not_below"), () => AlpsSetLevel(f, alt));
        }
        if (s.Cleared)
        {
            // A new level request inside the band is cleared; anything else is a position report.
            if (AlpsRequestRx.IsMatch(t) && AlpsClimbRx.IsMatch(t) && LevelsSaidMaxFt(t) is { } lv
                && lv > AlpsFloorFt(f) && lv <= 19500 && lv != s.LevelFt)
            {
                s.LevelFt = lv;
                return Effect(Build(f, life, agent, "ALPS.climb", new() { ["level"] = LevelText(lv) }, "request", null, null, null, null, null, null,
                    lv, "not_above", null, null, null, AlpsCtaKey(agent.Key)), () => AlpsSetLevel(f, lv));
            }
            return Build(f, life, agent, "ALPS.position", null, "position_report");
        }
        // The first Alpine call clears the aircraft in. Every stay field is reset, so a former
        // stay leaves no next controller or descent behind.
        var level = AlpsClearedLevelFt(f, t);
        s.Unit = agent.Key;
        s.Cleared = true;
        s.Offered = true;
        s.LevelFt = level;
        s.DescentCleared = false;
        s.BelowSince = null;
        s.Next = null;
        // A squawk already assigned is kept; a new one is drawn only when none exists.
        life.AssignedSquawk = life.AssignedSquawk ?? FreeSquawk("ALPS", f);
        // The entry clearance carries the squawk and the level: cleared to, not above.
        return Effect(Build(f, life, agent, "ALPS.enter", new() { ["squawk"] = life.AssignedSquawk?.ToString("D4"), ["level"] = LevelText(level) }, "request",
            null, life.AssignedSquawk, null, null, null, null, level, "not_above", null, null, null, AlpsCtaKey(agent.Key)), () => AlpsSetLevel(f, level));
    }

    /// <summary>Inside the Alpine band a grade's new level is dropped, together with its re-plan note.</summary>
    private static CallGrade AlpsNoReplan(RadioLife life, CallGrade best)
    {
        if (life.State != RadioState.Alps || best.NewLevelFt is not { } lv) return best;
        // Stripping the re-plan note can leave a stray leading semicolon, which is trimmed away;
        // an empty remainder becomes null.
        var note = best.Feedback is { } n ? ReplanNoteRx.Replace(n, "").Trim().TrimStart(';').Trim() : null;
        return best with { NewLevelFt = null, Feedback = string.IsNullOrEmpty(note) ? null : note };
    }

    /// <summary>The controller the Alpine unit hands the aircraft to: the one already chosen, else the next one.</summary>
    private AiContact AlpsHandover(Flight f, RadioLife life) => StayOf(life).Next ?? AlpsNext(f, life);
}
