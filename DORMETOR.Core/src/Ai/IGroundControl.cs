namespace DORMETOR.Core.Ai;

// ---------------------------------------------------------------------------
// Player ground control: the UI calls IGroundControl, a simulator source
// implements it. Optional verbs have declining defaults.
// ---------------------------------------------------------------------------

/// <summary>Ground movement control of the player's aircraft.</summary>
public interface IGroundControl
{
    /// <summary>The current ground state of the aircraft.</summary>
    GroundState State { get; }

    /// <summary>Start taxiing along <paramref name="route"/>.</summary>
    bool Taxi(TaxiRoute route);

    /// <summary>Stop and hold position.</summary>
    bool Hold();

    /// <summary>Resume moving after a hold.</summary>
    bool Continue();

    /// <summary>Move onto the runway and line up.</summary>
    bool LineUp();

    /// <summary>Start the take-off.</summary>
    bool TakeOff();

    /// <summary>Leave the runway via <paramref name="taxiway"/> (null = the
    /// nearest exit).</summary>
    bool Vacate(string? taxiway);

    /// <summary>Continue on the ground towards <paramref name="parking"/>.</summary>
    bool TaxiTo(string parking);

    /// <summary>Taxi to a point on the chart. <paramref name="reason"/> is
    /// non-null when declined; the default declines (no airport chart).</summary>
    public bool Goto(string nodeId, out string? reason)
    {
        // An out parameter must be set on every return, so even this default fills in the reason.
        // Implementations with an airport chart override it and must give a non-null reason
        // whenever they return false.
        reason = "no airport chart";
        return false;
    }

    /// <summary>Cross a named runway. The default declines.</summary>
    public bool Cross(string runway) => false;

    /// <summary>Line up and take off; the default is a plain take-off.</summary>
    public bool ClearTakeOff() => TakeOff();

    /// <summary>Roll on the runway. The default declines.</summary>
    public bool Roll() => false;
}
