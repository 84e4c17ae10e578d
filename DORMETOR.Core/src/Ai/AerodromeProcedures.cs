/*
 * Holds one aerodrome's operating procedures as read from JSON, and adds lookup helpers that
 * answer runtime questions from that data. Each helper tolerates an absent collection and returns
 * null or an empty list instead of throwing. TaxiRoutesFrom tries routes that start at the given
 * id, then falls back through ParkingById to the parking position's sector. HandoverTarget picks
 * between hold-short and holding-point rules. VacateFor reads the vacate map before the candidate
 * lists. The positional constructor and Deconstruct list the same members in the same order, and
 * neither includes Path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORMETOR.Core.Ai {
    /// <summary>
    /// Aerodrome-specific operating procedures, as read from JSON.
    /// </summary>
    public sealed record AerodromeProcedures {
    /// <summary>
    /// The constructor requires this value; every other member has a default.
    /// </summary>
    [JsonPropertyName("icao")] public string Icao { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; }
    [JsonPropertyName("elevationFt")] public double? ElevationFt { get; init; }
    [JsonPropertyName("runways")] public List<string> Runways { get; init; }
    /// <summary>
    /// Keyed by role and read through Unit. Keys are matched with the dictionary's own comparer, so
    /// unlike the parking and holding-point lookups they are not forced to ignore case.
    /// </summary>
    [JsonPropertyName("units")] public Dictionary<string, UnitSpec> Units { get; init; }
    [JsonPropertyName("atis")] public AtisBlock Atis { get; init; }
    /// <summary>
    /// Searched by ParkingById, ignoring case. TaxiRoutesFrom uses an entry's Sector as its
    /// fallback origin.
    /// </summary>
    [JsonPropertyName("parking")] public List<ParkingPosition> Parking { get; init; }
    [JsonPropertyName("taxiways")] public Dictionary<string, List<double[]>> Taxiways { get; init; }
    [JsonPropertyName("taxiwayNotes")] public Dictionary<string, string> TaxiwayNotes { get; init; }
    [JsonPropertyName("holdingPoints")] public List<HoldingPoint> HoldingPoints { get; init; }
    /// <summary>
    /// Filtered by TaxiRoutesFrom on an exact runway match and a From match that ignores case.
    /// </summary>
    [JsonPropertyName("taxiRoutes")] public List<TaxiRoute> TaxiRoutes { get; init; }
    /// <summary>
    /// Keyed by runway and read by DeparturesFor. Arrivals below is read the same way by
    /// ArrivalsFor.
    /// </summary>
    [JsonPropertyName("departures")] public Dictionary<string, List<PublishedRoute>> Departures { get; init; }
    [JsonPropertyName("departureNotes")] public List<string> DepartureNotes { get; init; }
    [JsonPropertyName("arrivals")] public Dictionary<string, List<PublishedRoute>> Arrivals { get; init; }
    [JsonPropertyName("arrivalNotes")] public List<string> ArrivalNotes { get; init; }
    [JsonPropertyName("firstCall")] public Dictionary<string, string> FirstCall { get; init; }
    [JsonPropertyName("firstCallNm")] public double? FirstCallNm { get; init; }
    [JsonPropertyName("afisSectors")] public List<AfisSector> AfisSectors { get; init; }
    [JsonPropertyName("circuits")] public List<CircuitSpec> Circuits { get; init; }
    [JsonPropertyName("circuitRestrictions")] public List<string> CircuitRestrictions { get; init; }
    /// <summary>
    /// Runway to instructed exit. VacateFor treats a blank value as if the runway had no entry.
    /// </summary>
    [JsonPropertyName("vacate")] public Dictionary<string, string> Vacate { get; init; }
    // Per-runway list of candidate taxiways for vacating; VacateFor falls back to
    // the first candidate when `vacate` holds no exit for the runway.
    [JsonPropertyName("vacateCandidates")] public Dictionary<string, List<string>> VacateCandidates { get; init; }
    [JsonPropertyName("vacateNote")] public string VacateNote { get; init; }
    /// <summary>
    /// These flags read as false when the JSON omits them.
    /// </summary>
    [JsonPropertyName("groundTime")] public bool GroundTime { get; init; }
    [JsonPropertyName("taxiRequestIncludesRoute")] public bool TaxiRequestIncludesRoute { get; init; }
    [JsonPropertyName("towerOnly")] public bool TowerOnly { get; init; }
    [JsonPropertyName("crossing")] public CrossingSpec Crossing { get; init; }
    [JsonPropertyName("notes")] public List<string> Notes { get; init; }

    // Preprocessor metadata — consumers should not rely on these in runtime logic.
    [JsonPropertyName("_source")] public JsonElement? Source { get; init; }
    [JsonPropertyName("_gaps")] public List<string> Gaps { get; init; }

    [JsonPropertyName("antenna")] public AntennaSpec Antenna { get; init; }
    // Rules for releasing a flight to the next facility; see HandoverTarget.
    [JsonPropertyName("handover")] public List<HandoverRule> Handover { get; init; }
    [JsonPropertyName("transitRoutes")] public List<TransitRoute> TransitRoutes { get; init; }
    [JsonPropertyName("firstCallMin")] public double? FirstCallMin { get; init; }
    [JsonPropertyName("autoRoutes")] public AutoRouteSpec AutoRoutes { get; init; }

        // Runtime-only: where this file was loaded from. Not serialised.
        [JsonIgnore] public string Path { get; set; }

	    /// <summary>The unit for a role, or null when there is none.</summary>
	    public UnitSpec Unit(string role) =>
	        Units is not null && Units.TryGetValue(role, out var u) ? u : null;

	    /// <summary>
	    /// Returns the first position whose id matches, ignoring case, so with duplicate ids the
	    /// earliest entry wins. Returns null when Parking is null or nothing matches.
	    /// </summary>
	    public ParkingPosition ParkingById(string id) =>
	        Parking?.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

	    /// <summary>
	    /// Same rule as ParkingById, applied to HoldingPoints.
	    /// </summary>
	    public HoldingPoint HoldingPointById(string id) =>
	        HoldingPoints?.FirstOrDefault(h => h.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

	    /// <summary>
	    /// Taxi routes to a runway from a parking position or sector. When no route
	    /// starts at the given id, the routes from the parking position's sector are used.
	    /// </summary>
	    public IReadOnlyList<TaxiRoute> TaxiRoutesFrom(string parkingOrSector, string runway) {
	        // With no routes loaded, returns an empty list rather than null, so callers can always
	        // enumerate the result.
	        if (TaxiRoutes is null) return Array.Empty<TaxiRoute>();
	        // The sector is looked up before the direct search but is only needed when no direct
	        // route exists. It is null when the id is not a known parking position.
	        var sector = ParkingById(parkingOrSector)?.Sector;
	        // The runway must match exactly, including case, while the origin is compared ignoring
	        // case. For example, From "apron a" matches the argument "APRON A" only for the
	        // identical runway string.
	        var direct = TaxiRoutes.Where(r => r.Runway == runway
	            && r.From.Equals(parkingOrSector, StringComparison.OrdinalIgnoreCase)).ToList();
	        // Direct routes take priority, and the sector's routes are not merged in with them.
	        if (direct.Count > 0) return direct;
	        // An id that is neither a route origin nor a parking position, or a position without a
	        // sector, yields no routes.
	        if (sector is null) return Array.Empty<TaxiRoute>();
	        return TaxiRoutes.Where(r => r.Runway == runway
	            && r.From.Equals(sector, StringComparison.OrdinalIgnoreCase)).ToList();
	    }

	    /// <summary>
	    /// The facility a flight is handed over to from the given role: the hold-short
	    /// rule when a runway is to be crossed, otherwise the holding-point rule.
	    /// Null when no such rule applies.
	    /// </summary>
	    public string HandoverTarget(string fromRole, bool runwayToCross) {
	        // Example: a role has a hold-short rule to "twr" and a holding-point rule to "gnd".
	        // When a runway is to be crossed the result is "TWR". Otherwise it is "GND", and if
	        // the role has no holding-point rule the result is null.
	        var rules = Handover;
	        if (rules is null || rules.Count == 0) return null;
	        // Only rules for this role with a non-blank target are kept, so a rule with an empty
	        // To never wins over a later usable one.
	        var own = rules.Where(h => h.From.Equals(fromRole, StringComparison.OrdinalIgnoreCase)
	            && !string.IsNullOrWhiteSpace(h.To)).ToList();
	        var shortPoint = own.FirstOrDefault(h => h.IsAtHoldShort);
	        var entry = own.FirstOrDefault(h => h.IsAtHoldingPoint);
	        // Crossing prefers the hold-short rule and falls back to the holding-point rule.
	        // Without a crossing, only the holding-point rule counts, even when a hold-short rule
	        // exists.
	        var rule = runwayToCross ? shortPoint ?? entry : entry;
	        // Targets are returned in upper case, whatever case the JSON used.
	        return rule?.To.ToUpperInvariant();
	    }

	    /// <summary>
	    /// When the runway is present, the list from the map itself is returned. Otherwise a new
	    /// empty list is created on each call.
	    /// </summary>
	    public IReadOnlyList<PublishedRoute> DeparturesFor(string runway) =>
	        Departures is not null && Departures.TryGetValue(runway, out var v) ? v : new List<PublishedRoute>();

	    public IReadOnlyList<PublishedRoute> ArrivalsFor(string runway) =>
	        Arrivals is not null && Arrivals.TryGetValue(runway, out var v) ? v : new List<PublishedRoute>();

	    /// <summary>
	    /// Instructed vacate exit for a runway. Falls back to the first published
	    /// candidate when the `vacate` map holds none.
	    /// </summary>
	    public string VacateFor(string runway) {
	        // An explicit exit that is not blank takes priority over any candidates.
	        if (Vacate is not null && Vacate.TryGetValue(runway, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
	        // A runway whose candidate list is empty yields null through FirstOrDefault, the same
	        // as a runway missing from both maps.
	        return VacateCandidates is not null && VacateCandidates.TryGetValue(runway, out var c)
	            ? c.FirstOrDefault()
	            : null;
	    }

	    /// <summary>
	    /// Assigns all members positionally with a single tuple assignment. Only Icao must be
	    /// supplied, and the bool flags default to false.
	    /// </summary>
	    public AerodromeProcedures(string Icao, string Name = null, double? ElevationFt = null, List<string> Runways = null, Dictionary<string, UnitSpec> Units = null, AtisBlock Atis = null, List<ParkingPosition> Parking = null, Dictionary<string, List<double[]>> Taxiways = null, Dictionary<string, string> TaxiwayNotes = null, List<HoldingPoint> HoldingPoints = null, List<TaxiRoute> TaxiRoutes = null, Dictionary<string, List<PublishedRoute>> Departures = null, List<string> DepartureNotes = null, Dictionary<string, List<PublishedRoute>> Arrivals = null, List<string> ArrivalNotes = null, Dictionary<string, string> FirstCall = null, double? FirstCallNm = null, List<AfisSector> AfisSectors = null, List<CircuitSpec> Circuits = null, List<string> CircuitRestrictions = null, Dictionary<string, string> Vacate = null, Dictionary<string, List<string>> VacateCandidates = null, string VacateNote = null, bool GroundTime = false, bool TaxiRequestIncludesRoute = false, bool TowerOnly = false, CrossingSpec Crossing = null, List<string> Notes = null, JsonElement? Source = null, List<string> Gaps = null, AntennaSpec Antenna = null, List<HandoverRule> Handover = null, List<TransitRoute> TransitRoutes = null, double? FirstCallMin = null, AutoRouteSpec AutoRoutes = null) => (this.Icao, this.Name, this.ElevationFt, this.Runways, this.Units, this.Atis, this.Parking, this.Taxiways, this.TaxiwayNotes, this.HoldingPoints, this.TaxiRoutes, this.Departures, this.DepartureNotes, this.Arrivals, this.ArrivalNotes, this.FirstCall, this.FirstCallNm, this.AfisSectors, this.Circuits, this.CircuitRestrictions, this.Vacate, this.VacateCandidates, this.VacateNote, this.GroundTime, this.TaxiRequestIncludesRoute, this.TowerOnly, this.Crossing, this.Notes, this.Source, this.Gaps, this.Antenna, this.Handover, this.TransitRoutes, this.FirstCallMin, this.AutoRoutes) = (Icao, Name, ElevationFt, Runways, Units, Atis, Parking, Taxiways, TaxiwayNotes, HoldingPoints, TaxiRoutes, Departures, DepartureNotes, Arrivals, ArrivalNotes, FirstCall, FirstCallNm, AfisSectors, Circuits, CircuitRestrictions, Vacate, VacateCandidates, VacateNote, GroundTime, TaxiRequestIncludesRoute, TowerOnly, Crossing, Notes, Source, Gaps, Antenna, Handover, TransitRoutes, FirstCallMin, AutoRoutes);

	    /// <summary>
	    /// Returns the members in the constructor's parameter order, so positional deconstruction
	    /// and construction round-trip everything except Path.
	    /// </summary>
	    public void Deconstruct(out string Icao, out string Name, out double? ElevationFt, out List<string> Runways, out Dictionary<string, UnitSpec> Units, out AtisBlock Atis, out List<ParkingPosition> Parking, out Dictionary<string, List<double[]>> Taxiways, out Dictionary<string, string> TaxiwayNotes, out List<HoldingPoint> HoldingPoints, out List<TaxiRoute> TaxiRoutes, out Dictionary<string, List<PublishedRoute>> Departures, out List<string> DepartureNotes, out Dictionary<string, List<PublishedRoute>> Arrivals, out List<string> ArrivalNotes, out Dictionary<string, string> FirstCall, out double? FirstCallNm, out List<AfisSector> AfisSectors, out List<CircuitSpec> Circuits, out List<string> CircuitRestrictions, out Dictionary<string, string> Vacate, out Dictionary<string, List<string>> VacateCandidates, out string VacateNote, out bool GroundTime, out bool TaxiRequestIncludesRoute, out bool TowerOnly, out CrossingSpec Crossing, out List<string> Notes, out JsonElement? Source, out List<string> Gaps, out AntennaSpec Antenna, out List<HandoverRule> Handover, out List<TransitRoute> TransitRoutes, out double? FirstCallMin, out AutoRouteSpec AutoRoutes) => (Icao, Name, ElevationFt, Runways, Units, Atis, Parking, Taxiways, TaxiwayNotes, HoldingPoints, TaxiRoutes, Departures, DepartureNotes, Arrivals, ArrivalNotes, FirstCall, FirstCallNm, AfisSectors, Circuits, CircuitRestrictions, Vacate, VacateCandidates, VacateNote, GroundTime, TaxiRequestIncludesRoute, TowerOnly, Crossing, Notes, Source, Gaps, Antenna, Handover, TransitRoutes, FirstCallMin, AutoRoutes) = (this.Icao, this.Name, this.ElevationFt, this.Runways, this.Units, this.Atis, this.Parking, this.Taxiways, this.TaxiwayNotes, this.HoldingPoints, this.TaxiRoutes, this.Departures, this.DepartureNotes, this.Arrivals, this.ArrivalNotes, this.FirstCall, this.FirstCallNm, this.AfisSectors, this.Circuits, this.CircuitRestrictions, this.Vacate, this.VacateCandidates, this.VacateNote, this.GroundTime, this.TaxiRequestIncludesRoute, this.TowerOnly, this.Crossing, this.Notes, this.Source, this.Gaps, this.Antenna, this.Handover, this.TransitRoutes, this.FirstCallMin, this.AutoRoutes);
	}
}
