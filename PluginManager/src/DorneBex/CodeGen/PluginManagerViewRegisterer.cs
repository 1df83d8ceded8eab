/*
 * Tells an IViewFactory which view type goes with each of eight plugin manager view models, giving
 * the factory a parameterless lambda that constructs the view for each pair.
 */
using ELBELIA.PluginManager.ViewModels;
using ELBELIA.PluginManager.Views;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.CodeGen;

public sealed class PluginManagerViewRegisterer : IViewRegisterer {
    /// <summary>
    /// No view is constructed during registration: each lambda creates a fresh view instance only
    /// when the factory invokes it.
    /// </summary>
    public void RegisterViews(IViewFactory factory) {
        factory.Register<AboutPluginViewModel, AboutPluginScreen>(() => new AboutPluginScreen());
        factory.Register<InstallPluginViewModel, InstallPluginScreen>(() => new InstallPluginScreen());
        factory.Register<MainWindowViewModel, MainWindow>(() => new MainWindow());
        factory.Register<PluginActivateLocalViewModel, PluginActivateLocalView>(() => new PluginActivateLocalView());
        factory.Register<PluginActivateOnlineViewModel, PluginActivateOnlineView>(() => new PluginActivateOnlineView());
        factory.Register<PluginCreatorViewModel, PluginCreatorScreen>(() => new PluginCreatorScreen());
        factory.Register<PluginListViewModel, PluginListScreen>(() => new PluginListScreen());
        factory.Register<UserNotificationViewModel, PluginManagerUserNotificationView>(() => new PluginManagerUserNotificationView());
    }
}
