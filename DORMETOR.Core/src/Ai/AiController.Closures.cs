/*
 * Nested helper types hold the state that AiController's lambdas and local logic share; the
 * classes pair public fields with small methods: predicates that filter flights, airspace volumes,
 * hits and routes, and actions that build leave and handover decisions or send taxi commands to
 * the ground service. Constructors do nothing, so the caller must fill every field a method reads
 * before calling it. Some scopes link to others instead of copying: DestinationScope works through
 * a LeaveScope, EntryScope through a UnitScope, and TakeOffScope through ParkingScope to
 * BrainScope, so a change to a shared field is seen by all of them. CrossedVolumes keeps state
 * across calls, which Visit updates point by point.
 */
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Model;
using DORMETOR.Core.Settings;
using DORMETOR.Core.Sources;


namespace DORMETOR.Core.Ai;

public sealed partial class AiController {
    private sealed partial class OtherFlightScope {
        /// <summary>
        /// Compares by Id only, so two Flight objects with the same Id count as the same flight.
        /// </summary>
        internal bool IsOther(Flight o) {
            return o.Id != f.Id;
        }
    }

    private sealed class NotInLast {
        public List<string> inLast;

        public NotInLast() {
        }

        /// <summary>
        /// List.Contains uses ordinal, case-sensitive equality, and throws if inLast was never set.
        /// </summary>
        internal bool IsNew(string i) {
            return !inLast.Contains(i);
        }
    }

    private sealed class DepartureVolumes {
        public string fromIcao;

        public List<Airspace> volumes;

        public double groundFt;

        public AircraftState st;

        public DepartureVolumes() {
        }

