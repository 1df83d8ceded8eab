/*
 * Raises CanExecuteChanged on relay commands: when a current Mvvm instance exists the notification
 * is handed to its BeginInvokeOnUI, otherwise it is raised directly on the calling thread, and a
 * null command is ignored.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm;

namespace CommunityToolkit.Mvvm.Input;

public static class RelayCommandExtensions
{
    public static void InvalidateCanExecute(this IRelayCommand command)
    {
        // An extension method can be called on a null reference, so this guard turns that case
        // into a silent no-op instead of an exception.
        if (command is null) return;

        if (DorneBex.Mvvm.Mvvm.Current is null)
        {
            command.NotifyCanExecuteChanged();
            return;
        }

        DorneBex.Mvvm.Mvvm.Current.BeginInvokeOnUI(command.NotifyCanExecuteChanged);
    }

    public static void InvalidateCanExecute<T>(this IRelayCommand<T> command)
    {
        if (command is null) return;

        if (DorneBex.Mvvm.Mvvm.Current is null)
        {
            command.NotifyCanExecuteChanged();
            return;
        }

        DorneBex.Mvvm.Mvvm.Current.BeginInvokeOnUI(command.NotifyCanExecuteChanged);
    }
}
