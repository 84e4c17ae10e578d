using DORMETOR.Core.Geo;
using DORMETOR.Core.Model;

namespace DORMETOR.Core.Airspaces
{
    /// <summary>
    /// Punkt przyszłej trasy (np. waypoint planu lotu) z wysokością MSL w stopach.
    /// </summary>
    public sealed record PathPoint(double Lat, double Lon, double AltFt);

    /// <summary>
    /// Ocena sytuacji statku względem stref: strefy, w których jest, strefy, do których
    /// wejdzie w oknie wyprzedzenia, strefy nad/pod nim oraz bliskie granice z boku.
    /// </summary>
    public sealed class AirspaceMonitor(Func<IReadOnlyList<Airspace>> airspaces)
    {
        // Domyślne okno wyprzedzenia (180 s, od 2 NM do 8 NM); Evaluate przyjmuje
        // lookAheadSec / maxLookAheadNm także jako argumenty.
        public double LookAheadSec { get; set; } = 180;
        public double MinLookAheadNm { get; set; } = 2;
        public double MaxLookAheadNm { get; set; } = 8;

        private readonly Func<IReadOnlyList<Airspace>> _airspaces = airspaces;

        /// <summary>
        /// Czy strefa jest aktywna. Nieaktywna strefa nadal trafia do wyników,
        /// ale z poziomem „advisory”. Domyślnie wszystkie strefy są aktywne.
        /// </summary>
        public Func<Airspace, bool> IsActive { get; set; } = _ => true;

        /// <summary>
        /// Maksymalna odległość (NM) do granicy strefy, przy której strefa obok
        /// trafia na listę bliskich granic. Domyślnie 1 NM.
        /// </summary>
        public double AbeamNm { get; set; } = 1;

