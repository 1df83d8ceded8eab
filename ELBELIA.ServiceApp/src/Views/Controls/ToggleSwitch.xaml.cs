/*
 * Implements a two-option switch whose thumb slides between a left label and a right label. Two
 * two-way bound booleans mirror each other: setting either one flips the other through its change
 * callback, and only a change to the left option starts the slide. AnimateSwitch measures the
 * wider label and moves the thumb margin through a storyboard, while animating both label
 * translations directly. When the storyboard finishes, the thumb's shadow is pointed toward the
 * selected side. Mouse events on the thumb only restyle its drop shadow, and a mouse press on the
 * control toggles the left option.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ELBELIA.ServiceApp.Views.Controls;

/// <summary>
/// Interaction logic for ToggleSwitch.xaml.
/// </summary>
public partial class ToggleSwitch : UserControl
{
    /// <summary>
    /// Length of each slide, shared by the thumb animation and both label animations.
    /// </summary>
    private const double AnimationSpeedSeconds = 0.3;

    /// <summary>
    /// Serialises access to _storyBoard between AnimateSwitch and OnAnimationComplete.
    /// </summary>
    private readonly object _animationLocker = new();

    /// <summary>
    /// The storyboard of the slide in progress, or null once it has completed.
    /// </summary>
    private Storyboard? _storyBoard;

    public ToggleSwitch()
    {
        InitializeComponent();

        // Left already defaults to false, so its callback does not fire. Setting right to true
        // fires the right callback, which sets left to !true = false, again no change, so no
        // animation starts in the constructor.
        this.IsLeftOptionSelected = false;
        this.IsRightOptionSelected = true;

        // Animate the thumb when the size of a text block changes.
        this.LeftTextBlock.SizeChanged += new SizeChangedEventHandler(this.OnTextBlockSizeChanged);
        // Re-running the slide on resize keeps the thumb's target offset in step with the wider
        // label's measured width.
        this.RightTextBlock.SizeChanged += new SizeChangedEventHandler(this.OnTextBlockSizeChanged);

        // These starting values match the ones OnThumbMouseLeave restores.
        this.ThumbEffect = new DropShadowEffect
        {
            BlurRadius = 10.0,
            Color = Colors.Gray,
            Opacity = 0.7,
            ShadowDepth = 3.0
        };

        // Add effect logic.
        this.Thumb.MouseEnter += new MouseEventHandler(this.OnThumbMouseEnter);
        this.Thumb.MouseLeave += new MouseEventHandler(this.OnThumbMouseLeave);
        this.Thumb.MouseDown += new MouseButtonEventHandler(this.OnThumbMouseDown);
    }

    /// <summary>
    /// This would be an object implementing System.Windows.Input.ICommand.
    /// </summary>
    public ICommand Command
    {
        get => (ICommand)this.GetValue(CommandProperty);
        set => this.SetValue(CommandProperty, value);
    }

    /// <summary>
    /// The is left thumb position
    /// </summary>
    public bool IsLeftOptionSelected
    {
        get => (bool)this.GetValue(IsLeftOptionSelectedProperty);
        // SetCurrentValue changes the value without replacing a binding on the property, so a
        // two-way binding still receives the mirrored value.
        set => this.SetCurrentValue(IsLeftOptionSelectedProperty, value);
    }

    /// <summary>
    /// The is right thumb position
    /// </summary>
    public bool IsRightOptionSelected
    {
        get => (bool)this.GetValue(IsRightOptionSelectedProperty);
        set => this.SetCurrentValue(IsRightOptionSelectedProperty, value);
    }

    /// <summary>
    /// This is the content of the left text block.
    /// </summary>
    public string LeftText
    {
        get => (string)this.GetValue(LeftTextProperty);
        set => this.SetValue(LeftTextProperty, value);
    }

    /// <summary>
    /// This is the content of the right text block.
    /// </summary>
    public string RightText
    {
        get => (string)this.GetValue(RightTextProperty);
        set => this.SetValue(RightTextProperty, value);
    }

    /// <summary>
    /// The DropShadowEffect of the thumb
    /// </summary>
    public DropShadowEffect ThumbEffect
    {
        get => (DropShadowEffect)this.GetValue(ThumbEffectProperty);
        set => this.SetValue(ThumbEffectProperty, value);
    }

    /// <summary>
    /// Identifies the <see cref="ToggleSwitch.Command" /> dependency property.
    /// </summary>
    public static DependencyProperty CommandProperty =
        DependencyProperty.Register("Command", typeof(ICommand), typeof(ToggleSwitch), new PropertyMetadata(null));

    /// <summary>
    /// Both option properties bind two-way by default and register callbacks that keep the two
    /// values opposite.
    /// </summary>
    public static DependencyProperty IsLeftOptionSelectedProperty =
        DependencyProperty.Register("IsLeftOptionSelected", typeof(bool), typeof(ToggleSwitch),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                new PropertyChangedCallback(OnLeftOptionChanged)));

    public static DependencyProperty IsRightOptionSelectedProperty =
        DependencyProperty.Register("IsRightOptionSelected", typeof(bool), typeof(ToggleSwitch),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                new PropertyChangedCallback(OnRightOptionChanged)));

    /// <summary>
    /// Identifies the LeftText dependency property.
    /// </summary>
    public static DependencyProperty LeftTextProperty =
        DependencyProperty.Register("LeftText", typeof(string), typeof(ToggleSwitch), new PropertyMetadata(null));

    /// <summary>
    /// Identifies the RightText dependency property.
    /// </summary>
    public static DependencyProperty RightTextProperty =
        DependencyProperty.Register("RightText", typeof(string), typeof(ToggleSwitch), new PropertyMetadata(null));

    /// <summary>
    /// The mouse handlers and OnAnimationComplete change properties on the instance held here
    /// rather than replacing it.
    /// </summary>
    public static DependencyProperty ThumbEffectProperty =
        DependencyProperty.Register("ThumbEffect", typeof(DropShadowEffect), typeof(ToggleSwitch), new PropertyMetadata(null));

    private static void OnLeftOptionChanged(DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is ToggleSwitch switchControl)
        {
            switchControl.HandleLeftOptionSelectionChange(e);
        }
    }

    private static void OnRightOptionChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
    {
        if (d is ToggleSwitch switchControl)
        {
            switchControl.HandleRightOptionSelectionChange(e);
        }
    }

    /// <summary>
    /// Worked example: labels 40 and 60 wide, left label margins 5+5, a thumb 30 wide and inner
    /// grid margins 2+2 give a target of 60 + 10 - 30 + 4 = 44.
    /// </summary>
    private void AnimateSwitch()
    {
        var duration = new Duration(TimeSpan.FromSeconds(AnimationSpeedSeconds));
        var target = Math.Max(this.LeftTextBlock.ActualWidth, this.RightTextBlock.ActualWidth);
        target += this.LeftTextBlock.Margin.Left + this.LeftTextBlock.Margin.Right - this.Thumb.Width + this.innerGrid.Margin.Left + this.innerGrid.Margin.Right;

        ThicknessAnimation animation;
        DoubleAnimation rightDoubleAnimation;
        DoubleAnimation leftDoubleAnimation;

        // With left selected, the thumb's left margin and the right label move to the target while
        // the left label returns to 0. Otherwise the thumb returns to zero margin and the left
        // label slides to -target.
        if (this.IsLeftOptionSelected)
        {
            animation = new(this.Thumb.Margin, new Thickness(target, 0, 0, 0), duration);
            rightDoubleAnimation = new(this.RightTranslateTransform.X, target, duration);
            leftDoubleAnimation = new(this.LeftTranslateTransform.X, 0, duration);
        }
        else
        {
            animation = new(this.Thumb.Margin, new Thickness(0, 0, 0, 0), duration);
            rightDoubleAnimation = new(this.RightTranslateTransform.X, 0, duration);
            leftDoubleAnimation = new(this.LeftTranslateTransform.X, -target, duration);
        }

        animation.EasingFunction = new SineEase();
        rightDoubleAnimation.EasingFunction = new SineEase();
        leftDoubleAnimation.EasingFunction = new SineEase();


        // Only the margin animation goes into the storyboard, so only it raises Completed; the
        // label translations run on their own through BeginAnimation.
        Storyboard.SetTarget(animation, this.Thumb);
        Storyboard.SetTargetProperty(animation, new PropertyPath(MarginProperty));

        lock (this._animationLocker)
        {
            // An unfinished slide is stopped before the new one starts, so two storyboards never
            // drive the margin at once.
            if (this._storyBoard is not null)
            {
                this._storyBoard.Stop();
            }

            this._storyBoard = new();
            this._storyBoard.Children.Add(animation);
            // Completion is subscribed on each new storyboard, and the new storyboard replaces the
            // field.
            this._storyBoard.Completed += new EventHandler(this.OnAnimationComplete);
            this.RightTranslateTransform.BeginAnimation(TranslateTransform.XProperty, rightDoubleAnimation);
            this.LeftTranslateTransform.BeginAnimation(TranslateTransform.XProperty, leftDoubleAnimation);
            this._storyBoard.Begin();
        }
    }

    private void HandleLeftOptionSelectionChange(
            DependencyPropertyChangedEventArgs changedArgs)
    {
        // Mirrors the new value onto the right option, then animates. The right callback sets left
        // back to the value it already has, so the exchange stops there.
        this.IsRightOptionSelected = !(bool)changedArgs.NewValue;
        this.AnimateSwitch();
    }

    private void HandleRightOptionSelectionChange(
            DependencyPropertyChangedEventArgs changedArgs)
    {
        // Only mirrors onto the left option; the animation comes from the left option's callback
        // when its value actually changes.
        this.IsLeftOptionSelected = !(bool)changedArgs.NewValue;
    }

    private void OnAnimationComplete(object? sender, EventArgs e)
    {
        lock (this._animationLocker)
        {
            this._storyBoard = null;
            // Points the shadow left (180) when the left option is selected, otherwise right (0).
            this.ThumbEffect.Direction = this.IsLeftOptionSelected ? 180 : 0;
        }
    }

    private void OnLoad(object sender, RoutedEventArgs e)
    {
        // Runs after loading, once label widths can be measured, so the thumb starts on the
        // selected side.
        this.AnimateSwitch();
    }

    /// <summary>
    /// Toggling the left option drives everything else through the property callbacks.
    /// </summary>
    private void OnMouseClick(object sender, RoutedEventArgs e) => this.IsLeftOptionSelected = !this.IsLeftOptionSelected;

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so that the press does not keep bubbling up the element tree.
        e.Handled = true;
        this.OnMouseClick(sender, e);
    }

    private void OnTextBlockSizeChanged(object sender, SizeChangedEventArgs e)
    {
        this.AnimateSwitch();
    }

    private void OnThumbMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press gives the darkest shadow; OnThumbMouseEnter and OnThumbMouseLeave set the
        // lighter hover and resting looks.
        this.ThumbEffect.Color = Colors.Black;
        this.ThumbEffect.Opacity = 0.8;
    }

    private void OnThumbMouseEnter(object sender, MouseEventArgs e)
    {
        this.ThumbEffect.Color = Colors.DimGray;
        this.ThumbEffect.Opacity = 0.75;
    }

    private void OnThumbMouseLeave(object sender, MouseEventArgs e)
    {
        this.ThumbEffect.Color = Colors.Gray;
        // Restores the resting look set in the constructor.
        this.ThumbEffect.Opacity = 0.7;
    }
}
