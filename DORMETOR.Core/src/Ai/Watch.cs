namespace DORMETOR.Core.Ai
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using DORMETOR.Core.Flights;

    /// <summary>
    /// A climb/descend clearance with an absolute limit, keyed by its clearance
    /// phrase, with the unit it was given in and the UTC time it was issued.
    /// </summary>
    public sealed record AltitudeClearance(double AltFt, string Limit, string ClearanceKey, string Unit, DateTime Utc);

    /// <summary>Shared debounce/once-only state for the watch detectors.</summary>
    public sealed class WatchState
    {
        // position known off-route since
        public DateTime? OffRouteSince { get; set; }
        public bool OffRouteSaid { get; set; }

        // uncleared altitude change (cleared vs observed)
        public AltitudeClearance? Alt { get; set; }
        public DateTime? AltOutSince { get; set; }
        public int AltStep { get; set; }
        public DateTime? AltStepUtc { get; set; }

        // squawk left out in flight
        public int LastSquawk { get; set; } = -1;
        public DateTime? SquawkWrongSince { get; set; }
        public int? SquawkNaggedFor { get; set; }

        // Touch-and-go.
        public DateTime? TouchGoDoneUtc { get; set; }
        public bool TouchGoNagged { get; set; }

        // Missed approach, once per go-around.
        public bool GoAroundSaid { get; set; }
        public DateTime? GoAroundUtc { get; set; }

        // In-air teleports ("jumps").
        public FlightEvent? LastJump { get; set; }
        public DateTime? JumpGraceUntil { get; set; }

        /// <summary>Name → UTC, case-insensitive.</summary>
        public Dictionary<string, DateTime> Passed { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Waypoints whose verdict is final.</summary>
        public HashSet<string> Settled { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, DateTime> Named { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Named traffic actually voiced.</summary>
        public Dictionary<string, DateTime> TrafficSaid { get; } = new(StringComparer.OrdinalIgnoreCase);

        // Arrival at the destination.
        public (double Lat, double Lon)? ArrivalFrom { get; set; }
        public (double Lat, double Lon)? ArrivalFromLatest { get; set; }
        public DateTime? ArrivalSince { get; set; }
        public string? ArrivalRouteSeen { get; set; }
        public bool ArrivalEntryPassed { get; set; }

        /// <summary>Moves every absolute UTC stamp forward by the observed pause, so
        /// debounce windows and one-time ledgers measure cockpit time, not wall time.</summary>
        public void Shift(TimeSpan by)
        {
            // The keys are copied first because the loop rewrites values in the dictionary it
            // walks. Enumerating Keys directly while assigning could invalidate the enumerator.
            foreach (string waypoint in Passed.Keys.ToList())
            {
                // Adding a TimeSpan throws ArgumentOutOfRangeException if the result leaves the
                // DateTime range. Entries shifted before the throw stay shifted, so the state is
                // left partly moved.
                Passed[waypoint] += by;
            }

            foreach (string name in Named.Keys.ToList())
            {
                Named[name] += by;
            }

            // Unset stamps stay null; only stamps already running move. After a 5-minute pause, an
            // off-route start of 12:00 becomes 12:05, so at 12:06 the debounce measures one minute
            // rather than six.
            if (OffRouteSince is { } offRouteSince)
            {
                OffRouteSince = offRouteSince + by;
            }

            if (AltOutSince is { } altOutSince)
            {
                AltOutSince = altOutSince + by;
            }

            if (AltStepUtc is { } altStepUtc)
            {
                AltStepUtc = altStepUtc + by;
            }
            if (SquawkWrongSince is { } squawkWrongSince)
            {
                SquawkWrongSince = squawkWrongSince + by;
            }
            foreach (string name in TrafficSaid.Keys.ToList())
            {
                TrafficSaid[name] += by;
            }
            if (TouchGoDoneUtc is { } touchGoDoneUtc)
            {
                TouchGoDoneUtc = touchGoDoneUtc + by;
            }
            if (GoAroundUtc is { } goAroundUtc)
            {
                GoAroundUtc = goAroundUtc + by;
            }
            if (JumpGraceUntil is { } jumpGraceUntil)
            {
                JumpGraceUntil = jumpGraceUntil + by;
            }
            if (ArrivalSince is { } arrivalSince)
            {
                ArrivalSince = arrivalSince + by;
            }
        }
    }

    /// <summary>A cloud layer (METAR cover code and base in feet) with its spoken cover.</summary>
    public sealed record CloudLayer(string Cover, int BaseFt)
    {
        /// <summary>
        /// Codes outside the four named ones fall through lowercased with the invariant culture, so
        /// the spoken text does not vary with the machine's culture. A null Cover matches no
        /// constant and throws in the default arm.
        /// </summary>
        public string Spoken => Cover switch
        {
            "FEW" => "few",
            "SCT" => "scattered",
            "BKN" => "broken",
            "OVC" => "overcast",
            _ => Cover.ToLowerInvariant()
        };
    }
}
