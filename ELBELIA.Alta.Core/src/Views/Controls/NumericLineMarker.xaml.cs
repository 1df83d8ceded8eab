/*
 * Defines a marker element whose Value and Text strings, line and text brushes and minimum label
 * width are dependency properties for its markup to display. Value or Text changes,
 * initialization, OnRenderSizeChanged and the SizeChanged event each call Invalidate. LineBrush,
 * TextBrush and MinLabelWidth have no change callback. In the designer the constructor fills in
 * sample text and a dark red line, so the element is visible without data.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ELBELIA.Alta.Views.Controls;

/// <summary>
/// Interaction logic for NumericLineMarker.xaml
/// </summary>
public partial class NumericLineMarker
{
    public NumericLineMarker()
    {
        InitializeComponent();

        // The handler is subscribed before the design-mode check, so it is attached at runtime as
        // well.
        SizeChanged += WhenSizeChanges;

        // At runtime the constructor stops here; the sample values below apply only in the
        // designer.
        if (!DesignerProperties.GetIsInDesignMode(this))
        {
            return;
        }

        Text = "label";
        LineBrush = Brushes.DarkRed;
    }

    #region Dependency properties

    /// <summary>
    /// Value and Text start as null, and each change goes through the callback.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register("Value", typeof(string), typeof(NumericLineMarker),
            new PropertyMetadata(null, PropertyChangedCallback));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register("Text", typeof(string), typeof(NumericLineMarker),
            new PropertyMetadata(null, PropertyChangedCallback));

    public static readonly DependencyProperty LineBrushProperty =
        DependencyProperty.Register("LineBrush", typeof(Brush), typeof(NumericLineMarker),
            new PropertyMetadata(Brushes.Black));

    /// <summary>
    /// Defaults to 20, with no change callback.
    /// </summary>
    public static readonly DependencyProperty MinLabelWidthProperty =
        DependencyProperty.Register("MinLabelWidth", typeof(double), typeof(NumericLineMarker),
            new PropertyMetadata(20.0));

    public static readonly DependencyProperty TextBrushProperty =
        DependencyProperty.Register("TextBrush", typeof(Brush), typeof(NumericLineMarker),
            new PropertyMetadata(Brushes.Black));

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the line brush.
    /// </summary>
    public Brush LineBrush
    {
        get => (Brush)GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    /// <summary>
    /// Gets or sets the min label width.
    /// </summary>
    public double MinLabelWidth
    {
        get => (double)GetValue(MinLabelWidthProperty);
        set => SetValue(MinLabelWidthProperty, value);
    }

    /// <summary>
    /// Gets or sets the text.
    /// </summary>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// Gets or sets the text brush.
    /// </summary>
    public Brush TextBrush
    {
        get => (Brush)GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    #endregion

    private static void PropertyChangedCallback(DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        // Only this type registers the callback, so the cast holds.
        var marker = (NumericLineMarker)dependencyObject;
        marker.Invalidate();
    }

    public void Invalidate()
    {
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        Invalidate();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Invalidate();
    }

    /// <summary>
    /// On size changes.
    /// </summary>
    /// <param name="sender">
    /// The sender.
    /// </param>
    /// <param name="e">
    /// The e.
    /// </param>
    private void WhenSizeChanges(object sender, SizeChangedEventArgs e)
    {
        Invalidate();
    }
}
