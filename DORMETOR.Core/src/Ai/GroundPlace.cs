namespace DORMETOR.Core.Ai;

/// <summary>Where the pilot is on the aerodrome, as far as the ground rules need to know (<see cref="GroundRules.PlaceOf"/>).</summary>
public enum GroundPlace { None, Stand, Taxiing, Intermediate, HoldShort, HoldingPoint, LinedUp, Runway, Vacated, TaxiingIn }

/// <summary>What a ground or tower call asks for.</summary>
public enum GroundRequest
{
    None, RadioCheck, Startup, Taxi, HoldingShortReport, Crossing, ReadyForDeparture, TakeOff, Backtrack,
    RunwayVacated, TaxiToStand,
}

/// <summary>The kind of a <see cref="GroundVerdict"/>.</summary>
public enum GroundVerdictKind { Allowed, Negative, SayAgainPosition, Contact }
