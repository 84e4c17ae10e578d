/*
 * Keeps a concurrent map of connected WebSocket clients and delivers each broadcast frame to a
 * client under a deadline, aborting sends that stay stuck and closing clients that are repeatedly
 * late. Separately, it turns a flight's state into a GroundView for the client: a final-approach
 * view while airborne on final, or a taxi view on the ground. GroundOf builds the base taxi view,
 * and ChartPart adds the place, rule context, allowed actions and a single hint. AutoHint supplies
 * that hint while the aircraft taxis under a clearance.
 */
using System.Collections.Concurrent; using System.Globalization; using System.Net.WebSockets; using System.Text; using System.Text.Json;
using System.Text.Json.Serialization;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Ai;
using DORMETOR.Core.Sources;
using DORMETOR.Core.Settings;
using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Hosting;

/// One client that cannot take the broadcast must not hold up the rest, so the
/// sends run in parallel (ParallelPush) and one that stays behind is closed.
public sealed partial class StateHub
{
    private readonly FlightManager _flights;
    private readonly AerodromeIndex _aerodromes;
    private readonly AirspaceStore _airspaces;
    private readonly AppSettings _settings;
    private readonly ILogger _log;

    /// <summary>
    /// Keyed by client id; DropClient and CloseClientAsync remove entries here, so a removed client
    /// gets no further broadcasts.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Client> _clients = new();

    /// How long one client may keep a broadcast pending.
    public TimeSpan SendTimeout { get; set; } = TimeSpan.FromSeconds(2);
    /// A real client that keeps missing the deadline is not keeping up; it is
    /// closed.
    public int MaxSendTimeouts { get; set; } = 3;

    /// Hub clock that times a send's deadline windows.
    public Func<TimeSpan, CancellationToken, Task> SendTimer { get; set; } = Task.Delay;

    /// <summary>
    /// Application close codes sit in the WebSocket private-use range 4000–4999.
    /// </summary>
    public const int SlowCloseCode = 4008;
    public const string SlowCloseReason = "connection too slow";
    private const int MaxClientMessage = 65536;
    public const int AtcRefusedCloseCode = 4003;
    public const int RoomRequiredCloseCode = 4004;
    public const int RoomClosedCloseCode = 4005;

    /// One tab's connection must not block another tab's: every client's
    /// broadcast send runs on its own task and the frame is awaited together.
    public bool ParallelPush { get; set; } = true;

    /// <summary>
    /// AsyncLocal gives each async flow its own value, so pushes running concurrently do not see
    /// each other's cache.
    /// </summary>
    private readonly AsyncLocal<PushCache?> _pushCache = new();

    public StateHub(FlightManager flights, AerodromeIndex aerodromes, AirspaceStore airspaces,
                    AppSettings settings, ILogger log)
    { _flights = flights; _aerodromes = aerodromes; _airspaces = airspaces; _settings = settings; _log = log; }

    public int ClientCount => _clients.Count;

    public Quantity PilotLookAhead => _flights.LookAheadHorizon;

    private readonly ConcurrentDictionary<string, IReadOnlyList<double>> _listen = new();

