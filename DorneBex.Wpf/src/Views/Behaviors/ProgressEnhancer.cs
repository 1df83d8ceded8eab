/*
 * Attached property that drives a ProgressBar from a Progress value. It maps the indeterminate
 * state and percentage onto a fixed 0–100 range and ignores any other element.
 */
using System.Windows;
using System.Windows.Controls;
using DorneBex.Mvvm;

namespace DorneBex.Wpf.Views.Behaviors
{
    public static class ProgressEnhancer
    {
        /// <summary>
        /// The callback runs only on changes, so a bar that never gets a value keeps its own
        /// defaults.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.RegisterAttached(nameof(Progress), typeof(Progress), typeof(ProgressEnhancer), new PropertyMetadata(Progress.Indeterminate, WhenProgressChanges));

        private static void WhenProgressChanges(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ProgressBar progressBar)
                return;

            if (e.NewValue is not Progress progress)
            {
                // Handle a null Progress by clearing the visuals
                progressBar.IsIndeterminate = true;
                progressBar.Value = 0;
                return;
            }

            progressBar.IsIndeterminate = progress.IsIndeterminate;

            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            // Value 42 fills 42 percent. Values outside the range are coerced by the bar to
            // Minimum or Maximum. Indeterminate progress zeroes the value so no stale fill shows
            // later.
            progressBar.Value = progress.IsIndeterminate ? 0 : progress.ProgressPercentage;
        }

        public static void SetProgress(ProgressBar progressBar, Progress? value)
            => progressBar.SetValue(ProgressProperty, value);

        public static Progress? GetProgress(ProgressBar progressBar)
            => (Progress?)progressBar.GetValue(ProgressProperty);
    }
}
