/*
 * Tests plugin loading through PluginTestHost. Manifests are written to the test host's plugin
 * folder and PluginHost.LoadPlugins is run; the registry is then checked for load order, load
 * state, load errors, registered services and its enabled and loaded filters. ServiceManifest
 * copies the built-in note-taking manifest under a new id and name with the given dependencies, so
 * one creator serves several plugins. The theory checks that a shipped manifest names a creator
 * that its own assembly holds.
 */
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using ELBELIA.Plugins.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Plugins.Tests;

public class PluginHostTests
{
    /// <summary>A second service plugin built by the note-taking creator, named apart.</summary>
    private static PluginManifest ServiceManifest(string name, params Guid[] dependencies)
    {
        var manifest = NoteTakingServicePluginCreator.BuiltinManifest;
        // A fresh id keeps the copy from clashing with the built-in note-taking plugin.
        manifest.PluginId = Guid.NewGuid();
        // Name, display name, token and install path all take the given name.
        manifest.PluginName = manifest.DisplayName = manifest.PluginToken = manifest.RelativeInstallPath = name;
        // Each id becomes a dependency entry; passing no ids gives an empty array.
        manifest.Dependencies = dependencies.Select(id => new ComponentDependency { ComponentId = id }).ToArray();
        return manifest;
    }

    [Fact]
    public async Task HostLoadsManifestsInDependencyOrderAndRegistersTheirServices()
    {
        await using var test = new PluginTestHost();
        var noteTaking = NoteTakingServicePluginCreator.BuiltinManifest;
        var dependent = ServiceManifest("Dependent", noteTaking.PluginId);
        // The dependent is written before its dependency, so the order asserted below comes from
        // the dependency, not from the write order.
        test.WriteManifest(dependent);
        test.WriteManifest(noteTaking);

        await test.Services.GetRequiredService<PluginHost>().LoadPlugins();

        // The dependent waits for its dependency, so it is registered after it.
        Assert.Equal(["NoteTaking", "Dependent"], test.Registry.RegisteredPlugins.Select(p => p.Name));
        Assert.All(test.Registry.RegisteredPlugins, p => Assert.Equal(PluginLoadState.Loaded, p.LoadState));
        Assert.IsType<NoteTakingServicePlugin>(test.Plugin("NoteTaking").PluginInterface);
        // Each plugin's creator registered its services in the registry the application resolves.
        Assert.Single(test.Registry.GetServices<IPluginLicenseValidator>(test.Plugin("Dependent")));
        Assert.Same(test.Registry, test.Services.GetRequiredService<IPluginHost>().Registry);
    }

    [Fact]
    public async Task MissingDependencyAndUnresolvedCreatorFailThoseManifestsOnly()
    {
        await using var test = new PluginTestHost();
        test.WriteManifest(NoteTakingServicePluginCreator.BuiltinManifest);
        // The random id matches no written manifest, so this dependency can never be met.
        test.WriteManifest(ServiceManifest("Orphan", Guid.NewGuid()));
        var unresolved = ServiceManifest("Unresolved");
        unresolved.FullyQualifiedCreatorName = "ELBELIA.Plugins.NoSuchCreator";
        test.WriteManifest(unresolved);

        await test.Host.LoadPlugins();

        // The other manifests' failures do not stop the plugin that has no problem.
        Assert.Equal(PluginLoadState.Loaded, test.Plugin("NoteTaking").LoadState);
        var orphan = test.Plugin("Orphan");
        Assert.Equal(PluginLoadState.Failed, orphan.LoadState);
        Assert.IsType<PluginMissingDependencyException>(orphan.LoadError);
        // A missing dependency leaves a repair function on the failed plugin.
        Assert.NotNull(orphan.RepairFunction);
        var unresolvedPlugin = test.Plugin("Unresolved");
        Assert.Equal(PluginLoadState.Failed, unresolvedPlugin.LoadState);
        Assert.IsType<TypeLoadException>(unresolvedPlugin.LoadError);
        Assert.Null(unresolvedPlugin.PluginInterface);
    }

    [Fact]
    public async Task EnabledAndLoadedFiltersTogetherLeaveOutAPluginThatFailedToLoad()
    {
        await using var test = new PluginTestHost();
        test.WriteManifest(NoteTakingServicePluginCreator.BuiltinManifest);
        test.WriteManifest(ServiceManifest("Orphan", Guid.NewGuid()));
        await test.Host.LoadPlugins();
        var noteTaking = (IPlugin<IServicePlugin>)test.Plugin("NoteTaking");
        // Only NoteTaking is enabled; Orphan fails to load and is never enabled.
        await noteTaking.PluginInterface!.Enable();

        // With both filters, a plugin must be loaded and enabled to be returned.
        var plugins = test.Registry.GetPlugins<IServicePlugin>(requireEnabledPlugin: true, requireLoadedPlugin: true);

        Assert.Equal([noteTaking], plugins);
    }

    [Theory]
    [InlineData("MPCA.json", typeof(ConditionalActionPlugin.PluginCreator))]
    public void ShippedManifestNamesACreatorItsAssemblyHolds(string manifestFile, Type creatorType)
    {
        var manifest = PluginTestHost.ShippedManifest(manifestFile);
        var loader = new PluginAssemblyLoader(NullLogger<PluginAssemblyLoader>.Instance);

        // The assembly name without ".dll" is paired with its path in the test output folder.
        var creator = loader.GetCreatorFromAssembly(manifest.PluginAssemblyName.Replace(".dll", string.Empty),
            Path.Combine(AppContext.BaseDirectory, manifest.PluginAssemblyName), manifest.FullyQualifiedCreatorName);

        Assert.IsType(creatorType, creator);
        // The manifest's assembly file name must match the assembly that defines the creator.
        Assert.Equal(creatorType.Assembly.GetName().Name + ".dll", manifest.PluginAssemblyName);
    }
}