    /// <summary>
    /// Returns the final-approach view when the aircraft is airborne and FinalOf reports a final.
    /// Returns the taxi view when it is in the ground phase at a known aerodrome, and null
    /// otherwise.
    /// </summary>
    public GroundView GroundOf(Flight f)
    {
        var model = f.Model;
        // The property pattern fails when Model or Ground is null, so a flight without a ground
        // model falls through to the ground checks below.
        if (model?.Ground is { OnGroundPhase: false } && _flights.FinalOf(f) is { } final)
        {
            // Aligned and clicked gives "runway selected", aligned only gives "click the runway",
            // and not aligned adds no suffix. For example, "FINAL RWY 27 3.4 NM · click the
            // runway".
            var phase = final.Aligned ? final.Clicked ? "runway selected" : "click the runway" : null;
            return new GroundView(
                "Final", $"FINAL RWY {final.Runway} {final.DistNm:0.0} NM" + (phase is null ? "" : " · " + phase),
                final.Aerodrome, final.Runway, null, null, [], [], [], [], [], [], false, null, true,
                null, null, "Final", null, null, ClicksOf(model.Ground, null), null,
                final.Aligned && !final.Clicked ? $"aligned with runway {final.Runway}: click the runway on the chart" : null,
                null, false, false, new GroundFinalView(final.Runway, final.DistNm, final.Aligned, final.Clicked), null,
                false, false, false, false, false);
        }
        if (model?.Ground is not { OnGroundPhase: true } ground) return null;
        if (ground.Current is not { } aerodrome) return null;
        var procedures = aerodrome.Procedures;
        // Towed stands are left out of the tappable points; holding points carry their runway and
        // parking points carry none.
        var points = (procedures.Parking ?? []).Where(pk => pk.Kind != "towed")
                .Select(pk => new GroundPointView(pk.Id, "parking", pk.Lat, pk.Lon, null))
                .Concat((procedures.HoldingPoints ?? []).Select(h => new GroundPointView(h.Id, "holding", h.Lat, h.Lon, h.Runway)))
                .ToList();
        // After landing there is no outbound taxi route to offer, only stands to park on; before
        // landing the parking list is empty.
        var options = ground.AfterLanding ? [] : _flights.TaxiOptions(f)
            .Select(r => new GroundTaxiOption(r.HoldingPoint, r.Via ?? [], r.HoldShort, r.Note)).ToList();
        var parking = ground.AfterLanding
            ? _flights.ParkingOptions(aerodrome.Icao).Select(p => p.Id).ToList()
            : [];
        // Each trail point is written with Item2 first and Item1 second, rounded to 6 decimals.
        var trail = ground.RemainingPath().Select(pt => new[] { Math.Round(pt.Item2, 6), Math.Round(pt.Item1, 6) }).ToList();
        var view = new GroundView(
            ground.State.ToString(), ground.Text(), aerodrome.Icao, aerodrome.Runway,
            ground.AfterLanding ? ground.ParkingTarget : aerodrome.Parking.Id,
            ground.HoldingPointId, ground.Route?.Via ?? [], trail, options, _flights.VacateOptions(f),
            parking, points, ground.AfterLanding,
            ground.State == GroundState.Shutdown ? Math.Round(ground.ShutdownSecondsLeft) : null,
            false, null, null, null, null, null, null, null, null, null,
            false, false, null, null, false, false, false, false, false);
        // CanDepart is set after ChartPart, so it applies to both the charted and the uncharted
        // view.
        return ChartPart(f, ground, view) with { CanDepart = _flights.CanDepart(f) };
    }

    /// <summary>
    /// Abort skips the close handshake; its own exceptions are swallowed so dropping cannot fail.
    /// </summary>
    private void DropClient(Client c)
    {
        _clients.TryRemove(c.Id, out _);
        try { c.Socket.Abort(); } catch { }
    }

    private async Task CloseClientAsync(Client c, WebSocketCloseStatus code, string reason)
    {
        // Removed before the close is attempted, so a parallel broadcast no longer picks this
        // client while its close frame is pending.
        _clients.TryRemove(c.Id, out _);
        // Bounded: a close frame that cannot be written must not hold up the
        // client being dropped, or the rest can be starved again.
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            // A close frame is only valid while the output side is still open; in any other state
            // nothing is sent. A timeout after 1 s or any failure falls into the abort below.
            if (c.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await c.Socket.CloseOutputAsync(code, reason, cts.Token);
        }
        catch { try { c.Socket.Abort(); } catch { } }
    }

    /// <summary>
    /// Returns true when the frame was delivered and the client stays connected. Returns false once
    /// the client has been dropped or closed. Cancellation of ct is rethrown rather than turned
    /// into false.
    /// </summary>
    private async Task<bool> SendToClientAsync(Client c, byte[] bytes, CancellationToken ct)
    {
        Task send;
        // This catch only covers a synchronous throw from SendAsync; failures of the running send
        // surface at the await further down.
        try { send = c.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct); }
        // A client that will not accept a message is not left in the map to
        // stall every other tab one second at a time.
        catch (Exception e) when (e is not OperationCanceledException) { DropClient(c); return false; }

