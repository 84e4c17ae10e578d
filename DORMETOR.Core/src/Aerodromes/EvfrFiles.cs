using System.Text.RegularExpressions;

namespace DORMETOR.Core.Aerodromes;

/// <summary>
/// The file names of the eVFR aerodrome documents and where they go: <c>LS_ADINFO_LSZH.pdf</c> (the AD info) and
/// <c>LSZH_VAC.pdf</c>, <c>LSZH_VAC_D.pdf</c>, <c>LSZH_AREA.pdf</c>, <c>LSZH_HEL.pdf</c>, <c>LSZH_APPHEL.pdf</c> … (the
/// charts), each in the folder of its aerodrome.
/// </summary>
public static partial class EvfrFiles
{
    [GeneratedRegex(@"^LS_ADINFO_(?<icao>[A-Z]{4})\.pdf$", RegexOptions.IgnoreCase)]
    private static partial Regex AdInfoRegex();

    [GeneratedRegex(@"^(?<icao>[A-Z]{4})_(?<id>ADINFO|VAC(_[AD])?|AREA(_[AD])?|HEL(_[AD])?|APPHEL)\.pdf$", RegexOptions.IgnoreCase)]
    private static partial Regex ChartRegex();

    /// <summary>The aerodrome and document id (<see cref="AerodromeDocument.SortOrder"/>'s ids) a file name stands
    /// for; null when it is no aerodrome document. Folders in the name are ignored.</summary>
    public static (string Icao, string Id)? DocumentOf(string fileName)
    {
        var name = fileName.Replace('\\', '/');
        name = name[(name.LastIndexOf('/') + 1)..];
        if (AdInfoRegex().Match(name) is { Success: true } info)
            return (info.Groups["icao"].Value.ToUpperInvariant(), "adinfo");
        if (ChartRegex().Match(name) is { Success: true } chart)
            return (chart.Groups["icao"].Value.ToUpperInvariant(), chart.Groups["id"].Value.ToLowerInvariant());
        return null;
    }

    /// <summary>
    /// Where a downloaded document goes: <c>&lt;target&gt;/&lt;aerodrome folder&gt;/&lt;file&gt;</c>, the folder named by
    /// <paramref name="nameForIcao"/> (the ICAO code when it names none), the file by its canonical spelling. Null when
    /// the name is no aerodrome document.
    /// </summary>
    public static string? Place(string fileName, string targetFolder, Func<string, string> nameForIcao)
    {
        if (DocumentOf(fileName) is not { } doc)
            return null;
        var folder = nameForIcao(doc.Icao);
        if (string.IsNullOrWhiteSpace(folder))
            folder = doc.Icao;
        foreach (var c in Path.GetInvalidFileNameChars())
            folder = folder.Replace(c, '_');
        var file = doc.Id == "adinfo" ? $"LS_ADINFO_{doc.Icao}.pdf" : $"{doc.Icao}_{doc.Id.ToUpperInvariant()}.pdf";
        return Path.Combine(targetFolder, folder.Trim(), file);
    }
}
