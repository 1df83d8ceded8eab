using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DorneBex.Wpf.Controls;

/// <summary> Interaction logic for RaisedButton.xaml. </summary>
public partial class RaisedButton
{
    /// <summary> Default pressed brush. </summary>
    private static GradientBrush _pressedBrush;

    /// <summary>
    /// Read by the template's Border through a TemplatedParent binding.
    /// </summary>
    public static DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(RaisedButton), new PropertyMetadata(default(CornerRadius)));

    public static DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(RaisedButton), new PropertyMetadata(null));

    /// <summary>
    /// The default is shared by every button that does not set PressedBrush.
    /// </summary>
    public static readonly DependencyProperty PressedBrushProperty = DependencyProperty.Register("PressedBrush", typeof(Brush), typeof(RaisedButton), new PropertyMetadata(PressedDefault));

    /// <summary> Creates a new instance of a Raised Button. </summary>
    public RaisedButton()
    {
        InitializeComponent();
    }

    /// <summary> Gets or sets the corner radius. </summary>
    /// <value> The corner radius. </value>
    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }
    /// <summary> Gets or sets the Pressed Brush </summary>
    /// <value> The pressed brush. </value>
    public Brush PressedBrush
    {
        get => (Brush)GetValue(PressedBrushProperty);
        set => SetValue(PressedBrushProperty, value);
    }

    /// <summary>
    /// Gets the pressed default brush, created if null.
    /// </summary>
    public static GradientBrush PressedDefault => _pressedBrush ?? (_pressedBrush = new LinearGradientBrush(new GradientStopCollection(new List<GradientStop>
    {
        new(ColorExtensions.GetColorFromHexString("#D87500"), -.1),
        new(ColorExtensions.GetColorFromHexString("#D87500"), .75)
    })));

    /// <summary>
    /// Shown by the template's TextBlock in place of Content, so Content is not displayed.
    /// </summary>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set
        {
            SetValue(TextProperty, value);
        }
    }

    /// <summary>
    /// To allow use of right-click to bubble up to controls under this control, we need
    /// to handle the preview events
    /// </summary>
    /// <param name="e"></param>
    protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
    {
        e.Handled = false;
        base.OnPreviewMouseRightButtonDown(e);
    }

    /// <summary>
    /// To allow use of right-click to bubble up to controls under this control, we need
    /// to handle the preview events
    /// </summary>
    /// <param name="e"></param>
    protected override void OnPreviewMouseRightButtonUp(MouseButtonEventArgs e)
    {
        e.Handled = false;
        base.OnPreviewMouseRightButtonUp(e);
    }
}
