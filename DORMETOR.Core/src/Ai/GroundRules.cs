/*
 * Decides whether a pilot's radio request fits where the aircraft is on the ground, from the
 * simulator's ground state, and builds the panel text that goes with it. PlaceOf turns a ground
 * model into a place. Check runs the place/request table in Matrix, then swaps an accepted request
 * for a Contact verdict when the pilot called the wrong aerodrome unit. Requirement builds the
 * "what to do next" prompt for a place. Classify and ClassifyAfterLanding map free pilot text to a
 * request by trying regular expressions in a fixed order.
 */
using System.Text.RegularExpressions;
using DORMETOR.Core.Sources;

namespace DORMETOR.Core.Ai;

// ---------------------------------------------------------------------------
// Pure ground/tower rules (no I/O): they decide whether a phraseology request
// is valid at the pilot's place on the real layout.
// ---------------------------------------------------------------------------

public static class GroundRules
{
    /// <summary>
    /// Shared verdict for a request that does not fit the place at all: the answer is "say again
    /// position", with no reason and no unit to contact.
    /// </summary>
    static readonly GroundVerdict Where = new(GroundVerdictKind.SayAgainPosition, null, null);

    /// <summary>The place of the pilot from the simulator-read state (no I/O).</summary>
    public static GroundPlace PlaceOf(GroundModel? g)
        => g is null || !g.OnGroundPhase ? GroundPlace.None
            : g.State switch
            {
                GroundState.Parked => GroundPlace.Stand,
                GroundState.Taxiing => GroundPlace.Taxiing,
                GroundState.HoldPosition => g.HoldingShortOf != null ? GroundPlace.HoldShort
                    : GroundPlace.Intermediate,
                GroundState.Stopped => GroundPlace.Intermediate,
                GroundState.Holding => GroundPlace.HoldingPoint,
                GroundState.LiningUp or GroundState.LinedUp => GroundPlace.LinedUp,
                GroundState.RollOut or GroundState.Vacating => GroundPlace.Runway,
                GroundState.Vacated => GroundPlace.Vacated,
                GroundState.TaxiingIn => GroundPlace.TaxiingIn,
                GroundState.Shutdown => GroundPlace.Stand,
                _ => GroundPlace.None
            };

    /// <summary>The unit answering for the pilot's place (lined up or on the
    /// runway is the tower's, as is a departure request at the holding point;
    /// anything else the ground's).</summary>
    public static string InCharge(GroundPlace place, GroundRequest request, GroundRuleContext c)
        => place is GroundPlace.LinedUp or GroundPlace.Runway
           || place == GroundPlace.HoldingPoint
              && request is GroundRequest.ReadyForDeparture or GroundRequest.TakeOff or GroundRequest.Backtrack
            ? c.TowerRole
            : c.GroundRole;

