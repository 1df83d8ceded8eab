/*
 * Code-behind for a vector image control with two brush dependency properties, CornColor and
 * FillColor, that its XAML can bind to for recoloring.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorneBex.Wpf.VectorImages;

public partial class HMLogo : UserControl
{
    /// <summary>
    /// The default brush is built from DefaultCornColor once, when this static field is
    /// initialized, so all instances share that one brush until a value is set.
    /// </summary>
    public static readonly DependencyProperty CornColorProperty =
        DependencyProperty.Register("CornColor", typeof(Brush), typeof(HMLogo), new(DefaultCornColor));

    public static readonly DependencyProperty FillColorProperty =
        DependencyProperty.Register("FillColor", typeof(Brush), typeof(HMLogo), new(DefaultFillColor));

    public HMLogo() => InitializeComponent();

    public Brush CornColor
    {
        get => (Brush)GetValue(CornColorProperty);
        set => SetValue(CornColorProperty, value);
    }

    public static Brush DefaultCornColor => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C4D600"));

    public static object DefaultFillColor => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6CC04A"));

    public Brush FillColor
    {
        get => (Brush)GetValue(FillColorProperty);
        set => SetValue(FillColorProperty, value);
    }
}
