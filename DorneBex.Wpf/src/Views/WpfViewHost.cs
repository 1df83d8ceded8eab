/*
 * Keeps a stack of views as children of one Grid, with the last child on top, and animates changes
 * to that stack. Show adds a view to the top or moves it there, then starts its entry animation;
 * when that animation completes, the bottom child is normally dropped. Hiding the top view clears
 * the stack and re-adds only the outgoing view so it can slide or fade out, and the view is
 * removed when that animation completes. Both completions raise ViewChanged. While an animation
 * flag is set, keyboard and mouse input is swallowed for up to 500 ms.
 */
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DorneBex.Wpf.Views;

public class WpfViewHost : ContentControl
{
    private bool _animatingIn;

    //Tracks the most recent view that was animating in -- reset when the animation finishes.
    //Requests to show this view while it's already animating in are ignored.
    private object? _animatingInView;

    private bool _animatingOut;
    /// <summary>
    /// Stamped whenever either animating flag is turned on; IsAnimating uses it to expire a flag
    /// that was never cleared.
    /// </summary>
    private DateTime _lastAnimation = DateTime.MinValue;

    //The most recent screen request for a hide operation.
    //This is ignored if it is not the most recent hide request, so it won't be removed from the display
    //if the corresponding view is shown again after being hidden.
    //This might reference a request that has been processed as a show request, so this value is verified
    //before any operations are performed against it to ensure that it is a hide operation on the
    //most recent view.
    private WeakReference<ScreenRequest?>? _lastHide;

    public WpfViewHost()
    {
        Content = MainGrid = new Grid();
    }

    /// <summary>
    /// True only within 500 ms of the latest animation start and only while a flag is still set.
    /// For example, if an exit began 600 ms ago and AnimatingOut was never cleared, this is false
    /// again, so input blocking cannot outlast that window.
    /// </summary>
    public bool IsAnimating => (DateTime.Now - _lastAnimation).TotalMilliseconds < 500 && (AnimatingOut || AnimatingIn);
    public Grid MainGrid { get; }

    public object? View
    {
        get
        {
            // While a view animates out, it sits on top as the last child, so the child beneath it
            // is reported as the current view.
            if (AnimatingOut && MainGrid.Children.Count >= 2)
                return MainGrid.Children[^2];
            else if (MainGrid.Children.Count != 0)
                return MainGrid.Children[^1];
            else
                return null;
        }
    }

    private bool AnimatingIn
    {
        get => _animatingIn; set
        {
            _animatingIn = value;
            if (value)
                _lastAnimation = DateTime.Now;
        }
    }

    private bool AnimatingOut
    {
        get => _animatingOut; set
        {
            _animatingOut = value;
            if (value)
                _lastAnimation = DateTime.Now;
        }
    }

