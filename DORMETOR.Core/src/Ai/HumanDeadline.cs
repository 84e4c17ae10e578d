using System;

namespace DORMETOR.Core.Ai;

/// <summary>
/// A timeout measured on how long the PILOT waits, not on the wall clock.
/// </summary>
/// <remarks>
/// SHAPE. The state records the window and its scale, and the instant is DERIVED — <c>StartUtc +
/// Game/Scale</c> — rather than stored. <see cref="Rescale"/> re-derives the instant from
/// elapsed-GAME time, so a timeout survives a mid-window dilation change.
///
/// THE FLOOR is a real-time minimum: the due instant is never earlier than <c>FloorUtc</c>.
/// </remarks>
public sealed record HumanDeadline(DateTime StartUtc, TimeSpan Game, double Scale, DateTime FloorUtc)
{
    public DateTime DueUtc
    {
        get
        {
            // Scale is floored at 1e-6 so a zero or negative scale cannot divide by zero. At Scale
            // 2, a 60 s game window is due 30 s after StartUtc.
            var proportional = StartUtc + TimeSpan.FromTicks((long)(Game.Ticks / Math.Max(1e-6, Scale)));
            return proportional > FloorUtc ? proportional : FloorUtc;
        }
    }

    /// <summary>Re-derive against a new scale, keeping the game time already spent — so dilation can
    /// change mid-window without skipping a reply someone was about to give.</summary>
    public HumanDeadline Rescale(double scale, DateTime now)
    {
        // Game time already used is real elapsed time times the OLD scale, and nothing before
        // StartUtc counts. For example, 10 s real at scale 2 is 20 s spent, leaving 40 of 60.
        var spent = now > StartUtc
            ? TimeSpan.FromTicks((long)((now - StartUtc).Ticks * Scale))
            : TimeSpan.Zero;
        var remaining = Game - spent;
        // An overrun window is clamped to zero, so it is due at once but still no earlier than the
        // unchanged FloorUtc.
        return new HumanDeadline(now > StartUtc ? now : StartUtc,
                                 remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero,
                                 scale, FloorUtc);
    }

    /// <summary>Slide the anchor — for when the clock it is measured against is set back. Both fields
    /// move together: the floor is an instant too, and moving one without the other strands it.</summary>
    public HumanDeadline Shift(TimeSpan by) => this with { StartUtc = StartUtc + by, FloorUtc = FloorUtc + by };
}
