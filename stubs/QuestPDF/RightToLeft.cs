/*
 * Part of the QuestPDF stand-in's text element. PDFsharp draws characters one by one from left to
 * right, so Arabic words are shaped here into their joined letter forms (Unicode's Arabic
 * Presentation Forms-B, lam-alef included) and right-to-left runs are put in visual order line by
 * line. It is no full bidirectional algorithm: a line reads left to right, with each Arabic run
 * turned round.
 */
using System.Text;

namespace QuestPDF.Elements;

internal static class RightToLeft
{
    /// <summary>
    /// Arabic letter → first presentation form (isolated), and whether it joins the next letter.
    /// The forms follow as isolated, final, initial, medial.
    /// </summary>
    private static readonly Dictionary<char, (int Form, bool JoinsNext)> Letters = BuildLetters();

    public static bool IsRightToLeft(char ch) => ch is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFC';

    /// <summary>
    /// Replaces each Arabic letter with the form its neighbours call for; other characters stay.
    /// </summary>
    public static string Shape(string text)
    {
        var result = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (!Letters.TryGetValue(text[i], out var letter))
            {
                result.Append(text[i]);
                continue;
            }

            var previous = Neighbour(text, i, -1);
            var next = Neighbour(text, i, +1);
            var joinsPrevious = previous >= 0 && (text[previous] == '\u0640' || Letters.TryGetValue(text[previous], out var p) && p.JoinsNext);
            if (text[i] == '\u0644' && next >= 0 && "\u0622\u0623\u0625\u0627".IndexOf(text[next]) is var alef and >= 0)
            {
                result.Append((char)(0xFEF5 + alef * 2 + (joinsPrevious ? 1 : 0)));
                result.Append(text, i + 1, next - i - 1);
                i = next;
                continue;
            }

            var joinsNext = letter.JoinsNext && next >= 0 && (text[next] == '\u0640' || Letters.ContainsKey(text[next]));
            var offset = joinsPrevious ? joinsNext ? 3 : 1 : joinsNext ? 2 : 0;
            result.Append((char)(letter.Form + offset));
        }

        return result.ToString();
    }

    public static string Reverse(string text)
    {
        var chars = text.ToCharArray();
        Array.Reverse(chars);
        return new string(chars);
    }

    /// <summary>
    /// Index of the nearest character before (-1) or after (+1) that is no vowel mark, or -1.
    /// </summary>
    private static int Neighbour(string text, int index, int step)
    {
        for (index += step; index >= 0 && index < text.Length; index += step)
        {
            if (text[index] is not (>= '\u064B' and <= '\u065F' or '\u0670'))
                return index;
        }

        return -1;
    }

    private static Dictionary<char, (int, bool)> BuildLetters()
    {
        // Letters U+0621-U+063A and U+0641-U+064A in order; their forms lie one after another
        // from U+FE80: one for hamza, two for the letters that join only the one before, four for
        // the rest.
        const string joinsPreviousOnly = "\u0622\u0623\u0624\u0625\u0627\u0629\u062F\u0630\u0631\u0632\u0648\u0649";
        var letters = new Dictionary<char, (int, bool)>();
        var form = 0xFE80;
        foreach (var ch in Enumerable.Range(0x0621, 26).Concat(Enumerable.Range(0x0641, 10)).Select(code => (char)code))
        {
            var forms = ch == '\u0621' ? 1 : joinsPreviousOnly.Contains(ch) ? 2 : 4;
            letters[ch] = (form, forms == 4);
            form += forms;
        }

        return letters;
    }
}
