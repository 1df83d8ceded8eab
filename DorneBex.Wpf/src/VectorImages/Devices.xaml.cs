/*
 * Loads a vector image from XAML and adds a StrokeThickness dependency property, default 0; no
 * code here reacts to it, so it only matters to whatever binds it.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorneBex.Wpf.VectorImages;
public partial class Devices : UserControl
{
    public static DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness), typeof(double), typeof(Devices), new(0d));

    public Devices() => InitializeComponent();

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }
}
