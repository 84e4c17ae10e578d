namespace DORMETOR.Core.Ai;

/// <summary>
/// Splits a spoken transcript into clauses for the translator.
///
/// The text is first cut at clause punctuation. Each clause is then split into pieces, so that
/// a keyword and the value after it ("runway two one left", "Q N H one zero one three"), a run
/// of number words with its unit, and a callsign each end up as their own piece.
/// </summary>
public static class Segmenter
{
    // ICAO spoken spellings ("tree", "fower", "fife", "niner") plus "decimal", "thousand",
    // "hundred" and "minus".
    private static readonly HashSet<string> NumberWords = new(StringComparer.Ordinal)
    {
        "zero", "one", "two", "three", "tree", "four", "fower", "five", "fife", "six", "seven",
        "eight", "nine", "niner", "decimal", "thousand", "hundred", "minus",
    };

    private static readonly HashSet<string> UnitWords = new(StringComparer.Ordinal)
    {
        "feet", "knots", "degrees", "miles", "hectopascals", "minutes", "kilometres", "kilometers",
        "metres", "meters",
    };

    private static readonly HashSet<string> RunwaySides = new(StringComparer.Ordinal)
    { "left", "right", "centre", "center" };

    private enum Kind { Word, Name, Number }

    /// <summary>
    /// Returns the pieces in transcript order, with punctuation left on the words; null, empty or
    /// all-whitespace input gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> Split(string spoken)
    {
        List<string> result = new();
        if (string.IsNullOrWhiteSpace(spoken))
        {
            return result;
        }

        // A null separator splits on any whitespace, and RemoveEmptyEntries drops the empty tokens
        // that runs of spaces would leave.
        string[] tokens = spoken.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        List<string> raw = new();
        foreach (string word in tokens)
        {
            raw.Add(word);
            // A word ending in punctuation closes the clause, so no piece ever spans two clauses.
            if (EndsClause(word))
            {
                SplitClause(raw, result);
                raw.Clear();
            }
        }

        // The last clause may lack closing punctuation.
        if (raw.Count > 0)
        {
            SplitClause(raw, result);
        }

        return result;
    }

    public static bool EndsClause(string word) =>
        word.Length > 0 && word[^1] is '.' or ',' or ';' or ':' or '!' or '?';

    private static string Bare(string word) => word.TrimEnd('.', ',', ';', ':', '!', '?');

    public static bool IsNumberWord(string word) => NumberWords.Contains(Bare(word));

    private static bool IsCapitalized(string word)
    {
        string s = Bare(word);
        return s.Length > 0 && char.IsUpper(s[0]);
    }

    private static void SplitClause(List<string> w, List<string> result)
    {
        List<string> cur = new();
        void Flush()
        {
            if (cur.Count > 0)
            {
                result.Add(string.Join(' ', cur));
                cur.Clear();
            }
        }

        void Emit(IEnumerable<string> seg)
        {
            Flush();
            result.Add(string.Join(' ', seg));
        }

        Kind prev = Kind.Word;
        for (int i = 0, n = w.Count; i < n;)
        {
            // Keywords are tried first. If no value follows (end == i + kw), the keyword falls
            // through and is handled as an ordinary word.
            int kw = KeywordLength(w, i);
            if (kw > 0)
            {
                int end = ValueEnd(w, i, kw);
                if (end > i + kw)
                {
                    Emit(w.GetRange(i, end - i));
                    i = end;
                    continue;
                }
            }

            string word = w[i];
            // Capitalised number words such as "One" are left out here, so they can belong to a
            // name.
            if (IsNumberWord(word) && !IsCapitalized(word))
            {
                int j = i;
                while (j < n && IsNumberWord(w[j]) && !IsCapitalized(w[j]) && (j == i || !EndsClause(w[j - 1])))
                {
                    j++;
                }

                // A number followed by its unit word stays one piece ("two thousand feet").
                if (j < n && UnitWords.Contains(Bare(w[j])) && !EndsClause(w[j - 1]))
                {
                    j++;
                }

                List<string> number = w.GetRange(i, j - i);
                int dec = number.FindIndex(x => Bare(x) == "decimal");

                /*
                 * A digit run that follows a callsign made of single letters (or a single
                 * name word) stays with that callsign instead of becoming its own piece.
                 */
                if (dec < 0 && cur.Count > 0 && prev == Kind.Name
                    && (cur.All(c => Bare(c).Length == 1) || cur.Count == 1))
                {
                    cur.AddRange(number);
                    Flush();
                    i = j;
                    continue;
                }

                // "one one eight decimal seven" gives "one one eight" and "decimal seven". A run
                // starting with "decimal" (dec == 0) stays whole.
                if (dec > 0)
                {
                    Emit(number.GetRange(0, dec));
                    result.Add(string.Join(' ', number.GetRange(dec, number.Count - dec)));
                }
                else
                {
                    Emit(number);
                }

                i = j;
            }
            else
            {
                /*
                 * A capitalised word counts as part of a name, except at the start of a clause
                 * when it is followed by a lower-case word that is not a number and the word
                 * itself does not end the clause - that is just a sentence start.
                 */
                bool isName = IsCapitalized(word)
                           && (i != 0
                               || !(i + 1 < n && !IsCapitalized(w[i + 1]) && !IsNumberWord(w[i + 1])
                                   && !EndsClause(word)));
                Kind kind = isName ? Kind.Name : Kind.Word;

                // Switching between name words and plain words closes the current piece: "contact
                // London Control" gives "contact" and "London Control".
                if (cur.Count > 0 && kind != prev)
                {
                    Flush();
                }

                prev = kind;
                cur.Add(word);
                i++;
            }
        }

        // Whatever is still gathered at the end of the clause becomes the last piece.
        Flush();
    }