    /// <summary>Validate a request at a place: ok, a negative reason, or the
    /// request for the other unit ("Ground" at the runway line is wrong, a
    /// "Tower" at the stand is wrong too).</summary>
    public static GroundVerdict Check(GroundPlace place, GroundRequest request, string? unitRole,
        GroundRuleContext? ctx = null)
    {
        // Without a context, the roles are "GND" and "TWR", with no holding point, runway or stand
        // names, and not cleared. Because the two roles differ, SameUnit's merged-role case cannot
        // apply here.
        GroundRuleContext c = ctx ?? new GroundRuleContext("GND", "TWR", null, null, null,
            false, null, null, false, false, null);
        // Checked before the place, so a radio check is accepted even when the place is None.
        if (request == GroundRequest.RadioCheck) return GroundVerdict.Ok;              // a radio check is always fine
        // Place None means the model is null, not in a ground phase, or in an unmapped state. The
        // four position reports get "say again position" there, and any other request is accepted
        // without a wrong-unit check.
        if (place == GroundPlace.None)
            return request is GroundRequest.HoldingShortReport or GroundRequest.ReadyForDeparture
                or GroundRequest.RunwayVacated or GroundRequest.TaxiToStand
                ? new GroundVerdict(GroundVerdictKind.SayAgainPosition, null, null) : GroundVerdict.Ok;

        // Only an accepted verdict can become a Contact below; a negative verdict is returned
        // unchanged.
        GroundVerdict verdict = Matrix(place, request, c);
        if (verdict.Allowed || verdict.Kind == GroundVerdictKind.SayAgainPosition)
        {
            // Example with the default context: at the Stand, a Taxi request addressed to "TWR" is
            // accepted, but InCharge gives "GND", so the result is Contact GND. A null unitRole,
            // or a role outside the aerodrome list such as an approach unit, keeps the verdict as
            // it is.
            string right = InCharge(place, request, c);
            // Calling the wrong aerodrome unit for your place: minimal distance.
            if (unitRole != null && IsAerodromeUnit(unitRole) && !SameUnit(unitRole, right, c) && verdict.Allowed)
                return new GroundVerdict(GroundVerdictKind.Contact, null, right);
        }
        return verdict;
    }

    /// <summary>
    /// Only these exact upper-case role strings trigger a wrong-unit redirect; the match is
    /// case-sensitive.
    /// </summary>
    static bool IsAerodromeUnit(string role) => role is "GND" or "APRON" or "TWR" or "DEL" or "AFIS" or "AD";

    /// <summary>
    /// The names are compared without regard to case. When the context gives one role for both
    /// ground and tower, any call where either side is that role counts as the same unit. For
    /// example, with both set to "TWR", calling "GND" at the stand is not redirected.
    /// </summary>
    static bool SameUnit(string a, string b, GroundRuleContext c)
        => a.Equals(b, StringComparison.OrdinalIgnoreCase) || (c.GroundRole == c.TowerRole && (a == c.TowerRole || b == c.TowerRole));

    /// <summary>
    /// Negative verdict carrying the text that is shown to the pilot; it names no unit to contact.
    /// </summary>
    static GroundVerdict No(string reason) => new(GroundVerdictKind.Negative, reason, null);

