/*
 * Defines a lookless control with three content slots, top, center and bottom. Each slot has a
 * height, a minimum height and a maximum height, all as dependency properties so styles, bindings
 * and animations can set them. The static constructor points the control at its own default style,
 * which is where a template must place the slots and apply the sizes; the control holds no layout
 * logic itself. The default star heights 1.9, 5.0 and 3.1 add up to 10, so three star-sized rows
 * sharing one height would split it 19%, 50% and 31%.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace DorneBex.Wpf.Controls;

public class AltaBackground : Control
{
    public static DependencyProperty BottomPanelHeightProperty = DependencyProperty.Register(
        nameof(BottomPanelHeight), 
        typeof(GridLength),
        typeof(AltaBackground),
        new PropertyMetadata(new GridLength(3.1, GridUnitType.Star)));

    /// <summary>
    /// Each of the three maximum heights defaults to NaN, while each minimum defaults to 0.0. Code
    /// that compares these values must test double.IsNaN first, because any comparison with NaN is
    /// false.
    /// </summary>
    public static DependencyProperty BottomPanelMaxHeightProperty = DependencyProperty.Register(
        nameof(BottomPanelMaxHeight),
        typeof(double),
        typeof(AltaBackground),
        new PropertyMetadata(double.NaN));

    public static DependencyProperty BottomPanelMinHeightProperty = DependencyProperty.Register(
        nameof(BottomPanelMinHeight),
        typeof(double),
        typeof(AltaBackground),
        new PropertyMetadata(0.0));

    /// <summary>
    /// Typed as object so a slot can hold any content, either a UI element or a plain value for the
    /// template to present; null, the default, leaves the slot empty.
    /// </summary>
    public static DependencyProperty BottomPanelProperty = DependencyProperty.Register(
        nameof(BottomPanel),
        typeof(object),
        typeof(AltaBackground),
        new PropertyMetadata(null));

    public static DependencyProperty CenterPanelHeightProperty = DependencyProperty.Register(
        nameof(CenterPanelHeight),
        typeof(GridLength),
        typeof(AltaBackground),
        new PropertyMetadata(new GridLength(5.0, GridUnitType.Star)));

    public static DependencyProperty CenterPanelMaxHeightProperty = DependencyProperty.Register(
        nameof(CenterPanelMaxHeight),
        typeof(double),
        typeof(AltaBackground),
        new PropertyMetadata(double.NaN));

    public static DependencyProperty CenterPanelMinHeightProperty = DependencyProperty.Register(
        nameof(CenterPanelMinHeight),
        typeof(double),
        typeof(AltaBackground),
        new PropertyMetadata(0.0));

    public static DependencyProperty CenterPanelProperty = DependencyProperty.Register(
        nameof(CenterPanel),
        typeof(object),
        typeof(AltaBackground),
        new PropertyMetadata(null));

    public static DependencyProperty TopPanelHeightProperty = DependencyProperty.Register(
        nameof(TopPanelHeight),
        typeof(GridLength),
        typeof(AltaBackground),
        new PropertyMetadata(new GridLength(1.9, GridUnitType.Star)));

    public static DependencyProperty TopPanelMaxHeightProperty = DependencyProperty.Register(
        nameof(TopPanelMaxHeight),
        typeof(double),
        typeof(AltaBackground),
        new PropertyMetadata(double.NaN));

    public static DependencyProperty TopPanelMinHeightProperty = DependencyProperty.Register(
        nameof(TopPanelMinHeight),
        typeof(double),
        typeof(AltaBackground),
        new PropertyMetadata(0.0));

    public static DependencyProperty TopPanelProperty = DependencyProperty.Register(
        nameof(TopPanel),
        typeof(object),
        typeof(AltaBackground),
        new PropertyMetadata(null));

    [SuppressMessage(
        "Critical Bug", 
        "BOOST1003:Don't use DependencyObject in a static constructor.", 
        Justification = "<Pending>")]
    static AltaBackground()
    {
        // Makes WPF look up the default style keyed by AltaBackground instead of the inherited
        // Control key; without this override the control gets no template of its own and renders
        // nothing.
        FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
            typeof(AltaBackground),
            new FrameworkPropertyMetadata(typeof(AltaBackground)));
    }

    /// <summary>
    /// These CLR wrappers only forward to GetValue and SetValue. XAML and bindings set the
    /// dependency properties directly, so logic added to a setter would be skipped and belongs in
    /// property metadata callbacks.
    /// </summary>
    public object BottomPanel
    {
        get { return GetValue(BottomPanelProperty); }
        set { SetValue(BottomPanelProperty, value); }
    }

    public GridLength BottomPanelHeight
    {
        // The cast cannot meet a wrong type, because registering the property as GridLength makes
        // SetValue reject values of any other type.
        get { return (GridLength)GetValue(BottomPanelHeightProperty); }
        set { SetValue(BottomPanelHeightProperty, value); }
    }

    public double BottomPanelMaxHeight
    {
        get { return (double)GetValue(BottomPanelMaxHeightProperty); }
        set { SetValue(BottomPanelMaxHeightProperty, value); }
    }

    public double BottomPanelMinHeight
    {
        get { return (double)GetValue(BottomPanelMinHeightProperty); }
        set { SetValue(BottomPanelMinHeightProperty, value); }
    }

    public object CenterPanel
    {
        get { return GetValue(CenterPanelProperty); }
        set { SetValue(CenterPanelProperty, value); }
    }

    public GridLength CenterPanelHeight
    {
        get { return (GridLength)GetValue(CenterPanelHeightProperty); }
        set { SetValue(CenterPanelHeightProperty, value); }
    }

    public double CenterPanelMaxHeight
    {
        get { return (double)GetValue(CenterPanelMaxHeightProperty); }
        set { SetValue(CenterPanelMaxHeightProperty, value); }
    }

    public double CenterPanelMinHeight
    {
        get { return (double)GetValue(CenterPanelMinHeightProperty); }
        set { SetValue(CenterPanelMinHeightProperty, value); }
    }

    public object TopPanel
    {
        get { return GetValue(TopPanelProperty); }
        set { SetValue(TopPanelProperty, value); }
    }

    public GridLength TopPanelHeight
    {
        get { return (GridLength)GetValue(TopPanelHeightProperty); }
        set { SetValue(TopPanelHeightProperty, value); }
    }

    public double TopPanelMaxHeight
    {
        get { return (double)GetValue(TopPanelMaxHeightProperty); }
        set { SetValue(TopPanelMaxHeightProperty, value); }
    }

    public double TopPanelMinHeight
    {
        get { return (double)GetValue(TopPanelMinHeightProperty); }
        set { SetValue(TopPanelMinHeightProperty, value); }
    }
}
