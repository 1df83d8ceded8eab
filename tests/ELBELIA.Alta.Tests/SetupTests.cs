/*
 * Drives the setup screen from the home menu of a started host with an extra plugin installed
 * whose only service is a setting panel provider named "Field scale". InstallSettingsPlugin builds
 * that plugin's manifest from the built-in note-taking manifest, points it at
 * SettingsPluginCreator in this assembly, and returns the manifest path so the test can delete it.
 * The host's transient registration records each LowDiskSpaceSettingsViewModel it creates, so the
 * test can edit the preference the Preferences screen shows and then check the saved setting and
 * the undo on leaving.
 */
using System.Collections.Immutable;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices;
using ELBELIA.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Alta.Tests;

public class SetupTests
{
    /// <summary>
    /// A plugin whose creator (below, in this assembly) registers a setting panel provider, installed
    /// as the installer leaves one: its manifest in the manifest root, its assembly in its folder.
    /// </summary>
    private static string InstallSettingsPlugin()
    {
        // The built-in note-taking manifest is the starting point, and the lines below overwrite
        // its identity and loading fields.
        var manifest = NoteTakingServicePluginCreator.BuiltinManifest;
        // A new id is given on each run.
        manifest.PluginId = Guid.NewGuid();
        // Name, display name, token and install folder all take the one value "FieldScale".
        manifest.PluginName = manifest.DisplayName = manifest.PluginToken = manifest.RelativeInstallPath = "FieldScale";
        manifest.PluginFileType = PluginFileType.Dll;
        manifest.MirusPlatform = null!; // no edition required, as MPHS.json
        // The assembly named is this test assembly, copied below into the plugin's folder under
        // the same file name.
        manifest.PluginAssemblyName = Path.GetFileName(typeof(SettingsPluginCreator).Assembly.Location);
        manifest.FullyQualifiedCreatorName = typeof(SettingsPluginCreator).FullName!;
        var folder = Directory.CreateDirectory(Path.Combine((string)MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.WorkspacePlugins), manifest.RelativeInstallPath)).FullName;
        File.Copy(typeof(SettingsPluginCreator).Assembly.Location, Path.Combine(folder, manifest.PluginAssemblyName), true);
        var file = Path.Combine((string)MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.ManifestPlugins), "FieldScale.json");
        manifest.Save(file);
        return file;
    }

    [Fact]
    public async Task MainMenuSetupListsAPluginsSettingsAndSavesOrUndoesTheLowDiskSpacePreference()
    {
        var manifest = InstallSettingsPlugin();
        LowDiskSpaceSettingsViewModel? lowDiskSpace = null;
        // The factory stores each instance it creates in lowDiskSpace, so after the Preferences
        // screen is shown the variable holds the view model the screen uses.
        using var host = new AltaHost(services => services.AddTransient(s => lowDiskSpace = ActivatorUtilities.CreateInstance<LowDiskSpaceSettingsViewModel>(s)));
        await host.Host.StartAsync();
        try
        {
            // The test goes home first, then opens setup from the main menu.
            await host.Shell.ShowHomeCommand.ExecuteAsync(null);
            await Assert.IsType<MainMenuViewModel>(host.CurrentViewModel).ShowSetupCommand.ExecuteAsync(null);
            var setup = Assert.IsType<SetupScreenViewModel>(host.CurrentViewModel);

            // Devices first. Opening the plugin's group lists its children; back closes it, not the screen.
            var devices = setup.SelectedScreen!;
            var group = Assert.Single(devices.Settings, item => item.DisplayName == "Field scale");
            await devices.SelectItem(group);
            Assert.Empty(devices.Settings);
            await host.Shell.NavigateBackCommand.ExecuteAsync(null);
            Assert.Same(setup, host.CurrentViewModel);
            Assert.Contains(group, devices.Settings);

            await setup.ShowScreenCommand.ExecuteAsync(SetupScreens.Preferences);
            // The Preferences screen lists a single setting, the low-disk-space one.
            Assert.Equal(Properties.Resource.LowDiskSpaceSettings, Assert.Single(setup.SelectedScreen!.Settings).DisplayName);
            lowDiskSpace!.MinimumFreeDiskSpaceMB = "150";
            Assert.True(setup.IsDirty);
            await setup.SaveCommand.ExecuteAsync(null);
            Assert.False(setup.IsDirty);
            // 150 MB is saved as bytes: 150 × 1024 × 1024 = 157,286,400.
            Assert.Equal(150L * 1024 * 1024, host.Services.GetRequiredService<ISettings>().MinimumFreeDiskSpaceBytes);

            // Leaving without saving undoes the edit.
            lowDiskSpace.MinimumFreeDiskSpaceMB = "175";
            // Going back with an unsaved edit of "175" reverts the field to the saved "150" and
            // clears the dirty flag.
            await host.Shell.NavigateBackCommand.ExecuteAsync(null);
            Assert.IsType<MainMenuViewModel>(host.CurrentViewModel);
            Assert.Equal("150", lowDiskSpace.MinimumFreeDiskSpaceMB);
            Assert.False(setup.IsDirty);
        }
        finally
        {
            await host.Host.StopAsync();
            // The manifest is deleted only after the host stops.
            File.Delete(manifest);
        }
    }

    public sealed class SettingsPluginCreator : IPluginCreator
    {
        public ImmutableDictionary<string, object>? ConfigurationData => null;

        /// <summary>
        /// The plugin's IsEnabled getter, keyed by its accessor name, always returns true.
        /// </summary>
        public Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider) =>
            Task.FromResult<IEnableable>(StandIn.Create<IServicePlugin>(new() { ["get_IsEnabled"] = _ => true }));

        public Task DestroyPlugin() => Task.CompletedTask;

        public void RegisterServices(IPluginServiceRegistrar serviceRegistrar) =>
            serviceRegistrar.RegisterService(StandIn.Create<ISettingPanelProvider>(new() { ["get_DisplayName"] = _ => "Field scale" }));
    }
}