    static GroundVerdict Matrix(GroundPlace p, GroundRequest r, GroundRuleContext c)
    {
        // Uses the holding point's name in the text when the context has a non-empty one.
        // Otherwise it falls back to the generic wording.
        string hp = c.HoldingPoint is { Length: > 0 } ? $"holding point {c.HoldingPoint}" : "the holding point";
        switch (r)
        {
            case GroundRequest.Startup:
                // Start-up is accepted only at the stand; every other place gets the same
                // negative.
                return p == GroundPlace.Stand ? GroundVerdict.Ok : No("start-up is requested at the stand");

            // Taxi is accepted at the stand only before a clearance is given, and after vacating
            // the runway. Places that are already moving under a clearance are told to continue.
            case GroundRequest.Taxi:
                return p switch
                {
                    GroundPlace.Stand => c.Cleared ? No("you are cleared already, taxi as cleared") : GroundVerdict.Ok,
                    GroundPlace.Taxiing or GroundPlace.HoldShort or GroundPlace.Intermediate
                        => No("you are cleared already, continue as cleared"),
                    GroundPlace.HoldingPoint => No($"you are at {hp}, report ready for departure"),
                    GroundPlace.LinedUp => No("you are on the runway"),
                    GroundPlace.Runway => No("vacate the runway first"),
                    GroundPlace.Vacated => GroundVerdict.Ok,
                    GroundPlace.TaxiingIn => No("you are cleared already, continue as cleared"),
                    _ => No("request taxi to your stand")
                };

            case GroundRequest.HoldingShortReport:
                // A holding-short report fits only at HoldShort. At any other place the pilot is
                // asked to say again their position.
                return p == GroundPlace.HoldShort ? GroundVerdict.Ok : Where;

            case GroundRequest.Crossing:
                // `is` binds tighter than `&&`, so this reads (Vacated or TaxiingIn) and
                // PathCrosses. Example: Taxiing with CrossRunway "09" gives "hold short of runway
                // 09, report holding short". With no crossing runway it gives "no runway to cross
                // on your route".
                return p == GroundPlace.HoldShort ? GroundVerdict.Ok
                    : p is GroundPlace.Vacated or GroundPlace.TaxiingIn && c.PathCrosses ? GroundVerdict.Ok
                    : p == GroundPlace.Stand ? No("request taxi first")
                    : p is GroundPlace.Taxiing or GroundPlace.Intermediate
                        ? No(c.CrossRunway is { } rw ? $"hold short of runway {rw}, report holding short" : "no runway to cross on your route")
                        : No("no runway to cross on your route");

            // Ready for departure fits only at the holding point. From the runway, after vacating
            // or while taxiing in, it gets "say again position".
            case GroundRequest.ReadyForDeparture:
                return p switch
                {
                    GroundPlace.HoldingPoint => GroundVerdict.Ok,
                    GroundPlace.Stand => No($"report ready at {hp}"),
                    GroundPlace.Taxiing or GroundPlace.HoldShort or GroundPlace.Intermediate
                        => No($"continue to {hp}, report ready there"),
                    GroundPlace.LinedUp => No("you are lined up, wait for the take-off clearance"),
                    _ => Where
                };

            case GroundRequest.TakeOff:
                // Take-off is accepted at the holding point or when lined up; in Check, both of
                // these places belong to the tower.
                return p is GroundPlace.HoldingPoint or GroundPlace.LinedUp ? GroundVerdict.Ok
                    : p == GroundPlace.Stand ? No("no take-off from the stand, request taxi")
                    : p is GroundPlace.Taxiing or GroundPlace.HoldShort or GroundPlace.Intermediate
                        ? No($"continue to {hp}, report ready there")
                    : Where;

            case GroundRequest.Backtrack:
                // Backtrack is accepted at the same two places as take-off.
                return p is GroundPlace.HoldingPoint or GroundPlace.LinedUp ? GroundVerdict.Ok
                    : No("backtrack is requested at the holding point");

            case GroundRequest.RunwayVacated:
                // A runway-vacated report fits only at Vacated. On the runway the pilot is told to
                // report once clear of it.
                return p switch
                {
                    GroundPlace.Vacated => GroundVerdict.Ok,
                    GroundPlace.Runway => No("report runway vacated once off the runway"),
                    GroundPlace.TaxiingIn => No("you are cleared already, continue as cleared"),
                    _ => Where
                };

            case GroundRequest.TaxiToStand:
                // Taxi to stand is accepted at every place off the runway, including the holding
                // point. Runway gets "vacate first", and LinedUp gets "on the runway".
                return p switch
                {
                    GroundPlace.Stand or GroundPlace.Taxiing or GroundPlace.HoldShort
                        or GroundPlace.Intermediate or GroundPlace.HoldingPoint
                        or GroundPlace.Vacated or GroundPlace.TaxiingIn => GroundVerdict.Ok,
                    GroundPlace.Runway => No("vacate the runway first"),
                    _ => No("you are on the runway")
                };

            // Reached only by RadioCheck, which Check has already accepted.
            default:
                return GroundVerdict.Ok;
        }
    }

    /// <summary>Which phraseology requests make sense at a place (the panel's
    /// "what may I say here" list).</summary>
    public static IReadOnlyList<GroundRequest> AllowedAt(GroundPlace place, GroundRuleContext? ctx = null)
        => Enum.GetValues<GroundRequest>().Where(r => Check(place, r, null, ctx).Allowed).ToList();

