/*
 * Decide turns one pilot transmission into the controller's Decision. It first tries the checks
 * that apply whatever the radio state, in a fixed order: distress, establishing call, radio check,
 * free weather request, ground departure, return to frequency, ALPS rules and leave request. Only
 * then does it fall into a switch on life.State. Every branch picks a phraseology key and its
 * values and hands them to Build. Many branches also write to the shared RadioLife first, such as
 * runways, intention, inbound index, crossing flags and away flags, so later calls for the same
 * flight see those changes. The order of the checks matters, because any earlier match stops the
 * state handling below it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Ai;

/// <summary>Contrôleur logique SANS intelligence artificielle (script) : il décode la transmission du pilote
/// sur ses MOTS-CLÉS, selon l'état radio tenu dans <see cref="RadioLife"/>, puis construit l'instruction
/// correspondante (clé de phraséologie, valeurs, contact suivant).
/// </summary>
public sealed partial class AiController
{
    /// <summary>
    /// Returns null when nothing applies, which happens only through the default case of the
    /// switch. The life object is changed in place, so its fields can be updated even on paths that
    /// return early.
    /// </summary>
    private Decision? Decide(Flight f, RadioLife life, UnitAgent agent, string text, DateTime now)
    {
        // A null transmission becomes an empty string, so every later Contains and regex call
        // works on a real string.
        string t = text ?? "";

        // Détresse détectée dans le texte du pilote, quel que soit le poste.
        if (EmergencyDecision(f, life, agent, t, now, out Decision? emergency)) return emergency;

        // ÉTABLISSEMENT : premier message d'appel du pilote.
        if (!AwaitsReadbackFrom(life, agent) && IsEstablishingText(t, f.Callsign))
        {
            // The establishment time is copied from the last contact time, not from now.
            life.EstablishedUtc = life.LastContactUtc;
            // FIS and ALPS stations answer with the FIS establish key, and every other role uses
            // the generic one.
            return Build(f, life, agent, agent.Role is "FIS" or "ALPS" ? "FIS.establish" : "MISC.establish",
                null, "establishing_call");
        }

        // VÉRIFICATION RADIO reçue (message court).
        if (!AwaitsReadbackFrom(life, agent) && RadioCheckRx.IsMatch(t) && t.Length < 80)
            return Build(f, life, agent, "MISC.radioCheck.answer", null, "radio_check");

        // WX LIBRE : seulement en SOUS-ÉTATS CONFIRMÉS.
        if (agent.Role == "FIS" && Regex.IsMatch(t, @"\brequest the .* weather\b|\bweather\b", RegexOptions.IgnoreCase)
            && life.State is RadioState.AfisArrival or RadioState.FisChange)
        {
            // A destination with no ICAO still produces an answer: the spoken "to" value falls
            // back to the word "destination".
            string? icao = IcaoOf(f.Destination);
            CardValues v = CardOf(icao);
            return Build(f, life, agent, "FIS.weather",
                new Dictionary<string, string> { ["qnh"] = $"{v.Qnh}", ["wind"] = v.Wind, ["to"] = icao == null ? "destination" : SpokenAerodrome(icao) },
                "request", v.Qnh);
        }

        // SOL : départ au sol.
        Decision? ground = GroundDecision(f, life, agent, t, now);
        // Ground handling comes before the away-from-frequency check, so a ground case never
        // clears the away flags.
        if (ground != null) return ground;

        // EN GARDE : retour du pilote sur la fréquence.
        if (life.AwayFromFrequency && life.WithFis && agent.Role is "FIS" or "ALPS")
        {
            // The away flags are cleared on any transmission from a pilot marked away on a FIS or
            // ALPS frequency. The "back" reply is given only when the text matches
            // BackOnFrequencyRx; otherwise processing goes on with the flags already reset.
            life.AwayFromFrequency = false; life.AwaySinceUtc = null;
            if (BackOnFrequencyRx.IsMatch(t))
                return Build(f, life, agent, "MISC.leave.back", null, "initial_call");
        }

        // ALPS : une demande de départ passe au traitement du départ ci-dessous
        if (agent.Role == "ALPS" && IsLeaveRequest(t))
        { /* on retombe sur le départ ci-dessous */ }
        else
        {
            // AlpsRules runs for every agent except an ALPS station that receives a leave request.
            // A null result lets the message go on to the leave and state handling below.
            var alps = AlpsRules(f, life, agent, t, now);
            if (alps != null) return alps;
        }

        // DEMANDE DE DÉPART de la fréquence.
        if (IsLeaveRequest(t))
        {
            // When LeaveDecision yields nothing, the message falls through to the state switch
            // instead of being dropped.
            Decision? leave = LeaveDecision(f, life, agent, now);
            if (leave != null) return leave;
        }

        switch (life.State)
        {
            case RadioState.Delivery:
            {
                string? icao = IcaoOf(f.Departure);
                CardValues v = CardOf(icao);
                // The next contact is the ground unit of the departure aerodrome when one exists.
                // Otherwise a tower key is built as "TWR|" plus the ICAO, for example "TWR|LFxx".
                AiContact nextTower = ContactOf(GroundUnitAt(icao) ?? $"TWR|{icao}");
                return Build(f, life, agent, "DEL.startup",
                    new Dictionary<string, string> { ["qnh"] = $"{v.Qnh}", ["nextUnit"] = nextTower.Name, ["nextFreq"] = nextTower.Freq },
                    "request", v.Qnh, contact: nextTower,
                    clearanceUnit: "~");
            }

            case RadioState.TaxiRequest:
            case RadioState.Taxiing:
                return TaxiClearance(f, life, agent);

            case RadioState.HoldingPoint:
            {
                string? icao = IcaoOf(f.Departure);
                // EnsureDeparture runs before the card lookup, so CardOf receives the departure
                // runway it may have set.
                EnsureDeparture(f, life);
                CardValues v = CardOf(icao, life.DepartureRunway);
                // The runway already held in life wins over the card's runway.
                string? rwy = life.DepartureRunway ?? v.Runway;
                if (rwy != null && WrongHoldingPoint(f, life, agent, rwy, v) is { } wrong) return wrong;   // refus + pas Effect
                var dep = Build(f, life, agent, "TWR.departure.ready",
                    new Dictionary<string, string> { ["rwy"] = rwy!, ["wind"] = v.Wind, ["route"] = life.DepartureRoute!, ["atis"] = v.Atis },
                    "ready_departure", null, null, rwy, life.DepartureRoute, clearanceUnit: "~");
                // The runway is attached through Effect only on this accepted path. The
                // wrong-holding-point refusal above returns before this line.
                if (rwy != null) Effect(dep, () => life.DepartureRunway = rwy);
                return dep;
            }

            case RadioState.Departure:
            {
                // A pending handover contact takes priority, and the information service contact
                // is the fallback.
                AiContact then = life.Handover ?? InformationContact(f, life);
                return Build(f, life, agent, "TWR.departure.exit", new Dictionary<string, string> { ["nextUnit"] = then.Name, ["nextFreq"] = then.Freq },
                    "report_leaving", contact: then, clearanceUnit: "~");
            }

            case RadioState.AfisDeparture:
            {
                string? icao = IcaoOf(f.Departure);
                CardValues v = CardOf(icao, life.DepartureRunway);
                // Either the word "leaving" or the flight being airborne is enough to give the
                // exit and handover. Otherwise the pilot gets the departure information with the
                // card's runway and wind.
                if ((t.Contains("leaving", StringComparison.OrdinalIgnoreCase)) || Airborne(f))
                {
                    AiContact then = life.Handover ?? InformationContact(f, life);
                    return Build(f, life, agent, "AFIS.departure.exit", new Dictionary<string, string> { ["nextUnit"] = then.Name, ["nextFreq"] = then.Freq },
                        "report_leaving", contact: then, clearanceUnit: "~");
                }
                return Build(f, life, agent, "AFIS.departure", new Dictionary<string, string> { ["rwy"] = v.Runway, ["wind"] = v.Wind },
                    "ready_departure", null, null, v.Runway, clearanceUnit: "~");
            }

            case RadioState.FisInitial:
            case RadioState.FisChange:
            {
                // The regional QNH is passed both as a phrase value and as the decision's QNH,
                // with 7000 as the squawk value.
                int qnh = RegionalQnh(f);
                // The same reply serves both states, and only the phraseology key differs between
                // a first call and a frequency change.
                string key = life.State == RadioState.FisChange ? "FIS.change.initial" : "FIS.initial";
                return Build(f, life, agent, key, new Dictionary<string, string> { ["qnh"] = qnh.ToString() },
                    "initial_call", qnh, 7000, clearanceUnit: "~");
            }

            case RadioState.EnRoute:
                // A crossing request is turned into a warning only for a FIS agent, and only when
                // CrossingAheadForFis finds a crossing ahead.
                if (agent.Role == "FIS" && IsCrossingRequest(t) && CrossingAheadForFis(f, life))
                {
                    Move(f, life, RadioState.Warning, now, "crossing requested");
                    // Decide is called again with the same text after the move to Warning, so the
                    // request is answered by the Warning case. This does not re-run the en-route
                    // checks.
                    return Decide(f, life, agent, t, now); /* le FIS prend la demande sur le cas Warning */
                }
                // Either phrase ends the en-route exchange with the blind touch-and-go leave
                // message.
                if (t.Contains("leaving your frequency", StringComparison.OrdinalIgnoreCase)
                    || t.Contains("touch and go", StringComparison.OrdinalIgnoreCase))
                    return Build(f, life, agent, "BLIND.touchgo.leave", null, "report_leaving", clearanceUnit: "~");
                // ALPS : la décision relève de ses propres règles
                if (agent.Role == "ALPS")
                    return AlpsDecision(f, life, agent, t, now);
                // The nearest reporting point is searched within 6.0 of the current position,
                // keeping at most one. With no position the search uses 0,0. With no hit, Item1 is
                // null and the point value stays null.
                var cross = _aerodromes.NearestReportingPoints(f.State?.Latitude ?? 0, f.State?.Longitude ?? 0, 6.0, 1).FirstOrDefault().Item1;
                return Build(f, life, agent, "FIS.position", new Dictionary<string, string> { ["point"] = cross == null ? null : PointName(cross) },
                    "position_report", clearanceUnit: "~");

            case RadioState.Warning:
                // Remaining clear drops the whole crossing context, including aerodrome siblings,
                // crossing key and agent, and transit, before the acknowledgement.
                if (t.Contains("remain clear", StringComparison.OrdinalIgnoreCase) || t.Contains("remaining clear", StringComparison.OrdinalIgnoreCase))
                {
                    ForgetAerodromeSiblings(f, life);
                    life.CrossingKey = null; life.CrossingAgent = null;
                    life.Transit = null;
                    return Build(f, life, agent, "FIS.warning.clear", null, "remain_clear", clearanceUnit: "~");
                }
                // Without a recorded crossing agent there is no one to hand over to, so the pilot
                // is asked to say again.
                AiContact? nextService = life.CrossingAgent == null ? null : ContactOf(life.CrossingAgent!);
                if (nextService == null) return Build(f, life, agent, "MISC.sayagain.request", null, "unintelligible");
                // When the crossing service is this same station, it gives the clearance itself
                // instead of handing over.
                if (SameStation(agent, nextService))
                    return InformationClears(f, life, agent);
                // This is the second pass. Suppose a first Warning message sent the request and
                // set CrossingRequested; the next message then resets the flag and hands over,
                // with the next state forced to CrossingCall.
                if (life.CrossingRequested)                        // clairance reçue → transfert trans-service
                {
                    life.CrossingRequested = false;
                    return Build(f, life, agent, "FIS.handover", new Dictionary<string, string> { ["point"] = life.ReportPoint! },
                        "position_report", contact: nextService, clearanceUnit: "~") with
                    { NextState = RadioLife.Name(RadioState.CrossingCall) };
                }
                string? ck = life.CrossingKey;
                // The aerodrome part of the crossing key is warned before the request is built.
                if (ck != null) WarnAerodrome(life, Regions.Split(ck).Airport);
                var d = Build(f, life, agent, "FIS.warning.request", new Dictionary<string, string> { ["point"] = life.ReportPoint!, ["nextUnit"] = nextService.Name, ["nextFreq"] = nextService.Freq },
                    "request", null, null, null, null, life.ReportPoint != null ? new[] { life.ReportPoint } : null, nextService,
                    clearanceUnit: "~");
                // Without a report point there is nothing to wait for, so the request moves
                // straight to CrossingCall and CrossingRequested stays false.
                if (life.ReportPoint == null) return d with { NextState = RadioLife.Name(RadioState.CrossingCall) };
                // With a report point, the flag makes the next Warning message take the handover
                // branch above.
                life.CrossingRequested = true;
                return d;

            case RadioState.CrossingCall:
                return CrossingDecision(f, life, agent, now);

            case RadioState.Inside:
            {
                AiContact egress = life.Handover ?? InformationContact(f, life);
                // Takes the first active volume, looking at the volumes inside before those
                // ahead. With none, the crossing key gives the type, and "TMA|" stands in when
                // there is no key.
                var h = f.Situation.Inside.Concat(f.Situation.Ahead).FirstOrDefault(x => x.Active);
                // A squawk assigned on either the flight or the radio life makes the exit message
                // include the return to 7000 and sets 7000 as the squawk value.
                bool squawked = f.AssignedSquawk != null || life.AssignedSquawk != null;
                return Build(f, life, agent, "XING.exit", new Dictionary<string, string>
                {
                    ["volume"] = VolumeWord(h?.Type ?? Regions.Split(life.CrossingKey ?? "TMA|").Item1),
                    ["nextUnit"] = egress.Name, ["nextFreq"] = egress.Freq,
                    ["squawk7000"] = squawked ? "7000" : null
                }, "report_leaving", null, squawked ? 7000 : null, contact: egress, clearanceUnit: "~");
            }

            case RadioState.Alps:
                return AlpsDecision(f, life, agent, t, now);

                // — ARRIVÉE SUR AÉRODROME : annonce puis suivi/séquence —
            case RadioState.ArrivalCall:
                // The stored intention is replaced only when this text yields one, so an earlier
                // "touch and go" survives a message that does not mention it.
                life.Intention = IntentionOf(t) ?? life.Intention;
                NoteRequestedArrival(f, life, t);
                return ArrivalDecision(f, life, agent);

            case RadioState.AfisArrival:
            {
                string? arrIcao = IcaoOf(f.Destination);
                CardValues v = CardOf(arrIcao, life.ArrivalRunway);
                if (t.Contains("final", StringComparison.OrdinalIgnoreCase))
                    return Build(f, life, agent, "AFIS.arrival.final", new Dictionary<string, string> { ["rwy"] = v.Runway, ["wind"] = v.Wind },
                        "position_report", null, null, v.Runway, clearanceUnit: "~");
                // The join is given once the last inbound point has been reached, for example
                // index 2 with three points. It is also given when the pilot mentions a sector
                // while an arrival route is already recorded.
                if ((life.InboundPoints.Count > 0 && life.InboundIndex >= life.InboundPoints.Count - 1)
                    || (t.Contains("sector", StringComparison.OrdinalIgnoreCase) && life.ArrivalRoute != null))
                    return Build(f, life, agent, "AFIS.arrival.join", new Dictionary<string, string> { ["rwy"] = v.Runway, ["join"] = "downwind" },
                        "position_report", null, null, v.Runway, clearanceUnit: "~");
                // Otherwise this is the first AFIS arrival call, so the route and runway are
                // stored in life for the following messages.
                var route = arrIcao == null ? null : ArrivalRouteOf(f, arrIcao, v.Runway);
                life.ArrivalRoute = route?.Name;
                life.ArrivalRunway = v.Runway;
                var arrCfg = _s.Procedures.For(arrIcao ?? "");
                // The spoken name of the first configured AFIS sector is used, and the arrival
                // route name is the fallback. The same text fills both the point and the route.
                string? hi = arrCfg?.AfisSectors?.FirstOrDefault()?.Spoken ?? route?.Name;
                return Build(f, life, agent, "AFIS.arrival", new Dictionary<string, string>
                {
                    ["rwy"] = v.Runway, ["qnh"] = $"{v.Qnh}", ["point"] = hi, ["route"] = hi
                }, "initial_call", v.Qnh, null, v.Runway, clearanceUnit: "~");
            }

            case RadioState.Inbound:
            {
                life.Intention = IntentionOf(t) ?? life.Intention;
                string? apIcao = ArrIcao(f, life);
                CardValues v = CardOf(apIcao, life.ArrivalRunway);
                string? rwy = life.ArrivalRunway ?? v.Runway;
                // The callsign is removed first, so its characters cannot be taken for a point
                // name. Example: with points [A, B, C], a report of B (index 1) gives InboundIndex
                // 2 and a next point of C. A report matching no point advances the index by one.
                life.InboundIndex = (ReportedInboundIndex(life, string.IsNullOrEmpty(f.Callsign) ? t : t.Replace(f.Callsign!, " ", StringComparison.OrdinalIgnoreCase)) + 1) ?? life.InboundIndex + 1;
                // The reported point is the one just before the new index, and it is null when the
                // index is out of range.
                string? reportedPoint = life.InboundIndex - 1 >= 0 && life.InboundIndex - 1 < life.InboundPoints.Count ? life.InboundPoints[life.InboundIndex - 1] : null;
                // While points remain, the next one is given. Once the index reaches the list
                // length, the join decision takes over.
                if (life.InboundIndex < life.InboundPoints.Count)
                    return Build(f, life, agent, "TWR.arrival.inbound",
                        new Dictionary<string, string> { ["point"] = reportedPoint, ["nextPoint"] = life.InboundPoints[life.InboundIndex] },
                        "position_report", null, null, null, null, new[] { life.InboundPoints[life.InboundIndex] }, clearanceUnit: "~");
                return JoinDecision(f, life, agent, apIcao, rwy, reportedPoint);
            }

            case RadioState.Circuit:
            {
                string? circIcao = ArrIcao(f, life);
                CardValues v = CardOf(circIcao, life.ArrivalRunway);
                string ckey = life.ArrivalRunway ?? v.Runway;
                life.Intention = IntentionOf(t) ?? life.Intention;
                // Any report other than final is answered with the downwind acknowledgement for
                // the runway.
                if (!IsFinalReport(t))
                {
                    return Build(f, life, agent, "TWR.arrival.downwind", new Dictionary<string, string> { ["rwy"] = ckey },
                        "position_report", clearanceUnit: "~");
                }
                var field = Field(circIcao);
                // Another flight in the room departing from this field makes the arriving aircraft
                // a number in sequence behind it, and the other flight's type is named.
                if (field != null && _fm.FlightsIn(Room.Id).Any(x => x != f && x.Departure == field.Icao))
                    return Build(f, life, agent, "TWR.arrival.number",
                        new Dictionary<string, string> { ["type"] = _fm.FlightsIn(Room.Id).First(x => x != f && x.Departure == field.Icao).AircraftType },
                        "position_report", kindOverride: "INSTRUCTION", clearanceUnit: "~");
                if (RunwayOccupied(f, circIcao))    // derrière le trafic en finale
                    return Build(f, life, agent, "TWR.arrival.number",
                        new Dictionary<string, string> { ["type"] = _fm.FlightsIn(Room.Id).First(x => x != f && x.Destination == circIcao).AircraftType },
                        "position_report", kindOverride: "INSTRUCTION", clearanceUnit: "~");
                // With no stated intention, a pending touch-and-go at an aerodrome not yet done
                // counts as "touch and go".
                string? intent = life.Intention ?? (life.TouchGoIcao != null && !life.TouchGoDone ? "touch and go" : null);
                string key = intent == "touch and go" ? "TWR.arrival.final.touchgo"
                    : intent == "low approach" ? "TWR.arrival.final.lowapproach"
                    : "TWR.arrival.final";
                // The landing clearance and the time of the final call are recorded before the
                // reply is returned.
                life.LandingCleared = true;
                life.FinalCallUtc = now;
                return Build(f, life, agent, key, new Dictionary<string, string> { ["rwy"] = ckey, ["wind"] = v.Wind },
                    "position_report", null, null, ckey, clearanceUnit: "~");
            }

            case RadioState.Vacate:
            {
                string? exitIcao = IcaoOf(f.Destination);
                // Parking comes from the ground service first, then from the first configured
                // parking with no kind or kind "GA", and last from a fixed "the GA apron".
                string? parking = _s.Ground?.Arrival(f).Parking
                    ?? _s.Procedures.For(exitIcao ?? "")?.Parking?.FirstOrDefault(p => p.Kind is null or "GA")?.Spoken;
                parking ??= "the GA apron";
                return Build(f, life, agent, "GND.taxi.parking",
                    new Dictionary<string, string> { ["parking"] = parking }, "request", clearanceUnit: "~");
            }

            case RadioState.Landed:
                return Build(f, life, agent, "MISC.standby", null, "other");

            case RadioState.TouchGoAway:
                return Build(f, life, agent, "BLIND.touchgo.back", new Dictionary<string, string>
                {
                    ["point"] = f.Route.FirstOrDefault(w => w.TouchGo)?.Name.Split(' ')[0]
                }, "initial_call", null, 7000, clearanceUnit: "~");

            default:
                // Any other state gets no reply.
                return null;
        }
    }
}
