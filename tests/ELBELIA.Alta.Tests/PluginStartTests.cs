using DorneBex.Licensing;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using DorneBex.Mvvm;
using ELBELIA.Devices.HSeriesGG;
using ELBELIA.Plugins.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ELBELIA.Alta.Tests;

public class PluginStartTests
{
    private static readonly string[] ScriptNames =
    [
        "Plot.py", "Strip.py", "Flush.py", "LeftPlot.py", "LeftStrip.py", "LeftFlush.py", "RightPlot.py", "RightStrip.py",
        "RightFlush.py", "CollectionSetup.py", "Calibration.py", "Tare.py", "GleanStart.py", "GleanStop.py", "Initialization.py"
    ];

    /// <summary>
    /// The H-Series plugin installed as the installer leaves it: its manifest in the manifest root,
    /// its assemblies and device scripts in its folder under the plugins root.
    /// </summary>
    private static void InstallHSeriesPlugin()
    {
        var paths = MirusPaths.Current;
        var manifest = PluginManifest.FromFile(Path.Combine(AppContext.BaseDirectory, "MPHS.json"));
        manifest.Save(Path.Combine((string)paths.GetSpecialPath(MirusPaths.SpecialPath.ManifestPlugins), "MPHS.json"));
        var folder = Directory.CreateDirectory(Path.Combine((string)paths.GetSpecialPath(MirusPaths.SpecialPath.WorkspacePlugins), manifest.RelativeInstallPath)).FullName;
        foreach (var file in new[] { manifest.PluginAssemblyName }.Concat(manifest.AssembliesToPreload))
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file), true);
        var scripts = Directory.CreateDirectory(Path.Combine(folder, "Scripts")).FullName;
        foreach (var name in ScriptNames)
            File.WriteAllText(Path.Combine(scripts, name), $"# {name}\n");
    }

    [Fact]
    public async Task PluginsOfTheManifestRootLoadAtStartAndTheHSeriesPluginReachesTheEmulatedGauge()
    {
        InstallHSeriesPlugin();
        // The test's own licence answer (with no signed-in licence the program's licence manager
        // refuses every plugin); the WPF views' registerers are left out, as plugins run every
        // registerer when they load.
        using var host = new AltaHost(services =>
        {
            services.AddSingleton<IPluginLicenseManager, LicensedPlugins>();
            services.RemoveAll<IViewRegisterer>();
        });

        await host.Host.StartAsync();
        try
        {
            var registry = host.Services.GetRequiredService<IPluginRegistry>();
            Assert.Equal(["HSeriesGG", "NoteTaking"], registry.RegisteredPlugins.Select(p => p.Name).Order());
            Assert.Equal(PluginLoadState.Loaded, registry.RegisteredPlugins.Single(p => p.Name == "NoteTaking").LoadState);

            // The H-Series plugin's creator, on the services of the start, as the host calls it
            // (loaded through the host, its own view registerer needs WPF).
            var configuration = host.Services.GetRequiredService<PluginHost>().Loader.Configurations.Single(c => c.PluginManifest.PluginToken == "MPHS");
            var creator = new H2GrainGageDeviceCreator();
            var gauge = Assert.IsType<H2GrainGage>(await creator.CreatePlugin(configuration, host.Services));
            gauge.EnableEmulator = true;
            await gauge.Enable().WaitAsync(TimeSpan.FromSeconds(60));
            Assert.True(gauge.IsEnabled);
            Assert.NotNull(gauge.DspModule.FirmwareVersion);
            await gauge.Disable();
            await creator.DestroyPlugin();
        }
        finally
        {
            await host.Host.StopAsync();
        }
    }

    private sealed class LicensedPlugins : IPluginLicenseManager
    {
        public Platform CurrentPlatform => MirusPlatform.MirusStandard;
        public bool DemoEnabled => false;
        public Task<IPluginLicense?> GetLicense(PluginManifest pluginManifest) => Task.FromResult<IPluginLicense?>(null);
        public Task CheckLicenseValidity(PluginManifest pluginManifest) => Task.CompletedTask;
        public bool IsFeatureEnabled(string v) => false;
    }
}