    public void Hide(ScreenRequest request)
    {
        // Recorded before any early return, so Show's OnHidden handler and the dialog reshow
        // timing can see this request even when nothing is removed here.
        _lastHide = new(request);

        if (MainGrid.Children.Count == 0)
        {
            return;
        }
        else if (request.Type == ScreenRequestType.Dialog && request.Message is ProgressMessage)
        {
            // Progress dialogs are removed at once, without animation. The normal hide path only
            // continues when another child of the same type as the removed view remains;
            // otherwise, or when no child belongs to the request's view model, the method returns
            // here.
            bool shouldReturn = false;
            if (MainGrid.Children.OfType<FrameworkElement>().FirstOrDefault(e => e.DataContext != null && e.DataContext == request.ViewModel) is FrameworkElement progressView)
            {
                MainGrid.Children.Remove(progressView);

                foreach (var child in MainGrid.Children)
                {
                    if (child.GetType() == progressView.GetType())
                    {
                        shouldReturn = true;
                    }
                }
            }

            if (!shouldReturn)
            {
                return;
            }
        }

        var last = MainGrid.Children[^1];
        // If the top view belongs to a different view model, the request targets a view further
        // down: that view is dropped silently and the top stays in place. A top view with a null
        // DataContext is hidden regardless.
        if (last is FrameworkElement lastElement && lastElement.DataContext is not null && lastElement.DataContext != request.ViewModel)
        {
            if (MainGrid.Children.OfType<FrameworkElement>().FirstOrDefault(e => e.DataContext != null && e.DataContext == request.ViewModel) is FrameworkElement e)
                MainGrid.Children.Remove(e);

            return; //We're trying to remove a view that's not showing
        }

        // Clears every child, not just the top one, so unless an exit animation follows, the host
        // ends up empty.
        MainGrid.Children.Clear();
        if (request.Message?.Animation == AnimationType.None)
            return;

        // Only views carrying a TranslateTransform are animated out, and BeginShowAnimation
        // installs one on each view it animates. Any other view simply disappears with the clear.
        if (last.RenderTransform is TranslateTransform)
        {
            MainGrid.Children.Add(last); //Need to keep the view displayed while we're animating
            // A fresh transform resets any leftover offset. Because From is unset, the slide
            // starts from the resting position.
            last.RenderTransform = new TranslateTransform();

            DoubleAnimation da;
            DependencyProperty transformPropertyToBeAnimated;
            // True means the transform is animated; the fade case sets it false so the element's
            // own Opacity is animated instead.
            bool useOpacityFade = true;

            switch (request.Message?.Animation)
            {
                case AnimationType.SlideIn:
                    transformPropertyToBeAnimated = TranslateTransform.XProperty;
                    // Slides right by the host width, e.g. from 0 to 800 on an 800-pixel-wide
                    // host, over a third of a second.
                    da = new(MainGrid.ActualWidth, TimeSpan.FromSeconds(.33));
                    break;
                case AnimationType.SlideUp:
                    transformPropertyToBeAnimated = TranslateTransform.YProperty;
                    da = new(MainGrid.ActualHeight, TimeSpan.FromSeconds(.33));
                    break;
                case AnimationType.FadeIn:
                    // Fades opacity to 0 in 50 ms.
                    da = new(0, TimeSpan.FromSeconds(.05));
                    transformPropertyToBeAnimated = OpacityProperty;
                    useOpacityFade = false;
                    break;
                default:
                    // A dialog that still allows going back fades out rather than sliding.
                    if (request.Type == ScreenRequestType.Dialog && request.Message?.IsBackPrevented == false)
                    {
                        goto case AnimationType.FadeIn;
                    }

                    da = new()
                    {
                        To = MainGrid.ActualWidth,
                        Duration = TimeSpan.FromSeconds(.33),
                        EasingFunction = new SineEase(),
                    };

                    // When navigation is prevented, the view drops down by the host height instead
                    // of sliding right.
                    if (request.Message?.IsNavigationPrevented ?? false)
                    {
                        transformPropertyToBeAnimated = TranslateTransform.YProperty;
                        da.To = MainGrid.ActualHeight;
                    }
                    else
                    {
                        transformPropertyToBeAnimated = TranslateTransform.XProperty;
                    }
                    break;
            }

            // Hooked before the animation starts; the Completed handler removes the view, raises
            // ViewChanged and clears AnimatingOut.
            MonitorHideAnimationComplete(last, da);
            AnimatingOut = true;

            if (useOpacityFade)
            {
                last.RenderTransform.BeginAnimation(transformPropertyToBeAnimated, da);
            }
            else
            {
                last.BeginAnimation(transformPropertyToBeAnimated, da);
            }
        }
    }

