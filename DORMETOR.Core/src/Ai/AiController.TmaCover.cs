using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Ai;

/// <summary>The Tower/Radar conversation with one pilot — see \specs\AiAtc.md.
/// The controller answers what the pilot says, and watches the flight and calls
/// when something matters.</summary>
public sealed partial class AiController
{
 private void AlpsWatch(Flight f,RadioLife life,DateTime now,IReadOnlySet<string> insideNow,bool listening){var state=f.State;if(listening||state is null||!Airborne(f))return;
  // A stored handover that is neither in progress nor pending clears the whole stay, so the next
  // airspace C ahead can be offered afresh.
  var stay=StayOf(life);if(stay.Next is not null&&life.State!=RadioState.Alps&&life.Pending?.Template is not("ALPS.leave"or"ALPS.handover"or"ALPS.handover.crossing")){stay.Unit=null;stay.Offered=stay.Cleared=false;stay.LevelFt=null;stay.DescentCleared=false;stay.BelowSince=null;stay.Next=null;}
  // Offered once per stay, only from a FIS unit and only while nothing else is pending.
  if(life.State==RadioState.EnRoute){if(stay.Offered||stay.Cleared||life.Pending is not null||life.UnitKey?.StartsWith("FIS|",StringComparison.Ordinal)!=true)return;
   // Zones already entered come before those ahead, so the one the aircraft is in wins.
   var ahead=f.Situation.Inside.Concat(f.Situation.Ahead).FirstOrDefault(h=>h.Type=="CTA"&&h.Class=="C"&&h.Severity=="alert");
   if(ahead is null)return;
   stay.Offered=true;stay.Unit=AlpsSideAt(f);
   Log.Write(Room.Code,"handover",f.Id,f.Callsign,life.UnitKey!,RadioLife.Name(life.State),null,null,null,null,null,null,null,null,$"to "+stay.Unit+": airspace C ahead ("+ahead.Name+") at the planned level");
   Unsolicited(f,life,Agent(life.UnitKey!),"FIS.alps",now,ContactOf(stay.Unit));return;}
  if(life.State!=RadioState.Alps||life.UnitKey is not{}key)return;
  // Each unit is recorded once; a unit may be listed both inside and ahead. Existing CLEARED or
  // ACK entries are left alone.
  if(stay.Cleared)foreach(var h in f.Situation.Inside.Concat(f.Situation.Ahead).Where(h=>h.Type=="CTA"&&h.Class=="C").GroupBy(h=>h.UnitKey).Select(g=>g.First()))
  {lock(f.Clearances)if(f.Clearances.TryGetValue(h.UnitKey,out var c)&&c.Kind is "CLEARED"or"ACK")continue;
   _fm.Clearance(f.Id,h.UnitKey,"CLEARED",null,null,null,Agent(key).Name+": cleared in airspace Charlie");}
  // One handover at a time: nothing more is decided while a call is pending or a next unit is
  // held.
  if(life.Pending is not null||stay.Next is not null)return;
  // Low means more than 300 ft under the floor: with a floor of 6500 ft, anything under 6200 ft.
  var a=Agent(key);var dest=IcaoOf(f.Destination);var low=state.AltitudeMslFt<AlpsFloorFt(f)-300;
  // The arrival handover needs a Tower or AFIS at the destination and the arrival due, and also
  // either low flight or a cleared descent.
  if((low||stay.DescentCleared)&&dest is not null&&RoleAt(dest)is"TWR"or"AFIS"&&ArrivalDueFor(f,life,dest))
  {var next=AlpsNext(f,life);stay.Next=next;AlpsToArrival(f,life,next,now);Log.Write(Room.Code,"handover",f.Id,f.Callsign,key,RadioLife.Name(life.State),null,null,null,null,null,null,null,null,$"to {next.Unit}: the arrival is due");
   Unsolicited(f,life,a,"ALPS.handover",now,next,altFt:7000);return;}
  // Only zones not yet entered and not of the destination count. They must lie within the entry
  // horizon, and the earliest by ETA is taken.
  var hit=f.Situation.Ahead.Where(h=>h.Severity=="alert"&&h.Type is "CTR"or"TMA"or"FIZ"&&!insideNow.Contains(h.UnitKey)&&Regions.Split(h.UnitKey).Item2!=dest&&EntryHorizon(f,h.UnitKey,dest).Covers(h.EtaSec,h.DistanceNm,15,FisStepNm)).OrderBy(h=>h.EtaSec).FirstOrDefault();
  if(hit is not null)
  {var unit=Regions.Split(hit.UnitKey).Item2;var to=CrossingUnitFor(f,hit.UnitKey,hit.Frequency);life.Warned.Add(hit.UnitKey);
   // Every zone ahead of the same unit is marked warned, so its other parts raise no second call.
   foreach(var h in f.Situation.Ahead.Where(h=>Regions.Split(h.UnitKey).Item2==unit))life.Warned.Add(h.UnitKey);
   life.CrossingKey=hit.UnitKey;life.CrossingAgent=to;CrossingPoints(f,life,to,hit);life.CrossingRequested=false;
   var next=ContactOf(to);stay.Next=next;Log.Write(Room.Code,"handover",f.Id,f.Callsign,key,RadioLife.Name(life.State),null,null,null,null,null,null,null,null,$"to {to}: the {AirspaceName(hit)} ahead");
   Unsolicited(f,life,a,"ALPS.handover.crossing",now,next,new Dictionary<string,string>{["airspace"]=AirspaceName(hit),["minutes"]=WarnMinutesSpoken(f,hit)},nextState:RadioState.CrossingCall);return;}
  // After a cleared descent the aircraft must stay low a scaled 60 s before it is handed over
  // without its report.
  if(stay.DescentCleared&&low)
  {stay.BelowSince??=now;if(now-stay.BelowSince.Value<Scaled(TimeSpan.FromSeconds(60),f))return;
   var next=AlpsNext(f,life);stay.Next=next;AlpsToArrival(f,life,next,now);Log.Write(Room.Code,"handover",f.Id,f.Callsign,key,RadioLife.Name(life.State),null,null,null,null,null,null,null,null,$"to {next.Unit}: below airspace C without the report");
   Unsolicited(f,life,a,"ALPS.handover",now,next,altFt:7000);return;}
  // Any moment above the floor, or without the cleared descent, restarts the 60 s.
  stay.BelowSince=null;}

