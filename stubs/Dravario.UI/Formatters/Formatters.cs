// Stand-in for the maker's formatters: numbers with SI prefixes, scientific notation, state colours.
using System.Globalization;
using Avalonia.Media;
using Dravario.DAQ.Enums;

namespace Dravario.UI.Formatters;

public static class TypeDoubleSIUnitFormatter
{
    internal static readonly Dictionary<string, double> Prefixes = new()
    {
        [""] = 1, ["p"] = 1e-12, ["n"] = 1e-9, ["u"] = 1e-6, ["µ"] = 1e-6, ["m"] = 1e-3, ["k"] = 1e3, ["M"] = 1e6, ["G"] = 1e9,
    };

    /// <summary>value in the unit with the given prefix ("" = none), e.g. (1e-8, "s", "n", 0) gives "10 ns".</summary>
    public static string FormatDoubleToSiUnit(double value, string unit, string prefix = "", int decimals = 2)
        => (value / Prefixes[prefix]).ToString("F" + decimals, CultureInfo.InvariantCulture) + $" {prefix}{unit}";
}

public static class ScientificNumberFormatter
{
    /// <summary>E.g. (12345, 1) gives "1.2e4"; numbers below 1000 stay plain.</summary>
    public static string FormatScientificNumber(double value, int decimals)
    {
        if (Math.Abs(value) < 1000) return value.ToString("0", CultureInfo.InvariantCulture);
        var exponent = (int)Math.Floor(Math.Log10(Math.Abs(value)));
        var mantissa = value / Math.Pow(10, exponent);
        return mantissa.ToString("F" + decimals, CultureInfo.InvariantCulture) + "e" + exponent;
    }
}

public static class TdcDeviceStateFormatter
{
    public static IBrush getBrushFromTdcState(TdcDeviceState state) => state switch
    {
        TdcDeviceState.Connected => Brushes.LimeGreen,
        TdcDeviceState.Connecting => Brushes.Gold,
        TdcDeviceState.Available => Brushes.Gray,
        _ => Brushes.Red,
    };
}
