namespace DORMETOR.Core.Settings;

/// <summary>Where the definitions come from, cross-checks between settings, and the tunable settings' typed readers.</summary>
public static class SettingsCatalog
{
    /// <summary>
    /// These keys are the settings.json locations. Definitions, Rules and the readers below all use
    /// them, so they change together. A renamed key no longer finds its stored value, and the
    /// registry starts from the default.
    /// </summary>
    public const string GroupAirspace = "Airspace warnings and handovers";
    public const string MapLookAhead = "map.lookAhead";
    public const string MapLookAheadMaxNm = "map.lookAheadMaxNm";
    public const string FisWarn = "fis.warn";
    public const string FisWarnGenevaTma = "fis.warnGenevaTma";
    public const string ArrivalWindow = "ai.arrivalWindow";

    /// <summary>The look-ahead and the warning are both distances along the path: the quick-pick buttons show minutes
    /// (at the dialog's reference ground speed) or NM.</summary>
    public static readonly IReadOnlyList<QuantityUnit> HorizonUnits =
    [
        new QuantityUnit("min", "Minutes", 1, 20, 0.5),
        new QuantityUnit("NM", "NM", 1, 40, 0.5),
    ];

    /// <summary>The tunable settings, in back office group order (declared general to specific).</summary>
    public static readonly IReadOnlyList<SettingDefinition> Definitions =
    [
        new(MapLookAhead, GroupAirspace, "Map blinking look-ahead (pilot page)",
            "How far ahead the pilot page warns of a controlled airspace on the path: the outline blinks and the banner says PREPARE THE CALL. Minutes = time at the current ground speed (capped by the NM limit below); NM = distance along the path, whatever the speed. The controller page's \"approaching\" events and the AI controller see the same horizon. Must not be shorter than the Information's warning. Was 5 minutes / 15 NM until 2026-10-19 (owner: 8 minutes).",
            SettingType.Quantity, Quantity.Min(8), Units: HorizonUnits),
        new(MapLookAheadMaxNm, GroupAirspace, "Map look-ahead distance limit (Minutes mode only)",
            "In Minutes mode the look-ahead never reaches further than this along the path (a fast aircraft would otherwise blink far too early). Ignored in NM mode. Keep it at least the look-ahead minutes at 100 kt (8 minutes = 13.3 NM); the default 20 NM covers 8 minutes up to 150 kt.",
            SettingType.Double, 20.0, Unit: "NM", Min: 2, Max: 60, Step: 0.5),
        new(FisWarn, GroupAirspace, "Information warning before a controlled airspace",
            "When the Information (FIS) warns an aircraft of a CTR, TMA or FIZ on its path: \"the X TMA is eight minutes ahead, do you request crossing or will you remain clear?\". Minutes = time at the current ground speed (said as such); NM = distance along the path (the Information still says the minutes at the present speed). Rulebook §7.1 says five minutes (about 8 NM at 100 kt); the owner chose 8 minutes on 2026-10-19. The destination's own airspace is never warned: the Tower handover replaces it (arrival window below).",
            SettingType.Quantity, Quantity.Min(8), Units: HorizonUnits),
        new(FisWarnGenevaTma, GroupAirspace, "Information warning before the Geneva TMA",
            "Geneva Information's warning before the Geneva TMA (airspace C, entry requested through the Information, rulebook §7.1 / §7.3: ten minutes, 17 NM). It applies to the airspaces listed in data/procedures/_fis.json \"warnFor\" (today TMA|LSGG with Geneva Information); every other airspace uses the warning above.",
            SettingType.Quantity, Quantity.Min(10), Units: HorizonUnits),
        new(ArrivalWindow, GroupAirspace, "Tower handover before the destination (arrival window)",
            "The Information hands an arriving aircraft to the destination's Tower (or AFIS) once the destination's first controlled volume on the path (CTR, or the TMA sector entered first) is within this window; the destination's units never call an aircraft still outside it. A published first-call point stays the rule where the procedure file has one. Default 8 minutes for every aerodrome; per-aerodrome values below override it. The charts print a first radio contact 5 minutes before the CTR at LSZB, LSGG, LSGS, LSMP, LSZG, LSZA, LSGC and LSGL (procedure files, firstCallMin): the owner decided on 2026-10-19 to use 8 minutes there too, overriding rulebook §8.1 (\"about 8 NM / five minutes\"). Must not exceed the Information's warning (the Tower handover never comes before the Information would have warned).",
            SettingType.Quantity, Quantity.Min(8), Scope: SettingScope.Aerodrome, Units: HorizonUnits),
    ];

    /// <summary>
    /// Compared with == against targets that are already normalized, so it must stay uppercase.
    /// </summary>
    public const string GenevaIcao = "LSGG";

