using System;

namespace DorneBex.Mvvm.ViewModel;

/// <summary>
/// Provides extensions for view models.
/// </summary>
public static class ViewModelExtensions
{
    /// <summary>
    /// Adds the disposable object to the specified view model.
    /// </summary>
    /// <typeparam name="T">
    /// The type of the disposable object.
    /// </typeparam>
    /// <param name="disposable">
    /// The disposable object.
    /// </param>
    /// <param name="viewModel">
    /// The view model.
    /// </param>
    public static T DisposeWith<T>(this T disposable, ViewModelBase viewModel)
        where T : IDisposable
    {
        // Throws before registering, so nothing is added on bad input.
        if (disposable == null)
        {
            throw new ArgumentNullException(nameof(disposable));
        }

        if (viewModel == null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        viewModel.AddDisposable(disposable);
        // Returns the argument so the call can end a fluent chain.
        return disposable;
    }
}
