/*
 * Spins a rotate transform nonstop while the control is Visible and has a parent, by animating the
 * Angle dependency property; its change callback copies each animated value onto RotateTransform.
 * Loading and visibility changes re-check whether to spin. Unloading, hiding or a missing parent
 * swaps in a 0-to-0 animation, which halts the spin at angle 0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DorneBex.Wpf.VectorImages;

public partial class CycleRotate : Control
{
    /// <summary>
    /// Counts the angle down from 360 to 0 and repeats forever; the duration is left at Duration's
    /// default value.
    /// </summary>
    private readonly DoubleAnimation _rotateAnimation = new(360, 0, default(Duration)) { RepeatBehavior = RepeatBehavior.Forever };
    private readonly DoubleAnimation _stopAnimation = new(0, 0, default(Duration));

    public static readonly DependencyProperty AngleProperty =
        DependencyProperty.Register(
            nameof(Angle), typeof(double),
            typeof(CycleRotate),
            new PropertyMetadata(0d, WhenDependencyPropertyChanges));

    public CycleRotate()
    {
        InitializeComponent();

        IsVisibleChanged += WhenVisibilityChanges;

        Unloaded += WhenUnloaded;
        Loaded += WhenLoaded;
    }

    public double Angle
    {
        get => (double)GetValue(AngleProperty);
        set => SetValue(AngleProperty, value);
    }

    private static void WhenDependencyPropertyChanges(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var @this = (CycleRotate)d;
        // Runs on every animation tick, so the transform follows the animated Angle.
        @this.RotateTransform.Angle = @this.Angle;
    }

    private void InvalidateAnimation()
    {
        if (Visibility == Visibility.Visible && Parent != null)
            BeginAnimation(AngleProperty, _rotateAnimation);
        else
            PauseAnimation();
    }

    private void PauseAnimation() => BeginAnimation(AngleProperty, _stopAnimation);

    private void WhenLoaded(object sender, RoutedEventArgs e) => InvalidateAnimation();
    private void WhenUnloaded(object sender, RoutedEventArgs e) => PauseAnimation();

    private void WhenVisibilityChanges(object sender, DependencyPropertyChangedEventArgs e) => InvalidateAnimation();
}
