namespace DORMETOR.Core.Flights;

/// <summary>What kind of room it is (<see cref="Room.Kind"/>); its lower-case name is <see cref="Room.KindText"/>.</summary>
public enum RoomKind { Controller, Solo, Permanent, Ai }
