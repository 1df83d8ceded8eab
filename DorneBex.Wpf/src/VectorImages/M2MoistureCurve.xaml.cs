/*
 * Code-behind for a vector image control with a TypeText string dependency property; registered
 * without metadata, it stays null until a caller sets it.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorneBex.Wpf.VectorImages;

public partial class M2MoistureCurve : UserControl
{
    public static readonly DependencyProperty TypeTextProperty =
        DependencyProperty.Register("TypeText", typeof(string), typeof(M2MoistureCurve));

    public M2MoistureCurve() => InitializeComponent();

    public string TypeText
    {
        get => (string)GetValue(TypeTextProperty);
        set => SetValue(TypeTextProperty, value);
    }
}
