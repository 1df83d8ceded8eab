/*
 * Loads a vector image from XAML and adds two dependency properties: Stroke, a Brush defaulting to
 * null, and StrokeThickness, defaulting to 0. Neither has a change callback, so no code here
 * reacts to them; they only matter to whatever binds them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorneBex.Wpf.VectorImages;
public partial class Filter : UserControl
{
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(Filter), new(null));

    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness), typeof(double), typeof(Filter), new(0d));

    public Filter() => InitializeComponent();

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
