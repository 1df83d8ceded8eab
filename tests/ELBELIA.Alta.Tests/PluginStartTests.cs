/*
 * Starts the full AltaHost with plugins installed on disk the way the installer lays them out, and
 * checks plugin loading, enabling the H-Series gauge on its emulator, collection-aware
 * notifications and device error reporting. Each test writes manifests into the manifest root and
 * assemblies into the plugins root before StartAsync, because the host loads what it finds there
 * at start. Every host gets LicensedPlugins as its licence manager and loses its view registerers.
 * TestDeviceCreator and TestDevice form a minimal device plugin that is loaded from a copy of this
 * test assembly. Hosts are stopped in finally blocks, and the test-device tests delete their
 * manifest there as well.
 */
using System.Collections.Immutable;
using DorneBex.Licensing;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using DorneBex.Mvvm;
using ELBELIA.Devices.HSeriesGG;
using ELBELIA.Plugins.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using ELBELIA.Devices.DeviceProperties;
using ErrorEventArgs = ELBELIA.Devices.ErrorEventArgs;

namespace ELBELIA.Alta.Tests;

public class PluginStartTests
{
    /// <summary>
    /// One file per name is written to the plugin's Scripts folder at install.
    /// </summary>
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
        // The manifest comes from the test output folder and is saved unchanged into the manifest
        // root.
        var manifest = PluginManifest.FromFile(Path.Combine(AppContext.BaseDirectory, "MPHS.json"));
        manifest.Save(Path.Combine((string)paths.GetSpecialPath(MirusPaths.SpecialPath.ManifestPlugins), "MPHS.json"));
        // The plugin folder is the plugins root joined with the manifest's RelativeInstallPath.
        var folder = Directory.CreateDirectory(Path.Combine((string)paths.GetSpecialPath(MirusPaths.SpecialPath.WorkspacePlugins), manifest.RelativeInstallPath)).FullName;
        // The plugin assembly and every assembly the manifest lists for preloading are copied,
        // with overwrite on so a rerun over an earlier install does not fail.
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
            // Order sorts the names, so the check does not depend on registration order, and
            // exactly these two plugins must be registered.
            Assert.Equal(["HSeriesGG", "NoteTaking"], registry.RegisteredPlugins.Select(p => p.Name).Order());
            Assert.Equal(PluginLoadState.Loaded, registry.RegisteredPlugins.Single(p => p.Name == "NoteTaking").LoadState);

