/*
 * These tests check how the settings registry enforces value rules, and how it persists data
 * through a folder. One test sets a value that breaks a rule across two settings. Another sets
 * values outside the allowed range or in a disallowed unit. Others write settings and reset them,
 * then read them back through a new registry on the same folder. The last writes broken user files
 * and checks that defaults apply while the broken text is kept.
 */
using System.Text.Json;
using DORMETOR.Core.Flights;
using DORMETOR.Core.Settings;

namespace DORMETOR.Tests;

public class SettingsTests
{
    /// <summary>
    /// Settings values arrive as JSON objects carrying a number and a unit, so the tests build them
    /// from literal text.
    /// </summary>
    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void Set_BreakingACrossSettingRule_IsRefusedAndChangesNothing()
    {
        var r = new SettingsRegistry();
        // A look-ahead check is named in the refusal, so a 12 min warning conflicts with the
        // default map look-ahead.
        var result = r.Set(SettingsCatalog.FisWarn, Json("""{"value":12,"unit":"min"}"""), null, "test");
        Assert.False(result.Ok);
        Assert.Contains(result.Issues, i => i.Severity == SettingIssue.Error && i.Keys.Contains(SettingsCatalog.MapLookAhead));
        // The refused set leaves the warning at its default of 8 min.
        Assert.Equal(Quantity.Min(8), r.FisWarn());
    }

    [Fact]
    public void Set_ValueOutsideItsUnitRange_IsRefused()
    {
        var r = new SettingsRegistry();
        Assert.False(r.Set(SettingsCatalog.MapLookAhead, Json("""{"value":90,"unit":"min"}"""), null, "test").Ok);
        // The first call is refused for the number, and the second is refused for the unit even
        // though 5 is small.
        Assert.False(r.Set(SettingsCatalog.MapLookAhead, Json("""{"value":5,"unit":"km"}"""), null, "test").Ok);
    }

    [Fact]
    public void SetAndReset_ArePersistedInRegistryJson_AndReadBack()
    {
        var folder = Directory.CreateTempSubdirectory("dormetor-").FullName;
        var r = new SettingsRegistry(folder);
        Assert.True(r.Set(SettingsCatalog.MapLookAhead, Json("""{"value":12,"unit":"NM"}"""), null, "admin").Ok);
        // The aerodrome is given in lower case here and read back as "LSZG" below, so aerodrome
        // keys match regardless of case.
        Assert.True(r.Set(SettingsCatalog.ArrivalWindow, Json("""{"value":6,"unit":"min"}"""), "lszg", "admin").Ok);

        var reloaded = new SettingsRegistry(folder);
        Assert.Equal(Quantity.Nm(12), reloaded.MapLookAhead());
        Assert.Equal(Quantity.Min(6), reloaded.ArrivalWindow("LSZG"));
        // An aerodrome without its own entry falls back to the default of 8 min.
        Assert.Equal(Quantity.Min(8), reloaded.ArrivalWindow("LSGG"));

        Assert.True(reloaded.Reset(SettingsCatalog.MapLookAhead, null, "admin").Ok);
        Assert.True(new SettingsRegistry(folder).IsDefault(SettingsCatalog.MapLookAhead));
        // The audit file holds one line per change: two sets and one reset make 3.
        Assert.Equal(3, File.ReadAllLines(Path.Combine(folder, SettingsRegistry.AuditFileName)).Length);
    }

    [Fact]
    public void UnreadableUserFiles_AreKept_WhileTheDefaultsApply()
    {
        var folder = Directory.CreateTempSubdirectory("dormetor-").FullName;
        var phrases = Path.Combine(folder, "Phraseology.json");
        File.WriteAllText(phrases, """{ "cards": { "radio_check": """);
        Assert.Equal(Phraseology.Defaults, Phraseology.LoadOrCreate(phrases));
        Assert.Equal("""{ "cards": { "radio_check": """, File.ReadAllText(phrases));

        File.WriteAllText(Path.Combine(folder, SettingsRegistry.FileName), """{ "map.lookAhead": { "value": """);
        var r = new SettingsRegistry(folder);
        Assert.True(r.IsDefault(SettingsCatalog.MapLookAhead));
        Assert.True(r.Set(SettingsCatalog.ArrivalWindow, Json("""{"value":6,"unit":"min"}"""), null, "admin").Ok);
        // The broken text survives in the ".bad" copy after a later successful set.
        Assert.Equal("""{ "map.lookAhead": { "value": """, File.ReadAllText(Path.Combine(folder, SettingsRegistry.FileName + ".bad")));
    }
}
