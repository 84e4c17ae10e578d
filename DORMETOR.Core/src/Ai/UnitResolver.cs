using System.Globalization;
using DORMETOR.Core.Airspaces;
using DORMETOR.Core.Aerodromes;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Turns "the frequency you chose" into a facility that is real for this flight: the airspace
/// unit whose frequency it is, the aerodrome whose frequency it is near, or the information
/// service that publishes it.
///
/// Three tolerances, not one: within 5 nm of an aerodrome the aerodrome's own ground roles
/// resolve. Out to 25 nm the nearest aerodromes' ATIS channels resolve. Out to 40 nm the
/// aerodromes' tower, approach and information frequencies do.
/// </summary>
public sealed class UnitResolver
{
    /// <summary>Frequency-name matching tolerance; frequencies in a table are spaced 8.33 kHz.</summary>
    public const double ToleranceMhz = 0.006;

    /// <summary>Within this radius an aerodrome's own ground roles resolve.</summary>
    public const double AerodromeRadiusNm = 5.0;

    /// <summary>Within this radius an ATIS channel is still claimed for the nearest field.</summary>
    public const double AtisRadiusNm = 25.0;

    /// <summary>Search radius for aerodromes whose units may name the frequency.</summary>
    public const double FarRadiusNm = 40.0;

    /// <summary>Roles that only exist on the ground, so an aerodrome snap may answer with
    /// them; everything else (tower, approach, radar) needs the aircraft's position to fit.</summary>
    public static readonly string[] GroundRoles = { "GND", "DEL", "APRON", "ATIS", "AFIS", "INFO", "AD" };

