namespace DORMETOR.Core.Ai;

/// <summary>Where the aircraft is in its ground phase (GroundModel's state machine); None when there is no ground phase.</summary>
public enum GroundState
{
    None,
    Initial,
    Parked,
    Taxiing,
    HoldPosition,
    Holding,
    Stopped,
    LiningUp,
    LinedUp,
    TakeOffRoll,
    Airborne,
    RollOut,
    Vacating,
    Vacated,
    TaxiingIn,
    Shutdown,
    Ended,
}
