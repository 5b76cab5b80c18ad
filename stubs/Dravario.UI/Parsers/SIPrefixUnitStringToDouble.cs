// Stand-in for the maker's parser of numbers typed with an SI prefix and a unit.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dravario.UI.Parsers;

public static partial class SIPrefixUnitStringToDouble
{
    [GeneratedRegex(@"^\s*([-+]?(?:\d+[.,]?\d*|[.,]\d+)(?:[eE][-+]?\d+)?)\s*([pnuµmkMG]?)\s*([A-Za-z]*)\s*$")]
    private static partial Regex Pattern();

    /// <summary>
    /// "10n" gives 1e-8, "-0.45 V" gives -0.45, "2.5 us" gives 2.5e-6. A unit, when given, must
    /// match the typed one. Text that is no number throws FormatException.
    /// </summary>
    public static double ParseSIPrefixUnitStringToDouble(this string text, string unit = "")
    {
        var match = Pattern().Match(text);
        if (!match.Success)
            throw new FormatException($"'{text}' is not a number");
        var prefix = match.Groups[2].Value;
        var typedUnit = match.Groups[3].Value;
        if (unit != "" && typedUnit != "" && typedUnit != unit)
            throw new FormatException($"'{text}' is not in {unit}");
        var number = double.Parse(match.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        return number * Formatters.TypeDoubleSIUnitFormatter.Prefixes[prefix];
    }
}
