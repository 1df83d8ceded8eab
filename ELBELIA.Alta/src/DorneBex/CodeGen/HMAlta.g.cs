#pragma warning disable
#nullable enable
#pragma warning disable
namespace DorneBex.CodeGen;

public sealed class HMAltaViewRegisterer : DorneBex.Mvvm.IViewRegisterer
{
    public void RegisterViews(DorneBex.Mvvm.IViewFactory factory)
    {
        factory.Register<ELBELIA.Alta.ViewModels.MainMenuViewModel, ELBELIA.Alta.Views.MainMenuView>(() => new ELBELIA.Alta.Views.MainMenuView());
    }
}
