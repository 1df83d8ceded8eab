#pragma warning disable
#nullable enable
#pragma warning disable
namespace DorneBex.CodeGen;

public sealed class HMConditionalActionPluginViewRegisterer : DorneBex.Mvvm.IViewRegisterer
{
    public void RegisterViews(DorneBex.Mvvm.IViewFactory factory)
    {
        factory.Register<ELBELIA.ConditionalActionPlugin.ViewModels.ConditionalActionDesignerViewModel, ELBELIA.ConditionalActionPlugin.Views.ConditionalActionDesignerView>(() => new ELBELIA.ConditionalActionPlugin.Views.ConditionalActionDesignerView());
        factory.Register<ELBELIA.ConditionalActionPlugin.ConditionalActionsMenuItem, ELBELIA.ConditionalActionPlugin.Views.ConditionalActionsView>(() => new ELBELIA.ConditionalActionPlugin.Views.ConditionalActionsView());
    }
}
