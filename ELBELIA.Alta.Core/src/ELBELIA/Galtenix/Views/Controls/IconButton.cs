/*
 * A WPF button that shows a vector icon picked from the ButtonIcons enum, with bindable corner
 * radius, opacities and brushes for its hover, pressed and disabled looks. One static callback
 * serves both Icon and DisabledContent and routes each change to an instance handler. An icon
 * change rebuilds Content, DisabledContent and PressedFill from two converters. Changes to
 * IsEnabled or DisabledContent raise PropertyChanged for the computed ShowDisabledContent, so
 * bindings to it refresh even though it is not a dependency property.
 */
#nullable enable
using DorneBex.Wpf;
using DorneBex.Wpf.Converters;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Media;
using ELBELIA.Alta.Views.Converters;

namespace ELBELIA.Galtenix.Views.Controls;

public partial class IconButton : Button, INotifyPropertyChanged
{
    /// <summary>
    /// Registered with the shared callback, so any change re-announces ShowDisabledContent.
    /// </summary>
    public static readonly DependencyProperty DisabledContentProperty =
        DependencyProperty.Register(nameof(DisabledContent), typeof(object), typeof(IconButton),
                                    new PropertyMetadata(null, PropertyChangedCallback));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(IconButton), new PropertyMetadata(5d));

    public static readonly DependencyProperty MouseOverOpacityProperty =
        DependencyProperty.Register(nameof(MouseOverOpacity), typeof(double), typeof(IconButton), new PropertyMetadata(0.9));

    /// <summary>
    /// The default is read from DefaultPressedFill once, at registration, so every button without a
    /// local value shares that one brush instance.
    /// </summary>
    public static readonly DependencyProperty PressedFillProperty =
        DependencyProperty.Register(nameof(PressedFill), typeof(Brush), typeof(IconButton), new PropertyMetadata(DefaultPressedFill));

    public static readonly DependencyProperty PressedBorderBrushProperty =
        DependencyProperty.Register(nameof(PressedBorderBrush), typeof(Brush), typeof(IconButton),
                                    new PropertyMetadata(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9AB2F13D")!)));

    /// <summary>
    /// Defaults to None, which leaves Content untouched until an icon is set.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(ButtonIcons), typeof(IconButton),
                                    new PropertyMetadata(ButtonIcons.None, PropertyChangedCallback));

    public static readonly DependencyProperty DisabledOpacityProperty =
        DependencyProperty.Register(nameof(DisabledOpacity), typeof(double), typeof(IconButton),
                                    new PropertyMetadata(0.6));

    public static readonly DependencyProperty MouseOverBorderBrushProperty =
        DependencyProperty.Register(nameof(MouseOverBorderBrush), typeof(Brush), typeof(IconButton),
                                    new PropertyMetadata(System.Windows.Media.Brushes.WhiteSmoke));

    /// <summary>
    /// Each instance has its own converters, and only OnIconPropertyChanged uses them.
    /// </summary>
    private readonly DynamicIconConverter _buttonIconConverter = new();
    private readonly IconToFillConverter _fillConverter = new();

    public IconButton()
    {
        InitializeComponent();
        // IsEnabled does not pass through PropertyChangedCallback, so this handler is how enable
        // and disable changes reach ShowDisabledContent.
        IsEnabledChanged += OnEnabledChanged;
    }

    public double CornerRadius {
        get => (double)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public object? DisabledContent {
        get => GetValue(DisabledContentProperty);
        set => SetValue(DisabledContentProperty, value);
    }

    public double DisabledOpacity {
        get => (double)GetValue(DisabledOpacityProperty);
        set => SetValue(DisabledOpacityProperty, value);
    }

    public ButtonIcons Icon {
        get => (ButtonIcons)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Brush MouseOverBorderBrush {
        get => (Brush)GetValue(MouseOverBorderBrushProperty);
        set => SetValue(MouseOverBorderBrushProperty, value);
    }

    public double MouseOverOpacity {
        get => (double)GetValue(MouseOverOpacityProperty);
        set => SetValue(MouseOverOpacityProperty, value);
    }

    public Brush PressedBorderBrush {
        get => (Brush)GetValue(PressedBorderBrushProperty);
        set => SetValue(PressedBorderBrushProperty, value);
    }

    public Brush PressedFill {
        get => (Brush)GetValue(PressedFillProperty);
        set => SetValue(PressedFillProperty, value);
    }

    /// <summary>
    /// For example, Icon None, IsEnabled false and a TextBlock in DisabledContent give true, while
    /// any other icon gives false.
    /// </summary>
    public bool ShowDisabledContent => Icon == ButtonIcons.None && !IsEnabled && DisabledContent is not null;

    /// <summary>
    /// Each read builds a new brush: Honeydew at offset 0.1, a translucent tint at 0.7 and
    /// transparent at the rim.
    /// </summary>
    private static RadialGradientBrush DefaultPressedFill {
        get {
            var rg = new GradientStopCollection();
            rg.Add(new GradientStop(Colors.Honeydew, 0.1));
            rg.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#AFF0FFF0")!, 0.7));
            rg.Add(new GradientStop(Colors.Transparent, 1));
            return new RadialGradientBrush(rg);
        }
    }

    public new event PropertyChangedEventHandler? PropertyChanged;

    private static void PropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        // Ignores any caller that is not an IconButton.
        if (dependencyObject is not IconButton button) return;

        if (args.Property == IconProperty) {
            button.OnIconPropertyChanged();
        } else if (args.Property == DisabledContentProperty) {
            button.NotifyShowDisabledContentChanged();
        }
    }

    /// <summary>
    /// With no argument, CallerMemberName supplies the calling member's name.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void NotifyShowDisabledContentChanged()
    {
        OnPropertyChanged(nameof(ShowDisabledContent));
    }

    private void OnEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        NotifyShowDisabledContentChanged();
    }

    private void OnIconPropertyChanged()
    {
        // A ButtonIcons value placed directly in Content takes precedence over Icon. With Content
        // = A and Icon = B, A is rendered.
        var icon = Content is ButtonIcons icons
                       ? icons
                       : Icon;

        // None clears both content slots back to their registered defaults and puts the radial
        // pressed fill back as a local value.
        if (icon == ButtonIcons.None) {
            SetValue(ContentProperty, ContentProperty.DefaultMetadata.DefaultValue);
            SetValue(DisabledContentProperty, DisabledContentProperty.DefaultMetadata.DefaultValue);
            SetValue(PressedFillProperty, DefaultPressedFill);
            return;
        }

        // Content and DisabledContent each get their own converter call and Viewbox, because a WPF
        // UIElement can have only one visual parent and cannot be shown in both places.
        SetValue(ContentProperty, new Viewbox { Child = (UIElement)_buttonIconConverter.Convert(icon, typeof(object), null, CultureInfo.InvariantCulture)! });
        SetValue(DisabledContentProperty, new Viewbox { Child = (UIElement)_buttonIconConverter.Convert(icon, typeof(object), null, CultureInfo.InvariantCulture)! });
        // The pressed fill is derived from the icon, so it changes whenever the icon changes.
        SetValue(PressedFillProperty, _fillConverter.Convert(icon, null, null, null));
        // ShowDisabledContent depends on Icon, which has just changed, so its bindings are told to
        // re-evaluate.
        NotifyShowDisabledContentChanged();
    }
}
