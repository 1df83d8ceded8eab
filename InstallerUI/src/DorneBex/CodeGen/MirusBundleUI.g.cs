#pragma warning disable
#nullable enable
#pragma warning disable
namespace DorneBex.CodeGen;

public sealed class MirusBundleUIViewRegisterer : DorneBex.Mvvm.IViewRegisterer
{
    public void RegisterViews(DorneBex.Mvvm.IViewFactory factory)
    {
        factory.Register<InstallerUI.ViewModels.EulaViewModel, InstallerUI.Views.EulaView>(() => new InstallerUI.Views.EulaView());
        factory.Register<InstallerUI.ViewModels.ExitViewModel, InstallerUI.Views.ExitView>(() => new InstallerUI.Views.ExitView());
        factory.Register<InstallerUI.ViewModels.InstallConfirmationViewModel, InstallerUI.Views.InstallConfirmView>(() => new InstallerUI.Views.InstallConfirmView());
        factory.Register<InstallerUI.ViewModels.InstallFolderViewModel, InstallerUI.Views.InstallFolderView>(() => new InstallerUI.Views.InstallFolderView());
        factory.Register<InstallerUI.ViewModels.InstallPrepareViewModel, DorneBex.Mvvm.ViewWrapper>(() => new DorneBex.Mvvm.ViewWrapper(new InstallerUI.Views.InstallPrepareView()));
        factory.Register<InstallerUI.ViewModels.InstallProgressViewModel, DorneBex.Mvvm.ViewWrapper>(() => new DorneBex.Mvvm.ViewWrapper(new InstallerUI.Views.InstallProgressView()));
        factory.Register<InstallerUI.ViewModels.LaunchViewModel, DorneBex.Mvvm.ViewWrapper>(() => new DorneBex.Mvvm.ViewWrapper(new InstallerUI.Views.LaunchView()));
        factory.Register<InstallerUI.ViewModels.MainWindowViewModel, InstallerUI.Views.MainWindow>(() => new InstallerUI.Views.MainWindow());
    }
}
