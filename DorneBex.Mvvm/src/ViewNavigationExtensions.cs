/*
 * Navigation helpers over an IViewNavigation stack whose first element is treated as the root.
 * GoBack judges success by comparing the current screen before and after the back command runs.
 * GoToRoot repeats GoBack until one screen remains and stops at the first failure.
 * ObserveIsDialogShowing emits the current dialog state first, then re-evaluates it on every
 * ScreenChanged event.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using System.Threading.Tasks;

namespace DorneBex.Mvvm;

public static class ViewNavigationExtensions
{
    public static ScreenChangeMessage? GetRoot(this IViewNavigation viewNavigation) => viewNavigation.Stack.FirstOrDefault();

    public static async Task<bool> GoBack(this IViewNavigation viewNavigation)
    {
        // With fewer than two screens there is nothing to go back to, so the command is not run.
        if (viewNavigation.Stack.Count < 2)
        {
            return false;
        }

        ScreenChangeMessage? topMessage = viewNavigation.CurrentScreen;
        await viewNavigation.NavigateBackCommand.ExecuteAsync().ConfigureAwait(false);
        // A back that was prevented leaves the top screen unchanged and yields false.
        return topMessage == viewNavigation.CurrentScreen ? false : true;
    }

    public static async Task<bool> GoToRoot(this IViewNavigation viewNavigation)
    {
        // An empty stack is not at root, but the loop below skips it and returns true.
        if (viewNavigation.IsAtRoot())
        {
            return true;
        }

        while (viewNavigation.Stack.Count > 1)
        {
            // Stopping at the first refused step keeps the loop from spinning when a screen blocks
            // going back.
            if (await viewNavigation.GoBack().ConfigureAwait(false) is not true)
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsAtRoot(this IViewNavigation viewNavigation) => viewNavigation.Stack.Count == 1;

    public static bool IsScreenInStack<T>(this IViewNavigation viewNavigation)
        where T : ScreenChangeMessage => viewNavigation.Stack.Any(x=> x is T);

    public static bool IsDialogShowing(this IViewNavigation viewNavigation) => viewNavigation.Stack.Any(x => x.Type == ScreenRequestType.Dialog);

    public static IObservable<bool> ObserveIsDialogShowing(this IViewNavigation viewNavigation) => 
        Observable.FromEventPattern(
            h => viewNavigation.ScreenChanged += h,
            h => viewNavigation.ScreenChanged -= h
        ).Select(e => (IViewNavigation)e.Sender).Select(IsDialogShowing).StartWith(viewNavigation.IsDialogShowing());
}