    /// <summary>
    /// Announcement wording for an aerodrome role. The role already says which lane of a dual
    /// frequency ground table was picked, so the wording never carries a number -- "Basel Ground"
    /// rather than "Basel Ground 121.680", which read back as half a frequency.
    /// </summary>
    private static readonly Dictionary<string, string> RoleWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GND"] = "Ground", ["DEL"] = "Delivery", ["APRON"] = "Apron",
        ["ATIS"] = "ATIS", ["AFIS"] = "Information", ["INFO"] = "Information", ["AD"] = "Aerodrome",
        ["TWR"] = "Tower", ["APP"] = "Approach", ["TERMINAL"] = "Terminal",
    };

    /// <summary>Role words in an airspace's own unit name that a read-back ends with.</summary>
    private static readonly string[] HintRoleWords =
    {
        "Tower", "Approach", "Information", "Terminal", "Ground", "Delivery", "Apron", "Radar", "AFIS", "ATIS",
    };

    private readonly AerodromeIndex _aerodromes;

    public UnitResolver(AerodromeIndex aerodromes) => _aerodromes = aerodromes;

    /// <summary>
    /// The aeronautical kind of the unit behind a unit key; on a CTA or an Alps FIS key the
    /// frequency decides the Alps radar lane.
    /// </summary>
    public static string UnitOf(string unitKey, string? frequency = null)
    {
        var (role, name) = Regions.Split(unitKey);
        // The prefix test is on the text, so "119.170" and "119.175" both pick the West lane and
        // any other "119." frequency picks East.
        bool upperOnly = frequency != null && frequency.StartsWith("119.17", StringComparison.Ordinal);
        return role switch
        {
            "CTR"  => $"TWR|{name}",      // a control zone is a tower's airspace
            "TMA"  => $"APP|{name}",      // a terminal area is an approach area
            "FIZ"  => $"AFIS|{name}",     // a flight information zone is information
            "INFO" => $"AFIS|{name}",     // explicit information region
            "FIR"  => $"FIS|{name}",      // a whole FIR is flight information
            "CTA"  => frequency != null && frequency.StartsWith("119.", StringComparison.Ordinal)
                        // 119.xx on either Alps upper frequency is radar, not information.
                        ? upperOnly ? "ALPS|W" : "ALPS|E"
                        : $"FIS|{name}",  // the CTA's own facility is FIS, not Alps Radar
            "FIS"  => name.StartsWith("ALPS", StringComparison.Ordinal)
                        ? upperOnly ? "ALPS|W" : "ALPS|E"
                        : $"FIS|{name}",
            "" => unitKey.ToUpperInvariant(), // name-only key = an aerodrome role: the role IS the kind
            _      => $"{role}|{name}",
        };
    }

    /// <summary>A key whose role is one of the ground roles.</summary>
    public static bool IsGroundKey(string? unitKey)
    {
        int i = unitKey?.IndexOf('|') ?? -1;
        // i > 0 rejects null, a key without '|' and a key with an empty role, so a name-only
        // aerodrome key is never a ground key.
        return i > 0 && GroundRoles.Contains(unitKey![..i], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What the frequency the pilot chose names, in priority order, every step requiring a hit:
    /// an airspace unit (frequency-matched) -> an aerodrome role within its tolerance
    /// -> FIS/Alps information -> a unit of an aerodrome within range. An approach unit whose
    /// frequency an information service also publishes gives way to that service.
    /// </summary>
    public ResolvedUnit? Resolve(double com1Mhz, AirspaceSituation? situation,
        AircraftState? state, string? departure, string? destination, ProcedureStore? procedures = null)
    {
        // The approach-to-information swap applies to whichever step produced the unit.
        return OneVfrUnit(ResolveSteps(com1Mhz, situation, state, departure, destination, procedures), procedures);
    }

    /// <summary>
    /// When the unit chosen is an approach unit and its frequency names a flight information
    /// service as well, the information service is the answer.
    /// </summary>
    private static ResolvedUnit? OneVfrUnit(ResolvedUnit? unit, ProcedureStore? procedures)
    {
        // Only an information answer that comes back keyed FIS replaces the approach unit; an Alps
        // Radar match leaves the approach unit as it was. An unparseable frequency also keeps the
        // unit.
        if (unit is null || !UnitOf(unit.Key, unit.Frequency).StartsWith("APP|", StringComparison.OrdinalIgnoreCase)
            || Parse(unit.Frequency) is not { } mhz)
            return unit;
        var onlyVfr = ResolveInformation(mhz, procedures);
        return onlyVfr?.Key?.StartsWith("FIS|", StringComparison.Ordinal) == true ? onlyVfr : unit;
    }

    private ResolvedUnit? ResolveSteps(double com1Mhz, AirspaceSituation? situation,
        AircraftState? state, string? departure, string? destination, ProcedureStore? procedures)
    {
        // A zero or negative frequency means no radio selection, so nothing is searched.
        if (com1Mhz <= 0) return null;

        if (situation != null)
        {
            // Inside, then Ahead, then Vertical: the first hit with a parseable frequency within
            // tolerance wins. Later lists never override it.
            var hit = situation.Inside.Concat(situation.Ahead).Concat(situation.Vertical)
                .FirstOrDefault(h => h.Frequency is { } f && Parse(f) is { } m
                                     && Math.Abs(m - com1Mhz) < ToleranceMhz);
            if (hit != null)
                return new ResolvedUnit(hit.UnitKey, FlightManager.UnitLabel(hit),
                    hit.Frequency, Airspace.UnitOf(hit.Designator) is { Length: 4 } icao ? icao : null);
        }

        if (state != null)
        {
            // A ground speed under 30 kt counts as on the ground, so slow taxiing also prefers the
            // planned fields.
            if (ResolveAerodrome(com1Mhz, state.Latitude, state.Longitude,
                                 state.OnGround || state.GroundSpeedKt < 30, departure, destination) is { } ad)
                return ad;
        }

        // ATC units and aerodrome roles already had their chance above, so an
        // information channel the procedures name wins next.
        if (ResolveInformation(com1Mhz, procedures) is { } info)
            return info;

        // No aerodrome role claimed the frequency: the units of the aerodromes around
        // the aircraft get the last word.
        return state == null ? null : ResolveFar(com1Mhz, state.Latitude, state.Longitude, procedures);
    }

    /// <summary>The published information frequencies: the procedures' FIS entry when
    /// there is one, otherwise derived from the CTAs' information frequencies.</summary>
    public static ResolvedUnit? ResolveInformation(double com1Mhz, ProcedureStore? procedures)
    {
        if (procedures?.Fis is { } fis)
        {
            if (Near(com1Mhz, fis.East?.Freq)) return new ResolvedUnit("FIS|" + (fis.East.Designator ?? "LSAZ"), fis.East.Unit, fis.East.Freq);
            if (Near(com1Mhz, fis.West?.Freq)) return new ResolvedUnit("FIS|" + (fis.West.Designator ?? "LSAG"), fis.West.Unit, fis.West.Freq);
            if (Near(com1Mhz, fis.AlpsRadar?.East)) return new ResolvedUnit("ALPS|E", fis.AlpsRadar.Callsign ?? "Alps Radar", fis.AlpsRadar.East);
            if (Near(com1Mhz, fis.AlpsRadar?.West)) return new ResolvedUnit("ALPS|W", fis.AlpsRadar.Callsign ?? "Alps Radar", fis.AlpsRadar.West);
            // Once a Fis entry exists, the CTA-derived table below is never consulted, even when
            // none of the four channels matched.
            return null;     // the configured FIS is authoritative — no geometry inference
        }
        foreach (var (desg, (name, tail)) in AirspaceStore.FisFromCta)
            if (Near(com1Mhz, tail))
                return new ResolvedUnit("FIS|" + desg, TitleWords(name), tail);
        return null;
    }

    /// <summary>A unit of an aerodrome within range whose frequency the radio is on: the
    /// aerodromes' procedure units first, then their tower, approach and information
    /// frequencies.</summary>
    public ResolvedUnit? ResolveFar(double com1Mhz, double lat, double lon, ProcedureStore? procedures)
    {
        if (procedures != null)
        {
            // Aerodromes with procedures within range, nearest first.
            var crossings = procedures.All
                .Select(kv => (ad: _aerodromes.Find(kv.Key), pr: kv.Value))
                .Where(x => x.ad is { HasPosition: true }
                            && GeoMath.DistanceNm(lat, lon, x.ad.Lat, x.ad.Lon) <= 40)
                .OrderBy(x => GeoMath.DistanceNm(lat, lon, x.ad.Lat, x.ad.Lon));
            foreach (var (ad, p) in crossings)
                foreach (var (role, spec) in p.Units ?? new())
                    if (!role.Equals("ATIS", StringComparison.OrdinalIgnoreCase) && spec != null)
                        if (spec.AllFreqs().FirstOrDefault(f => Near(com1Mhz, f)) is { } freq)
                        {
                            string callsign = role.ToUpperInvariant();
                            // The role is upper-cased so keys agree with the upper-case roles used
                            // elsewhere. An empty callsign falls back to the composed aerodrome
                            // name.
                            return new ResolvedUnit(callsign + "|" + ad!.Icao,
                                string.IsNullOrEmpty(spec.Callsign) ? NameOf(callsign, ad) : spec.Callsign, freq, ad.Icao);
                        }
        }

        // Up to 20 fields within FarRadiusNm are tried. INFO is keyed as AFIS, so both produce the
        // same unit kind.
        foreach (var (field, _, _) in _aerodromes.Nearest(lat, lon, FarRadiusNm, 20))
            foreach (var (role, freq) in _aerodromes.FrequencyTable(field.Icao))
                if (role is "TWR" or "APP" or "AFIS" or "INFO" && Near(com1Mhz, freq))
                    return new ResolvedUnit((role == "INFO" ? "AFIS" : role) + "|" + field.Icao,
                        NameOf(role, field), freq, field.Icao);
        return null;
    }

    /// <summary>
    /// The tolerance is under one 8.33 kHz step: 121.680 matches 121.685 (0.005 apart) but not
    /// 121.688.
    /// </summary>
    private static bool Near(double mhz, string? text)
        => Parse(text) is { } m && Math.Abs(m - mhz) < ToleranceMhz;

    private static string TitleWords(string s)
        => string.Join(' ', s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(TitleCase));

    /// <summary>
    /// The aerodrome whose frequency the pilot was almost certainly on: a ground role of the
    /// nearest field within 5 nm whose frequency matches, the planned departure/destination
    /// first on the ground. Out to 25 nm an ATIS channel resolves; outside that there is
    /// nothing to name.
    /// </summary>
    public ResolvedUnit? ResolveAerodrome(double com1Mhz, double lat, double lon, bool onGround,
        string? departure, string? destination)
    {
        if (com1Mhz <= 0) return null;

        // The search radius is AtisRadiusNm because that is the widest radius any ground role
        // resolves at; at most 12 fields are tried.
        var near = _aerodromes.Nearest(lat, lon, AtisRadiusNm, 12).ToList();
        if (near.Count == 0) return null;

        // On the ground the planned departure and destination come first and then distance, so a
        // nearer unplanned field sharing a ground frequency never wins.
        if (onGround)
        {
            // Plan entries whose first word is not four letters drop out and take no part in
            // ordering.
            var planned = new[] { IcaoOf(departure), IcaoOf(destination) }
                .Where(x => x != null).ToList();
            near = near.OrderBy(c => planned.Contains(c.Aerodrome.Icao, StringComparer.OrdinalIgnoreCase) ? 0 : 1)
                       .ThenBy(c => c.DistanceNm).ToList();
        }

        foreach (var (ad, dist, _) in near)
        {
            var table = _aerodromes.FrequencyTable(ad.Icao);
            if (table.Count == 0) continue;
            // GroundRoles order is the precedence: where two roles of one field share a frequency,
            // the earlier role is the one named.
            foreach (var role in GroundRoles)
            {
                // ATIS is matched out to 25 nm and every other ground role only within 5 nm. A
                // field 10 nm away can therefore answer only with its ATIS.
                if (dist > (role == "ATIS" ? AtisRadiusNm : AerodromeRadiusNm)) continue;
                if (!table.TryGetValue(role, out var f)) continue;
                // The frequency the role was entered with first, then its alternates; the
                // one the radio is on is the one named.
                var freq = new[] { f }.Concat(_aerodromes.AlternateFrequencies(ad.Icao, role))
                    .FirstOrDefault(t => Parse(t) is { } m && Math.Abs(m - com1Mhz) < ToleranceMhz);
                if (freq != null)
                    return new ResolvedUnit(role.ToUpperInvariant() + "|" + ad.Icao, NameOf(role, ad), freq, ad.Icao);
            }
        }
        return null;
    }

    /// <summary>Human name for a unit callsign; null when the key names no aerodrome.</summary>
    public string? NameOf(string unitKey)
    {
        if (!IsGroundKey(unitKey)) return null;
        var parts = unitKey.Split('|', 2);
        // IsGroundKey guarantees a '|', so parts[1] exists; Split with a count of 2 keeps any
        // further '|' in the name part.
        return _aerodromes.Find(parts[1]) is { } ad ? NameOf(parts[0], ad) : null;
    }

    private string NameOf(string role, Aerodrome ad)
        => $"{SpokenName(ad, _aerodromes.UnitHint(ad.Icao))} " +
           (RoleWords.TryGetValue(role, out var w) ? w : role.ToUpperInvariant());

    /// <summary>
    /// The name to speak: the name on the airspace's own printed unit --
    /// "PORRENTRUY TOWER (TWR) 118.050 ..." reads back as "PORRENTRUY" --
    /// with the field name up to its first '-' or '/' as the fallback. The
    /// role words the unit name ends with are not doubled.
    /// </summary>
    public static string SpokenName(Aerodrome ad, string? unitHint)
    {
        if (!string.IsNullOrWhiteSpace(unitHint))
        {
            string name = unitHint!;
            // A cut at index 0 is ignored. "PORRENTRUY TOWER (TWR) 118.050" becomes "PORRENTRUY
            // TOWER", and the role-word loop then leaves "PORRENTRUY". Casing from the hint is
            // kept.
            foreach (var cut in new[] { " / ", "(" })
            {
                int i = name.IndexOf(cut, StringComparison.Ordinal);
                if (i > 0) name = name[..i];
            }
            name = name.Trim();
            // The loop repeats until nothing is stripped, so stacked role words all go: "X
            // Approach Radar" becomes "X". A role word needs a leading space to match, so this
            // never empties a trimmed name by itself.
            for (bool cut = true; cut && name.Length > 0;)
            {
                cut = false;
                foreach (var role in HintRoleWords)
                    if (name.EndsWith(" " + role, StringComparison.OrdinalIgnoreCase))
                    {
                        name = name[..^(role.Length + 1)].TrimEnd();
                        cut = true;
                    }
            }
            if (name.Length > 0) return name;
        }
        // "Basel-Mulhouse" gives "Basel". An empty result falls back to the ICAO code, and each
        // word is title-cased, so "ST GALLEN" reads "St Gallen".
        var v = ad.Name.Split('-', '/')[0].Trim();
        if (v.Length == 0) v = ad.Icao;
        return string.Join(' ', v.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(TitleCase));
    }

    private static string TitleCase(string w) => w.Length > 1
        ? char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant() : w.ToUpperInvariant();

    /// <summary>
    /// Invariant culture so "118.050" parses with a dot under any locale; text that does not parse
    /// gives null and never matches.
    /// </summary>
    private static double? Parse(string? text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static string? IcaoOf(string? aerodrome)
    {
        if (string.IsNullOrWhiteSpace(aerodrome)) return null;
        // Only a four-letter first word is taken as an ICAO code.
        var first = aerodrome.Split(' ')[0];
        return first.Length == 4 ? first : null;
    }
}