        // A broadcast is a deadline, not a wait: a send a client is not taking
        // must not hold up the frame everyone else is waiting for. Windows keep
        // being watched, because a client that eventually drains is slow and
        // not gone.
        var windows = 0;
        // Each timer expiry is one window. With SendTimeout 2 s and MaxSendTimeouts 3, a send
        // still pending after about 6 s aborts the socket. The timer receives ct, so a cancelled
        // broadcast ends the wait through ThrowIfCancellationRequested.
        while (await Task.WhenAny(send, SendTimer(SendTimeout, ct)) != send)
        {
            ct.ThrowIfCancellationRequested();
            // Windows 1 and 2 keep waiting; the window that reaches MaxSendTimeouts drops the
            // client.
            if (++windows < MaxSendTimeouts) continue;
            _log.LogInformation("tab {Session}: a send is stuck for {S:0.#} s, socket aborted",
                c.SessionId, SendTimeout.TotalSeconds * MaxSendTimeouts);
            DropClient(c);
            return false;
        }
        // The send has completed here; awaiting it rethrows its failure, which drops the client.
        try { await send; }
        catch (Exception) { DropClient(c); return false; }
        // Interlocked because sends for different broadcasts may update the same client's counter
        // concurrently.
        Interlocked.Increment(ref c.Sent);
        // A lone window is not a client that cannot keep up: the send woke late.
        if (windows == 0) { c.ConsecutiveTimeouts = 0; return true; }

