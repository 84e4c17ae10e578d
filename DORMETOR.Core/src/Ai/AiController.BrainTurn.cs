/*
 * Answers a pilot's transmission either from the rules or from the language-model brain, and
 * builds the aerodrome and unit lists that go into the brain's prompt. OnUtteranceAsync classifies
 * the call under _gate and hands most paths straight to Apply. Only when a reason hint exists, a
 * non-blind machine unit holds COM1 and every budget and quota allows does it snapshot the state
 * and build the prompt. It then calls the brain outside the lock and re-enters the lock to check,
 * validate and act on the answer. PromptAerodromes caches its result under _promptGate by a key of
 * flights, routes and units, and RolesInUse and the prompt both read from it.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.RegularExpressions;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Sources;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Ai;

public sealed partial class AiController
{
    /// <summary>
    /// Configured room aerodromes win outright; otherwise the list is derived from the flights and
    /// units and cached until their key changes.
    /// </summary>
    public IReadOnlyList<string> PromptAerodromes()
    {
        if (Room.Ai.Aerodromes.Count > 0)
            return ActiveAerodromes();
        // Flights and units are sorted ordinally so the same room always yields the same key
        // string, whatever order they come in.
        var flights = _fm.FlightsIn(Room.Id).OrderBy(f => f.Id, StringComparer.Ordinal).ToList();
        // Agents without an ICAO are skipped and the rest are upper-cased and deduplicated, so
        // "eddm" and "EDDM" count once.
        var units = _agents.Values.Select(a => a.Icao).Where(i => i != null)
            .Select(i => i.ToUpperInvariant()).Distinct().OrderBy(i => i, StringComparer.Ordinal).ToList();
        // The route is part of the key, so a changed route rebuilds the prompt's aerodromes.
        var key = string.Join(",", flights.Select(f => $"{f.Id}:{IcaoOf(f.Departure)}>{IcaoOf(f.Destination)}{(f.State == null ? "" : "*")}~{RouteKey(f)}"))
                  + "|" + string.Join(",", units);
        // The key compare, the rebuild and the store happen under one lock, so two callers never
        // interleave a half-written key and list.
        lock (_promptGate)
        {
            if (key == _promptKey && _promptAerodromes != null)
                return _promptAerodromes;
            // The prompt's aerodromes are looked up where they have a position.
            var positions = new Dictionary<string, (double lat, double lon)>(StringComparer.OrdinalIgnoreCase);
            // Only aerodromes with procedures are candidates, and of those only the ones whose
            // field has a position enter the map.
            foreach (var icao in _s.Procedures.All.Keys)
            {
                var a = Field(icao.ToUpperInvariant());
                if (a is { HasPosition: true }) positions[icao.ToUpperInvariant()] = (a.Lat, a.Lon);
            }
            // The trailing 6 is passed to RelevantAerodromes unchanged.
            _promptAerodromes = PromptBuilder.RelevantAerodromes(
                flights.Select(f => new PromptBuilder.RoomFlight(IcaoOf(f.Departure), IcaoOf(f.Destination),
                    f.State?.Latitude, f.State?.Longitude, RouteLine(f))),
                units, positions, 6);
            _promptKey = key;
            return _promptAerodromes;
        }
    }

    /// <summary>
    /// Where the flight is flying, for the prompt's map: the departure, the route waypoints,
    /// then the destination. Fewer than two points draw nothing.
    /// </summary>
    private IReadOnlyList<(double lat, double lon)> RouteLine(Flight f)
    {
        // Points are appended in flight order, departure first, so the line runs from where the
        // flight starts to where it lands.
        var line = new List<(double lat, double lon)>();
        var dep = Field(IcaoOf(f.Departure));
        if (dep is { HasPosition: true }) line.Add((dep.Lat, dep.Lon));
        try
        {
            // The route is copied once with ToArray, so the filter below works on a fixed snapshot
            // rather than the live collection.
            var route = f.Route.ToArray();
            // Top-of-descent markers are not drawn.
            line.AddRange(route.Where(w => !w.Name.StartsWith("TOD", StringComparison.Ordinal)).Select(w => (w.Lat, w.Lon)));
        }
        catch (InvalidOperationException)
        {
            // The route changed while it was read: the aerodromes alone are drawn.
        }
        // A destination without a position is simply not appended, so the line then ends at the
        // last waypoint.
        var dst = Field(IcaoOf(f.Destination));
        if (dst is { HasPosition: true }) line.Add((dst.Lat, dst.Lon));
        // A flight with only a departure position and an empty route yields one point and returns
        // null, not a one-point line.
        return line.Count >= 2 ? line : null;
    }

    /// <summary>
    /// The route's length, its last waypoint and its middle point's position, so a change of
    /// the route under the same endpoints shows.
    /// </summary>
    private static string RouteKey(Flight f)
    {
        // The key needs only three values from a single snapshot, so it stays short however long
        // the route is.
        try
        {
            var route = f.Route.ToArray();
            // With five waypoints the middle is index 5 / 2 = 2, and the key reads "5:<last
            // name>:<lat>/<lon>" to two decimals. A move of the middle point smaller than about
            // 0.005 degrees therefore leaves the key, and the cached aerodromes, unchanged.
            return route.Length == 0 ? ""
                : string.Create(CultureInfo.InvariantCulture,
                    $"{route.Length}:{route[^1].Name}:{route[route.Length / 2].Lat:0.00}/{route[route.Length / 2].Lon:0.00}");
        }
        catch (InvalidOperationException)
        {
            // A route modified mid-read gives the same empty key as an empty route, and the next
            // call reads it again.
            return "";
        }
    }

    /// <summary>
    /// The unit names the prompt is told exist in this room, read from the units of its aerodromes.
    /// </summary>
    public IReadOnlyList<string> RolesInUse()
    {
        // A SortedSet with ordinal order keeps the result sorted and drops duplicates. FIS and
        // ALPS are always present, even in a room with no aerodromes.
        var roles = new SortedSet<string>(StringComparer.Ordinal) { "FIS", "ALPS" };
        foreach (string icao in PromptAerodromes())
        {
            // Aerodrome procedures that define units take precedence, and the frequency table is
            // read only for aerodromes whose procedures give none.
            if (_s.Procedures.For(icao)?.Units is { } units)
            {
                foreach (string key in units.Keys)
                    roles.Add(key.ToUpperInvariant());
                continue;
            }
            foreach (string role in _aerodromes.FrequencyTable(icao).Keys)
                roles.Add(role.ToUpperInvariant());
        }
        // These four are added whatever the aerodromes list, so the prompt always knows them.
        roles.Add("TWR");
        roles.Add("AFIS");
        roles.Add("AD");
        roles.Add("GND");
        return roles.ToList();
    }

    /// <summary>Why the brain would not be called even if a response arrived, or null if it would.</summary>
    public string LlmOffReason()
    {
        // The checks run from hardest to softest: no brain, then the room's daily money, the
        // server's month, the temporary-session share and last the hourly call budget. The first
        // hit is the one reported.
        var brain = _s.Brain;
        if (brain == null || !brain.Available) return "no key";
        // The budget is rolled to the current time first, so a new day or hour has reset its
        // counters before they are compared.
        Budget.Roll(Clock.Invoke());
        if (Budget.UsdExceeded(Room.Ai.Budget)) return "room budget " + Room.Ai.Budget.UsdPerDay.ToString("0.##", CultureInfo.InvariantCulture) + " USD per day reached";
        if (brain.MonthExceeded) return "server budget " + brain.UsdPerMonth.ToString("0.##", CultureInfo.InvariantCulture) + " USD per month reached";
        // Only non-permanent rooms are held to the temporary share. With PermanentShare 0.7 the
        // message reads "30 % of" the monthly limit.
        if (!Room.Permanent && brain.TemporaryShareExceeded)
            return "the month's share of the temporary sessions ("
                + $"{(1 - brain.PermanentShare) * 100:0} % of {brain.UsdPerMonth.ToString("0.##", CultureInfo.InvariantCulture)} USD) is spent";
        if (Budget.Exceeded(Room.Ai.Budget)) return "calls / TTS budget of the hour reached";
        return null;
    }
    /// <summary>
    /// Returns null when the server has no brain at all; otherwise rounded figures for display,
    /// with the off reason null while calls are allowed.
    /// </summary>
    public AiLlmView LlmView()
    {
        var brain = _s.Brain;
        if (brain == null) return null;
        var why = LlmOffReason();
        return new AiLlmView(Brain.ModelFor(Room.Ai, "other"),
            Math.Round(Budget.UsdToday, 5), Math.Round(Budget.CacheHitRate, 3),
            Budget.LlmCallsToday, Budget.LlmRejectedToday, brain.Available, why,
            Room.Ai.Budget.UsdPerDay, Math.Round(brain.UsdThisMonth, 4), brain.UsdPerMonth);
    }

    /// <summary>
    /// Two lock sections surround an awaited brain call. Everything the second section compares
    /// against (state, pending decision, COM1 unit, life object) is captured in the first, because
    /// other calls may run in between.
    /// </summary>
    public async Task<UtteranceResult> OnUtteranceAsync(Flight f, Transcript t, CancellationToken ct = default)
    {
        // The rules answer and its writes happen under the lock; the brain's call does not.
        Brain brain; IReadOnlyList<string> prompt; string situation;
        string reason; UtteranceResult reportFirst = null; string model;
        UtteranceClass cls; DateTime? callAt;
        RadioState stateBefore; Decision pendingBefore;
        lock (_gate)
        {
            // The call is noted and its time captured before classification, so even a rules
            // answer below carries the call's timing.
            NoteHeard(f, t.Text);
            callAt = CallUtc(f.Id);
            CancelNagInTime(f, t);

            // Each early return below is a case the rules answer without asking the brain: a
            // hold-short call, certain request or exit templates, a call to the wrong service, and
            // a call while a readback is pending on this unit that carries no new intent and is
            // not an emergency. A failure whose only gap is the type also stays with the rules.
            cls = Classify(f, t);
            if (cls.Com1 != null && cls.Path is >= UtterancePath.Rules and <= UtterancePath.Confirmation
                && HoldShortCallApplies(f, cls.Life, cls.Com1, cls.Call, t.Confidence))
                return Apply(f, t, cls);
            if (cls.Path == UtterancePath.Pass
                && cls.Best?.Template is "MISC.leave.request" or "FIS.warning.request"
                                      or "XING.request" or "TWR.departure.exit" or "AFIS.departure.exit"
                                      or "XING.exit")
                return Apply(f, t, cls);
            if (cls.Com1 is { Blind: false } wrong && cls.Path is UtterancePath.Nothing or UtterancePath.Fail
                && WrongService(cls.Life, cls.Com1, t.Text) != null)
                return Apply(f, t, cls);
            var pending = cls.Life.Pending;
            if (pending is { } && cls.Com1 != null && pending.Unit.Equals(cls.Com1.Key, StringComparison.OrdinalIgnoreCase)
                && !CarriesIntent(cls.Call, pending)
                && !IsEmergencyText(t.Text) && cls.Life.Emergency == null)
                return Apply(f, t, cls);
            if (cls.Path == UtterancePath.Fail && cls.Best?.OnlyTypeMissing == true)
                return Apply(f, t, cls);

            var brainCall = _s.Brain;
            // ReasonFor gives the reason the brain should be asked, or null. A null reason can
            // still become "request_in_report" when the report holds an extra request the rules
            // would not take.
            var reasonHint = brainCall == null ? null : Brain.ReasonFor(cls.Path, t.Text, cls.Life.Emergency != null, cls.Best?.WordScore);
            if (reasonHint == null && brainCall != null)
            {
                var extra = ExtraRequestOf(cls);
                if (extra != null && !RulesTakeRequest(cls, extra))
                    reasonHint = "request_in_report";
            }
            // The brain only speaks for a machine unit on COM1 that is not blind, and only when
            // there is a reason to ask it.
            if (reasonHint == null || brainCall == null || cls.Com1 == null || cls.Com1.Blind || IsHuman(cls.Com1.Key))
                return Apply(f, t, cls);
            // Emergencies classified as such are never sent to the brain, nor is anything while
            // the brain is unavailable.
            if (cls.Path == UtterancePath.Emergency || !brainCall.Available)
                return Apply(f, t, cls);
            // The flight's hourly quota is checked only when the budgets allow a call, so a budget
            // refusal never consults Quotas.
            var offWhy = LlmOffReason();
            if (offWhy == null && !Quotas.Allow(f.Id, "brain", FlightQuota.BrainPerHour, cls.Now))
                offWhy = $"this flight's brain quota ({FlightQuota.BrainPerHour} per hour) is spent";
            if (offWhy != null)
            {
                // LlmOff reports the off reason for this flight before the rules answer it.
                LlmOff(f, cls.Life, cls.Com1, offWhy, cls.Now);
                return Apply(f, t, cls);
            }
            // Clearing this field marks that the brain is on again.
            _llmOffSaid = null;
            brain = brainCall;
            reason = reasonHint;
            // A request in a report: the rules answer is decided first and carried into the situation.
            if (reason == "request_in_report")
                reportFirst = Apply(f, t, cls);
            model = Brain.ModelFor(Room.Ai, Brain.IntentHint(reason));
            prompt = brainCall.Prompt.SystemBlocks(PromptAerodromes(), RolesInUse());
            situation = PromptBuilder.UserTurn(SituationOf(f, cls.Life, cls.Com1, t, cls, reason,
                reportFirst?.Decision?.Spoken));
            // The call is counted in the hour's and the total budget before it is made, so a call
            // that later fails or is dropped still counts.
            Budget.Roll(cls.Now);
            Budget.CallsThisHour++; Budget.CallsTotal++;
            // State and pending decision are snapshotted here so the second lock section can tell
            // whether the situation moved during the call.
            stateBefore = cls.Life.State;
            pendingBefore = cls.Life.Pending;
        }

        // Emergencies get a shorter deadline.
        BrainResult r;
        // The deadline token is linked to the caller's, so either the caller's cancellation or the
        // deadline ends the brain call.
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
        using (CostLedger.For(Room.Code,
            string.IsNullOrWhiteSpace(f.Callsign) ? f.Id : f.Callsign, Room.Label))
        {
            // The emergency deadline applies when the reason's intent hint is "emergency", which
            // comes from the reason and not from the classified path.
            deadline.CancelAfter(Brain.IntentHint(reason) == "emergency" ? BrainEmergencyDeadline : BrainDeadline);
            r = await brain.DecideAsync(model, prompt, situation, deadline.Token);
        }

        lock (_gate)
        {
            var life = cls.Life; var com1 = cls.Com1; var now = Clock.Invoke();
            var u = r.Response.Usage;
            // The cost is booked first, so the room budget is charged even when the answer is
            // dropped, stale or rejected below.
            Budget.AddLlm(u, r.CostUsd);   // the size budget is priced whatever the call's outcome
            // A closed room, a removed flight or a replaced RadioLife object means the answer
            // belongs to a session that no longer exists. Nothing is said, and the result only
            // reports "dropped".
            if (Room.ClosedUtc != null || _fm.Find(f.Id) == null || LifeOf(f.Id) != life)
            {
                Log.Write(Room.Code, "llm", f.Id, f.Callsign, com1.Key, RadioLife.Name(life.State), "LLM", t.Text,
                    note: "the flight or the session ended during the brain call: nothing said",
                    llm: LlmLogOf("dropped", null, null, null));
                return new UtteranceResult("dropped", null, null,
                    new HeardCall(t.Text, Math.Round(t.Confidence, 2), "dropped", null, now.ToString("HH:mm:ss"), null, null));
            }
            var agentNow = AgentOnCom1(f);
            // A different unit on COM1, a new radio state or a different pending decision make the
            // brain's answer stale. The call is classified afresh and the rules answer as things
            // are now.
            if (agentNow?.Key.Equals(com1.Key, StringComparison.OrdinalIgnoreCase) != true
                || life.State != stateBefore || life.Pending != pendingBefore)
            {
                // The situation moved during the call: the rules answer as things are now.
                var stale = reportFirst != null ? FirstThenRules(reportFirst)
                    : Apply(f, t, Classify(f, t));
                Log.Write(Room.Code, "llm", f.Id, f.Callsign, com1.Key, RadioLife.Name(life.State), "LLM", t.Text,
                    note: $"the situation changed during the brain call ({agentNow?.Key ?? "nobody"} on COM1, {RadioLife.Name(stateBefore)} -> {RadioLife.Name(life.State)}): the rules answer as things are now",
                    llm: LlmLogOf("stale", null, null, stale.Decision?.Spoken ?? "(nothing)"));
                return stale;
            }
            // A null decision covers every failed outcome (refusal, max tokens, rate limit, HTTP
            // error, invalid). It is counted as rejected and the rules answer with the current
            // time.
            if (r.Decision == null)
            {
                Budget.LlmRejectedToday++;
                var fb = reportFirst != null ? FirstThenRules(reportFirst) : Apply(f, t, cls with { Now = now });
                Log.Write(Room.Code, "llm", f.Id, f.Callsign, com1.Key, RadioLife.Name(life.State), "LLM", t.Text,
                    note: $"{Outcome(r.Outcome)}: rules answer",
                    llm: LlmLogOf("failed", null, null, fb.Decision?.Spoken ?? "(nothing)"));
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_log, "AI brain {Model} for {Callsign} in {Room}: {Outcome} ({Error}), rules answer", model, f.Callsign, Room.Code, r.Outcome, r.Error);
                return fb;
            }

            var d = ToDecision(f, life, com1, r.Decision, model);
            // The validator checks the decision in the model context together with whether a
            // hold-short is due, which readback items were right, and whether this is an
            // establishing call. An establishing call cannot occur while a readback from this unit
            // is awaited.
            var errors = Validator.Check(d, ModelContext(f, life, com1, d) with
            {
                HoldShortDue = HoldShortDue(f),
                ReadbackRight = RightItems(cls),
                EstablishingCall = !AwaitsReadbackFrom(cls.Life, com1) && IsEstablishing(cls.Call, cls.Ctx)
            });
            if (errors.Count > 0)
            {
                Budget.LlmRejectedToday++;
                // On rejection, the rules may give their own clearance in place of the model's
                // (AnswerAnyway). This is never done when a report was already answered first.
                var clear = reportFirst == null && RulesClearanceInstead(cls, d, errors);
                var fb = reportFirst != null ? FirstThenRules(reportFirst) : Apply(f, t, cls with { Now = now, AnswerAnyway = clear });
                Log.Write(Room.Code, "llm", f.Id, f.Callsign, com1.Key, RadioLife.Name(life.State), "LLM", t.Text,
                    spoken: d.Spoken, intent: d.Intent, action: d.Action.Kind, problems: errors,
                    note: clear
                        ? "validator rejected the model's points: the rules' clearance instead"
                        : "validator rejected the model's decision: rules answer",
                    llm: LlmLogOf("rejected", d, errors, fb.Decision?.Spoken ?? "(nothing)"));
                return fb;
            }

            // From here on the decision is accepted: the contact time and the pilot's words are
            // recorded before the state transition is derived.
            life.LastContactUtc = now;
            life.Remember(now, com1.Key, "PILOT", t.Text);
            d = WithTransition(f, life, d);

            // A pending readback is accepted only when the answer is not a correction and does not
            // say "negative". The intent must be readback with no grade or a passing one, or the
            // text must end in a confirmation, such as "DEABC, readback correct." matching ",
            // readback correct."
            if (life.Pending is { } due && d.Action.Kind != "READBACK_CORRECTION"
                && !Regex.IsMatch(d.Spoken, @"\bnegative\b", RegexOptions.IgnoreCase)
                && ((d.Intent == "readback" && r.Decision.Grade is null or { Pass: true })
                    || Regex.IsMatch(d.Spoken, @",\s*(read ?back )?correct\.?\s*$", RegexOptions.IgnoreCase)))
                AcceptReadback(f, life, due, now, "brain");
            d = GuardSayAgain(f, life, com1, d);
            // The spoken TAXI clearance is completed with what it holds before it is said; the
            // ground move runs when it is.
            if (d.Action.Kind == "TAXI" && d.Action.TaxiClearance is { } ownTx)
            {
                d = d with { Spoken = Phraseology.AppendToTaxi(d.Spoken, ownTx) };
                Effect(d, () => _s.Ground?.Taxi(f, ownTx.Via ?? [], ownTx.HoldingPoint ?? "", ownTx.HoldShort));
            }
            else if (d.Action.Kind == "TAXI" && d.Action.Parking is { } pk)
            {
                if (_s.Ground?.ArrivalPlan(f, pk) is { } inPlan)
                    d = d with { Spoken = Phraseology.AppendToTaxi(d.Spoken, new AiTaxi(inPlan.Via, null, inPlan.CrossRunway)) };
                Effect(d, () => _s.Ground?.TaxiTo(f, pk));
            }
            // A take-off clearance reaches the ground only when the action is CLEARED at the
            // holding point, the words say "cleared for take-off" or "takeoff", and a runway is
            // known from the action or the departure runway.
            if (d.Action.Kind == "CLEARED" && life.State == RadioState.HoldingPoint
                && Regex.IsMatch(d.Spoken, @"\bcleared for take-?off\b", RegexOptions.IgnoreCase)
                && (d.Action.Runway ?? life.DepartureRunway) is { } toRwy)
                Effect(d, () => _s.Ground?.ClearTakeOff(f, toRwy));

            var agent = com1;
            // Emergency actions are queued with priority 2, others with 0. When a report was
            // answered first, this answer is queued 500 ms later than it would be otherwise.
            agent.Enqueue(new UnitAgent.Transmission(d, SpokenSpeed.Normal,
                now + Delay(f) + (reportFirst != null ? TimeSpan.FromMilliseconds(500) : TimeSpan.Zero),
                f, d.Action.Kind == "EMERGENCY" ? 2 : 0, now, null, null, null, callAt));
            Log.Write(Room.Code, "llm", f.Id, f.Callsign, com1.Key, RadioLife.Name(life.State), "LLM", t.Text,
                spoken: d.Spoken, intent: d.Intent, action: d.Action.Kind, feedback: d.Feedback, ms: r.Response.Ms,
                note: $"accepted · {Brain.AliasOf(model)} · {(u?.CacheHit == true ? "cache hit" : "cache miss")} · {r.CostUsd:0.000000} USD",
                llm: LlmLogOf("accepted", d, null, null));
            // After a report-first answer, the rules' result is kept and only its decision is
            // replaced by the brain's.
            if (reportFirst != null) return reportFirst with { Decision = d };
            // The points a failed grade found missing or wrong go with the answer.
            var grade = r.Decision.Grade;
            // On a failed grade, the missing items and the wrong digits are joined into one list,
            // and a missing list counts as empty. A passing or absent grade gives null.
            var missed = grade is { Pass: false }
                ? (grade.Missing ?? new List<string>()).Concat(grade.WrongDigits ?? new List<string>()).ToList()
                : null;
            // A reason starting with "emergency" is graded as emergency and all others as
            // understood. The "m" mark goes with a failed grade, "-" otherwise.
            return Graded(f, t, life, com1, cls.Call,
                reason.StartsWith("emergency", StringComparison.Ordinal) ? "emergency" : "understood",
                d.Feedback, d, "LLM", missed, grade is { Pass: false } ? "m" : "-", now, $"brain {Brain.AliasOf(model)}");
        }

        // The brain's telemetry for the log line. Without usage, token counts are 0; Ms is rounded
        // to whole units and the cost to 6 decimals. Action and spoken text prefer d over the model's.
        AiLlmLog LlmLogOf(string verdict, Decision? d, IReadOnlyList<string>? problems, string? fallback)
        {
            // This local function reads r, model and reason from the enclosing method, so it can
            // only be used after the brain call has returned.
            var u = r.Response.Usage;
            return new AiLlmLog(model, reason, Outcome(r.Outcome), r.Response.Status, r.Response.Attempts, Math.Round(r.Response.Ms),
                u?.InputTokens ?? 0, u?.OutputTokens ?? 0, u?.CacheCreationTokens ?? 0, u?.CacheReadTokens ?? 0, u?.CacheHit ?? false,
                Math.Round(r.CostUsd, 6), verdict, d?.Action.Kind ?? r.Decision?.Action.Kind, d?.Spoken ?? r.Decision?.Spoken,
                r.Decision?.Intent, problems, fallback, r.Error, r.Decision?.Grade?.Pass);
        }

        // The report was answered by the rules; the request it carried is left to a call of its own.
        UtteranceResult FirstThenRules(UtteranceResult first)
        {
            // The rules' own feedback is kept, and the note about the request is appended after ";
            // " or stands alone.
            SetFeedback(cls.Life, (first.Feedback == null ? "" : first.Feedback + "; ") + "your request was not understood: make it a call of its own", Clock.Invoke());
            return first;
        }
    }

    /// <summary>
    /// The state and the memory follow the decision. Derivation, not a rules rewrite: the call
    /// and its grading are the model's.
    /// </summary>
    private Decision WithTransition(Flight f, RadioLife life, Decision d)
    {
        // The arrival aerodrome comes from ArrIcao, not from the flight's destination field. A TWR
        // or AFIS handover is matched against it.
        var dep = IcaoOf(f.Departure); var dest = ArrIcao(f, life);
        // Only a CONTACT naming a unit can change state here; the rules are tried in order and the
        // first that matches returns.
        if (d.Action.Kind == "CONTACT" && d.Action.Contact is { Unit: { Length: > 0 } within })
        {
            var (pRole, rest) = Regions.Split(within);
            // A handover from one FIS sector to another updates FisKey on the spot and moves to
            // FisChange. Handing to FIS while not with FIS only marks HandsToFis.
            if (pRole == "FIS" && life.WithFis && !within.Equals(life.FisKey, StringComparison.OrdinalIgnoreCase)) { life.FisKey = within; return d with { NextState = RadioLife.Name(RadioState.FisChange) }; }
            if (pRole == "FIS" && !life.WithFis) return d with { HandsToFis = true };
            // A handover to the arrival aerodrome's tower or AFIS from an en-route state becomes
            // the arrival call while with FIS. Otherwise the flight is first handed to FIS.
            if ((pRole == "TWR" || pRole == "AFIS") && rest == dest
                && life.State is RadioState.EnRoute or RadioState.Inside or RadioState.Warning
                    or RadioState.CrossingCall or RadioState.FisChange)
                return life.WithFis ? d with { NextState = RadioLife.Name(pRole == "AFIS" ? RadioState.AfisArrival : RadioState.ArrivalCall) } : d with { HandsToFis = true };
            if (life.CrossingAgent is { } crossTo && within.Equals(crossTo, StringComparison.OrdinalIgnoreCase)
                && life.State is RadioState.Inside or RadioState.Warning)
                return d with { NextState = RadioLife.Name(RadioState.CrossingCall) };
            // Handing to the departure tower while taxiing sets both the tower-handover and
            // apron-done flags and moves to the holding point.
            if (pRole == "TWR" && rest == dep && life.State is RadioState.TaxiRequest or RadioState.Taxiing)
            {
                life.TowerHandoverSaid = true;
                life.ApronDone = true;
                return d with { NextState = RadioLife.Name(RadioState.HoldingPoint) };
            }
            if ((pRole == "GND" || pRole == "APRON") && life.State == RadioState.Landed)
                return d with { NextState = RadioLife.Name(RadioState.Vacate) };
            // GND while taxiing under an APRON unit only marks the apron as done and keeps the
            // state.
            if (pRole == "GND" && life.State == RadioState.Taxiing
                && life.UnitKey?.StartsWith("APRON|", StringComparison.Ordinal) == true)
            { life.ApronDone = true; return d; }
        }
        if (d.Action.Kind == "CLEARED")
        {
            // For a CLEARED action the arrival adoption runs first, whatever the state. The switch
            // then maps the state: holding point to departure, crossing call to inside, arrival
            // call to inbound, and inbound to circuit only when the words say "join".
            AdoptClearedArrival(f, life, d);
            RadioState? next = life.State switch
            {
                RadioState.HoldingPoint => RadioState.Departure,
                RadioState.CrossingCall => RadioState.Inside,
                RadioState.ArrivalCall => RadioState.Inbound,
                RadioState.Inbound when Regex.IsMatch(d.Spoken, @"\bjoin\b", RegexOptions.IgnoreCase) => RadioState.Circuit,
                _ => null
            };
            // A cleared crossing's first reported point is where the flight leaves.
            if (next == RadioState.Inside && d.Action.Report is { Count: > 0 } heldExit)
                life.ExitPoint = heldExit[0];
            // Inbound points are filled only once, when the list is empty. Each name is replaced
            // by the destination's reporting-point name when one is found, and kept as given
            // otherwise.
            if (next == RadioState.Inbound && life.InboundPoints.Count == 0
                && EnsureArrival(f, life)?.Points is { Count: > 0 } inbound)
            {
                life.InboundIndex = 0;
                life.InboundPoints.AddRange(inbound.Select(p =>
                    _aerodromes.FindReportingPoint(p, new[] { dest }) is { } rp ? PointName(rp) : p));
            }
            if (next is { } state)
                return d with { NextState = RadioLife.Name(state) };
        }
        return d;
    }

    /// <summary>
    /// Outcomes without their own name, including any added later to the enum, are logged as
    /// "unavailable".
    /// </summary>
    private static string Outcome(BrainOutcome o) => o switch
    {
        BrainOutcome.Ok => "ok", BrainOutcome.Refusal => "refusal", BrainOutcome.MaxTokens => "max_tokens",
        BrainOutcome.RateLimited => "rate_limited", BrainOutcome.HttpError => "http_error", BrainOutcome.Invalid => "invalid",
        _ => "unavailable"
    };
}