    /// <summary>Classify a pilot phrase (the manual "what did I say" panel
    /// only: never routed automatically, the click drives the sim).</summary>
    public static GroundRequest? Classify(string? text)
    {
        // Null, empty or all-whitespace text is not classified.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The first pattern that matches decides the result, so the order of Patterns matters.
        foreach ((Regex Rx, GroundRequest Req) in Patterns)
            if (Rx.IsMatch(text)) return Req;
        return null;
    }

    /// <summary>What the pilot has to do next at a place (the panel's prompt),
    /// empty when there is nothing to prompt.</summary>
    public static string Requirement(GroundPlace place, GroundRuleContext c,
        string groundName = "Ground", string towerName = "Tower", bool onTower = false,
        bool hasAvailable = false)
    {
        // Same holding-point wording as in Matrix, so the prompt and the negative replies name it
        // the same way.
        string hp = c.HoldingPoint is { Length: > 0 } ? $"holding point {c.HoldingPoint}" : "the holding point";
        // Returns an empty string for any place without a prompt, including None. onTower drops
        // the "contact tower" step when the pilot is already on the tower frequency.
        return place switch
        {
            GroundPlace.Stand => c.Cleared
                ? $"taxi clearance received: click the next point on the chart{(c.HoldingPoint == null ? "" : $" towards {hp}")}"
                : $"at {c.Parking ?? "the stand"}: listen to the ATIS, then call {groundName} and request taxi (no take-off request from the stand)",
            GroundPlace.Taxiing => c.CrossRunway is { } rw
                ? $"taxiing: hold short of runway {rw}{(c.At == null ? "" : $" at {c.At}")}"
                : "taxiing: the next point can be clicked to re-target",
            GroundPlace.HoldShort =>
                $"holding short of runway {c.CrossRunway ?? c.Runway}{(c.At == null ? "" : $" at {c.At}")}: report holding short",
            GroundPlace.Intermediate => hasAvailable
                ? $"stopped{(c.At == null ? "" : $" at {c.At}")}: click the next point inside your clearance"
                : $"stopped{(c.At == null ? "" : $" at {c.At}")}: report your position, ask for the next clearance",
            GroundPlace.HoldingPoint =>
                c.TakeOffCleared ? "cleared for take-off: press TAKE OFF"
                : onTower ? $"{hp}: report ready for departure"
                : $"{hp}: contact {towerName}, report ready for departure",
            GroundPlace.LinedUp => c.TakeOffCleared
                ? "cleared for take-off: press TAKE OFF" : $"lined up runway {c.Runway}: wait for the take-off clearance",
            GroundPlace.Runway => "on the runway: click the exit taxiway (the first point off the runway) or your stand",
            // After-landing Ground is the chart state: report runway-
            // vacated, then request taxi on the chart. A clearance already
            // given (CLEARED TO PARK) is named, nothing invented.
            GroundPlace.Vacated => c.Cleared
                ? $"cleared to {c.Parking ?? "the stand"}: click the next point or the stand"
                : $"runway vacated: report runway vacated to {groundName}, request taxi to {c.Parking ?? "your stand"}{StandChoices(c)}",
            GroundPlace.TaxiingIn => c.CrossRunway is { } rw2
                ? $"taxiing to {c.Parking ?? "the stand"}: hold short of runway {rw2}"
                : $"taxiing to {c.Parking ?? "the stand"}",
            _ => ""
        };
    }

    /// <summary>Free stands to name after "taxi to" (the assigned one left
    /// out, it was already named).</summary>
    static string StandChoices(GroundRuleContext c)
    {
        // Leaves out the assigned stand, ignoring case, and keeps at most four names in the list's
        // own order. Example: stands A1, A2, B1, B2, B3 with Parking "a2" give A1, B1, B2, B3. A
        // null list gives none.
        var free = (c.Stands ?? Array.Empty<string>())
            .Where(s => !s.Equals(c.Parking, StringComparison.OrdinalIgnoreCase)).Take(4).ToList();
        // With no other stand free, nothing is appended, so the prompt ends at the assigned stand.
        return free.Count == 0 ? "" : " (or " + string.Join(", ", free) + ")";
    }

