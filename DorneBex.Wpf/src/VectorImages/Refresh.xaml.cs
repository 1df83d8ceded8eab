/*
 * Vector icon control that loads its markup and adds a StrokeThickness dependency property, read
 * and written through GetValue and SetValue.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorneBex.Wpf.VectorImages;

public partial class Refresh : UserControl
{
    /// <summary>
    /// Defaults to 0.0, given as a double to match the registered type.
    /// </summary>
    public static DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(Refresh), new PropertyMetadata(0.0));

    public Refresh()
    {
        InitializeComponent();
    }

    public double StrokeThickness
    {
        get { return (double)GetValue(StrokeThicknessProperty); }
        set { SetValue(StrokeThicknessProperty, value); }
    }
}