    /// <summary>The distance pairs whose unit-aware order holds everywhere.</summary>
    public static readonly IReadOnlyList<SettingRule> Rules =
    [
        new("warn-within-map", "The Information never warns of an airspace the pilot page does not show yet: fis.warn ≤ map.lookAhead.",
            v => Compare(v, FisWarn, null, MapLookAhead, null,
                (a, b) => $"The Information's warning ({a}) must not be longer than the map look-ahead ({b}): the pilot would hear of an airspace that does not blink yet. Raise the map look-ahead first, or shorten the warning.")),
        new("arrival-within-warn", "The Tower handover never comes before the Information would have warned: ai.arrivalWindow (each aerodrome) ≤ fis.warn (LSGG: ≤ the larger of fis.warn and fis.warnGenevaTma).",
            ArrivalWithinWarn),
        new("cap-covers-minutes", "In Minutes mode the NM limit covers the look-ahead at 100 kt.", v =>
        {
            var m = (Quantity)v.Get(MapLookAhead, null);
            var capNm = (double)v.Get(MapLookAheadMaxNm, null);
            // In NM mode the distance limit is ignored, so there is nothing to check.
            if (m.IsDistance) return [];
            // Worked number: 8 minutes needs 8 × 100 / 60 = 13.33 NM, so the default 20 NM passes.
            // The message rounds the need up to the next half NM, here 14.
            var needed = m.Value * 100.0 / 60.0;
            // The 1e-9 slack keeps a limit exactly equal to the need from being flagged over
            // floating rounding.
            return capNm + 1e-9 < needed
                ? [new SettingIssue("error",
                    $"The map distance limit ({SettingDefinition.Fmt(capNm)} NM) cuts the {m} look-ahead short already at 100 kt: at least {SettingDefinition.Fmt(Math.Ceiling(needed * 2) / 2)} NM.", [MapLookAheadMaxNm, MapLookAhead])]
                : [];
        }),
    ];

    static IEnumerable<SettingIssue> ArrivalWithinWarn(ISettingsView v)
    {
        // First the fallback window (no target) is checked against the general warning, then each
        // aerodrome's own value below. Compare is lazy, and the list enumerates it immediately.
        var issues = new List<SettingIssue>(Compare(v, ArrivalWindow, null, FisWarn, null,
            (a, b) => $"The arrival window ({a}) must not be longer than the Information's warning ({b}): the Tower handover would come before the Information has warned. Raise the warning first, or shorten the window."));
        foreach (var target in v.Targets(ArrivalWindow))
        {
            // A destination's own arrival window meets the warning that applies at that destination: the Geneva
            // warning on the Geneva TMA (rulebook §7.3), the general one everywhere else.
            var warnKey = FisWarn;
            // At LSGG the longer of the two warnings at the 100 kt reference applies. With
            // fis.warn at 8 min and the Geneva warning at 10 min, an LSGG window of up to 10 min
            // passes. If the Geneva warning is shorter, the general one still bounds the window.
            if (target == GenevaIcao && ((Quantity)v.Get(FisWarnGenevaTma, null)).ReferenceMinutes > ((Quantity)v.Get(FisWarn, null)).ReferenceMinutes)
                warnKey = FisWarnGenevaTma;
            issues.AddRange(Compare(v, ArrivalWindow, target, warnKey, null, (a, b) =>
                $"The arrival window of {target} ({a}) must not be longer than the Information's warning ({b}). Raise the warning first, or shorten {target}'s window."));
        }

        return issues;
    }

    /// <summary>The order issue when the setting behind <paramref name="highKey"/> (@<paramref name="highTarget"/>)
    /// is not at least as far as the one behind <paramref name="lowKey"/> (@<paramref name="lowTarget"/>). Same unit:
    /// compared exactly; different units: compared at the reference (100 kt), and reported as a warning.</summary>
    static IEnumerable<SettingIssue> Compare(ISettingsView v, string lowKey, string? lowTarget, string highKey,
        string? highTarget, Func<Quantity, Quantity, string> message)
    {
        // This is an iterator, so both values are read only when the result is enumerated.
        var low = (Quantity)v.Get(lowKey, lowTarget);
        var high = (Quantity)v.Get(highKey, highTarget);
        // Unit keys compare case-insensitively. With the same unit, the raw values are compared
        // exactly and a breach is an error. With different units only the reference minutes at 100
        // kt can be compared. Because the true order then depends on speed, the breach is only a
        // warning.
        if (string.Equals(low.Unit, high.Unit, StringComparison.OrdinalIgnoreCase))
        {
            // Equal values pass. The 1e-9 slack absorbs floating rounding.
            if (low.Value > high.Value + 1e-9)
                yield return new SettingIssue("error", message(low, high), [lowKey, highKey]);
        }
        else if (low.ReferenceMinutes > high.ReferenceMinutes + 1e-9)
            yield return new SettingIssue("warning", message(low, high) + " (different units, compared at 100 kt)", [lowKey, highKey]);
    }
}

/// <summary>The typed readers the tunable code paths use instead of hard-coded values.</summary>
public static class TunableSettings
{
    /// <summary>
    /// Global settings are always read with a null target.
    /// </summary>
    public static Quantity MapLookAhead(this SettingsRegistry r) => r.Quantity(SettingsCatalog.MapLookAhead, null);
    public static double MapLookAheadMaxNm(this SettingsRegistry r) => r.Double(SettingsCatalog.MapLookAheadMaxNm, null);
    public static Quantity FisWarn(this SettingsRegistry r) => r.Quantity(SettingsCatalog.FisWarn, null);
    public static Quantity FisWarnGenevaTma(this SettingsRegistry r) => r.Quantity(SettingsCatalog.FisWarnGenevaTma, null);
    /// <summary>
    /// The aerodrome's own value. The registry resolves the fallback when that aerodrome has none.
    /// </summary>
    public static Quantity ArrivalWindow(this SettingsRegistry r, string icao) =>
        r.Quantity(SettingsCatalog.ArrivalWindow, icao);

    /// <summary>An airspace warning's distance monitor arguments (ToTime(maxMinutes, maxNm)): the Information's
    /// warning, or the look-ahead capped by its distance limit. Minutes mode: the minutes up to the NM limit;
    /// NM mode: the distance, whatever the speed.</summary>
    public static (double Minutes, double Nm) MonitorArgs(Quantity q, double capNm) =>
        q.IsDistance
            ? (360.0 * 60, q.Value)
            : (q.Value * 60, capNm);
}