 /// <summary>How long an inbound waits out a route off the plan before geometry judges it.</summary>
 private bool ArrivalGrace(Flight f,RadioLife life,DateTime now)
 {var w=life.Watch;var state=f.State;
  // Outside the arrival states the watch is emptied, so the next arrival starts its wait anew.
  if(state is null||life.State is not(RadioState.Inbound or RadioState.Circuit)){w.ArrivalFrom=null;w.ArrivalFromLatest=null;w.ArrivalSince=null;w.ArrivalRouteSeen=null;w.ArrivalEntryPassed=false;return false;}
  var route=$"{RadioLife.Name(life.State)}|{life.ArrivalRoute}";
  // The key includes the state, so passing from Inbound to CircuitEntry restarts the wait.
  // ArrivalFrom keeps the first start; ArrivalFromLatest follows each new route.
  if(w.ArrivalSince is null||!string.Equals(w.ArrivalRouteSeen,route,StringComparison.OrdinalIgnoreCase)){w.ArrivalFrom??=(state.Latitude,state.Longitude);w.ArrivalFromLatest=(state.Latitude,state.Longitude);w.ArrivalSince=now;w.ArrivalRouteSeen=route;w.ArrivalEntryPassed=false;}
  // The entry once almost reached ends the wait, however long it took.
  if(!w.ArrivalEntryPassed&&(life.InboundIndex>0||EntryOf(f,life) is{}entry&&GeoMath.DistanceNm(state.Latitude,state.Longitude,entry.Lat,entry.Lon)<=1.5))w.ArrivalEntryPassed=true;
  // Scaled with Sp like the dismount: the minute is a simulated wait, not real time.
  var grace=Scaled(OffRouteArrivalGrace,f);if(OffRouteArrivalGrace>TimeSpan.Zero&&grace<OffRouteJumpMinGrace)grace=TimeSpan.FromTicks(Math.Min(OffRouteJumpMinGrace.Ticks,OffRouteArrivalGrace.Ticks));
  // The wait counts from the last route change, not from the first.
  return now-w.ArrivalSince.Value<grace;}

