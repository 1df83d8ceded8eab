/*
 * Code-behind for a vector image control exposing a TypeText string dependency property; with no
 * metadata given, its value is null until a caller assigns one.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorneBex.Wpf.VectorImages;

public partial class M2MoistureCurveDeselected : UserControl
{
    public static readonly DependencyProperty TypeTextProperty =
        DependencyProperty.Register("TypeText", typeof(string), typeof(M2MoistureCurveDeselected));

    public M2MoistureCurveDeselected() => InitializeComponent();

    public string TypeText
    {
        get => (string)GetValue(TypeTextProperty);
        set => SetValue(TypeTextProperty, value);
    }
}
