/*
 * Code-behind for a vector image control with Stroke and StrokeThickness dependency properties for
 * its XAML to bind; unset, Stroke is null and thickness zero.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorneBex.Wpf.VectorImages;

public partial class Import : UserControl
{
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register("Stroke", typeof(Brush), typeof(Import), new(null));

    /// <summary>
    /// The default is written as 0.0 because WPF rejects a default whose type differs from the
    /// registered double.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register("StrokeThickness", typeof(double), typeof(Import), new(0.0));

    public Import() => InitializeComponent();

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
