/*
 * Draws a vertical gauge: a value label with a tick, three optional marker lines, and minimum and
 * maximum captions. Each is placed by turning its value's fraction of the Minimum–Maximum range
 * into a margin. Value, range, TextBrush and marker value/text changes go through one static
 * callback to Invalidate, which also runs on initialization, from OnRenderSizeChanged and from the
 * SizeChanged event. Invalidate rebuilds everything in one pass from current property values and
 * the last layout's actual sizes, then UpdateSize adjusts the gauge to its grid column. Besides
 * the dependency properties, HasMidValue carries state from one pass to the next.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using DorneBex.Mvvm;
using DorneBex.Wpf.Controls.LinearGauge;


namespace ELBELIA.Alta.Views.Controls;

/// <summary>
/// Interaction logic for LinearGaugeLegacy.xaml
/// </summary>
public partial class LinearGaugeLegacy : IWinView
{
    public LinearGaugeLegacy()
    {
        InitializeComponent();
        // The SizeChanged handler and the OnRenderSizeChanged override both call Invalidate, so a
        // resize reaches it through each of them.
        SizeChanged += WhenGaugeSizeChanges;
    }

    #region Dependency properties

    /// <summary>
    /// No change callback, and Invalidate never reads this value.
    /// </summary>
    public static readonly DependencyProperty BarBackgroundProperty =
        DependencyProperty.Register("BarBackground", typeof(Brush), typeof(LinearGaugeLegacy),
            new PropertyMetadata(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E6E6E6"))));

    public static readonly DependencyProperty BarBorderBrushProperty =
        DependencyProperty.Register("BarBorderBrush", typeof(Brush), typeof(LinearGaugeLegacy),
            new PropertyMetadata(Brushes.Black));

    /// <summary>
    /// Value, Minimum, Maximum, TextBrush and the marker value and text properties share
    /// PropertyChangedCallback, so each change redraws the whole gauge.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register("Value", typeof(double), typeof(LinearGaugeLegacy),
            new PropertyMetadata(0.0, PropertyChangedCallback));

    /// <summary>
    /// The default converter instance lives in the metadata, so every gauge that sets none shares
    /// that one object. There is no change callback, so a new converter takes effect only at the
    /// next Invalidate.
    /// </summary>
    public static readonly DependencyProperty DisplayValueConverterProperty =
        DependencyProperty.Register("DisplayValueConverter", typeof(ILinearGaugeDisplayConverter),
            typeof(LinearGaugeLegacy), new PropertyMetadata(new LinearGaugeDisplayConverter()));

    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register("Minimum", typeof(double), typeof(LinearGaugeLegacy),
            new PropertyMetadata(0.0, PropertyChangedCallback));

    /// <summary>
    /// The default range is 0 to 100, so the MaxMarkerValue default of 50 puts the max marker at
    /// mid-bar.
    /// </summary>
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register("Maximum", typeof(double), typeof(LinearGaugeLegacy),
            new PropertyMetadata(100.0, PropertyChangedCallback));

    public static readonly DependencyProperty MaxMarkerLineBrushProperty =
        DependencyProperty.Register("MaxMarkerLineBrush", typeof(Brush), typeof(LinearGaugeLegacy),
            new PropertyMetadata(Brushes.Black));

    public static readonly DependencyProperty TextBrushProperty =
        DependencyProperty.Register("TextBrush", typeof(Brush), typeof(LinearGaugeLegacy),
            new PropertyMetadata(Brushes.Black, PropertyChangedCallback));

    public static readonly DependencyProperty MidMarkerLineBrushProperty =
        DependencyProperty.Register("MidMarkerLineBrush", typeof(Brush), typeof(LinearGaugeLegacy),
            new PropertyMetadata(Brushes.Black));

    public static readonly DependencyProperty MinMarkerLineBrushProperty =
        DependencyProperty.Register("MinMarkerLineBrush", typeof(Brush), typeof(LinearGaugeLegacy),
            new PropertyMetadata(Brushes.Black));

    public static readonly DependencyProperty MinMarkerValueProperty =
        DependencyProperty.Register("MinMarkerValue", typeof(double), typeof(LinearGaugeLegacy),
            new PropertyMetadata(0.0, PropertyChangedCallback));

    public static readonly DependencyProperty MidMarkerValueProperty =
        DependencyProperty.Register("MidMarkerValue", typeof(double), typeof(LinearGaugeLegacy),
            new PropertyMetadata(0.0, PropertyChangedCallback));

    public static readonly DependencyProperty MinMarkerTextProperty =
        DependencyProperty.Register("MinMarkerText", typeof(string), typeof(LinearGaugeLegacy),
            new PropertyMetadata("Min", PropertyChangedCallback));

    public static readonly DependencyProperty MidMarkerTextProperty =
        DependencyProperty.Register("MidMarkerText", typeof(string), typeof(LinearGaugeLegacy),
            new PropertyMetadata("Mid", PropertyChangedCallback));

    public static readonly DependencyProperty MaxMarkerValueProperty =
        DependencyProperty.Register("MaxMarkerValue", typeof(double), typeof(LinearGaugeLegacy),
            new PropertyMetadata(50.0, PropertyChangedCallback));

    public static readonly DependencyProperty MaxMarkerTextProperty =
        DependencyProperty.Register("MaxMarkerText", typeof(string), typeof(LinearGaugeLegacy),
            new PropertyMetadata("Max", PropertyChangedCallback));

    /// <summary>
    /// Registered under the name MaxMarkerVisibility to match the CLR wrapper. There is no change
    /// callback, so a new value is copied onto MaxLineMarker only at the next Invalidate.
    /// </summary>
    public static readonly DependencyProperty MaximumMarkerVisibilityProperty =
        DependencyProperty.Register("MaxMarkerVisibility", typeof(Visibility), typeof(LinearGaugeLegacy),
            new PropertyMetadata(Visibility.Visible));

    #endregion

    #region Properties

    public Brush BarBackground
    {
        get => (Brush)GetValue(BarBackgroundProperty);
        set => SetValue(BarBackgroundProperty, value);
    }

    public Brush BarBorderBrush
    {
        get => (Brush)GetValue(BarBorderBrushProperty);
        set => SetValue(BarBorderBrushProperty, value);
    }

    public ILinearGaugeDisplayConverter DisplayValueConverter
    {
        get => (ILinearGaugeDisplayConverter)GetValue(DisplayValueConverterProperty);
        set => SetValue(DisplayValueConverterProperty, value);
    }

    /// <summary>
    /// Set to true by PropertyChangedCallback once MidMarkerValue changes to anything but 0.0, and
    /// never set back to false here.
    /// </summary>
    public bool HasMidValue { get; set; }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public Brush MaxMarkerLineBrush
    {
        get => (Brush)GetValue(MaxMarkerLineBrushProperty);
        set => SetValue(MaxMarkerLineBrushProperty, value);
    }

    public string MaxMarkerText
    {
        get => (string)GetValue(MaxMarkerTextProperty);
        set => SetValue(MaxMarkerTextProperty, value);
    }

    public double MaxMarkerValue
    {
        get => (double)GetValue(MaxMarkerValueProperty);
        set => SetValue(MaxMarkerValueProperty, value);
    }

    public Visibility MaxMarkerVisibility
    {
        get => (Visibility)GetValue(MaximumMarkerVisibilityProperty);
        set => SetValue(MaximumMarkerVisibilityProperty, value);
    }

    public Brush MidMarkerLineBrush
    {
        get => (Brush)GetValue(MidMarkerLineBrushProperty);
        set => SetValue(MidMarkerLineBrushProperty, value);
    }

    public string MidMarkerText
    {
        get => (string)GetValue(MidMarkerTextProperty);
        set => SetValue(MidMarkerTextProperty, value);
    }

    public double MidMarkerValue
    {
        get => (double)GetValue(MidMarkerValueProperty);
        set => SetValue(MidMarkerValueProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public Brush MinMarkerLineBrush
    {
        get => (Brush)GetValue(MinMarkerLineBrushProperty);
        set => SetValue(MinMarkerLineBrushProperty, value);
    }

    public string MinMarkerText
    {
        get => (string)GetValue(MinMarkerTextProperty);
        set => SetValue(MinMarkerTextProperty, value);
    }

    public double MinMarkerValue
    {
        get => (double)GetValue(MinMarkerValueProperty);
        set => SetValue(MinMarkerValueProperty, value);
    }

    public Brush TextBrush
    {
        get => (Brush)GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    #endregion

    #region MVVM

    public void BindViewModel(IViewModel viewModel)
    {
        // Dispatcher.Invoke runs synchronously on the control's thread, so a caller on another
        // thread blocks until ViewModel and DataContext are both set.
        Dispatcher.Invoke(() =>
        {
            ViewModel = viewModel;
            DataContext = viewModel;
        });
    }

    /// <summary>
    /// Holds null until BindViewModel runs.
    /// </summary>
    public IViewModel ViewModel { get; private set; } = null!;
    #endregion

    private static void PropertyChangedCallback(DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        var gauge = (LinearGaugeLegacy)dependencyObject;

        // hide the mid marker if it doesn't change in any property, we don't know if a user is going to change it later so we just set it visible
        if (e.Property.Equals(MidMarkerValueProperty))
        {
            // e.NewValue is a boxed double, and 0.0.Equals is true only for a double equal to
            // zero, so any other value marks the mid marker as in use.
            if (!0.0.Equals(e.NewValue))
            {
                gauge.HasMidValue = true;
            }
        }

        // Invalidate runs after HasMidValue is updated, so it sees the new flag.
        gauge.Invalidate();
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // Before the first layout pass the actual sizes are zero, so positions computed here are
        // redone when the size-change paths fire.
        Invalidate();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Invalidate();
    }

    private void Invalidate()
    {
        // A null property falls back to a new default converter, so every label below can still be
        // formatted.
        var converter = DisplayValueConverter ?? new LinearGaugeDisplayConverter();
        LabelTextBlock.Text = converter.Convert(this, Value);

        // Positioning needs a positive range, because it is the divisor below, and a non-zero
        // Maximum. Otherwise the else branch collapses all three markers, while the labels and
        // captions are still updated.
        if ((Maximum - Minimum) > 0 && Math.Abs(Maximum - 0) > double.Epsilon)
        {
            // get percentage
            var percent = (Value - Minimum) / (Maximum - Minimum);
            // The fraction is clamped only at the bottom. With Minimum 0 and Maximum 100, Value 25
            // gives 0.25, but Value 150 stays at 1.5.
            if (percent < 0)
            {
                percent = 0;
            }

            // Bar height
            var barHeight = Gauge.ActualHeight - Gauge.Margin.Top - Gauge.Margin.Bottom;

            // position of top of bar
            var valueTopOfBarHeight = barHeight * percent;

            // Zero means Value is at or below Minimum, or the bar has no height; the else branch
            // then resets the label and tick margins.
            if (valueTopOfBarHeight > 0)
            {
                var modifier = 0.0; // modifier for positioning of container

                // With h as half of LabelBorder.ActualHeight, the label is centred on the value
                // unless that would push it past either end of the bar.
                if (valueTopOfBarHeight + LabelBorder.ActualHeight / 2 > barHeight)
                {
                    // The Max term is positive here, so modifier is value + 2h - barHeight and the
                    // bottom margin becomes barHeight - 2h, pinning the label's top to the bar's
                    // top. Example: barHeight 200, label 20, value 195 gives modifier 15 and
                    // margin 180.
                    modifier = Math.Max(0,
                        valueTopOfBarHeight + LabelBorder.ActualHeight / 2 -
                        barHeight) + LabelBorder.ActualHeight / 2;
                }
                else if (valueTopOfBarHeight < LabelBorder.ActualHeight / 2)
                {
                    // The bottom margin becomes 0, so the label rests on the bar's base, as with
                    // value 6 and h 10.
                    modifier = valueTopOfBarHeight;
                }
                else
                {
                    // Centred case: value 50 with h 10 gives a bottom margin of 40, so the label
                    // spans 40 to 60.
                    modifier = LabelBorder.ActualHeight / 2;
                }

                // The label is shifted by the modifier, but the tick keeps the exact value height,
                // so the tick marks the true position. Both get a negative top margin of at least
                // 10.
                LabelBorder.Margin = new Thickness(0, -Math.Max(FontSize, 10),
                    0, valueTopOfBarHeight - modifier);
                LabelTick.Margin = new Thickness(0, -Math.Max(FontSize, 10),
                    0, valueTopOfBarHeight);
            }
            else
            {
                LabelTick.Margin = LabelBorder.Margin = new Thickness(0);
            }

            #region Markers

            // max marker
            var maxMarkerHeight = MaxLineMarker.ActualHeight / 2;
            // Both fractions use the same divisor. With range 0–100, MaxMarkerValue 50, barHeight
            // 200 and half-height 10, the top margin and the bottom offset are both 90.
            var maxMarkerMarginFromTop = (Maximum - MaxMarkerValue) / (Maximum - Minimum);
            var maxMarkerMarginFromBottom = (MaxMarkerValue - Minimum) / (Maximum - Minimum);

            // Compared later with the mid marker's bottom margin.
            var maxMarkerBottomMarkerOffsetValue = 0.0;
            // A marker within 1% of the top, or a value of about zero, is treated as unset and
            // hidden. When hidden, the overlap test further down is skipped.
            if (maxMarkerMarginFromTop < 0.01 || Math.Abs(MaxMarkerValue) < 0.001)
            {
                MaxLineMarker.Visibility = Visibility.Collapsed;
            }
            else
            {
                var topMarginValue = barHeight * maxMarkerMarginFromTop - maxMarkerHeight;
                maxMarkerBottomMarkerOffsetValue = barHeight * maxMarkerMarginFromBottom - maxMarkerHeight;
                MaxLineMarker.Margin = new Thickness(0, topMarginValue, 0, 0);
                // Only the max marker takes its shown state from a property; the min and mid
                // markers are set to Visible directly.
                MaxLineMarker.Visibility = MaxMarkerVisibility;
            }

            // min min
            var minMarkerHeight = MinLineMarker.ActualHeight / 2;
            var minMarkerMarginFromBottom = (MinMarkerValue - Minimum) / (Maximum - Minimum);

            // A min marker below Minimum (negative fraction), within 1% of the bottom or at about
            // zero is hidden. There is no test against the top.
            if (minMarkerMarginFromBottom < 0.01 || Math.Abs(MinMarkerValue) < 0.001)
            {
                MinLineMarker.Visibility = Visibility.Collapsed;
            }
            else
            {
                var bottomMarginValue = barHeight * minMarkerMarginFromBottom - minMarkerHeight;

                // The marker's centre lands on its value: a value of 25 on 0–100 with barHeight
                // 200 gives 200 * 0.25 - 10 = 40.
                MinLineMarker.Margin = new Thickness(0, 0, 0, bottomMarginValue);
                MinLineMarker.Visibility = Visibility.Visible;
            }

            var midValue = MidMarkerValue;

            // The mid marker is skipped only while it holds exactly 0.0 and no non-zero value has
            // ever been set.
            if (midValue.Equals(0.0) && !HasMidValue)
            {
                MidLineMarker.Visibility = Visibility.Collapsed;
            }
            else
            {
                // min mid
                var midMarkerHeight = MidLineMarker.ActualHeight / 2;
                var midMarkerMarginFromBottom = (MidMarkerValue - Minimum) / (Maximum - Minimum);

                // Uses the same hiding thresholds as the min marker.
                if (midMarkerMarginFromBottom < 0.01 || Math.Abs(MidMarkerValue) < 0.001)
                {
                    MidLineMarker.Visibility = Visibility.Collapsed;
                }
                else
                {
                    var bottomMarginValue = barHeight * midMarkerMarginFromBottom - midMarkerHeight;

                    MidLineMarker.Margin = new Thickness(0, 0, 0, bottomMarginValue);

                    // If the visible max marker and the mid marker are closer than the larger
                    // half-height, only one stays. When the max marker sits higher the mid marker
                    // wins, otherwise the max marker does. Example: offsets 90 and 85 with
                    // half-heights 10 give a gap of 5, so the mid marker is shown.
                    if (MaxLineMarker.Visibility == Visibility.Visible &&
                        Math.Abs(maxMarkerBottomMarkerOffsetValue - bottomMarginValue) <
                        Math.Max(midMarkerHeight, maxMarkerHeight))
                    {
                        if (maxMarkerBottomMarkerOffsetValue > bottomMarginValue)
                        {
                            MidLineMarker.Visibility = Visibility.Visible;
                            MaxLineMarker.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            MidLineMarker.Visibility = Visibility.Collapsed;
                            MaxLineMarker.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        // With no overlap, the max marker keeps the visibility set above.
                        MidLineMarker.Visibility = Visibility.Visible;
                    }
                }
            }
        }
        else
        {
            MidLineMarker.Visibility = Visibility.Collapsed;
            MaxLineMarker.Visibility = Visibility.Collapsed;
            MinLineMarker.Visibility = Visibility.Collapsed;
        }

        // Labels are formatted even for collapsed markers, so they are current when a marker
        // reappears.
        MaxLineMarker.Value = converter.Convert(this, MaxMarkerValue);
        MinLineMarker.Value = converter.Convert(this, MinMarkerValue);
        MidLineMarker.Value = converter.Convert(this, MidMarkerValue);

        // A line takes TextBrush only when Value is strictly above the marker value; equal or
        // lower reverts to black. Value 60 against markers at 50 and 60 colours only the first.
        if (Value > MinMarkerValue)
        {
            MinLineMarker.LineBrush = TextBrush;
        }
        else
        {
            MinLineMarker.LineBrush = Brushes.Black;
        }

        if (Value > MaxMarkerValue)
        {
            MaxLineMarker.LineBrush = TextBrush;
        }
        else
        {
            MaxLineMarker.LineBrush = Brushes.Black;
        }

        if (Value > MidMarkerValue)
        {
            MidLineMarker.LineBrush = TextBrush;
        }
        else
        {
            MidLineMarker.LineBrush = Brushes.Black;
        }

        MaxDisplay.Text = converter.Convert(this, Maximum);
        MinDisplay.Text = converter.Convert(this, Minimum);
        // Captions use 60% of the control's FontSize, so 20 gives 12.
        MaxDisplay.FontSize = MinDisplay.FontSize = FontSize * 0.6;

        // Runs after positioning and can collapse the tick that was just placed.
        UpdateSize();

        #endregion
    }

    private void UpdateSize()
    {
        // When the second column is narrower than the gauge's MinWidth, the gauge is pulled left
        // by the shortfall and the tick is hidden. Example: MinWidth 40 and a column of 30 give a
        // left margin of -10.
        if (RootGrid.ColumnDefinitions[1].ActualWidth < Gauge.MinWidth)
        {
            double difference = -(Gauge.MinWidth - RootGrid.ColumnDefinitions[1].ActualWidth);
            // This also sets the top and bottom margins to zero, and barHeight reads them on the
            // next Invalidate.
            Gauge.Margin = new Thickness(difference, 0, 0, 0);
            LabelTick.Visibility = Visibility.Collapsed;
            return;
        }

        LabelTick.Visibility = Visibility.Visible;
        // Resets only a margin that an earlier pass shifted; the top and bottom margins are zeroed
        // too.
        if (Math.Abs(Gauge.Margin.Left) > 0.00001)
        {
            Gauge.Margin = new Thickness(0);
        }
    }

    /// <summary>
    /// On gauge size changes.
    /// </summary>
    /// <param name="sender">
    /// The sender.
    /// </param>
    /// <param name="e">
    /// The e.
    /// </param>
    private void WhenGaugeSizeChanges(object sender, SizeChangedEventArgs e)
    {
        Invalidate();
    }
}
