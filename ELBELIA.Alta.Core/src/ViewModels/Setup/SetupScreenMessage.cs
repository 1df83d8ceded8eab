/*
 * Opens SetupScreenViewModel in the Setup view context, then hands itself to that view model after
 * the base appearing step.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Setup;

/// <summary>
/// Shows the setup screen, opened on the given top-level screen.
/// </summary>
[ScreenMessage]
public class SetupScreenMessage : ScreenChangeMessage<SetupScreenViewModel>
{
    public SetupScreenMessage(SetupScreens screen)
        : base(MirusViewContext.Setup)
    {
        Screen = screen;
    }

    public SetupScreens Screen { get; }

    protected override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // The view model opens Screen only if none is selected yet, so a reshow keeps the current
        // one.
        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }
}
