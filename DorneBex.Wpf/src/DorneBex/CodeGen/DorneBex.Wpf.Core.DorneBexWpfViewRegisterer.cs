/*
 * Maps view model types to view constructors: any IViewModel gets a LightboxView, and
 * ProgressViewModel gets a ProgressView.
 */
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf.Views;

namespace DorneBex.CodeGen;

public sealed class DorneBexWpfViewRegisterer : IViewRegisterer
{
    public void RegisterViews(IViewFactory factory)
    {
        factory.Register<IViewModel, LightboxView>(() => new LightboxView());
        factory.Register<ProgressViewModel, ProgressView>(() => new ProgressView());
    }
}