    public void Show(object nativeView, ScreenRequest request)
    {
        if (nativeView is UIElement view)
        {
            // Each Show attaches its own handler to the request's message, and the handler
            // detaches itself on the first Hidden. If this request was the most recent hide, Hide
            // already handled removal and animation, so nothing happens here. If a different
            // request, or none, was hidden last, the view is removed through the dispatcher.
            void OnHidden(object? sender, AsyncEventArgs args)
            {
                ScreenChangeMessage m = (ScreenChangeMessage)sender!;
                m.Hidden -= OnHidden;

                if (TryGetLastHidden() != request)
                {
                    Dispatcher.SafeBeginInvoke(() =>
                    {
                        if (MainGrid.Children.Contains(view))
                            MainGrid.Children.Remove(view);
                    });
                }
            }

            request.Message.Hidden += OnHidden;

            // A new view goes on top, and a view already lower in the stack is moved to the top. A
            // view that is already on top and still animating in is left alone; one on top that is
            // not animating falls through, and its entry animation is replayed.
            if (!MainGrid.Children.Contains(view))
            {
                MainGrid.Children.Add(view);
            }
            else if (MainGrid.Children.IndexOf(view) != MainGrid.Children.Count - 1)
            {
                MainGrid.Children.Remove(view);
                MainGrid.Children.Add(view);
            }
            else if (IsAnimating && _animatingInView == nativeView)
            {
                return; //Nothing to do -- we're either at the top of the stack or animating to it
            }

            //If this is the first view being shown, remove any old ones (e.g. in case of view recreation)
            if (request.Type == ScreenRequestType.First)
            {
                // Keeps only the two topmost children. For example, five children lose the first
                // three, leaving the previous top for the transition plus the new view;
                // FinishShowAnimation later drops the older one.
                if (MainGrid.Children.Count > 2)
                    MainGrid.Children.RemoveRange(0, MainGrid.Children.Count - 2);
            }

            TimeSpan? duration = null;
            var lastHidden = TryGetLastHidden();
            if (lastHidden?.Type == ScreenRequestType.Dialog && request.Type == ScreenRequestType.Dialog && request.IsReshow)
            {
                //Immediately swap dialogs so there isn't a visible overlap
                duration = TimeSpan.Zero;
            }

            BeginShowAnimation(request, view, duration);
        }
        else
        {
            throw new InvalidOperationException($"Cannot show view of type {nativeView.GetType()}");
        }
    }

    private void BeginShowAnimation(ScreenRequest request, UIElement view, TimeSpan? duration = null)
    {
        // Views with no animation and progress dialogs appear at once. FinishShowAnimation never
        // runs for them, so the views beneath are not trimmed and no ViewChanged is raised from
        // here.
        if (request.Message.Animation == AnimationType.None ||
            request.Message is ProgressMessage)
        {
            return;
        }

        // This also makes the view eligible for Hide's exit animation, which only runs on views
        // with a TranslateTransform.
        if (view.RenderTransform is not TranslateTransform)
        {
            view.RenderTransform = new TranslateTransform();
        }

        var transformPropertyToBeAnimated = TranslateTransform.XProperty;
        double? fromPos = null, toPos = null;
        DoubleAnimation da;

        switch (request.Message?.Animation)
        {
            case AnimationType.SlideIn:
                transformPropertyToBeAnimated = TranslateTransform.XProperty;
                // To stays null, so the slide runs from the host width back to the transform's
                // base value.
                fromPos = MainGrid.ActualWidth;
                break;
            case AnimationType.SlideUp:
                transformPropertyToBeAnimated = TranslateTransform.YProperty;
                fromPos = MainGrid.ActualHeight;
                break;
            case AnimationType.FadeIn:
                goto fade;
            default:
                if (request.Type == ScreenRequestType.Dialog && request.Message?.IsBackPrevented == false)
                {
                    goto fade;
                }

                // The default entry slides in from the right edge to 0, or up from the bottom when
                // navigation is prevented.
                fromPos = MainGrid.ActualWidth;
                toPos = 0;

                if (request.Message?.IsNavigationPrevented == true)
                {
                    transformPropertyToBeAnimated = TranslateTransform.YProperty;
                    fromPos = MainGrid.ActualHeight;
                }

                if (request.IsReshow)
                {
                    // A reshow enters from the opposite side, e.g. from -800 instead of 800 on an
                    // 800-pixel-wide host.
                    fromPos *= -1;

                    //Place the view just beneath the one animating out so it is revealed when that one leaves.
                    //This avoids a problem with two views animating in during an overlapping animation
                    if (AnimatingOut && MainGrid.Children.Count >= 2)
                    {
                        // Removing the view shrinks the count by one, so inserting at Count - 1
                        // places it directly under the outgoing top. No animation runs for it and
                        // AnimatingIn is not set.
                        MainGrid.Children.Remove(view);
                        MainGrid.Children.Insert(MainGrid.Children.Count - 1, view);
                        return;
                    }
                }
                goto done;


            fade:
                transformPropertyToBeAnimated = OpacityProperty;
                // Fades from 0 to 1 over 0.2 s, or instantly for a dialog swap. No completion
                // handler is attached, so the stack is not trimmed after a fade.
                view.BeginAnimation(transformPropertyToBeAnimated,
                    new DoubleAnimation(0, 1, duration ?? TimeSpan.FromSeconds(.2)));
                return;
        }

    done:

        da = new()
        {
            From = fromPos,
            To = toPos,
            Duration = duration ?? TimeSpan.FromSeconds(.33),
            EasingFunction = new SineEase(),
        };
        AnimatingIn = true;
        // Captures what View reports now, for FinishShowAnimation and for Show's repeat check.
        // While AnimatingOut is set, this is the second-to-last child, which is not necessarily
        // the view being animated.
        _animatingInView = View;

        MonitorShowAnimationComplete(view, da);
        view.RenderTransform.BeginAnimation(transformPropertyToBeAnimated, da);
    }

