using System.Text.RegularExpressions;

namespace DORMETOR.Core.Aerodromes;

public static partial class EvfrUiListing
{
    [GeneratedRegex(@"\b(edition|ausgabe|[eé]dition|edizione|AIRAC|valid from|g[uü]ltig ab|effective|en vigueur|in force|current|aktuell|actuel|attuale|previous|next|future)\b", RegexOptions.IgnoreCase)]
    private static partial Regex EditionWordsRegex();

    /// <summary>
    /// An edition heading: a short label that is no control and carries a date or an edition word
    /// ("AIRAC 21 AUG 2025", "Gültig ab 09.10.2025", "Current edition").
    /// </summary>
    public static bool IsEditionMarker(EvfrUiElement e) =>
        !IsClickable(e) && e.Text.Length is > 0 and <= 80
        && (EvfrListing.DateIn(e.Text) != null || EditionWordsRegex().IsMatch(e.Text));
}