 /// <summary>The published entry point of the route being flown, at its own cruising level.</summary>
 private (string Point,double Lat,double Lon)? EntryOf(Flight f,RadioLife life)
 {if(ArrIcao(f,life) is not{}icao||life.ArrivalRoute is not{}routeName)return null;
  var p=_s.Procedures.For(icao);
  var routes=life.ArrivalRunway is not null?p?.ArrivalsFor(life.ArrivalRunway):null;
  // With no runway, or no route for it, every published arrival of the field is searched.
  if(routes is null||routes.Count==0)routes=p?.Arrivals is null?null:[.. p.Arrivals.Values.SelectMany(x=>x)];
  var first=routes?.FirstOrDefault(x=>x.Name.Equals(routeName,StringComparison.OrdinalIgnoreCase))?.Points;
  // No entry when the route is unknown, has no points, or its first point is not a known reporting
  // point.
  if(first is null||first.Count==0||_aerodromes.FindReportingPoint(first[0],icao)is not{}point)return null;
  return (PointName(point),point.Lat,point.Lon);}

 /// <summary>The way the aircraft is flying — every leg the dead reckoning covers. The entry and the
 /// field are one leg; each point of the flown route is another. Nothing is invented around them.</summary>
 private List<List<(double Lat,double Lon)>>? WayToEntry(Flight f,RadioLife life)
 {if(life.State is not(RadioState.Inbound or RadioState.Circuit)||life.Watch.ArrivalEntryPassed)return null;
  var legs=new List<List<(double,double)>>();
  if(EntryOf(f,life) is (_,var lat,var lon))
  {var onto=ClearedLine(f,life).Item1;
   // One leg from where the wait first began and one from the latest route change. Distinct drops
   // the second when they are equal.
   foreach(var start in new[]{life.Watch.ArrivalFrom,life.Watch.ArrivalFromLatest}.OfType<(double,double)>().Distinct())
   {var leg=new List<(double,double)>{start,(lat,lon)};
    // The cleared line is appended only when it starts within 0.5 NM of the entry.
    if(onto.Count>=2&&GeoMath.DistanceNm(onto[0].Lat,onto[0].Lon,lat,lon)<0.5)leg.AddRange(onto.Skip(1));
    legs.Add(leg);}}
  var route=new List<(double,double)>();
  if(Field(IcaoOf(f.Departure))is{HasPosition:true}dep)route.Add((dep.Lat,dep.Lon));
  route.AddRange(f.Route.Where(x=>!x.Name.StartsWith("TOD",StringComparison.Ordinal)).Select(x=>(x.Lat,x.Lon)));
  // A single point makes no leg.
  if(route.Count>=2)legs.Add(route);
  return legs;}

 /// <summary>The published point still in the way for the pilot's own leg — the point the approach is sequenced to.</summary>
 private string? OffRoutePoint(Flight f,RadioLife life)
 {switch(life.State)
  {case RadioState.Departure:
    // On a published SID the checkpoint named to the pilot is its last point — the publication's own words.
    if(DepIcao(f,life) is{}icao&&life.DepartureRoute is{}route)
    {var p=_s.Procedures.For(icao);
     var routes=life.DepartureRunway is not null?p?.DeparturesFor(life.DepartureRunway):null;
     if(routes is null||routes.Count==0)routes=p?.Departures is null?null:[.. p.Departures.Values.SelectMany(x=>x)];
     if(routes?.FirstOrDefault(x=>x.Name.Equals(route,StringComparison.OrdinalIgnoreCase))?.Points is{Count:>0}pts
      &&pts[^1]is{}last)
      return _aerodromes.FindReportingPoint(last,icao)is{}point?PointName(point):last;}
    break;
  case RadioState.Inside when life.ExitPoint is{} exit:
    return exit;
  case RadioState.Inbound or RadioState.Circuit:
    // The clamp keeps an index past either end on the first or last point.
    if(life.InboundPoints.Count>0)return life.InboundPoints[Math.Clamp(life.InboundIndex,0,life.InboundPoints.Count-1)];
    if(EntryOf(f,life) is{}entry)return entry.Point;break;}
  // Otherwise the next route point still ahead is used, skipping TOD and landing points.
  return f.Route.Skip(f.NextIndex).FirstOrDefault(w=>!w.Name.StartsWith("TOD",StringComparison.Ordinal)&&!w.Land)?.Name;}

 /// <summary>Whether the Tower staffed by the controller of that aerodrome covers its TMA itself (one frequency).</summary>
 private bool TowerWorksTma(string icao){var tower=Agent("TWR|"+icao).Freq;var app=Agent("APP|"+icao).Freq;return !string.IsNullOrWhiteSpace(tower)&&tower==app;}

