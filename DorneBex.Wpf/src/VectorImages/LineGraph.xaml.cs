/*
 * Code-behind for a vector image control whose Stroke and StrokeThickness dependency properties
 * let callers set the outline brush and width its XAML binds to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorneBex.Wpf.VectorImages;

public partial class LineGraph : UserControl
{
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register("Stroke", typeof(Brush), typeof(LineGraph), new(null));

    /// <summary>
    /// Written as 0.0 so the default's type matches the registered double; WPF refuses a mismatched
    /// default at registration.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register("StrokeThickness", typeof(double), typeof(LineGraph), new(0.0));

    public LineGraph() => InitializeComponent();

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }
}
