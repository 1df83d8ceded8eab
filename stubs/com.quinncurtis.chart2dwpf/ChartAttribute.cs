// Stand-in for chart2dwpf's ChartAttribute: the line colour, width and fill a dataset is drawn with.
using System.Windows.Media;

namespace com.quinncurtis.chart2dwpf;

public class ChartAttribute
{
    public ChartAttribute()
    {
    }

    public ChartAttribute(Color color, double lineWidth)
    {
        Color = color;
        LineWidth = lineWidth;
    }

    public Color Color { get; set; } = Colors.Black;

    public double LineWidth { get; set; } = 1;

    public Color FillColor { get; set; } = Colors.Transparent;
}