 /// <summary>Records the TMA cover of a clearance covering the whole climb out when that Tower works its own TMA.</summary>
 private void StartDepartureCover(Flight f,RadioLife life,Decision d)
 {if(!d.Template.StartsWith("TWR.departure",StringComparison.Ordinal)||d.Action.Kind is not "CLEARED"||d.ClearanceUnit is null)return;
  var (area,icao)=Regions.Split(d.ClearanceUnit);
  // Only a CTR clearance of a four-letter aerodrome starts a cover.
  if(area!="CTR"||icao.Length!=4||!TowerWorksTma(icao))return;
  // Marked warned so entering that TMA raises no crossing call during the climb out.
  var key="TMA|"+icao;life.DepartureTmaCover=key;life.DepartureCoverOutsideFrom=null;life.Warned.Add(key);
  Log.Write(Room.Code,"watchdog",f.Id,f.Callsign,d.Unit,RadioLife.Name(life.State),d.Template,null,null,null,null,null,null,null,$"the departure clearance covers {key} (the Tower works its TMA)");}

 /// <summary>Ends the departure cover of TMA once the aircraft truly left: well outside it away from the
 /// zone, or down again — so the cover (and the release it carries) never outlives the leg.</summary>
 private void DepartureCoverTick(Flight f,RadioLife life,IReadOnlySet<string> insideNow)
 {if(life.DepartureTmaCover is not{}key||f.State is not{}s)return;
  var icao=Regions.Split(key).Item2;
  switch(life.State)
  {case RadioState.Parked or RadioState.Taxiing or RadioState.Landed or RadioState.Vacate:
    EndDepartureCover(f,life,"on the ground");break;
   default:
    // Being inside any area of the aerodrome resets the anchor. The distance counts from where the
    // aircraft was first seen outside, not from the zone.
    if(insideNow.Any(k=>Regions.Split(k).Item2==icao))life.DepartureCoverOutsideFrom=null;
    else if(Airborne(f))
    {life.DepartureCoverOutsideFrom??=(s.Latitude,s.Longitude);
     if(GeoMath.DistanceNm(s.Latitude,s.Longitude,life.DepartureCoverOutsideFrom.Value.Item1,life.DepartureCoverOutsideFrom.Value.Item2)>DepartureCoverOutsideNm)
      EndDepartureCover(f,life,$"{DepartureCoverOutsideNm:0} NM outside");}
    break;}}

 /// <summary>Ends a departure cover: the Tower allowed to let go once the aircraft is gone.</summary>
 private void EndDepartureCover(Flight f,RadioLife life,string why)
 {if(life.DepartureTmaCover is not{}key)return;
  life.DepartureTmaCover=null;life.DepartureCoverOutsideFrom=null;life.Warned.Remove(key);
  // Only a clearance telling the pilot to leave the control zone is removed; any other clearance
  // of that TMA stays.
  lock(f.Clearances)if(f.Clearances.TryGetValue(key,out var c)&&c.Text.Contains("leave the control zone",StringComparison.OrdinalIgnoreCase))f.Clearances.Remove(key);
  lock(f.Acknowledged)f.Acknowledged.Remove(key);
  Log.Write(Room.Code,"watchdog",f.Id,f.Callsign,null,RadioLife.Name(life.State),null,null,null,null,null,null,null,null,$"departure cover of {key} ended: {why}");}

 /// <summary>
 ///  True when the aircraft carries an instruction of the controller who staffs the TMA it is
 ///  about to enter, and names that very aerodrome. That clearance is a promise of an interface
 ///  in order (<see cref="Decisioning.Decide"/>): the pilot leaves the Tower and asks for the
 ///  arrival to the controller already holding what was promised. A clearance of the Tower of a
 ///  neighbouring aerodrome never qualifies — it names another field, and the arrival releases it.
 /// </summary>
 private bool ArrivalCovers(Flight f,RadioLife life,string key)
 {if(life.State is not(RadioState.Inbound or RadioState.Circuit or RadioState.Landed))return false;
  var (area,icao)=Regions.Split(key);var arrival=ArrIcao(f,life);
  if(area!="TMA"||arrival is null||!icao.Equals(arrival,StringComparison.OrdinalIgnoreCase))return false;
  // Only a full CLEARED of the destination CTR counts; an ACK does not.
  lock(f.Clearances)return f.Clearances.TryGetValue("CTR|"+arrival,out var c)&&c.Kind is "CLEARED";}
}
