using System;
using System.Globalization;
using System.Linq;

namespace Ralvalix.Plugins.Core;

/// <summary>Between the API's two-letter codes and the three-letter ones Jellyfin stores.</summary>
public static class RalvalixLanguage
{
    // Two-letter code, then its bibliographic three-letter code.
    private static readonly string[] Bibliographic =
        "fr fre de ger nl dut zh chi cs cze el gre fa per ro rum sk slo sq alb hy arm eu baq my bur ka geo is ice mk mac mi mao ms may bo tib cy wel".Split(' ');

    public static string ToThree(this string twoLetter)
    {
        var i = Array.IndexOf(Bibliographic, twoLetter.ToLowerInvariant());
        if (i >= 0 && i % 2 == 0)
        {
            return Bibliographic[i + 1];
        }

        try
        {
            var three = CultureInfo.GetCultureInfo(twoLetter).ThreeLetterISOLanguageName;
            return three.Length == 3 ? three : twoLetter;
        }
        catch (CultureNotFoundException)
        {
            return twoLetter;
        }
    }

    public static string? ToApi(this string? twoLetter, string? threeLetter)
    {
        if (twoLetter is { Length: 2 })
        {
            return twoLetter.ToLowerInvariant();
        }

        if (threeLetter is not { Length: 3 })
        {
            return null;
        }

        var three = threeLetter.ToLowerInvariant();
        var i = Array.IndexOf(Bibliographic, three);
        return i % 2 == 1
            ? Bibliographic[i - 1]
            : CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                .FirstOrDefault(c => c.ThreeLetterISOLanguageName == three && c.TwoLetterISOLanguageName.Length == 2)?.TwoLetterISOLanguageName;
    }
}
