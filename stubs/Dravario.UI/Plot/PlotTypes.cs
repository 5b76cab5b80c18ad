// Stand-in for the maker's plot types: what TwoDPlot draws and the ranges it draws in.
using Dravario.UI.Utils;

namespace Dravario.UI.Plot;

public enum PlotItemStyle
{
    Line,
    DashedLine,
    Trend,
}

public class PlotItem
{
    public Color Color { get; set; } = new(0xFFFFFFFF);
    public PlotItemStyle Style { get; set; }
    public List<Point> Points { get; set; } = [];
    public string Label { get; set; } = "";
    public double StrokeWidth { get; set; } = 1;
}

/// <summary>A visible axis range; Log draws it logarithmically. Valid when Max is above Min.</summary>
public readonly struct PlotViewRange(double min, double max, bool log = false, double steadyStateEps = 0)
{
    public double Min { get; } = min;
    public double Max { get; } = max;
    public bool Log { get; } = log;
    /// <summary>Changes smaller than this count as no change.</summary>
    public double SteadyStateEps { get; } = steadyStateEps;

    public bool IsValid => Max > Min && (!Log || Min > 0);
}

/// <summary>How far an axis may be panned and zoomed: within [Min, Max].</summary>
public readonly struct PanZoomConstraints(double min, double max, double steadyStateEps = 0)
{
    public double Min { get; } = min;
    public double Max { get; } = max;
    /// <summary>Changes smaller than this count as no change.</summary>
    public double SteadyStateEps { get; } = steadyStateEps;

    public bool IsValid => Max > Min;
}

public static class PlotPalette
{
    /// <summary>One colour a channel.</summary>
    public static readonly string[] Palette =
    [
        "#FFFFD700", "#FF00BFFF", "#FFFF355E", "#FF7CFC00", "#FFFF8C00", "#FFDA70D6", "#FF40E0D0", "#FFF5F5F5",
    ];
}

public static class ResidualPlotContainer
{
    /// <summary>size random points with X spread evenly over [start, end) and Y in [0, 1).</summary>
    public static List<Point> GenerateRandomData(double start, double end, int size)
    {
        var random = new Random();
        return Enumerable.Range(0, size).Select(i => new Point(start + (end - start) * i / size, random.NextDouble())).ToList();
    }
}
