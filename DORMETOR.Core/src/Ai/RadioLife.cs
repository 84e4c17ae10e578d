namespace DORMETOR.Core.Ai;

/// <summary>One recorded exchange.</summary>
public sealed record RadioExchange(DateTime Utc, string Unit, string Who, string Text);

/// <summary>One controller's rules in one state.</summary>
public sealed record StateRule(string Role, string[] Expected, string[] LegalKinds);

/// <summary>A radio flight's voice state.</summary>
public sealed class RadioLife
{
    /// <summary>Exchanges kept per flight.</summary>
    public const int KeepExchanges = 12;

    /// <summary>Advisory items already passed, so not repeated on the next call.</summary>
    public HashSet<string> Warned { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Approach-plate points in inbound order.</summary>
    public List<string> InboundPoints { get; } = [];

    /// <summary>Exchanges, newest last.</summary>
    public List<RadioExchange> Exchanges { get; } = [];

    /// <summary>The lookout reference.</summary>
    public WatchState Watch { get; } = new();

    /// <summary>Built-up areas containing the flight last seen, for edge warnings.</summary>
    public HashSet<string> PrevInside { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>When the current state began.</summary>
    public DateTime StateSinceUtc { get; private set; }

    /// <param name="flightId">The flight's id.</param>
    /// <param name="state">The state it begins in.</param>
    /// <param name="now">The start time.</param>
    public RadioLife(string flightId, RadioState state, DateTime now)
    {
        // All three clocks start at the same instant, so time in state, time since contact and age
        // all count from creation.
        FlightId = flightId;
        State = state;
        StateSinceUtc = now;
        LastContactUtc = now;
        CreatedUtc = now;
    }

    /// <summary>When this life was created.</summary>
    public DateTime CreatedUtc { get; }

    /// <summary>The flight's id.</summary>
    public string FlightId { get; }

    /// <summary>The state.</summary>
    public RadioState State { get; private set; }

    /// <summary>The unit the conversation is open with.</summary>
    public string? UnitKey { get; set; }

    /// <summary>The unit that gave the clearance.</summary>
    public string? ClearanceKey { get; set; }

    /// <summary>The handover contact, while the flight is being switched.</summary>
    public AiContact? Handover { get; set; }

    /// <summary>The verification just given.</summary>
    public Decision? Pending { get; set; }

    /// <summary>When that verification was given.</summary>
    public DateTime? PendingSinceUtc { get; set; }

    /// <summary>Pilot audio needed before it counts.</summary>
    public TimeSpan PendingAudio { get; set; }

    /// <summary>How often the readback was asked for.</summary>
    public int ReadbackNags { get; set; }

    /// <summary>How often the runway was restated.</summary>
    public int RunwayRestates { get; set; }

    /// <summary>When the pilot last keyed up.</summary>
    public DateTime? PilotKeyedUtc { get; set; }

    /// <summary>When the readback was last asked for.</summary>
    public DateTime? ReadbackNagUtc { get; set; }

    /// <summary>The last decision given.</summary>
    public Decision? LastDecision { get; set; }

    /// <summary>When the last decision was given.</summary>
    public DateTime? LastDecisionUtc { get; set; }

    /// <summary>Feedback from the controller's last reply.</summary>
    public string? Feedback { get; set; }

    /// <summary>When that feedback was computed.</summary>
    public DateTime? FeedbackUtc { get; set; }

    /// <summary>The last call heard.</summary>
    public string? LastCall { get; set; }

    /// <summary>When the controller last addressed the flight.</summary>
    public DateTime LastContactUtc { get; set; }

    /// <summary>When two-way contact was established.</summary>
    public DateTime? EstablishedUtc { get; set; }

    /// <summary>The crossing unit's ICAO.</summary>
    public string? CrossingKey { get; set; }

    /// <summary>Which controller is working that crossing.</summary>
    public string? CrossingAgent { get; set; }

    /// <summary>The arrival report point.</summary>
    public string? ReportPoint { get; set; }

    /// <summary>Where the flight leaves the area.</summary>
    public string? ExitPoint { get; set; }

    /// <summary>The fly-through choice.</summary>
    public TransitChoice? Transit { get; set; }

    /// <summary>The FIS area being worked.</summary>
    public string? FisKey { get; set; }

    /// <summary>The FIS area already handed.</summary>
    public string? HandedFisKey { get; set; }

    /// <summary>The departure procedure.</summary>
    public string? DepartureRoute { get; set; }

    /// <summary>The arrival procedure on the file.</summary>
    public string? ArrivalRoute { get; set; }

    /// <summary>The departure runway.</summary>
    public string? DepartureRunway { get; set; }

    /// <summary>The arrival runway.</summary>
    public string? ArrivalRunway { get; set; }

    /// <summary>Inbound waypoints reported so far.</summary>
    public int InboundIndex { get; set; }

    /// <summary>The runway being crossed.</summary>
    public string? CrossRunway { get; set; }

    /// <summary>Where the flight will be held over the runway.</summary>
    public string? CrossAt { get; set; }

    /// <summary>The last substantive decision.</summary>
    public Decision? LastSubstantive { get; set; }

    /// <summary>The squawk given to a VFR flight.</summary>
    public int? AssignedSquawk { get; set; }

    /// <summary>When the first call on the unit is expected.</summary>
    public DateTime? FirstCallDueUtc { get; set; }

    /// <summary><see cref="FirstCallDueUtc"/> according to the clock, which pauses on the ground.</summary>
    public HumanDeadline? FirstCallTimer { get; set; }

    /// <summary>Whether the "say intentions" spoken-number prompt went out.</summary>
    public bool RadioCheckSaid { get; set; }

    /// <summary>How often the flight broke its clearance.</summary>
    public int BustCount { get; set; }

    /// <summary>When the last break was noticed.</summary>
    public DateTime? LastBustUtc { get; set; }

    /// <summary>Whose airspace covers the departure area.</summary>
    public string? DepartureTmaCover { get; set; }

    /// <summary>Where on the departure route that authority begins.</summary>
    public (double, double)? DepartureCoverOutsideFrom { get; set; }

    /// <summary>The arrival route asked for at join, where it differs from the one on the file.</summary>
    public string? RequestedArrivalRoute { get; set; }

    /// <summary>When the answer could be expected.</summary>
    public DateTime? ExpectAtUtc { get; set; }

    /// <summary>How often a call was said again.</summary>
    public int SayAgainCount { get; set; }

    /// <summary>Whether the flight is down without having been given landing clearance.</summary>
    public bool LandedWithoutClearance { get; set; }

    /// <summary>When the landing call was made.</summary>
    public DateTime? FinalCallUtc { get; set; }

    /// <summary>Whether landing was cleared.</summary>
    public bool LandingCleared { get; set; }

    /// <summary>Whether the final turn was reported.</summary>
    public bool FinalNetSaid { get; set; }

    /// <summary>Whether the vacate instruction went out.</summary>
    public bool VacateSaid { get; set; }

    /// <summary>The last unlocked call.</summary>
    public HeardCall? LastHeard { get; set; }

    /// <summary>How often the present turn's readback went as far as being graded.</summary>
    public int ReadbackAttempts { get; set; }

    /// <summary>What was heard corrected, carried onto the next answer.</summary>
    public List<string>? CorrectedItems { get; set; }

    /// <summary>The wrong clearance held while an enforceable readback is retried.</summary>
    public Decision? LateReadback { get; set; }

    /// <summary>How long after the instruction its readback still counts.</summary>
    public DateTime? LateReadbackUntilUtc { get; set; }

    /// <summary>What was heard corrected, for that retry.</summary>
    public List<string>? LateCorrectedItems { get; set; }

    /// <summary>The type given over the telephone.</summary>
    public string? TypeGivenTo { get; set; }

    /// <summary>What was last asked of the pilot by telephone, kept so a failed submission can be read back.</summary>
    public string? TypeAskedText { get; set; }

    /// <summary>Who it was asked of.</summary>
    public string? TypeAskedUnit { get; set; }

    /// <summary>When it was asked.</summary>
    public DateTime? TypeAskedUtc { get; set; }

    /// <summary>Feedback from the evaluator about the readbacks.</summary>
    public string? GradeFeedback { get; set; }

    /// <summary>When a human controller last addressed the flight; the AI stands down from then.</summary>
    public DateTime? LastHumanClearanceUtc { get; set; }

    /// <summary>Carried from a tower to the GND on the same airport.</summary>
    public bool ApronDone { get; set; }

    /// <summary>When the flight stopped at the bottom of the apron.</summary>
    public DateTime? ApronHoldShortSinceUtc { get; set; }

    /// <summary>Whether the tower already gave this hop, so the handover call does not repeat it.</summary>
    public bool TowerHandoverSaid { get; set; }

    /// <summary>The on-airport fix a touch-and-go goes back to.</summary>
    public string? TouchGoIcao { get; set; }

    /// <summary>Whether it has gone back.</summary>
    public bool TouchGoDone { get; set; }

    /// <summary>Whether a point is asked over the telephone, too.</summary>
    public bool CrossingRequested { get; set; }

    /// <summary>The purpose given at the call.</summary>
    public string? Intention { get; set; }

    /// <summary>Records an exchange, dropping repeats within a few seconds.</summary>
    /// <param name="utc">When it was.</param>
    /// <param name="unitKey">The unit.</param>
    /// <param name="who">Who spoke.</param>
    /// <param name="text">What was said.</param>
    public void Remember(DateTime utc, string unitKey, string who, string text)
    {
        // Null, empty or whitespace-only text is never recorded and does not take part in repeat
        // checks.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The list itself is the lock. ExchangesOn takes the same one, and any other code touching
        // Exchanges needs it as well to keep the dedup and trim consistent.
        lock (Exchanges)
        {
            // The first exchange has nothing to be a repeat of.
            if (Exchanges.Count > 0)
            {
                var last = Exchanges[^1];
                // A repeat is the same speaker saying the same text within 5 seconds, either way
                // in time, since Duration() makes the gap absolute. The unit is not compared, so
                // the same words on another unit within that window are dropped too.
                if (last.Who == who && last.Text == text && (utc - last.Utc).Duration() < TimeSpan.FromSeconds(5))
                {
                    return;
                }
            }

            // Text is stored trimmed. The unit and speaker are kept as given.
            Exchanges.Add(new RadioExchange(utc, unitKey, who, text.Trim()));
            if (Exchanges.Count > KeepExchanges)
            {
                // Cuts from the front so the newest KeepExchanges stay. One add past 12 removes
                // one entry, but if the public list was filled past the cap elsewhere, this cuts
                // it back to 12 in one go.
                Exchanges.RemoveRange(0, Exchanges.Count - KeepExchanges);
            }
        }
    }

    /// <summary>The last few exchanges on one unit, oldest first.</summary>
    /// <param name="unitKey">The unit.</param>
    /// <param name="pairs">Call/response pairs to keep.</param>
    /// <returns>The exchanges.</returns>
    public IReadOnlyList<RadioExchange> ExchangesOn(string unitKey, int pairs = 2)
    {
        // Returns a new list, so callers can read it after the lock is released while Remember
        // keeps adding.
        lock (Exchanges)
        {
            // The KeepExchanges cap covers all units together, so a unit can hold fewer exchanges
            // than asked for even when it was busy.
            var on = Exchanges.Where(e => e.Unit.Equals(unitKey, StringComparison.OrdinalIgnoreCase)).ToList();
            // Takes pairs * 2 entries from the end: with the default 2, the last 4 exchanges on
            // this unit. With fewer on hand, Math.Max gives 0 and all are returned. A pairs of 0
            // or less skips everything and returns an empty list.
            return on.Skip(Math.Max(0, on.Count - (pairs * 2))).ToList();
        }
    }

    /// <summary>The emergency, while one is declared.</summary>
    public EmergencyState? Emergency { get; set; }

    /// <summary>The radio failure, while one is declared.</summary>
    public bool RadioFailure { get; set; }

    /// <summary>The light signal given.</summary>
    public LightSignal? Light { get; set; }

    /// <summary>Unlawful interference.</summary>
    public bool Unlawful { get; set; }

    /// <summary>The flight turned off its radio.</summary>
    public bool Silent { get; set; }

    /// <summary>Minimum fuel.</summary>
    public bool MinimumFuel { get; set; }

    /// <summary>Whether the last clearance given was one of the misheard-clearance ones.</summary>
    public bool LastUnreadable { get; set; }

    /// <summary>The unreadable clearance, while readback checking is on.</summary>
    public Decision? Unread { get; set; }

    /// <summary>The pilot's signal bars.</summary>
    public int? SignalBars { get; set; }

    /// <summary>The unit the signal bars came from.</summary>
    public string? SignalUnit { get; set; }

    /// <summary>When they were given.</summary>
    public DateTime SignalUtc { get; set; }

    /// <summary>The standing special state: emergency, radio failure or 7500.</summary>
    public string? Special
    {
        // Precedence is 7500, then 7600, then the emergency's kind, then minimum fuel. An
        // emergency whose Kind is null falls through to the fuel check. The result is null only
        // when none of these hold.
        get => Unlawful ? "7500" : RadioFailure ? "7600" : Emergency?.Kind ?? (MinimumFuel ? "MINFUEL" : null);
    }

    /// <summary>Whether the flight has been off the ground.</summary>
    public bool WasAirborne { get; set; }

    /// <summary>From the answered call.</summary>
    public bool AwayFromFrequency { get; set; }

    /// <summary>When the controller stopped answering.</summary>
    public DateTime? AwaySinceUtc { get; set; }

    /// <summary>Whether the flight has closed.</summary>
    public bool Ended => State == RadioState.Ended;

    /// <summary>Moves to a state.</summary>
    /// <param name="state">The new state.</param>
    /// <param name="now">When.</param>
    public void MoveTo(RadioState state, DateTime now)
    {
        // Moving to the state already held changes nothing. StateSinceUtc keeps counting from the
        // first entry, and the per-state counters are not reset.
        if (state == State)
        {
            return;
        }

        State = state;
        StateSinceUtc = now;
        // These counters belong to one state, so each new state starts its say-again count and
        // spoken-number prompt afresh.
        SayAgainCount = 0;
        RadioCheckSaid = false;
    }

    /// <summary>Moves every time-base forward, e.g. when the sim clock is moved.</summary>
    /// <param name="by">How far.</param>
    public void Shift(TimeSpan by)
    {
        // Only the stamps below move. CreatedUtc and the other times, such as
        // PendingAudio-related, readback, feedback, signal and handover stamps, keep their values.
        // Elapsed times measured between a moved and an unmoved stamp change by the shift.
        StateSinceUtc += by;
        LastContactUtc += by;
        if (PendingSinceUtc is { } p)
        {
            PendingSinceUtc = p + by;
        }

        if (LastDecisionUtc is { } d)
        {
            LastDecisionUtc = d + by;
        }

        if (FirstCallDueUtc is { } f)
        {
            FirstCallDueUtc = f + by;
        }

        if (FirstCallTimer != null)
        {
            // The timer's Shift result is assigned back, so it is handled as a value that is
            // replaced rather than changed in place.
            FirstCallTimer = FirstCallTimer.Shift(by);
        }

        if (EstablishedUtc is { } e)
        {
            EstablishedUtc = e + by;
        }

        if (LastBustUtc is { } b)
        {
            LastBustUtc = b + by;
        }

        if (ExpectAtUtc is { } x)
        {
            ExpectAtUtc = x + by;
        }

        // Watch and the emergency shift themselves in place. A null emergency is skipped.
        Watch.Shift(by);
        Emergency?.Shift(by);
    }

    /// <summary>The state's persisted name.</summary>
    /// <param name="s">The state.</param>
    /// <returns>The name.</returns>
    public static string Name(RadioState s) => s switch
    {
        RadioState.Parked => "PARKED",
        RadioState.Delivery => "DELIVERY",
        RadioState.TaxiRequest => "TAXI_REQUEST",
        RadioState.Taxiing => "TAXIING",
        RadioState.HoldingPoint => "HOLDING_POINT",
        RadioState.Departure => "DEPARTURE",
        RadioState.AfisDeparture => "AFIS_DEPARTURE",
        RadioState.BlindDeparture => "BLIND_DEPARTURE",
        RadioState.FisInitial => "FIS_INITIAL",
        RadioState.EnRoute => "EN_ROUTE",
        RadioState.Warning => "WARNING",
        RadioState.CrossingCall => "CROSSING_CALL",
        RadioState.Inside => "INSIDE",
        RadioState.Alps => "ALPS",
        RadioState.FisChange => "FIS_CHANGE",
        RadioState.TouchGoAway => "TOUCH_GO_AWAY",
        RadioState.ArrivalCall => "ARRIVAL_CALL",
        RadioState.Inbound => "INBOUND",
        RadioState.Circuit => "CIRCUIT",
        RadioState.AfisArrival => "AFIS_ARRIVAL",
        RadioState.BlindArrival => "BLIND_ARRIVAL",
        RadioState.Landed => "LANDED",
        RadioState.Vacate => "VACATE",
        _ => "ENDED",
    };

    /// <summary>Parses a state name.</summary>
    /// <param name="name">The name.</param>
    /// <returns>The state, or <c>null</c>.</returns>
    public static RadioState? Parse(string? name) => name?.Trim().ToUpperInvariant() switch
    {
        "PARKED" => RadioState.Parked,
        "DELIVERY" => RadioState.Delivery,
        "TAXI_REQUEST" => RadioState.TaxiRequest,
        "TAXIING" => RadioState.Taxiing,
        "HOLDING_POINT" => RadioState.HoldingPoint,
        "DEPARTURE" => RadioState.Departure,
        "AFIS_DEPARTURE" => RadioState.AfisDeparture,
        "BLIND_DEPARTURE" => RadioState.BlindDeparture,
        "FIS_INITIAL" => RadioState.FisInitial,
        "EN_ROUTE" => RadioState.EnRoute,
        "WARNING" => RadioState.Warning,
        "CROSSING_CALL" => RadioState.CrossingCall,
        "INSIDE" => RadioState.Inside,
        "ALPS" => RadioState.Alps,
        "FIS_CHANGE" => RadioState.FisChange,
        "TOUCH_GO_AWAY" => RadioState.TouchGoAway,
        "ARRIVAL_CALL" => RadioState.ArrivalCall,
        "INBOUND" => RadioState.Inbound,
        "CIRCUIT" => RadioState.Circuit,
        "AFIS_ARRIVAL" => RadioState.AfisArrival,
        "BLIND_ARRIVAL" => RadioState.BlindArrival,
        "LANDED" => RadioState.Landed,
        "VACATE" => RadioState.Vacate,
        "ENDED" => RadioState.Ended,
        _ => null,
    };

    /// <summary>Whether a decision kind is always answerable.</summary>
    /// <param name="kind">The kind.</param>
    /// <returns>Yes, or no.</returns>
    public static bool AlwaysLegal(string kind) => kind is
        "EMERGENCY" or "SAY_AGAIN" or "STANDBY" or "READBACK_CORRECTION" or "INFORMATION" or "INSTRUCTION" or "NONE";

    /// <summary>What each state expects, for the inbound gate and the prompt alike.</summary>
    public static readonly IReadOnlyDictionary<RadioState, StateRule> Rules =
        new Dictionary<RadioState, StateRule>
        {
            [RadioState.Parked] = new("ATIS", [], ["NONE"]),
            [RadioState.Delivery] = new("DEL", ["DEL.startup"], ["ACK", "CONTACT", "SAY_AGAIN", "STANDBY", "READBACK_CORRECTION"]),
            [RadioState.TaxiRequest] = new("GND", ["GND.taxi"], ["TAXI", "HOLD", "SAY_AGAIN", "STANDBY", "READBACK_CORRECTION", "CONTACT"]),
            [RadioState.Taxiing] = new("GND", ["GND.taxi.crossing"], ["TAXI", "HOLD", "CONTACT", "SAY_AGAIN", "READBACK_CORRECTION", "ACK"]),
            [RadioState.HoldingPoint] = new("TWR", ["TWR.departure.ready"], ["CLEARED", "TAXI", "HOLD", "SAY_AGAIN", "STANDBY", "READBACK_CORRECTION", "CONTACT"]),
            [RadioState.Departure] = new("TWR", ["TWR.departure.exit"], ["CONTACT", "ACK", "SAY_AGAIN", "READBACK_CORRECTION", "INSTRUCTION", "INFORMATION"]),
            [RadioState.AfisDeparture] = new("AFIS", ["AFIS.departure", "AFIS.departure.exit"], ["INFORMATION", "CONTACT", "ACK", "SAY_AGAIN"]),
            [RadioState.BlindDeparture] = new("AD", ["BLIND.departure"], ["NONE"]),
            [RadioState.FisInitial] = new("FIS", ["FIS.initial", "FIS.establish"], ["ACK", "INFORMATION", "SAY_AGAIN", "STANDBY", "READBACK_CORRECTION", "CONTACT", "NONE"]),
            [RadioState.EnRoute] = new("FIS", ["FIS.position", "FIS.weather", "BLIND.touchgo.leave"], ["ACK", "INFORMATION", "CONTACT", "SAY_AGAIN", "STANDBY", "READBACK_CORRECTION", "NONE", "CLEARED"]),
            [RadioState.Warning] = new("FIS", ["FIS.warning.request", "FIS.warning.clear"], ["CONTACT", "ACK", "INFORMATION", "SAY_AGAIN", "READBACK_CORRECTION", "CLEARED"]),
            [RadioState.CrossingCall] = new("TWR", ["XING.request"], ["CLEARED", "HOLD", "REFUSED", "SAY_AGAIN", "STANDBY", "READBACK_CORRECTION", "CONTACT", "INSTRUCTION"]),
            [RadioState.Inside] = new("TWR", ["XING.exit"], ["CONTACT", "ACK", "INFORMATION", "INSTRUCTION", "SAY_AGAIN", "READBACK_CORRECTION"]),
            [RadioState.Alps] = new("ALPS", ["ALPS.descent", "ALPS.leave", "FIS.position"], ["CLEARED", "ACK", "CONTACT", "INFORMATION", "SAY_AGAIN", "READBACK_CORRECTION"]),
            [RadioState.FisChange] = new("FIS", ["FIS.change.initial", "FIS.establish"], ["ACK", "INFORMATION", "CONTACT", "SAY_AGAIN", "READBACK_CORRECTION", "NONE"]),
            [RadioState.TouchGoAway] = new("AD", ["BLIND.arrival", "BLIND.downwind", "BLIND.final", "BLIND.touchgo.back"], ["NONE", "ACK"]),
            [RadioState.ArrivalCall] = new("TWR", ["TWR.arrival.initial", "TWR.arrival.initial.touchgo"], ["CLEARED", "HOLD", "REFUSED", "SAY_AGAIN", "STANDBY", "READBACK_CORRECTION", "INFORMATION", "CONTACT"]),
            [RadioState.Inbound] = new("TWR", ["TWR.arrival.inbound"], ["ACK", "CLEARED", "INSTRUCTION", "INFORMATION", "SAY_AGAIN", "READBACK_CORRECTION"]),
            [RadioState.Circuit] = new("TWR", ["TWR.arrival.final", "TWR.arrival.downwind", "TWR.arrival.final.touchgo", "TWR.arrival.final.lowapproach"], ["CLEARED", "ACK", "INSTRUCTION", "INFORMATION", "SAY_AGAIN", "READBACK_CORRECTION"]),
            [RadioState.AfisArrival] = new("AFIS", ["AFIS.arrival", "AFIS.arrival.join", "AFIS.arrival.final"], ["INFORMATION", "ACK", "SAY_AGAIN", "READBACK_CORRECTION"]),
            [RadioState.BlindArrival] = new("AD", ["BLIND.arrival", "BLIND.overhead", "BLIND.downwind", "BLIND.final"], ["NONE"]),
            [RadioState.Landed] = new("TWR", [], ["CONTACT", "TAXI", "ACK", "INFORMATION"]),
            [RadioState.Vacate] = new("GND", ["GND.taxi.parking", "GND.taxi.crossing"], ["TAXI", "ACK", "SAY_AGAIN", "READBACK_CORRECTION"]),
            [RadioState.Ended] = new("", [], ["NONE"]),
        };

    /// <summary>The rule of the current state.</summary>
    public StateRule Rule => Rules[State];

    /// <summary>Whether the flight is on the ground.</summary>
    public bool OnGround => State is RadioState.Parked or RadioState.Delivery or RadioState.TaxiRequest or RadioState.Taxiing or RadioState.HoldingPoint
        or RadioState.Landed or RadioState.Vacate;

    /// <summary>Whether the flight is with Flight Information.</summary>
    public bool WithFis => State is RadioState.FisInitial or RadioState.EnRoute or RadioState.Warning or RadioState.FisChange or RadioState.TouchGoAway;
}