        /// <summary>
        /// Only CTR, TMA and FIZ volumes qualify, and only when the unit taken from the designator
        /// equals fromIcao ignoring case.
        /// </summary>
        internal bool IsOwnUnit(Airspace a) {
            string b = a.Type;
            bool c;
            if (b == "CTR" || b == "TMA" || b == "FIZ") {
                c = true;
            }
            else {
                c = false;
            }

            return c && Airspace.UnitOf(a.Designator).Equals(fromIcao, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Item1 is latitude, Item2 longitude and Item4 altitude in feet; Item3 is not read. Height
        /// above ground is clamped at zero, so altitude 1500 over ground 1800 is tested as height
        /// 0.
        /// </summary>
        internal bool IsInside((double, double, double, double) p) {
            return volumes.Any((Airspace v) => v.ContainsPoint(p.Item1, p.Item2) && v.ContainsAltitude(p.Item4, Math.Max(0.0, p.Item4 - groundFt), st.QnhHpa));
        }
    }

    private sealed class RouteByName {
        public string name;

        public RouteByName() {
        }

        internal bool Matches(PublishedRoute x) {
            return x.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class LeaveScope {
        public AiController owner;

        public Flight f;

        public RadioLife life;

        public UnitAgent agent;

        public DateTime now;

        public HashSet<string> inside;

        public LeaveScope() {
        }

        /// <summary>
        /// Builds a "MISC.leave.request" decision towards next. When squawk7000 is set, 7000 goes
        /// both into the template values and into the squawk argument.
        /// </summary>
        internal Decision RequestLeave(AiContact next, RadioState? state = null, bool toFis = false, bool squawk7000 = false) {
            AiController aiController = owner;
            Flight flight = f;
            RadioLife life = this.life;
            UnitAgent agent = this.agent;
            string facts = "MISC.leave.request";
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "squawk7000", squawk7000 ? "7000" : null }
            };
            string to = "request";
            AiContact? moveTo = next;
            int? squawk;
            if (!squawk7000) {
                int? num2 = null;
                squawk = num2;
            }
            else {
                squawk = 7000;
            }

            // The with copy overwrites NextState, so it ends up null whenever no state is given,
            // whatever Build put there.
            Decision decision = aiController.Build(flight, life, agent, facts, values, to, null, squawk, null, null, null, moveTo, null, null, null, null, null, "~") with {
                NextState = state.HasValue ? RadioLife.Name(state.Value) : null
            };
            // Set on the copy after the with expression, so it is the value the caller receives.
            decision.HandsToFis = toFis;
            return decision;
        }

        internal Decision RemainLeaving(string point) {
            AiController aiController = owner;
            Flight flight = f;
            RadioLife life = this.life;
            UnitAgent agent = this.agent;
            string facts = "MISC.leave.remain";
            // A null point falls back to the text "leaving the zone".
            Dictionary<string, string> values = new Dictionary<string, string> { { "point", point ?? "leaving the zone" } };
            string to = "request";
            return aiController.Build(flight, life, agent, facts, values, to, null, null, null, null, null, null, null, null, null, "INSTRUCTION");
        }

        internal IEnumerable<AirspaceHit> HitsAhead(Quantity q) {
            // The same 60.0 and 1.0 pair is passed to Covers in DestinationScope.IsEntryDue.
            return owner._fm.AheadWithin(f, q, 60.0, 1.0);
        }
    }

    private sealed class EndsWithAerodrome {
        public string d0;

        public EndsWithAerodrome() {
        }

        /// <summary>
        /// Case-insensitive suffix test on "|" plus d0: with d0 "XXXX", "TWR|XXXX" matches but a
        /// bare "XXXX" does not.
        /// </summary>
        internal bool Matches(string k) {
            return k.EndsWith("|" + d0, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class DestinationScope {
        public string dest;

        public LeaveScope leave;

        public DestinationScope() {
        }

        /// <summary>
        /// Marks DEST, CTR and TMA of ad as warned, then builds the leave request towards the tower
        /// or AFIS at ad.
        /// </summary>
        internal Decision HandOver(string ad) {
            leave.life.Warned.Add("DEST|" + ad);
            // Joins two one-element arrays, so exactly the keys "CTR|" + ad and "TMA|" + ad are
            // added.
            foreach (string key in new string[1] { "CTR|" + ad }.Concat(new string[1] { "TMA|" + ad })) {
                leave.life.Warned.Add(key);
            }

            // The inequality is ordinal and case-sensitive. A handover at an aerodrome other than
            // dest turns the plan into a touch and go there: arrival runway and route are cleared
            // and inbound points restart from index 0.
            bool flag = ad != dest;
            if (flag) {
                leave.life.TouchGoIcao = ad;
                leave.life.TouchGoDone = false;
                leave.life.ArrivalRunway = null;
                leave.life.ArrivalRoute = null;
                leave.life.Intention = "touch and go";
                leave.life.InboundPoints.Clear();
                leave.life.InboundIndex = 0;
            }

            // Exact, case-sensitive comparison: any role other than "AFIS" leads to the TWR
            // contact and RadioState.AutoTower.
            bool toFis = leave.owner.RoleAt(ad) == "AFIS";
            leave.owner.FirstCallDue(leave.f, leave.life, leave.now, leave.owner.AudioOf(PilotCall));
            return leave.RequestLeave(leave.owner.ContactOf((toFis ? "AFIS|" : "TWR|") + ad), toFis ? RadioState.AutoAfis : RadioState.AutoTower, toFis: false);
        }

        /// <summary>
        /// True only for an alert on a CTR, TMA or FIZ unit the flight is not already inside; the
        /// entry horizon for that unit and dest then decides from the hit's ETA and distance. Other
        /// hits return false without consulting the horizon.
        /// </summary>
        internal bool IsEntryDue(AirspaceHit h) {
            bool flag = h.Severity == "alert";
            if (flag) {
                string type = h.Type;
                bool flag2 = (type == "CTR" || type == "TMA" || type == "FIZ") ? true : false;
                flag = flag2;
            }

            if (flag && !leave.inside.Contains(h.UnitKey)) {
                return leave.owner.EntryHorizon(leave.f, h.UnitKey, dest).Covers(h.EtaSec, h.DistanceNm, 60.0, 1.0);
            }

            return false;
        }
    }

    private sealed class NameSet {
        public HashSet<string> names;

        public NameSet() {
        }

        /// <summary>
        /// Stores both the raw and the Normalizer.Plain form, so a later lookup by either form
        /// succeeds; null or blank names are skipped.
        /// </summary>
        internal void Add(string n) {
            if (!string.IsNullOrWhiteSpace(n)) {
                names.Add(n);
                names.Add(Normalizer.Plain(n));
            }
        }

        /// <summary>
        /// Tries the raw form first and normalizes only on a miss; case handling follows whatever
        /// comparer the HashSet was created with.
        /// </summary>
        internal bool Contains(string p) {
            if (!names.Contains(p)) {
                return names.Contains(Normalizer.Plain(p));
            }

            return true;
        }
    }

    private sealed class UnitScope {
        public UnitAgent com1;

        public string dest;

        public UnitScope() {
        }

        /// <summary>
        /// Exact key match ignoring case first, otherwise SameAerodromeUnit decides whether both
        /// keys belong to one aerodrome unit.
        /// </summary>
        internal bool IsSameUnit(string k) {
            if (!k.Equals(com1.Key, StringComparison.OrdinalIgnoreCase)) {
                return AiController.SameAerodromeUnit(k, com1.Key);
            }

            return true;
        }
    }

    private sealed class EntryScope {
        public HashSet<string> inside;

        public UnitScope unit;

        public EntryScope() {
        }

        /// <summary>
        /// Unlike IsEntryDue, FIZ is not accepted here. Units at unit.dest (ordinal comparison) are
        /// skipped, and the agent key built from unit key and frequency must belong to the same
        /// unit as com1.
        /// </summary>
        internal bool IsEntryAhead(AirspaceHit h) {
            bool flag = h.Severity == "alert";
            if (flag) {
                string type = h.Type;
                bool flag2 = (type == "CTR" || type == "TMA") ? true : false;
                flag = flag2;
            }

            if (flag && !inside.Contains(h.UnitKey) && Regions.Split(h.UnitKey).Item2 != unit.dest) {
                return unit.IsSameUnit(AgentKeyOf(h.UnitKey, h.Frequency));
            }

            return false;
        }
    }

    private sealed class CrossedVolumes {
        public string icao;

        public string untilExitOf;

        public List<Airspace> until;

        public bool inUntil;

        public bool done;

        public List<Airspace> volumes;

        public List<string> found;

        public double alt;

        public double groundFt;

        public AircraftState st;

        public CrossedVolumes() {
        }

        /// <summary>
        /// With icao null every CTR or TMA passes; otherwise the aerodrome part of the unit key
        /// must equal icao ignoring case.
        /// </summary>
        internal bool IsOwnUnit(Airspace a) {
            (string, string) tuple = Regions.Split(a.UnitKey);
            string item = tuple.Item1;
            string item2 = tuple.Item2;
            bool flag = true;
            if (flag) {
                bool flag2 = (item == "CTR" || item == "TMA") ? true : false;
                flag = flag2;
            }

            return flag && (icao == null || item2.Equals(icao, StringComparison.OrdinalIgnoreCase));
        }

        internal bool IsUntilUnit(Airspace a) {
            return a.UnitKey.Equals(untilExitOf, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Once the path has been inside an until volume, the first point outside it sets done and
        /// is not scanned. For points A outside, B inside and C outside, A and B are scanned and C
        /// only sets done. Visit never reads done, so the caller must stop feeding points once it
        /// is set.
        /// </summary>
        internal void Visit(double lat, double lon) {
            if (until != null && until.Count > 0) {
                if (until.Any((Airspace v) => v.ContainsPoint(lat, lon))) {
                    inUntil = true;
                }
                else if (inUntil) {
                    done = true;
                    return;
                }
            }

            foreach (Airspace volume in volumes) {
                // Every point is tested at the same alt; found stays free of duplicates ignoring
                // case.
                if (!found.Contains(volume.UnitKey, StringComparer.OrdinalIgnoreCase) && volume.ContainsPoint(lat, lon) && volume.ContainsAltitude(alt, Math.Max(0.0, alt - groundFt), st.QnhHpa)) {
                    found.Add(volume.UnitKey);
                }
            }
        }
    }

    private sealed class PointScope {
        public string point;

        public string waypoint;

        public Regex rx;

        public PointScope() {
        }

        /// <summary>
        /// Null names never match; otherwise the PositionCheck.Key form is compared against point
        /// first, then waypoint.
        /// </summary>
        internal bool IsPoint(string n) {
            if (n != null) {
                string item = PositionCheck.Key(n);
                if (!(item == PositionCheck.Key(point))) {
                    return item == PositionCheck.Key(waypoint);
                }

                return true;
            }

            return false;
        }

        internal bool IsAtcCall(RadioExchange e) {
            if (e.Who == "ATC") {
                return rx.IsMatch(e.Text);
            }

            return false;
        }

        /// <summary>
        /// Plain case-sensitive name equality, unlike IsPoint, which compares through
        /// PositionCheck.Key.
        /// </summary>
        internal bool IsWaypoint(SimWaypoint r) {
            return r.Name == waypoint;
        }
    }

    private sealed class RouteScope {
        public string routeName;

        public string icao;

        public AiController owner;

        public RouteScope() {
        }

        internal bool Matches(PublishedRoute x) {
            return x.Name.Equals(routeName, StringComparison.OrdinalIgnoreCase);
        }

        internal ReportingPoint FindPoint(string p) {
            // The lookup is limited to the single aerodrome icao.
            return owner._aerodromes.FindReportingPoint(p, new string[] { icao });
        }
    }

    private sealed class ControlledAt {
        public string icao;

        public ControlledAt() {
        }

        internal bool Matches(AirspaceHit h) {
            // Besides IsControlledVolume, the aerodrome part of the unit key must equal icao
            // ignoring case.
            if (IsControlledVolume(h)) {
                return Regions.Split(h.UnitKey).Item2.Equals(icao, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }
    }

    private sealed class BrainScope {
        public string model;

        public string reason;

        public BrainResult r;

        public AiController owner;

        public Flight f;

        public BrainUsage u;

        public RadioLife life;

        public DateTime now;

        public AiTaxi tx;

        public BrainScope() {
        }

        /// <summary>
        /// Latency is rounded to whole units and cost to six decimals; missing usage logs zero
        /// tokens and no cache hit. Action kind and spoken text come from d when given, otherwise
        /// from r.Decision, while intent and grade always come from r.Decision.
        /// </summary>
        internal AiLlmLog Log(string verdict, Decision? d = null, IReadOnlyList<string> problems = null, string? fallback = null) {
            return new AiLlmLog(model, reason, Outcome(r.Outcome), r.Response.Status, r.Response.Attempts, Math.Round(r.Response.Ms), u?.InputTokens ?? 0, u?.OutputTokens ?? 0, u?.CacheCreationTokens ?? 0, u?.CacheReadTokens ?? 0, u?.CacheHit ?? false, Math.Round(r.CostUsd, 6), verdict, d?.Action.Kind ?? r.Decision?.Action.Kind, d?.Spoken ?? r.Decision?.Spoken, r.Decision?.Intent, problems, fallback, r.Error, r.Decision?.Grade?.Pass);
        }

        /// <summary>
        /// Existing feedback "X" becomes "X; your request was not understood: …", and null feedback
        /// gives the message alone; r0 is returned as passed in.
        /// </summary>
        internal UtteranceResult NotUnderstood(UtteranceResult r0) {
            owner.SetFeedback(life, (r0.Feedback == null ? "" : r0.Feedback + "; ") + "your request was not understood: make it a call of its own", now);
            return r0;
        }

        internal void Taxi() {
            // Does nothing when Ground is null; a null holding point is sent as an empty string.
            owner._s.Ground?.Taxi(f, tx.Via, tx.HoldingPoint ?? "", tx.HoldShort);
        }
    }

    private sealed class ParkingScope {
        public string pk;

        public BrainScope brain;

        public ParkingScope() {
        }

        internal void TaxiToParking() {
            brain.owner._s.Ground?.TaxiTo(brain.f, pk);
        }
    }

    private sealed class TakeOffScope {
        public string toRwy;

        public ParkingScope parking;

        public TakeOffScope() {
        }

        internal void ClearTakeOff() {
            parking.brain.owner._s.Ground?.ClearTakeOff(parking.brain.f, toRwy);
        }
    }

    /// <summary>
    /// LayoutKind.Auto leaves field order to the runtime, so these structs cannot be marshalled to
    /// unmanaged code.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct UnitSet {
        public HashSet<string> set;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct KeySet {
        public HashSet<string> set;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct UnitList {
        public List<AiUnitInfo> list;

        public AiController owner;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ValueScope {
        public AiController owner;

        public Dictionary<string, string?> values;

        public RadioLife life;

        public UnitAgent agent;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct SeenSet {
        public HashSet<string> set;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ItemList {
        public List<string> items;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct CorrectionScope {
        public Correction into;

        public CorrectionStore store;
    }

    /// <summary>
    /// Projection and Offset hold the same three doubles but are distinct types, so one cannot be
    /// passed where the other is expected.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Projection {
        public double lon;

        public double k;

        public double lat;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct Offset {
        public double lon;

        public double k;

        public double lat;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct SpokenItems {
        public string? spoken;

        public List<(int, string)> items;
    }
}