    /// <summary>
    /// Runs when an entry animation completes. It clears AnimatingIn and raises ViewChanged if View
    /// now differs from the captured view. If the animated view is still on top, it drops the
    /// single bottom child, so a stack trimmed to two by a First request ends with one.
    /// </summary>
    private void FinishShowAnimation(UIElement view)
    {
        AnimatingIn = false;
        if (_animatingInView != View)
        {
            RaiseViewChanged();
        }
        _animatingInView = null;

        if (MainGrid.Children.Count > 1)
        {
            var last = MainGrid.Children[^1];
            if (Equals(last, view))
            {
                //Keep the bottom view when it belongs to a dialog
                if (MainGrid.Children[0] is FrameworkElement { DataContext: IScreenViewModel vm } && vm.Message?.Type == ScreenRequestType.Dialog)
                    return;

                MainGrid.Children.RemoveAt(0);
            }
        }
    }

    private void MonitorHideAnimationComplete(UIElement lastView, DoubleAnimation da)
    {
        // Detaches itself after the first completion, so a reused animation does not run the
        // removal twice.
        void OnCompleted(object? o, EventArgs eventArgs)
        {
            RemoveViewOnAnimationComplete(lastView);
            da.Completed -= OnCompleted;
        }

        da.Completed += OnCompleted;
    }

    private void MonitorShowAnimationComplete(UIElement view, DoubleAnimation da)
    {
        void OnCompleted(object? o, EventArgs eventArgs)
        {
            FinishShowAnimation(view);
            da.Completed -= OnCompleted;
        }

        da.Completed += OnCompleted;
    }

    private void RaiseViewChanged()
    {
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RemoveViewOnAnimationComplete(UIElement lastView)
    {
        MainGrid.Children.Remove(lastView);
        RaiseViewChanged();

        AnimatingOut = false;
        lastView.RenderTransform = new TranslateTransform(); //This resets the animation offset when it's shown later
    }

    /// <summary>
    /// The request is held weakly, so this yields null when no hide has happened yet or when the
    /// request has been collected.
    /// </summary>
    private ScreenRequest? TryGetLastHidden()
    {
        ScreenRequest? request = null;
        _lastHide?.TryGetTarget(out request);

        return request;
    }

    public event EventHandler? ViewChanged;

    /// <summary>
    /// Preview events tunnel before child views see them, so marking them handled while IsAnimating
    /// keeps key presses and clicks from reaching views mid-transition.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (IsAnimating)
        {
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        if (IsAnimating)
        {
            e.Handled = true;
            return;
        }

        base.OnPreviewMouseDown(e);
    }
}
