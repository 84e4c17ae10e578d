using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DORMETOR.Core.Ai;

/// <summary>
/// What a word in the transcript can be split into, and where.
///
/// Taxiway designators are often written glued - "TWA1" for taxiway A1 - and a word kept whole
/// matches nothing in the word templates. Splitting is offered only where the letters have the
/// shape of a chart code at all - letter then digit - and splitting into known names is done
/// against the given set only; where a taxiway list is expected, a token may also be split by
/// its shape alone.
/// </summary>
public static class ChartTokens
{
    // One or two letters followed by up to two digits, repeated, or a single such piece with
    // at least one digit.
    //  A3    taxiway A-3, two-digit index
    //  WA    two taxiways named together
    //  WA1   space removed
    //  TA2   TWY A2
    //  B1B5  two taxiway names run together
    private static readonly Regex Glued = new(@"^(?:[a-z]{1,2}\d{0,2}){2,}$|^[a-z]{1,2}\d{1,2}$", RegexOptions.Compiled);

    /// <summary>Single letters, each with up to two digits glued on: "s19s20", "a1b2".</summary>
    private static readonly Regex ShapeRx = new(@"^(?:[a-z]\d{0,2})+$", RegexOptions.Compiled);
    private static readonly Regex PieceRx = new(@"[a-z]\d{0,2}", RegexOptions.Compiled);

    /// <summary>A shape, not a lookup in anyone's names: two to eight characters, at least one
    /// digit, and the glued letter-then-digit form. Keeping the length short bounds the cost of
    /// the split below.</summary>
    public static bool Candidate(string token)
    {
        // At eight characters at most, the quadratic lookup in Split stays small. The Glued
        // pattern has no IgnoreCase, so only lower-case tokens qualify.
        var n = token.Length;
        return n is >= 2 and <= 8
            && token.Any(char.IsDigit)
            && Glued.IsMatch(token);
    }

    /// <summary>Splits a token into single-letter pieces, each with its digits, by shape alone.
    /// Null when the token has no digit, does not have the shape, or gives fewer than two
    /// pieces.</summary>
    public static List<string>? SplitByShape(string token)
    {
        if (!token.Any(char.IsDigit) || !ShapeRx.IsMatch(token)) return null;
        // Each piece takes one letter and up to two digits, so "s19s20" gives "s19" and "s20".
        var pieces = PieceRx.Matches(token).Select(m => m.Value).ToList();
        return pieces.Count < 2 ? null : pieces;
    }

    public static List<string>? Split(string token, IReadOnlySet<string> known)
    {
        // A token that is itself a known name is kept whole, and with no known names nothing is
        // split.
        if (known.Count == 0 || known.Contains(token) || !Candidate(token)) return null;

        var n = token.Length;
        // cost[i] is the fewest known pieces covering token[i..], with int.MaxValue meaning no
        // cover. Because j counts down and only a strictly lower cost replaces the current one, a
        // tie keeps the longer first piece.
        var cost = new int[n + 1];
        var from = new int[n + 1];
        cost[n] = 0;
        for (var i = n - 1; i >= 0; i--)
        {
            cost[i] = int.MaxValue;
            for (var j = n; j > i; j--)
                if (cost[j] != int.MaxValue && known.Contains(token[i..j]) && cost[j] + 1 < cost[i])
                {
                    cost[i] = cost[j] + 1;
                    from[i] = j;
                }
        }
        // A cover by one piece is the whole token, not a split.
        if (cost[0] == int.MaxValue || cost[0] < 2) return null;

        var pieces = new List<string>();
        // Every step advances, because from[i] is always greater than i on a covered path. Worked:
        // "b1b5" with known {"b1", "b5"} gives "b1" and "b5".
        for (var i = 0; i < n; i = from[i])
            pieces.Add(token[i..from[i]]);
        return pieces;
    }

    /// <summary>The pieces to try a word against: the split into known names first, then the
    /// split by shape where a taxiway list is expected and the word is not itself known, and
    /// otherwise the whole word.</summary>
    public static List<string> Pieces(string token, IReadOnlySet<string> known, bool taxiwayList) =>
        Split(token, known)
        ?? (taxiwayList && !known.Contains(token) ? SplitByShape(token) : null)
        ?? new List<string> { token };
}
