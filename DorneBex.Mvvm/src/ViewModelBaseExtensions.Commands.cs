/*
 * Creates a command for a view model on first use and caches it in the caller's field, so later
 * calls return that same instance.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Mvvm;

public static partial class ViewModelBaseExtensions
{
    public static ICommand LazyCommand(this ViewModelBase viewModel, Action action, ref ICommand? storage)
    {
        return storage ??= new AsyncRelayCommand(() =>
        {
            // The action runs synchronously and the completed task satisfies the async command's
            // signature.
            action();
            return Task.CompletedTask;
        });
    }
}
