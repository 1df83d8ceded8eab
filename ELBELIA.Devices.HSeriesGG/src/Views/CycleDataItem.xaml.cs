/*
 * User control with two string dependency properties, ReferenceValue and Value, both defaulting to
 * an empty string, so its XAML can show a value next to its reference value.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Devices.HSeriesGG.Views;

/// <summary>
/// Interaction logic for CycleDataItem.xaml
/// </summary>
public partial class CycleDataItem : UserControl
{
    /// <summary>
    /// Registered as dependency properties so bindings and styles can set them; the CLR wrappers
    /// below only forward to GetValue and SetValue.
    /// </summary>
    public static readonly DependencyProperty ReferenceValueProperty =
        DependencyProperty.Register(nameof(ReferenceValue), typeof(string), typeof(CycleDataItem), new UIPropertyMetadata(string.Empty));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(CycleDataItem), new UIPropertyMetadata(string.Empty));

    public CycleDataItem()
    {
        InitializeComponent();
    }

    public string ReferenceValue
    {
        get { return (string) GetValue(ReferenceValueProperty); }
        set { SetValue(ReferenceValueProperty, value); }
    }

    public string Value
    {
        get { return (string) GetValue(ValueProperty); }
        set { SetValue(ValueProperty, value); }
    }
}
