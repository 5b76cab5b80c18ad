// Stand-in for the maker's UI utility types: an ARGB colour, a plot point, the house palette.
using System.Globalization;

namespace Dravario.UI.Utils;

public readonly record struct Color(uint Argb)
{
    /// <summary>From "#AARRGGBB" (or "#RRGGBB", opaque).</summary>
    public static explicit operator Color(string text)
    {
        var hex = text.TrimStart('#');
        var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color(hex.Length <= 6 ? 0xFF000000 | value : value);
    }
}

public readonly record struct Point(double X, double Y);

public static class DravarioPalette
{
    public const uint NeutralGrey = 0xFF9E9E9E;
    public const uint RadicalRed = 0xFFFF355E;
}
