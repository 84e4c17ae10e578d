/*
 * Describes one aerodrome document and provides static helpers that turn a filename suffix into a
 * display title and a lowercase id into a sort rank.
 */
namespace DORMETOR.Core.Aerodromes;

/// <summary>
/// One chart/manual document of an aerodrome.
/// </summary>
public sealed record AerodromeDocument(
    string Id,
    string Title,
    string FileName,
    int Pages,
    long SizeBytes)
{
    /// <summary>Human title for a filename suffix.</summary>
    public static string TitleForSuffix(string suffix)
    {
        // Matching ignores case because the suffix is upper-cased first, and an empty suffix is
        // treated like ADINFO.
        switch (suffix.ToUpperInvariant())
        {
            case "ADINFO":
            case "": return "AD INFO";
            case "VAC": return "Visual approach chart";
            case "VAC_A": return "VAC arrival";
            case "VAC_D": return "VAC departure";
            case "AREA": return "VFR area chart";
            case "AREA_A": return "Area chart arrival";
            case "AREA_D": return "Area chart departure";
            case "HEL": return "Helicopter chart";
            case "HEL_A": return "HEL arrival";
            case "HEL_D": return "HEL departure";
            case "APPHEL": return "HEL approach chart";
            // Unknown suffixes are upper-cased with underscores replaced by spaces, so "foo_bar"
            // becomes "FOO BAR".
            default: return suffix.ToUpperInvariant().Replace('_', ' ');
        }
    }

    /// <summary>
    /// Ids must be lowercase to match, and any other id ranks 20, after all known charts.
    /// </summary>
    public static int SortOrder(string id) => id switch
    {
        "vac" => 0,
        "vac_a" => 1,
        "vac_d" => 2,
        "area" => 3,
        "area_a" => 4,
        "area_d" => 5,
        "hel" => 6,
        "hel_a" => 7,
        "hel_d" => 8,
        "apphel" => 9,
        "adinfo" => 10,
        _ => 20,
    };
}