    /// <summary>Spoken phraseology request name (the UI prompts).</summary>
    public static string Name(GroundRequest r) => r switch
    {
        GroundRequest.RadioCheck => "radioCheck",
        GroundRequest.Startup => "startup",
        GroundRequest.Taxi => "taxi",
        GroundRequest.HoldingShortReport => "holdingShort",
        GroundRequest.Crossing => "crossing",
        GroundRequest.ReadyForDeparture => "ready",
        GroundRequest.TakeOff => "takeOff",
        GroundRequest.Backtrack => "backtrack",
        GroundRequest.RunwayVacated => "runwayVacated",
        _ => "taxiToStand"
    };

    /// <summary>
    /// Order matters because earlier patterns win. "request taxi to stand" hits TaxiToStand before
    /// the general Taxi pattern. "ready for take-off" is ReadyForDeparture, while "request
    /// take-off" is TakeOff. "runway 27 left vacated" matches RunwayVacated before any taxi
    /// wording. All patterns ignore case.
    /// </summary>
    static readonly (Regex Rx, GroundRequest Req)[] Patterns =
    {
        (new Regex(@"\bradio check\b", RegexOptions.IgnoreCase), GroundRequest.RadioCheck),
        (new Regex(@"\bstart[- ]?up\b", RegexOptions.IgnoreCase), GroundRequest.Startup),
        (new Regex(@"\brunway vacated\b|\bvacated (the )?runway\b|\brunway(\s+[a-z0-9]+){1,3}\s+vacated\b", RegexOptions.IgnoreCase), GroundRequest.RunwayVacated),
        (new Regex(@"\bholding short\b", RegexOptions.IgnoreCase), GroundRequest.HoldingShortReport),
        (new Regex(@"\brequest(ing)? (to )?cross(ing)?\b|\brequest crossing\b", RegexOptions.IgnoreCase), GroundRequest.Crossing),
        (new Regex(@"\bready for (departure|take[- ]?off)\b|\bready\b.*\bdeparture\b", RegexOptions.IgnoreCase), GroundRequest.ReadyForDeparture),
        (new Regex(@"\brequest(ing)? take[- ]?off\b", RegexOptions.IgnoreCase), GroundRequest.TakeOff),
        (new Regex(@"\bbacktrack\b", RegexOptions.IgnoreCase), GroundRequest.Backtrack),
        (new Regex(@"\brequest taxi to (the )?(stand|parking|sector|gac|apron|stand|[a-z]?\d)|\btaxi to (the )?(stand|parking|sector)", RegexOptions.IgnoreCase), GroundRequest.TaxiToStand),
        (new Regex(@"\brequest(ing)? taxi\b", RegexOptions.IgnoreCase), GroundRequest.Taxi),
    };

    // A landing pilot's words chain differently from a departure: "vacated"
    // is the runway-state callout, not a clearance read-back.
    static readonly Regex AfterLandingWords = new(@"\b(vacated|vacating|taxi|parking|stand)\b", RegexOptions.IgnoreCase);

    /// <summary>Classify a landing pilot's words: the shared classifier
    /// first, then runway-vacated wording ("vacating", "taxi", "parking",
    /// "stand").</summary>
    public static GroundRequest? ClassifyAfterLanding(string? text)
    {
        // Any match from the shared classifier wins, so "request taxi" stays Taxi even after
        // landing.
        var r = Classify(text);
        if (r != null) return r;
        // Used only when no shared pattern matched. A lone "vacating", "taxi", "parking" or
        // "stand" word then counts as a runway-vacated report; for example, "vacating via C" gives
        // RunwayVacated. Null text gives null.
        return text != null && AfterLandingWords.IsMatch(text) ? GroundRequest.RunwayVacated : null;
    }
}
