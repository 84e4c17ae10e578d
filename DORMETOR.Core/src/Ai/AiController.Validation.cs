using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Model;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    /// <summary>
    /// Builds what one decision for one flight is checked against, from its radio state and the
    /// handling unit.
    /// </summary>
    private ValidationContext ContextOf(Flight f, RadioLife life, UnitAgent agent, Decision d)
    {
        HashSet<string> legal = new(life.Rule.LegalKinds, StringComparer.OrdinalIgnoreCase);
        // Points match under both their PointName form and their raw name, along with departure
        // and arrival route names. An agent without an aerodrome gets no set at all.
        HashSet<string>? landmarks = agent.Icao is { } ad
            ? _aerodromes.ReportingPointsOf(ad).Select(PointName)
                .Concat(_aerodromes.ReportingPointsOf(ad).Select(p => p.Name))
                .Concat((_s.Procedures.For(ad)?.Departures?.Values.SelectMany(r => r) ?? [])
                    .Concat(_s.Procedures.For(ad)?.Arrivals?.Values.SelectMany(r => r) ?? [])
                    .Select(r => r.Name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;

        AiController.CardValues? card = agent.Icao is { } ap ? CardOf(ap) : null;

        // The limits the aircraft is answered under: those of the volume
        // the clearance is about. For an ALPS template that is the
        // decision's clearance unit, otherwise the flight's own clearance.
        string? volumeKey = d.Template.StartsWith("ALPS.", StringComparison.Ordinal)
            ? d.ClearanceUnit ?? life.ClearanceKey
            : life.ClearanceKey;
        // Volumes the aircraft is inside come before those ahead, so a volume already entered wins
        // the match.
        Airspaces.AirspaceHit? volume = volumeKey is null
            ? null
            : f.Situation.Inside.Concat(f.Situation.Ahead)
                .FirstOrDefault(h => h.UnitKey.Equals(volumeKey, StringComparison.OrdinalIgnoreCase));

        // An always-legal action gets an empty kind set, and an empty landmark set is passed as
        // null. Altitude limits are null without a matching volume or a flight state.
        return new ValidationContext(
            agent.Key,
            RadioLife.Name(life.State),
            RadioLife.AlwaysLegal(d.Action.Kind) ? new HashSet<string>() : legal,
            landmarks is { Count: > 0 } ? landmarks : null,
            volume is null || f.State is null ? null : AltLimitFt(volume.Lower, f.State),
            volume is null || f.State is null ? null : AltLimitFt(volume.Upper, f.State),
            card?.Qnh,
            // A squawk is free when no other flight in the room holds it.
            code => !_fm.FlightsIn(Room.Id).Any(o => o.Id != f.Id && o.AssignedSquawk == code),
            _s.Procedures.Fis?.Squawks,
            // Once identified, a ground unit that hands the aircraft over
            // takes the place of the handover on file.
            life.State is RadioState.Taxiing or RadioState.HoldingPoint
                ? GroundHandoverFor(f, life, agent.Key) ?? life.Handover
                : life.Handover,
            agent.Information && !InformationClearsHere(life, agent))
        {
            // Only a CLEARED action is checked for uncleared volumes on its path.
            UnclearedOnPath = d.Action.Kind == "CLEARED" ? UnclearedOnPath(f, agent, d) : null
        };
    }

    /// <summary>
    /// Sets the feedback text and its time; null clears both.
    /// </summary>
    private void SetFeedback(RadioLife life, string? text, DateTime now) =>
        (life.Feedback, life.FeedbackUtc) = (text, text is null ? null : now);
}
