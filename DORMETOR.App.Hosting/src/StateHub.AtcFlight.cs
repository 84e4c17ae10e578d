using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using DORMETOR.Core.Model;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Exams;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Airspaces;

namespace DORMETOR.App.Hosting;

public sealed partial class StateHub
{
    /// <summary>Snapshot av ATC:ens aktuellt laddade flygplan.
    ///
    /// <para><c>Code</c>: "" som standard.</para></summary>
    public sealed partial record AtcFlightView(
        string Id,
        string Callsign, string Kind, string? Simulator, string Type,
        int Squawk, int? AssignedSquawk, double Com1Mhz, string? OnFrequency,
        AircraftState State, bool Connected, string Status,
        string? Departure, string? Destination,
        IReadOnlyList<RoutePoint> Route, int NextIndex,
        string? NextWaypoint, double? AltitudeFt, bool Landed,
        bool PilotOnline, double TimeFactor, bool Paused,
        string Mode, string? HoldName, double? HeadingSel,
        AirspaceSituation Airspace,
        IReadOnlyList<TrafficConflict> Conflicts,
        IReadOnlyList<string> Acked,
        IReadOnlyList<ClearanceView> Clearances,
        IReadOnlyList<AdvisoryView> Advisories,
        IReadOnlyDictionary<string, string> Calls,
        IReadOnlyList<EventView> Events,
        NearbyPoint? NextPoint,
        string Code = "",
        AudioStore.MicView? Mic = null,
        VoiceFlightView? Voice = null,
        AiFlightView? Ai = null,
        GroundView? Ground = null,
        bool XpdrStandby = false,
        AutoRouteView? Auto = null);
}
