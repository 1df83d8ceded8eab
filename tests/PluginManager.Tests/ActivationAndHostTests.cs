/*
 * Checks the plugin manager's composed host and its local activation dialog. One test builds
 * ComposedHost and checks that the main window view model uses the shared test paths. It also
 * checks that the manifest helper and view-model factory resolve to the plugin manager's own
 * types. The other test runs on UiThread and shows the activation dialog for a sixteen-character
 * registration code, then fills in the unlock codes and a serial number. It then shows that a host
 * configuration whose licence manager refuses every plugin still rejects the installed one.
 */
using DorneBex.Core.IO;
using DorneBex.Licensing;
using DorneBex.Mvvm;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.PluginManager;
using ELBELIA.PluginManager.ViewModels;
using ELBELIA.Plugins.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace PluginManager.Tests;

public class ActivationAndHostTests
{
    [Fact]
    public void HostBuiltAsMainBuildsItResolvesTheMainWindowViewModel()
    {
        using var host = new ComposedHost();

        Assert.Same(TestRoot.Paths, host.MainWindow.CurrentPaths);
        Assert.IsType<PluginManifestHelper>(host.Services.GetRequiredService<IManifestHelper>());
        Assert.IsType<PluginManagerViewModelFactory>(host.Services.GetRequiredService<IViewModelFactory>());
    }

    [Fact]
    public void LocalActivationTakesTheUnlockCodesAndThePluginStaysUnlicensed() => UiThread.Run(async () =>
    {
        TestRoot.Clear();
        using var host = new ComposedHost();
        var manifest = TestRoot.InstallManifest("licensed");

        var dialog = new PluginActivateLocalMessage("ABCDEFGHIJKLMNOP");
        await dialog.Show();
        var activation = dialog.ViewModel!;
        // The sixteen characters are split into four groups of four, one for each registration
        // field.
        Assert.Equal(["ABCD", "EFGH", "IJKL", "MNOP"], [activation.RegistrationCode1, activation.RegistrationCode2, activation.RegistrationCode3, activation.RegistrationCode4]);
        Assert.False(activation.AcceptCommand.CanExecute(null));

        activation.UnlockCode1 = "1234";
        activation.UnlockCode2 = "5678";
        activation.SerialNumber = "12345";
        // A five-digit serial keeps Accept disabled even with both unlock codes filled in, while
        // the six-digit one below is accepted.
        Assert.False(activation.AcceptCommand.CanExecute(null));
        activation.SerialNumber = "123456";
        await activation.AcceptCommand.ExecuteAsync(null);

        Assert.Equal(new PluginLocalUnlockComponents("1234", "5678", "123456"), dialog.Result);
        // Nothing applies the codes to a licence: the host's licence gate still refuses the plugin.
        var configuration = new PluginHostConfiguration(host.Services.GetRequiredService<FileSystem>(), new RefusingPluginLicenseManager());
        configuration.ConfigureHostVersion(new Version(1, 0));
        // The installed manifest comes back as a licensed configuration, whose EnsureValidLicense
        // must throw because this licence manager refuses every plugin.
        var plugin = Assert.IsType<LicensedPluginConfiguration>(configuration.BuildPluginConfiguration(manifest));
        await Assert.ThrowsAsync<PluginNotLicensedException>(plugin.EnsureValidLicense);
    });

    // Licence stand-in: no plugin has a licence.
    private sealed class RefusingPluginLicenseManager : IPluginLicenseManager
    {
        public Platform CurrentPlatform => null!;
        public bool DemoEnabled => false;
        public Task<IPluginLicense?> GetLicense(PluginManifest pluginManifest) => Task.FromResult<IPluginLicense?>(null);
        public Task CheckLicenseValidity(PluginManifest pluginManifest) => throw new PluginNotLicensedException();
        public bool IsFeatureEnabled(string v) => false;
    }
}
