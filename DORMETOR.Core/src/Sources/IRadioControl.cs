namespace DORMETOR.Core.Sources;

/// <summary>A source whose transponder and COM1 can be set from here (written through to the simulator).
/// False when the simulator is not connected or refused the write.</summary>
public interface IRadioControl
{
    Task<bool> SetTransponderAsync(int code, CancellationToken ct = default);

    /// <summary>Sets the active and/or standby frequency (null = leave it); <paramref name="swap"/> exchanges them afterwards.</summary>
    Task<bool> SetCom1Async(double? activeMhz, double? standbyMhz, bool swap, CancellationToken ct = default);
}
