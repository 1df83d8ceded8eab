/*
 * Checks that plugin packages put in the bundles folder beside the test binaries end up in the
 * installed plugin root. This happens both when BundledPluginsInstaller is called directly and
 * during a quiet /install run of QuietBootstrapper. A module initializer points MIRUS_DATA_ROOT at
 * a temporary folder before MirusPaths is read. The constructor creates the data root and the
 * bundles folder, Bundle packs a fake DLL and its manifest into that folder, and Dispose removes
 * all three folders so each test starts empty.
 */
using System.Runtime.CompilerServices;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.PluginManager;
using Microsoft.Extensions.Logging.Abstractions;
using WixToolset.BootstrapperApplicationApi;

// Every quiet install reads the one bundles folder beside the tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class BundledPluginsInstallerTests : IDisposable
{
    /// <summary>Plugins land below a temporary data root, set before MirusPaths is first read.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataRoot() =>
        Environment.SetEnvironmentVariable("MIRUS_DATA_ROOT", Directory.CreateTempSubdirectory("installer-data-").FullName);

    private readonly DirectoryInfo _work = Directory.CreateTempSubdirectory("installer-plugins-");
    /// <summary>
    /// One folder is shared by every test, which is why parallel runs are turned off.
    /// </summary>
    private readonly string _bundles = Path.Combine(AppContext.BaseDirectory, "bundles");

    public BundledPluginsInstallerTests()
    {
        // The installed product's data root; plugins are refused without it.
        Directory.CreateDirectory(MirusPaths.Current.ApplicationDataRoot);
        Directory.CreateDirectory(_bundles);
    }

    public void Dispose()
    {
        Directory.Delete(_bundles, true);
        Directory.Delete(MirusPaths.Current.ApplicationDataRoot, true);
        _work.Delete(true);
    }

    [Fact]
    public void BundledPlugins_AreInstalledIntoThePluginRoot_DependenciesFirst()
    {
        // Zulu takes this id as its PluginId and Alpha's dependency names it, so Alpha needs Zulu.
        var baseId = Guid.NewGuid();
        Bundle("Alpha", new ComponentDependency { ComponentId = baseId, ComponentName = "Zulu", MinimumComponentVersion = new Version(1, 0) });
        Bundle("Zulu", null, baseId);
        var installing = new List<string>();

        new BundledPluginsInstaller(new StandInEngine(new QuietBootstrapper(), new StandInEngineSettings()), NullLogger.Instance)
            .InstallDeviceBundles(installing.Add);

        // Alpha is bundled first, yet Zulu must be reported first because Alpha depends on it.
        Assert.Equal(["Zulu", "Alpha"], installing);
        var plugins = MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.InstalledPluginsRoot);
        Assert.True(File.Exists(Path.Combine(plugins, "Zulu", "Zulu.dll")));
        Assert.True(File.Exists(Path.Combine(plugins, "Alpha", "Alpha.dll")));
    }

    [Fact]
    public void QuietInstall_InstallsTheBundledPlugins()
    {
        Bundle("Alpha", null);

        QuietBootstrapper.Run(Path.Combine(_work.FullName, "bundle.state"), "/install");

        Assert.Equal("Alpha", Assert.Single(PluginManifestHelper.GetInstalledManifests(MirusPaths.Current, null)).PluginName);
    }

    private void Bundle(string name, ComponentDependency? dependency, Guid? id = null)
    {
        var file = Path.Combine(_work.FullName, name + ".dll");
        // The DLL holds only its name, since the tests check where the file lands and not what it
        // loads.
        File.WriteAllText(file, name);
        var manifest = new PluginManifest
        {
            PluginName = name,
            PluginToken = name,
            DisplayName = name,
            PluginId = id ?? Guid.NewGuid(),
            PluginVersion = new Version(1, 0),
            MinimumMirusVersion = new Version(1, 0),
            PluginFileType = PluginFileType.Dll,
            RelativeInstallPath = name,
            Dependencies = dependency is null ? null : [dependency]
        };
        // The package is saved under the package extension in the bundles folder, where both
        // install paths look for it.
        new MirusPluginPackage(manifest, MirusPaths.Current, NullLoggerFactory.Instance, file)
            .Save(Path.Combine(_bundles, name + MirusPluginPackage.Extension));
    }
}
