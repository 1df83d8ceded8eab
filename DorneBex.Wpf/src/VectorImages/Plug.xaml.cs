/*
 * Vector icon control whose constructor loads its markup and which adds Stroke and StrokeThickness
 * dependency properties for a host to set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorneBex.Wpf.VectorImages;

public partial class Plug : UserControl
{
    /// <summary>
    /// Defaults to null, so the control holds no stroke brush until a host assigns one.
    /// </summary>
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(Plug), new PropertyMetadata(null));
    /// <summary>
    /// Defaults to 0.0; the default is written as a double because WPF rejects a metadata default
    /// whose type differs from the registered type.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(Plug), new PropertyMetadata(0.0));

    public Plug()
    {
        InitializeComponent();
    }

    public Brush Stroke
    {
        get { return (Brush)GetValue(StrokeProperty); }
        set { SetValue(StrokeProperty, value); }
    }

    public double StrokeThickness
    {
        get { return (double)GetValue(StrokeThicknessProperty); }
        set { SetValue(StrokeThicknessProperty, value); }
    }
}