        // Counted across broadcasts and reset by any on-time send. With the default of 3, three
        // consecutive broadcasts each finishing after one or two windows close the client on the
        // third.
        if (++c.ConsecutiveTimeouts < MaxSendTimeouts) return true;
        _log.LogInformation("tab {Session}: {N} late sends in a row, closed with {Code}",
            c.SessionId, c.ConsecutiveTimeouts, SlowCloseCode);
        // A client that drained in the end gets a clean close with the slow-connection code,
        // unlike a stuck one, which is aborted.
        await CloseClientAsync(c, (WebSocketCloseStatus)SlowCloseCode, SlowCloseReason);
        return false;
    }

    /// <summary>
    /// Coordinates are rounded to 7 decimals for the client.
    /// </summary>
    private static GroundNodeView NodeView(GroundNode n) => new(n.Id, n.Name, n.Kind, Math.Round(n.Lat, 7), Math.Round(n.Lon, 7));

    /// <summary>
    /// Builds the rule context from the aerodrome's units and the ground model, then picks one
    /// hint. Later checks override earlier ones, so their order decides which hint wins. Without a
    /// chart, only place, hint and clearance fields are filled in.
    /// </summary>
    private GroundView ChartPart(Flight f, GroundModel g, GroundView view)
    {
        var chart = g.Chart;
        var place = GroundRules.PlaceOf(g);
        (string Node, string Name, string Kind, string? Runway)? limit = g.Limit();
        var aerodrome = g.Current;
        var procedures = aerodrome.Procedures;
        string UnitName(string role) => procedures.Unit(role)?.Callsign ?? role;
        // After landing the order is GND, then APRON, then TWR. Before departure APRON is used
        // when it exists and there is no GND or the aircraft is parked; otherwise GND, then TWR.
        // Example: with both units present, a parked aircraft talks to APRON and a taxiing one to
        // GND.
        var groundRole = g.AfterLanding
            ? procedures.Unit("GND") is not null ? "GND" : procedures.Unit("APRON") is not null ? "APRON" : "TWR"
            : procedures.Unit("APRON") is not null && (procedures.Unit("GND") is null || g.State == GroundState.Parked) ? "APRON"
            : procedures.Unit("GND") is not null ? "GND" : "TWR";
        // AD is the fallback role when the aerodrome has neither TWR nor AFIS.
        var towerRole = procedures.Unit("TWR") is not null ? "TWR" : procedures.Unit("AFIS") is not null ? "AFIS" : "AD";

        // An explicit hold-short runway takes precedence; otherwise it comes from the clearance
        // limit when that limit is of kind holdShort.
        var holdShortRunway = g.HoldingShortOf ?? (limit?.Kind == "holdShort" ? limit.Value.Runway : null);
        var holdShortLimit = limit?.Kind == "holdShort";
        // While moving, the hold-short or limit name describes where the aircraft is going; when
        // stationary, the current node name comes first.
        var nodeName = place is GroundPlace.Taxiing or GroundPlace.HoldShort or GroundPlace.TaxiingIn
            ? g.HoldShortAt ?? limit?.Name ?? g.NodeName
            : g.NodeName ?? limit?.Name;
        var destination = g.AfterLanding
            ? g.WantedParking ?? g.ParkingTarget ?? aerodrome.Parking.Id
            : aerodrome.Parking.Id;
        var taxiCleared = g.HasClearance && g.ClearanceKind is "taxi" or "taxiIn";
        var rules = new GroundRuleContext(groundRole, towerRole, g.HoldingPointId, aerodrome.Runway, holdShortRunway,
            holdShortLimit, nodeName, destination, taxiCleared, g.TakeOffCleared, g.AfterLanding ? view.ParkingOptions : null);

        var freq = procedures.Unit(rules.TowerRole)?.Freq;
        // Tuned when COM1 is within 0.003 MHz of the tower unit's frequency: 118.100 matches
        // "118.1", 118.105 does not. A missing or unparseable frequency counts as not tuned.
        var tuned = freq != null
            && double.TryParse(freq, NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz)
            && Math.Abs(f.Com1Mhz - mhz) < 0.003;
        // Free taxi needs a chart; in free mode no next points are listed.
        var free = chart is not null && _flights.GroundFree(f);
        var available = free ? [] : g.Available(false);

        string? hint;
        // Without a chart and off the runway there is nothing to advise. Otherwise an upcoming
        // hold-short within 60 on an outbound taxi takes priority over the requirement for the
        // current place.
        if (chart is null && place != GroundPlace.Runway)
            hint = null;
        else
            hint = g.AtHoldShort(60) is { } crossing && !g.AfterLanding
                    && place is GroundPlace.Taxiing or GroundPlace.HoldingPoint
                ? GroundRules.Requirement(GroundPlace.HoldShort,
                    rules with { CrossRunway = crossing.Item1, At = crossing.Item2.Length > 0 ? crossing.Item2 : null },
                    UnitName(groundRole), UnitName(rules.TowerRole), tuned, false)
                : GroundRules.Requirement(place, rules, UnitName(groundRole), UnitName(rules.TowerRole), tuned,
                    available.Count > 0);

        // A cleared aircraft at the stand with no next point to tap gets no requirement text.
        if (place == GroundPlace.Stand && g.HasClearance && available.Count == 0)
            hint = null;
        if (place == GroundPlace.Stand && !g.HasClearance && !g.AfterLanding && !free)
            hint += " · ask for taxi";

        var self = _flights.SelfCleared(f);
        // In free taxi the hint replaces the rule text and depends on whether the aircraft is
        // holding, already moving, or self-cleared with no controller.
        if (free && place is GroundPlace.Stand or GroundPlace.Taxiing or GroundPlace.HoldingPoint
                or GroundPlace.Intermediate or GroundPlace.TaxiingIn
            && g.State != GroundState.Shutdown)
        {
            hint = g.State == GroundState.HoldPosition
                ? "holding position: CONTINUE when released, or tap another point"
                : place is GroundPlace.Taxiing or GroundPlace.TaxiingIn ? "taxiing: tap another point to re-target"
                : self ? "tap a point on the chart to taxi"
                : "tap a point on the chart to taxi as the controller instructs";
        }
        else if (!free && !_flights.GroundGated(f) && g.ControllerCleared && g.HasClearance
            && limit is { } clearedTo
            && place is GroundPlace.Stand or GroundPlace.HoldingPoint or GroundPlace.Intermediate
            && available.Count > 0)
        {
            hint = $"cleared to {clearedTo.Name}: tap the next point";
        }

        // From here each matching check overwrites the hint. A runway hint from the ground model
        // is last and beats every other text.
        if (!free && g.AutoTaxi && g.HasClearance && AutoHint(g, limit) is { } auto)
            hint = auto;
        if (g.State == GroundState.Vacating)
            hint = "vacating the runway: report runway vacated once off it";
        if (place is GroundPlace.Runway or GroundPlace.LinedUp && !g.TakeOffCleared && _flights.SelfCleared(f))
            hint = "no controller on the frequency: TAKE OFF when ready";
        if (place == GroundPlace.Runway && g.RunwayHint is { } runwayHint)
            hint = runwayHint;

        // Without a chart, CanTakeOff is worked out here: on the runway or lined up, with no
        // runway refusal, and either take-off given or not gated.
        if (chart is null)
            return view with
            {
                Place = place.ToString(),
                Hint = hint,
                Allowed = GroundRules.AllowedAt(place, rules).Select(GroundRules.Name).ToList(),
                TakeOffCleared = g.TakeOffGiven,
                CanTakeOff = place is GroundPlace.Runway or GroundPlace.LinedUp && g.RunwayRefusal() is null
                    && (g.TakeOffGiven || !_flights.GroundGated(f)),
                Gated = _flights.GroundGated(f),
                CanContinue = g.CanContinue,
            };

        // The target node is looked up in the chart; an id the chart does not resolve leaves
        // Target null.
        var target = g.TargetNode is { } targetId ? chart.Node(targetId) : null;
        return view with
        {
            Chart = true,
            Node = g.NodeId,
            NodeName = g.NodeName,
            Place = place.ToString(),
            Available = available.Select(NodeView).ToList(),
            Target = target is null ? null : NodeView(target),
            Clicks = ClicksOf(g, chart),
            Limit = limit is { } end ? new GroundLimitView(end.Node, end.Name, end.Kind, end.Runway) : null,
            Hint = hint,
            Allowed = GroundRules.AllowedAt(place, rules).Select(GroundRules.Name).ToList(),
            TakeOffCleared = g.TakeOffCleared,
            CanTakeOff = _flights.TakeOffAllowed(f),
            ClearanceKind = g.ClearanceKind,
            ParkingOptions = view.ParkingOptions,
            Gated = _flights.GroundGated(f),
            Free = free,
            Auto = g.AutoTaxi && g.HasClearance,
            CanContinue = g.CanContinue,
        };
    }

    /// <summary>
    /// Builds the auto-taxi status line. Why explains the kind of limit, for example " (hold short
    /// of runway 09)".
    /// </summary>
    private static string? AutoHint(GroundModel g, (string Node, string Name, string Kind, string? Runway)? limit)
    {
        string Why() => limit is not { } why ? "" : why.Kind switch
        {
            "holdShort" => " (hold short of runway " + why.Runway + ")",
            "holdingPoint" => " (holding point" + (why.Runway != null ? " of runway " + why.Runway : "") + ")",
            "stand" => " (your stand)",
            _ => "",
        };

        var target = g.TargetNode is { } targetId ? g.Chart?.Node(targetId)?.Name : null;
        if (g.TargetNode is { } targetNode && limit is { } clearedLimit)
        {
            var cleared = g.ClearedNodes.ToList();
            // Compares the last positions in the cleared node list. When the target sits at or
            // beyond the limit, the limit's name is shown. If neither appears, both indexes are -1
            // and the limit name is used as well.
            if (cleared.LastIndexOf(targetNode) >= cleared.LastIndexOf(clearedLimit.Node))
                target = clearedLimit.Name;
        }
        var at = g.NodeName;
        var state = g.State;
        switch (state)
        {
            // When the target and the limit differ, both are named, for example "taxiing to A3,
            // then CONTINUE to H1 (holding point of runway 27)".
            case GroundState.Taxiing or GroundState.TaxiingIn:
                return target != null && limit is { } next
                        && !target.Equals(next.Name, StringComparison.OrdinalIgnoreCase)
                    ? $"taxiing to {target}, then CONTINUE to {next.Name}{Why()}"
                    : "taxiing to " + (target ?? limit?.Name) + Why();
            // A nearby hold-short is reported first, whether the aircraft is holding or stopped.
            case GroundState.HoldPosition or GroundState.Stopped:
                if (g.AtHoldShort(60) is { } holdShort)
                    return "holding short of runway " + holdShort.Item1
                        + (holdShort.Item2.Length > 0 ? " at " + holdShort.Item2 : "") + ": report holding short";
                if (state == GroundState.HoldPosition)
                    return "holding position" + (at == null ? "" : " at " + at) + ": CONTINUE to taxi on"
                        + (limit is { } holdLimit ? " to " + holdLimit.Name : "");
                // A stopped aircraft that cannot continue gets no auto hint, so the hint chosen
                // earlier is kept.
                return g.CanContinue
                    ? "stopped" + (at == null ? "" : " at " + at) + ": CONTINUE to taxi on"
                        + (limit is { } stopLimit ? " to " + stopLimit.Name + Why() : "") + ", or tap a point"
                    : null;
            default:
                return null;
        }
    }
}
