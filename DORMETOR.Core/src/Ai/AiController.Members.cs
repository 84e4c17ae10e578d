using System.Text.RegularExpressions;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Settings;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    /// <summary>One item the decision carries, placed where the spoken text says it (see
    /// <see cref="AddSpokenItem"/>).</summary>
    private static void PlaceItem(string? item, string? find, ref List<(int Order, string Text)> items, ref string spoken) =>
        AddSpokenItem(items!, spoken, item!, find);

    /// <summary>One name of the area the model may use, trimmed; blanks are skipped.</summary>
    private static void AddAreaName(string? name, ref HashSet<string> set) => AddTrimmed(set, name!);

    /// <summary>The runway the aircraft on the ground holds short of next: the ground model's next
    /// hold-short line, else the crossing its taxi clearance named. Null when there is none.</summary>
    private HoldShortInfo? HoldShortOf(Flight f, RadioLife life)
    {
        if (f.Model?.Ground is not { OnGroundPhase: true } g) return null;
        if (g.NextHoldShort() is { } next)
            return new HoldShortInfo(next.Runway, next.At, next.DistM, g.AtHoldShort() is not null);
        // Without a chart route, the crossing of the clearance; reached once he holds position.
        return life.CrossRunway is { } rwy
            ? new HoldShortInfo(rwy, life.CrossAt, null, g.State == GroundState.HoldPosition)
            : null;
    }

    /// <summary>The call the unit expects from the pilot, filled from the template's pilot text.</summary>
    private AiExpected? Expectation(RadioLife life, UnitAgent agent, IReadOnlyDictionary<string, string> values,
        string templateId, string? label = null) =>
        PilotExpected(templateId, label!, values, life.ClearanceKey!, agent.Key, agent.Name, agent.Freq);

    /// <summary>A controlled volume of the aerodrome (its CTR, TMA or FIZ).</summary>
    private static bool IsArrivalVolume(AirspaceHit h, string icao) =>
        IsControlledVolume(h) && Regions.Split(h.UnitKey).Airport.Equals(icao, StringComparison.OrdinalIgnoreCase);

    /// <summary>The point a report line names: "report", "overhead" and "the" before it and an
    /// ICAO prefix are dropped, so "report overhead LSZH Mill" gives "Mill".</summary>
    private static string? LoosePointOfReportLine(string? line) =>
        line is null ? null
            : PointOfWaypoint(Regex.Replace(line.Trim(), @"^(?:report\s+)?(?:overhead\s+)?(?:the\s+)?", "", RegexOptions.IgnoreCase));

    /// <summary>Where the track ahead leaves the departure aerodrome's CTR, TMA or FIZ: the first
    /// point outside them. Where he is when he is outside them already or no aerodrome is
    /// given; null when the track does not leave them within its length.</summary>
    private (double, double, double)? PredictedExit(Flight f, string? fromIcao,
        IReadOnlyList<(double Lat, double Lon, double Nm, double AltFt)> track)
    {
        var st = f.State;
        if (st is null || track.Count == 0) return null;
        var volumes = fromIcao is null ? []
            : (_s.Airspaces?.Invoke() ?? []).Where(a => a.Type is "CTR" or "TMA" or "FIZ"
                && Airspace.UnitOf(a.Designator).Equals(fromIcao, StringComparison.OrdinalIgnoreCase)).ToList();
        var groundFt = st.AltitudeMslFt - st.AltitudeAglFt;
        bool Inside((double Lat, double Lon, double Nm, double AltFt) p) => volumes.Any(v =>
            v.ContainsPoint(p.Lat, p.Lon) && v.ContainsAltitude(p.AltFt, Math.Max(0, p.AltFt - groundFt), st.QnhHpa));
        foreach (var p in track)
            if (!Inside(p)) return (p.Lat, p.Lon, p.Nm);
        return null;
    }

    /// <summary>How far ahead, in seconds, an airspace counts as the next one on leaving: the
    /// map look-ahead, the farthest any warning reaches.</summary>
    private double FirHorizonSec => TunableSettings.MapLookAhead(_fm.Tunables).ReferenceMinutes * 60;

    /// <summary>What the brain is told about the call: the unit, the flight, its state and
    /// expectations, where it is and what it holds, the room, and the transcript.</summary>
    private BrainSituation SituationOf(Flight f, RadioLife life, UnitAgent com1, Transcript t, UtteranceClass cls,
        string reason, string? answeredFirst)
    {
        var st = f.State;
        string? dep = IcaoOf(f.Departure), dest = IcaoOf(f.Destination);
        var cards = new[] { dep, dest }.OfType<string>().Distinct()
            .Select(i => CardOf(i) is var c ? $"{i}: runway {c.Runway}, QNH {c.Qnh}, wind {c.Wind}, information {c.Atis}" : i)
            .ToList();
        var clearances = new List<string>();
        if (life.ClearanceKey is { } ck) clearances.Add("clearances from " + ck);
        if (life.Watch.Alt is { } alt) clearances.Add($"{alt.Limit.Replace('_', ' ')} {alt.AltFt:0} ft ({alt.Unit})");
        if (life.CrossingKey is { } xk) clearances.Add($"crossing {xk}{(life.State == RadioState.Inside ? " cleared" : "")}");
        var traffic = _fm.FlightsIn(Room.Id)
            .Where(o => o.Id != f.Id && LifeOf(o.Id)?.UnitKey is { } k && k.Equals(com1.Key, StringComparison.OrdinalIgnoreCase))
            .Select(o => $"{o.Callsign} {o.AircraftType} {PositionOf(o, com1.Icao)}").ToList();
        return new BrainSituation(com1.Key, com1.Name, com1.Freq, com1.Role, com1.Information, f.Callsign, f.AircraftType,
            dep!, dest!, string.Join(" ", f.Route.Select(w => w.Name)), RadioLife.Name(life.State),
            ExpectedCalls(f, life, com1).Select(e => e.pattern).ToList(), ModelLegalKinds(life).ToList(),
            life.Handover!, PositionOf(f, com1.Icao), st?.AltitudeMslFt, st?.AltitudeAglFt, st?.GroundSpeedKt,
            st is null ? null : GeoMath.NormalizeDeg(st.TrackDeg - MagneticVariationDeg),
            f.Situation.Inside.Select(AirspaceName).ToList(), clearances, f.AssignedSquawk?.ToString("D4")!,
            cards, RegionalQnh(f), Units().Select(u => $"{u.Key} \"{u.Name}\" {u.Freq}").ToList(), traffic,
            life.ExchangesOn(com1.Key, 6).Select(e => $"{e.Who}: {e.Text}").ToList(),
            life.Pending is { } p ? string.Join(", ", p.Readback) : null!, life.Emergency?.Kind!, FreeSquawks(f), reason,
            answeredFirst is null ? cls.Best?.Feedback! : $"the rules already answered the report: \"{answeredFirst}\"",
            t.Text, t.Confidence, cls.Call?.Text!, Room.Ai.Level);
    }

    /// <summary>The words speech recognition is biased towards for a flight's call: the room's
    /// callsigns and types, the units, the flight's route fixes and the unit on its COM1.</summary>
    public IReadOnlyList<string> KeytermsFor(Flight f)
    {
        lock (_gate)
        {
            var flights = _fm.FlightsIn(Room.Id);
            return Keyterms.Build(flights.Select(o => o.Callsign), flights.Select(o => o.AircraftType),
                Units().Select(u => u.Name), RouteKeyterms(f), unit: AgentOnCom1(f)?.Name);
        }
    }
}
