/*
 * Maps glyph names to Unicode code points, or null when a name is not recognised. A fixed table
 * built once is checked first. Names missing from it are then read as "uni" plus four hex digits,
 * as "u" plus four to six hex digits, or as a single letter, in that order.
 */
using System.Globalization;

namespace PdfAnnotator.Engine;

/// <summary>Adobe-style glyph names to Unicode: /uniXXXX, /uXXXXX, the single letters and the common
/// symbols.</summary>
internal static class GlyphNames
{
    public static int? ToUnicode(string name)
    {
        if (Names.TryGetValue(name, out int u)) return u;
        // Needs exactly four hex digits after "uni", so "uni00E9" gives 0xE9 = 233.
        if (name.Length == 7 && name.StartsWith("uni") && int.TryParse(name[3..], NumberStyles.HexNumber, null, out u)) return u;
        // Any "u" name whose remaining four to six characters are all hex digits is read as a code
        // point, so "u1F600" gives 0x1F600.
        if (name.Length is >= 5 and <= 7 && name[0] == 'u' && int.TryParse(name[1..], NumberStyles.HexNumber, null, out u)) return u;
        // Returns the letter's own UTF-16 value, for example "A" gives 65. Non-ASCII letters pass
        // char.IsLetter too.
        if (name.Length == 1 && char.IsLetter(name[0])) return name[0];
        return null;
    }

    private static Dictionary<string, int> Build()
    {
        // Ordinal comparison keeps case-distinct names apart, such as "Adieresis" and "adieresis".
        var d = new Dictionary<string, int>(StringComparer.Ordinal);
        string[] digits = ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine"];
        // Builds each digit's code from '0', so "seven" gives 48 + 7 = 55.
        for (int i = 0; i < 10; i++) d[digits[i]] = '0' + i;
        ReadOnlySpan<(string, int)> symbols =
        [
            ("space", ' '), ("exclam", '!'), ("quotedbl", '"'), ("numbersign", '#'), ("dollar", '$'),
            ("percent", '%'), ("ampersand", '&'), ("quotesingle", '\''), ("quoteright", '\u2019'),
            ("parenleft", '('), ("parenright", ')'), ("asterisk", '*'), ("plus", '+'), ("comma", ','),
            ("hyphen", '-'), ("period", '.'), ("slash", '/'), ("colon", ':'), ("semicolon", ';'),
            ("less", '<'), ("equal", '='), ("greater", '>'), ("question", '?'), ("at", '@'),
            ("bracketleft", '['), ("backslash", '\\'), ("bracketright", ']'), ("asciicircum", '^'),
            ("underscore", '_'), ("grave", '`'), ("quoteleft", '\u2018'), ("braceleft", '{'), ("bar", '|'),
            ("braceright", '}'), ("asciitilde", '~'), ("endash", '\u2013'), ("emdash", '\u2014'),
            ("quotedblleft", '\u201C'), ("quotedblright", '\u201D'), ("bullet", '\u2022'),
            ("ellipsis", '\u2026'), ("fi", '\uFB01'), ("fl", '\uFB02'), ("copyright", '\u00A9'),
            ("registered", '\u00AE'), ("degree", '\u00B0'), ("plusminus", '\u00B1'), ("multiply", '\u00D7'),
            ("divide", '\u00F7'), ("section", '\u00A7'), ("paragraph", '\u00B6'),
            ("periodcentered", '\u00B7'), ("minus", '\u2212'), ("dagger", '\u2020'), ("daggerdbl", '\u2021'),
            ("trademark", '\u2122'), ("euro", '\u20AC'), ("sterling", '\u00A3'), ("yen", '\u00A5'),
            ("cent", '\u00A2'), ("guillemotleft", '\u00AB'), ("guillemotright", '\u00BB'), ("dotlessi", '\u0131'),
            ("adieresis", '\u00E4'), ("odieresis", '\u00F6'), ("udieresis", '\u00FC'), ("Adieresis", '\u00C4'),
            ("Odieresis", '\u00D6'), ("Udieresis", '\u00DC'), ("germandbls", '\u00DF'), ("eacute", '\u00E9'),
            ("egrave", '\u00E8'), ("agrave", '\u00E0'), ("aacute", '\u00E1'), ("ccedilla", '\u00E7'),
            ("ntilde", '\u00F1'), ("oacute", '\u00F3'), ("iacute", '\u00ED'), ("uacute", '\u00FA'),
        ];
        // Assigning through the indexer lets a repeated name overwrite the earlier entry instead
        // of throwing.
        foreach (var (n, u) in symbols) d[n] = u;
        return d;
    }

    static readonly Dictionary<string, int> Names = Build();
}