    /// <summary>
    /// Words that anchor the value which follows them. Returns how many words the keyword itself
    /// spans (spelled Q-codes like Q N H), or 0 if w[i] is not one.
    /// </summary>
    private static int KeywordLength(List<string> w, int i)
    {
        string At(int k) => i + k < w.Count ? Bare(w[i + k]) : "";
        bool Open(int k) => !EndsClause(w[i + k]);

        // The At tests run before Open, so Open only indexes words that exist. Only capital Q N H
        // and Q F E match.
        if (At(0) == "Q" && ((At(1) == "N" && At(2) == "H") || (At(1) == "F" && At(2) == "E"))
            && Open(0) && Open(1) && Open(2))
        {
            return 3;
        }

        // "flight" matches in any case, but "level" only in lower case.
        if (At(0).Equals("flight", StringComparison.OrdinalIgnoreCase) && At(1) == "level"
            && Open(0) && Open(1))
        {
            return 2;
        }

        bool plainKeyword = At(0).ToLowerInvariant() is "runway" or "squawk" or "heading"
            or "wind" or "information" or "number";
        return plainKeyword && Open(0) ? 1 : 0;
    }

    /// <summary>
    /// Where the value that follows a keyword ends. A wind value starts with a number word,
    /// "calm" or "variable" and runs to clause punctuation or the next keyword. After
    /// "information" the value is one capitalised word. Otherwise the value is a run of number
    /// words, ending at clause punctuation; a runway may add its side.
    /// </summary>
    private static int ValueEnd(List<string> w, int i, int kw)
    {
        int n = w.Count;
        int j = i + kw;
        string word = Bare(w[i]).ToLowerInvariant();

        if (word == "wind")
        {
            if (j >= n || !(IsNumberWord(w[j]) || Bare(w[j]) is "calm" or "variable"))
            {
                // Returning i + kw tells the caller the keyword has no value.
                return j;
            }

            while (j < n)
            {
                // A later keyword ends the wind value: "wind two seven zero runway two seven"
                // gives a wind piece and a runway piece.
                if (j > i + kw && KeywordLength(w, j) > 0)
                {
                    break;
                }

                j++;
                if (EndsClause(w[j - 1]))
                {
                    break;
                }
            }

            return j;
        }

        if (word == "information")
        {
            if (j < n && IsCapitalized(w[j]) && !IsNumberWord(w[j]))
            {
                j++;
            }

            return j;
        }

        // A capitalised number word ends the run, as in the clause loop.
        while (j < n && IsNumberWord(w[j]) && !IsCapitalized(w[j]))
        {
            j++;
            if (EndsClause(w[j - 1]))
            {
                return j;
            }
        }

        // The side is only taken after at least one number word, so "runway left" gets no value.
        if (word == "runway" && j > i + kw && j < n && RunwaySides.Contains(Bare(w[j]))
            && !EndsClause(w[j - 1]))
        {
            j++;
        }

        return j;
    }
}
