namespace DORMETOR.Core.Ai;

/// <summary>
/// A radio flight's voice state, in the order of <see cref="RadioLife.Rules"/>: ground, departure,
/// en route, arrival, ended. Comparisons with &lt; and &gt; rely on this order.
/// </summary>
public enum RadioState
{
    Parked, Delivery, TaxiRequest, Taxiing, HoldingPoint,
    Departure, AfisDeparture, BlindDeparture,
    FisInitial, EnRoute, Warning, CrossingCall, Inside, Alps, FisChange, TouchGoAway,
    ArrivalCall, Inbound, Circuit, AfisArrival, BlindArrival,
    Landed, Vacate, Ended,
}
