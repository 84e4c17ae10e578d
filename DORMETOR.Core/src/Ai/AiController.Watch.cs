using DORMETOR.Core.Flights;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    /// <summary>
    /// The watchdog of one flight, once a tick: the ground, the departure cover and the Alpine
    /// band, the read-back deadline, the first call, the Information's arrival handover and
    /// airspace warning, the final, then the watch rows. While a transcript of the pilot is still
    /// on its way, no deadline runs out and nothing new is offered over it.
    /// </summary>
    private void Watch(Flight f, RadioLife life, DateTime now)
    {
        var insideNow = f.Situation.Inside.Select(h => h.UnitKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var listening = TranscriptInFlight(f, now);
        WatchGround(f, life, now);
        DepartureCoverTick(f, life, insideNow);
        AlpsWatch(f, life, now, insideNow, listening);
        if (!listening)
        {
            // A clearance not read back in time: a runway clearance is restated, any other is asked
            // for once, then stands without it.
            if (life.Pending is { MustReadBack: true } p && life.PendingSinceUtc is { } since
                && now - since >= Scaled(ReadbackWait, f) && !IsHuman(p.Unit))
            {
                if (IsRunwayClearance(p)) RunwayNoReadback(f, life, p, now);
                else if (life.ReadbackNags == 0)
                {
                    life.ReadbackNags++;
                    life.ReadbackNagUtc = now;
                    life.PendingSinceUtc = now;
                    SetFeedback(life, "read back: " + string.Join(", ", p.Readback), now);
                    Unsolicited(f, life, Agent(p.Unit), "MISC.readback", now);
                }
                else StandWithoutReadback(life, p, now);
            }
            // The first call that fell due and never came: the unit calls him up.
            if (life.FirstCallTimer is { } first && now >= first.DueUtc)
            {
                life.FirstCallTimer = null;
                life.FirstCallDueUtc = null;
                if (life.LastContactUtc < first.StartUtc)
                    WatchCall(f, life, "WATCH.callUp", now, "no first call after the handover",
                        feedback: "make your first call to " + (life.UnitKey is { } uk ? Agent(uk).Name : "the unit"));
            }
            if (life.WithFis && life.State != RadioState.TouchGoAway && Airborne(f)
                && (life.FisKey ?? life.UnitKey) is { } fisKey && life.Pending is null)
            {
                var dest = IcaoOf(f.Destination);
                var arr = NextTouchGo(f) ?? dest;
                // The arrival aerodrome takes him once its arrival call is due ([8.1]).
                if (arr is not null && !life.Warned.Contains("DEST|" + arr) && ArrivalDueFor(f, life, arr))
                    HandToArrival(f, life, fisKey, arr, dest!, now, "the arrival call is due");
                // A controlled volume ahead, not his arrival's and not the departure's while still
                // near it, is warned of once within its horizon ([7.1]).
                else if (life.State == RadioState.EnRoute && life.CrossingKey is null
                         && f.Situation.Ahead.Where(h => IsControlledVolume(h) && !insideNow.Contains(h.UnitKey)
                                && !life.Warned.Contains(h.UnitKey) && Regions.Split(h.UnitKey).Airport is var ad
                                && ad != dest && ad != arr && (ad != IcaoOf(f.Departure) || !NearDeparture(f))
                                && EntryHorizon(f, h.UnitKey, dest!).Covers(h.EtaSec, h.DistanceNm, 15, FisStepNm))
                             .OrderBy(h => h.EtaSec).FirstOrDefault() is { } hit)
                {
                    var to = CrossingUnitFor(f, hit.UnitKey, hit.Frequency);
                    life.Warned.Add(hit.UnitKey);
                    life.CrossingKey = hit.UnitKey;
                    life.CrossingAgent = to;
                    CrossingPoints(f, life, to, hit);
                    life.CrossingRequested = false;
                    PreferTowerForAerodrome(f, life, fisKey, hit);
                    Unsolicited(f, life, Agent(fisKey), "FIS.warning.request", now, ContactOf(life.CrossingAgent!),
                        nextState: RadioState.Warning);
                }
            }
        }
        FinalWatch(f, life, now);
        WatchRows(f, life, now);
        life.PrevInside = insideNow;
    }
}
