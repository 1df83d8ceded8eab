/*
 * Attached property that turns a left click on an item of any Selector into a command call
 * carrying the clicked item. Setting the command hooks PreviewMouseDown and MouseUp on the
 * selector, and clearing it unhooks them. On press, a hit test looks for the item container under
 * the pointer and marks the event handled, so the selector's own press handling does not run. On
 * release, the item under the pointer is selected and the command runs with SelectedItem.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ELBELIA.Alta.Views
{
    public static class SelectorBehavior
    {
        public static readonly DependencyProperty ItemSelectedCommandProperty =
            DependencyProperty.RegisterAttached(
                "ItemSelectedCommand",
                typeof(ICommand),
                typeof(SelectorBehavior),
                new PropertyMetadata(null, OnItemSelectedCommandChanged));

        /// <summary>
        /// Elements that are not a Selector are ignored.
        /// </summary>
        private static void OnItemSelectedCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Selector selector)
            {
                return;
            }

            if (e.NewValue is null)
            {
                selector.PreviewMouseDown -= HandleSelectPreviewMouseDown;
                selector.MouseUp -= HandleSelectMouseUp;
                return;
            }

            // Handlers are added only when going from no command to a command, so swapping one
            // command for another keeps a single subscription.
            if (e.OldValue is null)
            {
                selector.PreviewMouseDown += HandleSelectPreviewMouseDown;
                selector.MouseUp += HandleSelectMouseUp;
            }
        }

        public static void SetItemSelectedCommand(Selector element, ICommand value)
        {
            element.SetValue(ItemSelectedCommandProperty, value);
        }

        public static ICommand? GetItemSelectedCommand(Selector element)
        {
            return (ICommand?)element.GetValue(ItemSelectedCommandProperty);
        }

        private static void HandleSelectMouseUp(object sender, MouseButtonEventArgs e)
        {
            var selector = (Selector)sender;
            // Right or middle clicks, and sources that are not a DependencyObject, do nothing.
            if (e.ChangedButton != MouseButton.Left || e.OriginalSource is not DependencyObject originalSource)
            {
                return;
            }

            // A release on empty space outside any item gives null, so nothing is selected.
            var clickedContainer = selector.ContainerFromElement(originalSource);
            if (clickedContainer is null)
            {
                return;
            }

            var index = selector.ItemContainerGenerator.IndexFromContainer(clickedContainer);
            if (index < 0)
            {
                return;
            }

            // Selection is set first so that SelectedItem passed to the command is the clicked
            // item.
            selector.SelectedIndex = index;
            GetItemSelectedCommand(selector)?.Execute(selector.SelectedItem);
        }

        private static void HandleSelectPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            if (sender is not Selector selector)
            {
                return;
            }

            var clickPoint = e.GetPosition(selector);
            DependencyObject? hitItem = null;

            VisualTreeHelper.HitTest(
                selector,
                null,
                result =>
                {
                    if (result.VisualHit is not UIElement hitElement)
                    {
                        return HitTestResultBehavior.Continue;
                    }

                    var container = selector.ContainerFromElement(hitElement);
                    // A group header stops the search with no item, so header clicks stay with the
                    // selector.
                    if (container is GroupItem)
                    {
                        hitItem = null;
                        return HitTestResultBehavior.Stop;
                    }

                    if (container is null)
                    {
                        return HitTestResultBehavior.Continue;
                    }

                    hitItem = container;
                    return HitTestResultBehavior.Stop;
                },
                new PointHitTestParameters(clickPoint));

            // Only presses on an item are swallowed; its release then selects it in
            // HandleSelectMouseUp.
            if (hitItem is not null)
            {
                e.Handled = true;
            }
        }
    }
}
