/*
 * Attached property that turns the mouse wheel into horizontal scrolling on a ScrollViewer.
 * Setting the property attaches a PreviewMouseWheel handler only for valid option combinations.
 * The handler re-reads the property on every wheel event and checks the keyboard modifiers held at
 * that moment.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorneBex.Wpf.Views.Behaviors
{
    public static class ScrollViewerBehavior
    {
        public static readonly DependencyProperty ScrollHorizontalProperty = DependencyProperty.RegisterAttached("ScrollHorizontal", typeof(HorizontalScrollOptions), typeof(ScrollViewerBehavior), new PropertyMetadata(HorizontalScrollOptions.Never, ScrollHorizontalPropertyChanged));

        /// <summary>
        /// Never is 0, and the other values are separate bits. Always and AnyModifier are
        /// standalone modes, while Alt, Control and Shift combine into an exact set of required
        /// modifiers.
        /// </summary>
        [Flags]
        public enum HorizontalScrollOptions
        {
            Never = 0,

            Always = 1 << 1,

            AnyModifier = 1 << 2,

            Alt = 1 << 3,

            Control = 1 << 4,

            Shift = 1 << 5
        }
        public static HorizontalScrollOptions GetScrollHorizontal(this UIElement element)
            => (HorizontalScrollOptions)element.GetValue(ScrollHorizontalProperty);

        public static void SetScrollHorizontal(this UIElement element, HorizontalScrollOptions options)
            => element.SetValue(ScrollHorizontalProperty, options);

        private static void ScrollHorizontalPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArguments)
        {
            if (dependencyObject is not UIElement element)
                return;

            // Removing first keeps repeated changes from attaching the handler twice. Removing a
            // handler that is not attached does nothing.
            element.PreviewMouseWheel -= OnPreviewMouseWheel;
            if (ShouldSubscribeEvent((HorizontalScrollOptions)eventArguments.NewValue))
            {
                element.PreviewMouseWheel += OnPreviewMouseWheel;
            }
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs eventArguments)
        {
            // The property can be set on any UIElement, but scrolling happens only when the sender
            // is a ScrollViewer.
            if (sender is not ScrollViewer scrollViewer ||
                !ShouldScrollHorizontally(GetScrollHorizontal(scrollViewer)))
                return;

            // A positive Delta, from rolling the wheel away from the user, moves left. For
            // example, offset 300 with Delta 120 becomes 180. Marking the event handled suppresses
            // the normal vertical scroll.
            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - eventArguments.Delta);
            eventArguments.Handled = true;
        }
        private static bool ShouldSubscribeEvent(HorizontalScrollOptions options)
        {
            if (options == HorizontalScrollOptions.Never)
                return false;

            // This is true only when exactly one of Always or AnyModifier is set.
            var requiresModifier = (options & (HorizontalScrollOptions.Always | HorizontalScrollOptions.AnyModifier)) switch
            {
                HorizontalScrollOptions.Always or HorizontalScrollOptions.AnyModifier => true,
                _ => false,
            };

            var hasSpecificModifier = ((options & (HorizontalScrollOptions.Alt | HorizontalScrollOptions.Control | HorizontalScrollOptions.Shift)) != 0);
            // The XOR accepts exactly one kind of setting. Shift gives false^true and subscribes.
            // Always|Shift gives true^true and is rejected, as is Always|AnyModifier, which gives
            // false^false.
            return requiresModifier ^ hasSpecificModifier;
        }

        private static bool ShouldScrollHorizontally(HorizontalScrollOptions options)
        {
            // Cases match exact values, so every Alt/Control/Shift combination reaches default.
            switch (options)
            {
                case HorizontalScrollOptions.Never:
                    return false;

                case HorizontalScrollOptions.Always:
                    return true;
               
                case HorizontalScrollOptions.AnyModifier:
                    var modifierPressed = Keyboard.Modifiers;
                     // Windows alone does not count, but Windows together with another modifier
                     // does.
                     return modifierPressed switch
                    {
                        ModifierKeys.None or ModifierKeys.Windows => false,
                        _ => true
                    };

                default:
                    var requiredModifier = ModifierKeys.None;
                    if ((options & HorizontalScrollOptions.Alt) != 0)
                    {
                        requiredModifier |= ModifierKeys.Alt;
                    }
                    if ((options & HorizontalScrollOptions.Control) != 0)
                    {
                        requiredModifier |= ModifierKeys.Control;
                    }
                    if ((options & HorizontalScrollOptions.Shift) != 0)
                    {
                        requiredModifier |= ModifierKeys.Shift;
                    }

                    // The match is exact: with Shift configured, holding Ctrl+Shift does not
                    // scroll, and Control|Shift needs both keys and nothing else.
                    return Keyboard.Modifiers != ModifierKeys.None &&  Keyboard.Modifiers == requiredModifier;
            }
        }
    }
}