            // The H-Series plugin's creator, on the services of the start, as the host calls it
            // (loaded through the host, its own view registerer needs WPF).
            var configuration = host.Services.GetRequiredService<PluginHost>().Loader.Configurations.Single(c => c.PluginManifest.PluginToken == "MPHS");
            var creator = new H2GrainGageDeviceCreator();
            var gauge = Assert.IsType<H2GrainGage>(await creator.CreatePlugin(configuration, host.Services));
            // The emulator is switched on before Enable.
            gauge.EnableEmulator = true;
            // WaitAsync throws TimeoutException if enabling takes longer than 60 seconds.
            await gauge.Enable().WaitAsync(TimeSpan.FromSeconds(60));
            Assert.True(gauge.IsEnabled);
            // A firmware version on the DSP module is the test's sign that the enabled gauge
            // answered.
            Assert.NotNull(gauge.DspModule.FirmwareVersion);
            // The gauge is disabled before its creator is destroyed.
            await gauge.Disable();
            await creator.DestroyPlugin();
        }
        finally
        {
            // The host is stopped even when an assertion fails.
            await host.Host.StopAsync();
        }
    }

    /// <summary>
    /// The test device plugin installed as a plugin is (its manifest names this assembly), the host
    /// started with the test's licence answer, and the device enabled.
    /// </summary>
    private static async Task<(AltaHost, TestDevice)> StartWithTestDevice()
    {
        var paths = MirusPaths.Current;
        // The folder name "TestDevice" matches the manifest's RelativeInstallPath below, and the
        // copied file name matches its PluginAssemblyName.
        var folder = Directory.CreateDirectory(Path.Combine((string)paths.GetSpecialPath(MirusPaths.SpecialPath.WorkspacePlugins), "TestDevice")).FullName;
        File.Copy(typeof(TestDevice).Assembly.Location, Path.Combine(folder, "ELBELIA.Alta.Tests.dll"), true);
        // The $$ raw string makes {{ }} the interpolation holes, so single braces stay literal
        // JSON; a new PluginId is written on each run, and the creator name points at
        // TestDeviceCreator.
        File.WriteAllText(TestDeviceManifest, $$"""
            { "PluginId": "{{Guid.NewGuid()}}", "PluginName": "TestDevice", "PluginToken": "MPTD", "PluginType": "StandAloneDevice",
              "PluginFileType": "Dll", "FullyQualifiedCreatorName": "{{typeof(TestDeviceCreator).FullName}}", "PluginAssemblyName": "ELBELIA.Alta.Tests.dll",
              "RelativeInstallPath": "TestDevice", "MinimumMirusVersion": "3.0", "PluginVersion": "1.0.0", "Dependencies": [] }
            """);
        var host = new AltaHost(services =>
        {
            services.AddSingleton<IPluginLicenseManager, LicensedPlugins>();
            services.RemoveAll<IViewRegisterer>();
        });
        await host.Host.StartAsync();
        // PluginInterface is the object TestDeviceCreator.CreatePlugin returned, so it can be cast
        // to TestDevice.
        var device = (TestDevice)host.Services.GetRequiredService<IPluginRegistry>().RegisteredPlugins.Single(p => p.Name == "TestDevice").PluginInterface!;
        await device.Enable();
        // The device is already enabled, and the caller owns the host: it must stop it, dispose it
        // and delete TestDeviceManifest.
        return (host, device);
    }

    /// <summary>
    /// The path is worked out again on each read, from the current manifest root.
    /// </summary>
    private static string TestDeviceManifest => Path.Combine((string)MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.ManifestPlugins), "MPTD.json");

    [Fact]
    public async Task ALoadedPluginsCollectionAwareServiceHearsOfTheActivatedMapAndEachPlotPosition()
    {
        var (host, device) = await StartWithTestDevice();
        try
        {
            // Activating a map is expected to pass its identifiers to the device as a
            // collection-aware service.
            await host.ActivateNewMap("Plots");
            Assert.NotNull(device.Identifiers);

            // The navigation starts at range 1, row 1 in serpentine harvest order.
            var navigation = new NavigationData("plots", NavigationOrder.Harvest, 1, new PlotPosition(1, 1), NavigationPattern.Serpentine, NavigationDirection.Up, NavigationDirection.Right, false);
            // Sounds are played through System.Media, which is not here.
            var navigator = new Navigator(StandIn.Create<INavigationSoundPlayer>([]), new MapSize(4, 4), NavigationPattern.Serpentine, 1, NavigationOrder.Harvest,
                new PlotPosition(1, 1), new PlotPosition(1, 1), new PlotPosition(1, 1), NavigationDirection.Up, NavigationDirection.Right);
            await host.Services.GetRequiredService<INavigatorActivator>().ActivateNavigator(null!, navigation, navigator);
            // After activation the device's position equals the navigator's start, range 1, row 1.
            Assert.Equal((1, 1), (device.DataPosition.Range, device.DataPosition.Row));

            await navigator.MoveToNextLocation();
            // After one move the collector position is no longer (1, 1), and the device must hold
            // that new range and row.
            var plot = navigator.CurrentCollectorPiece.CurrentCollector;
            Assert.NotEqual(new PlotPosition(1, 1), plot);
            Assert.Equal((plot.Range, plot.Row), (device.DataPosition.Range, device.DataPosition.Row));
        }
        finally
        {
            // The manifest is deleted before the host stops, so later hosts do not load the test
            // device.
            File.Delete(TestDeviceManifest);
            await host.Host.StopAsync();
            host.Dispose();
        }
    }

    [Fact]
    public async Task AnErrorOfAnEnabledDeviceReachesTheUser()
    {
        var (host, device) = await StartWithTestDevice();
        try
        {
            // The error's caption is the text the notification check below looks for.
            device.RaiseError("The chamber is jammed", "Test device error");
            Assert.True(await host.HasNotification("Test device error"));
        }
        finally
        {
            File.Delete(TestDeviceManifest);
            await host.Host.StopAsync();
            host.Dispose();
        }
    }

    /// <summary>
    /// A licence manager that finds no licence and validates every manifest without throwing, with
    /// demo mode and all features off.
    /// </summary>
    private sealed class LicensedPlugins : IPluginLicenseManager
    {
        public Platform CurrentPlatform => MirusPlatform.MirusStandard;
        public bool DemoEnabled => false;
        public Task<IPluginLicense?> GetLicense(PluginManifest pluginManifest) => Task.FromResult<IPluginLicense?>(null);
        public Task CheckLicenseValidity(PluginManifest pluginManifest) => Task.CompletedTask;
        public bool IsFeatureEnabled(string v) => false;
    }
}

/// <summary>A device plugin of the test's own: a stand-alone device that takes what collection-aware services are told.</summary>
public sealed class TestDeviceCreator : IPluginCreator
{
    /// <summary>
    /// Set only by CreatePlugin; RegisterServices dereferences it with the null-forgiving operator,
    /// so CreatePlugin must run first.
    /// </summary>
    private TestDevice? _device;
    public ImmutableDictionary<string, object>? ConfigurationData => null;
    public Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider) =>
        Task.FromResult<IEnableable>(_device = new TestDevice(serviceProvider.GetRequiredService<ILoggerFactory>()));
    public Task DestroyPlugin() => Task.CompletedTask;
    /// <summary>
    /// The device is registered as ICollectionAware, which is how it receives the map identifiers
    /// and data positions the tests check.
    /// </summary>
    public void RegisterServices(IPluginServiceRegistrar serviceRegistrar) => serviceRegistrar.RegisterService((ICollectionAware)_device!);
}

/// <summary>
/// A device with no hardware: enabling always succeeds, and the other lifecycle steps complete at
/// once.
/// </summary>
public sealed class TestDevice(ILoggerFactory loggerFactory) : Device(loggerFactory), ICollectionAware
{
    public override string Name => "TestDevice";
    public override string Version => "1.0.0";
    public override string DisplayName => Name;
    public override IDescriptionProvider DescriptionProvider => null!;
    /// <summary>
    /// Both properties start null and are filled in by whoever uses the device as ICollectionAware.
    /// </summary>
    public DataPosition DataPosition { get; set; } = null!;
    public IdentifierConfiguration Identifiers { get; set; } = null!;
    public Task SetupForCollect() => Task.CompletedTask;
    /// <summary>An error the user can neither retry nor abort, so nothing waits on an answer.</summary>
    public void RaiseError(string message, string caption) => RaiseErrorOccurred(new ErrorEventArgs(message) { Caption = caption, CanRetry = false });
    protected override Task<bool> EnableDevice() => Task.FromResult(true);
    protected override Task DisableDevice() => Task.CompletedTask;
    protected override Task DisableDiagnosticsCore() => Task.CompletedTask;
    protected override Task EnableDiagnosticsCore() => Task.CompletedTask;
    protected override Task RefreshSettingsCore() => Task.CompletedTask;
    protected override Task SaveSettingsCore() => Task.CompletedTask;
}
