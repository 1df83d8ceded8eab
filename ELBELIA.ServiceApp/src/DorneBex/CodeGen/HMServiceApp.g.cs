#pragma warning disable
#nullable enable
#pragma warning disable
namespace DorneBex.CodeGen;

public sealed class HMServiceAppViewRegisterer : DorneBex.Mvvm.IViewRegisterer
{
    public void RegisterViews(DorneBex.Mvvm.IViewFactory factory)
    {
        factory.Register<ELBELIA.ServiceApp.ViewModel.MainViewModel, ELBELIA.ServiceApp.Views.MainWindow>(() => new ELBELIA.ServiceApp.Views.MainWindow());
        factory.Register<DorneBex.Mvvm.ViewModel.UserNotificationViewModel, ELBELIA.ServiceApp.Views.ServiceAppUserNotificationView>(() => new ELBELIA.ServiceApp.Views.ServiceAppUserNotificationView());
        factory.Register<ELBELIA.ServiceApp.ViewModel.DevicesViewModel, ELBELIA.ServiceApp.Views.DevicesView>(() => new ELBELIA.ServiceApp.Views.DevicesView());
        factory.Register<ELBELIA.ServiceApp.ViewModel.ModuleViewModel, ELBELIA.ServiceApp.Views.Controls.ModuleView>(() => new ELBELIA.ServiceApp.Views.Controls.ModuleView());
    }
}