        /// <summary>
        /// Czy w załadowanych strefach jest strefa o podanym kluczu jednostki.
        /// </summary>
        public bool HasUnit(string unitKey)
            => _airspaces().Any(a => string.Equals(a.UnitKey, unitKey, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Wysokość terenu (ft MSL) w danym punkcie lub null, gdy brak danych —
        /// wtedy używana jest wysokość terenu pod statkiem (MSL − AGL).
        /// </summary>
        public Func<double, double, double?>? GroundFt { get; set; }

        /// <summary>
        /// Pełna ocena sytuacji. path: przyszła trasa — gdy podana, okno wyprzedzenia
        /// idzie wzdłuż niej z wysokością interpolowaną między punktami; null lub
        /// pusta lista → wzdłuż bieżącego kursu.
        /// </summary>
        public AirspaceSituation Evaluate(AircraftState s, double? lookAheadSec = null, double? maxLookAheadNm = null, IReadOnlyList<PathPoint>? path = null)
        {
            // The zone list is read once so every pass sees the same set.
            var all = _airspaces();
            var inside = new List<AirspaceHit>();
            var entries = new List<AirspaceHit>();
            var around = new List<AirspaceHit>();
            var nearby = new List<AirspaceHit>();
            var insideActive = new HashSet<Airspace>();
            // Strefy z podziałem wysokości, w których statek jest poniżej części „alert”.
            var splitAlert = new HashSet<Airspace>();

            foreach (var a in all)
            {
                if (a.Type == "FIR") continue;
                if (!a.ContainsPoint(s.Latitude, s.Longitude))
                {
                    // Bliska granica strefy „alert” na tej samej wysokości (poza FIS/CTA).
                    if (a.Type is not ("FIS" or "CTA") && a.ContainsAltitude(s))
                    {
                        var act = IsActive(a);
                        if (act && a.SeverityAt(s.AltitudeMslFt, s.QnhHpa) == "alert"
                            && (Math.Abs(a.MinLat - s.Latitude) <= 0.1 || (s.Latitude >= a.MinLat - 0.05 && s.Latitude <= a.MaxLat + 0.05))
                            && s.Longitude >= a.MinLon - 0.05 && s.Longitude <= a.MaxLon + 0.05)
                        {
                            var (distNm, bLat, bLon) = a.NearestBoundary(s.Latitude, s.Longitude);
                            if (distNm <= AbeamNm)
                            {
                                var side = GeoMath.DeltaDeg(GeoMath.BearingDeg(s.Latitude, s.Longitude, bLat, bLon), s.TrackDeg) > 0 ? "left" : "right";
                                nearby.Add(Hit(a, Math.Round(distNm, 2), 0, s.AltitudeMslFt, s.QnhHpa, side, act));
                            }
                        }
                    }
                    // A zone not containing the position horizontally is never reported as inside
                    // or around from the current position.
                    continue;
                }
                var aActive = IsActive(a);
                if (a.ContainsAltitude(s))
                {
                    inside.Add(Hit(a, 0, 0, s.AltitudeMslFt, s.QnhHpa, null, aActive));
                    if (aActive)
                    {
                        insideActive.Add(a);
                        // Only active zones whose part at the current altitude is not alert are
                        // tracked here.
                        if (a.SplitFl.HasValue && a.SeverityAt(s.AltitudeMslFt, s.QnhHpa) != "alert") splitAlert.Add(a);
                    }
                }
                else if (a.Type != "FIS" && a.VerticalRelation(s) is { } vr)
                    around.Add(Hit(a, 0, 0, s.AltitudeMslFt, s.QnhHpa, vr, aActive));
            }
            // List.Sort is not stable, so zones with the same TypeOrder may come out in any order.
            inside.Sort((x, y) => TypeOrder(x.Type).CompareTo(TypeOrder(y.Type)));

            // Okno wyprzedzenia: próbki co 0,25 NM; wysokość nad terenem liczona
            // z GroundFt, a gdy brak danych — z wysokości terenu pod statkiem.
            if (s.GroundSpeedKt > 10)
            {
                // Window length is ground speed × seconds / 3600, clamped between the minimum and
                // maximum NM. At 120 kt and 180 s that gives 6 NM, at 300 kt it gives 15 NM and is
                // cut to 8, and at 30 kt it gives 1.5 NM and is raised to 2. The speed test above
                // keeps later ETA divisions well away from zero.
                var look = Math.Clamp((s.GroundSpeedKt * (lookAheadSec ?? LookAheadSec)) / 3600.0, MinLookAheadNm, maxLookAheadNm ?? MaxLookAheadNm);
                // Samples come in increasing distance, so the first hit kept by these sets holds
                // the nearest distance and ETA.
                var seenEnt = new HashSet<Airspace>();
                var seenAround = new HashSet<Airspace>();
                // Fallback terrain elevation is the ground under the aircraft, used for every
                // sample that has no GroundFt data.
                var msfsGround = s.AltitudeMslFt - s.AltitudeAglFt;
                foreach (var (la, lo, am, seg) in Samples(s, path, look))
                {
                    var g = GroundFt?.Invoke(la, lo) ?? msfsGround;
                    // Height above ground is floored at 0 when the terrain is higher than the
                    // sample altitude.
                    var h = Math.Max(0, am - g);
                    foreach (var a in all)
                    {
                        if (!a.WarnOnEntry || !a.ContainsPoint(la, lo)) continue;
                        // Strefa, w której statek już jest: wejściem jest tylko wejście
                        // w jej część „alert” powyżej/poniżej podziału.
                        if (insideActive.Contains(a))
                        {
                            // A zone the aircraft is already in counts as an entry only when it is
                            // split, the aircraft is now below the alert part, and a sample
                            // reaches that part.
                            if (splitAlert.Contains(a) && a.SeverityAt(am, s.QnhHpa) == "alert" && a.ContainsAltitude(am, h, s.QnhHpa) && seenEnt.Add(a))
                                entries.Add(Hit(a, Math.Round(seg, 2), Math.Round(seg / s.GroundSpeedKt * 3600.0), am, s.QnhHpa, null, true) with { EntryAltFt = Math.Round(am) });
                            continue;
                        }
                        var actA = IsActive(a);
                        // Zones already listed above or below from the current position are
                        // skipped, matched by designator and name.
                        if (a.ContainsAltitude(am, h, s.QnhHpa))
                        {
                            // ETA is distance / speed × 3600, so 3 NM at 120 kt gives 90 s.
                            if (seenEnt.Add(a)) entries.Add(Hit(a, Math.Round(seg, 2), Math.Round(seg / s.GroundSpeedKt * 3600.0), am, s.QnhHpa, null, actA) with { EntryAltFt = Math.Round(am) });
                        }
                        else if (a.Type != "FIS" && a.VerticalRelation(am, h, s.QnhHpa) is { } vr && seenAround.Add(a)
                                 && !around.Any(v => v.Designator == a.Designator && v.Name == a.Name))
                            around.Add(Hit(a, Math.Round(seg, 2), Math.Round(seg / s.GroundSpeedKt * 3600.0), am, s.QnhHpa, vr, actA));
                    }
                }
                // Distances are rounded to 2 decimals, so exact equality finds ties, and TypeOrder
                // breaks them.
                entries.Sort((x, y) => x.DistanceNm == y.DistanceNm ? TypeOrder(x.Type).CompareTo(TypeOrder(y.Type)) : x.DistanceNm.CompareTo(y.DistanceNm));
            }

            around.Sort((x, y) => x.DistanceNm == y.DistanceNm ? TypeOrder(x.Type).CompareTo(TypeOrder(y.Type)) : x.DistanceNm.CompareTo(y.DistanceNm));
            // Bliskie granice po odległości.
            nearby.Sort((x, y) => x.DistanceNm.CompareTo(y.DistanceNm));
            return new AirspaceSituation(inside, entries, around, nearby);
        }

        private static AirspaceHit Hit(Airspace a, double distNm, double etaSec, double altFt, double qnh, string? relation, bool active)
            => new(
                a.Name, a.Designator, a.Type,
                a.LowerText, a.UpperText,
                distNm, etaSec,
                a.FrequencyAt(altFt, qnh),
                relation,
                active ? a.SeverityAt(altFt, qnh) : "advisory",
                a.ClassAt(altFt, qnh),
                a.Hx,
                null,
                active);

        // Wzdłuż trasy: próbki co 0,25 NM po kolejnych odcinkach, wysokość
        // interpolowana liniowo między punktami trasy. Bez trasy: wzdłuż kursu,
        // z wysokością ekstrapolowaną z prędkości pionowej.
        private static IEnumerable<(double, double, double, double)> Samples(AircraftState s, IReadOnlyList<PathPoint>? path, double lookNm)
        {
            if (path is { Count: > 0 })
            {
                var (lat, lon, alt) = (s.Latitude, s.Longitude, s.AltitudeMslFt);
                double travelled = 0;
                foreach (var p in path)
                {
                    var legNm = GeoMath.DistanceNm(lat, lon, p.Lat, p.Lon);
                    // A zero-length leg only takes the waypoint altitude. Skipping it avoids
                    // dividing by legNm.
                    if (legNm < 1e-6) { alt = p.AltFt; continue; }
                    var brg = GeoMath.BearingDeg(lat, lon, p.Lat, p.Lon);
                    // The step restarts at 0.25 for each leg, so a leftover under 0.25 NM is never
                    // sampled. On a 1.1 NM leg the samples fall at 0.25 to 1.0, and the next leg
                    // starts counting at 1.35.
                    for (double d = 0.25; d <= legNm + 1e-9; d += 0.25)
                    {
                        double travDist = travelled + d;
                        // Stops once the total distance passes the window. The epsilon absorbs
                        // drift from adding up the 0.25 steps.
                        if (travDist > lookNm + 1e-9) yield break;
                        var (la, lo) = GeoMath.Destination(lat, lon, brg, d);
                        yield return (la, lo, alt + (p.AltFt - alt) * (d / legNm), travDist);
                    }
                    travelled += legNm;
                    lat = p.Lat; lon = p.Lon; alt = p.AltFt;
                    if (travelled >= lookNm) break;
                }
                // With a route, sampling ends at the last waypoint even if the window is longer.
                // It never falls back to the track.
                yield break;
            }
            for (double d = 0.25; d <= lookNm + 1e-9; d += 0.25)
            {
                var (la, lo) = GeoMath.Destination(s.Latitude, s.Longitude, s.TrackDeg, d);
                // Poniżej 100 fpm wysokość traktowana jako stała.
                var t = d / s.GroundSpeedKt * 3600.0;
                // At 500 fpm and 120 kt, the sample at 2 NM is 60 s ahead, so it is 500 ft higher.
                var am = s.AltitudeMslFt + (Math.Abs(s.VerticalSpeedFpm) >= 100 ? s.VerticalSpeedFpm * t / 60.0 : 0.0);
                yield return (la, lo, am, d);
            }
        }

        /// <summary>Kolejność typów w wynikach — ważne przy remisie odległości.</summary>
        public static int TypeOrder(string t) => t switch { "CTR" => 0, "TMA" => 1, "FIZ" => 2, "CTA" => 3, "FIS" => 4, _ => 9 };
    }
}
