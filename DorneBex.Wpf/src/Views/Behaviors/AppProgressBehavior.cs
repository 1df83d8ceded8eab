/*
 * Shows shared progress reports on a ProgressBar. Each attached bar registers with one static
 * helper, and UpdateProgress moves every report onto the bar's UI thread. There, a null report
 * hides the bar, and any other report shows it either as indeterminate or as a fraction.
 */
using DorneBex.Mvvm;
using Microsoft.Xaml.Behaviors;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DorneBex.Wpf.Views.Behaviors;

public sealed class AppProgressBehavior : Behavior<ProgressBar>, AppProgressHelper.IAsyncProgressNotifier
{
    private static readonly AppProgressHelper ProgressHelper = new();

    public async ValueTask UpdateProgress(Progress? progress)
    {
        if (Dispatcher.CheckAccess())
            UpdateProgressBar(progress);
        else
        {
            await Dispatcher.InvokeAsync(() => UpdateProgressBar(progress));
        }
    }

    protected override void OnAttached()
    {
        base.OnAttached();

        AssociatedObject.Minimum = 0;
        AssociatedObject.Maximum = 1;
        AssociatedObject.Visibility = Visibility.Hidden;

        ProgressHelper.AddNotifier(this);
    }

    protected override void OnDetaching()
    {
        AssociatedObject.Visibility = Visibility.Hidden;

        ProgressHelper.RemoveNotifier(this);

        base.OnDetaching();
    }

    private void UpdateProgressBar(Progress? progress)
    {
        // Reports can still arrive after detaching, when AssociatedObject is null.
        if (AssociatedObject == null)
            return;

        var show = progress != null;
        if (AssociatedObject.IsVisible != show)
            AssociatedObject.Visibility = show ? Visibility.Visible : Visibility.Hidden;

        if (show)
        {
            AssociatedObject.IsIndeterminate = progress!.IsIndeterminate;

            // Percentages are mapped into the 0 to 1 range set in OnAttached: 45 becomes 0.45 and
            // a negative value is clamped to 0. A value above 100 exceeds Maximum and is left to
            // the ProgressBar's own coercion.
            AssociatedObject.Value = progress.IsIndeterminate ? 0 : Math.Max(0, progress.ProgressPercentage / 100d);
        }
        else
        {
            AssociatedObject.IsIndeterminate = false;
            AssociatedObject.Value = 0;
        }
    }
}
