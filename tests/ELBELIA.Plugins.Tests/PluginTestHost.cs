/*
 * Sets up the plugin tests' container and its folders. A module initializer gives the whole test
 * run one data root through an environment variable. Each PluginTestHost owns a temporary folder
 * holding Plugins, a .plugins manifest folder inside it, and Config, and builds a service provider
 * from the two composition roots plus the test's own registrations. Tests write manifests, copy
 * assemblies out of the test output folder, then resolve the host and registry, which are created
 * on first use. InlineDispatcher runs dispatched work at once on the caller, and StandIn answers
 * interface calls from a dictionary of handlers keyed by member name.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Licensing;
using DorneBex.Mvvm;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.Devices;
using ELBELIA.Devices.Scripting;
using ELBELIA.Plugins;
using ELBELIA.Plugins.Hosting;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELBELIA.Plugins.Tests;

/// <summary>
/// Path is a static field initializer, so the folder is created the first time the class is
/// touched, which Initialize does.
/// </summary>
internal static class TestDataRoot
{
    /// <summary>The application data root (MirusPaths) for the whole test run, set before first use.</summary>
    public static readonly string Path = Directory.CreateTempSubdirectory("plugins-data").FullName;

    /// <summary>
    /// A module initializer runs once when the test assembly loads, before any test, so the
    /// variable is set before any code can read it.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("MIRUS_DATA_ROOT", Path);
        // The delete is recursive, so the folder goes at process exit with everything tests wrote
        // under it.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Path, true);
    }
}

/// <summary>
/// The program side of a start as the programs' composition gives it (LorroMexCompositionRoot and
/// HmPluginsCompositionRoot), with the host configured on a temporary manifest root, plugins root
/// and configuration root. The application services plugins resolve are test stand-ins.
/// </summary>
internal sealed class PluginTestHost : IAsyncDisposable
{
    /// <summary>
    /// configure runs after all default registrations; with Microsoft's container the last
    /// registration of a service type wins a single resolution, so a test can override any default
    /// here.
    /// </summary>
    public PluginTestHost(Action<IServiceCollection>? configure = null)
    {
        Root = Directory.CreateTempSubdirectory("plugin-host").FullName;
        // The manifest folder is nested inside Plugins, so creating it also creates the plugins
        // root, which is why that path is only combined and not created.
        ManifestRoot = Directory.CreateDirectory(System.IO.Path.Combine(Root, "Plugins", ".plugins")).FullName;
        PluginsRoot = System.IO.Path.Combine(Root, "Plugins");
        ConfigurationRoot = Directory.CreateDirectory(System.IO.Path.Combine(Root, "Config")).FullName;

        var services = new ServiceCollection();
        services.AddLogging();
        LorroMexCompositionRoot.Compose(services);
        HmPluginsCompositionRoot.Compose(services);
        // The factory runs when the configuration is first resolved, not here; LicenseManager is
        // already set because property initializers run before the constructor body.
        services.AddSingleton(c =>
        {
            var configuration = new PluginHostConfiguration(c.GetRequiredService<FileSystem>(), LicenseManager);
            configuration.ConfigurePaths(PluginsRoot, ManifestRoot, ConfigurationRoot);
            configuration.ConfigureHostVersion(new Version(10, 0, 0));
            return configuration;
        });
        services.AddSingleton<IViewFactory, ViewFactory>();
        // IViewModelFactory is answered by whatever the composition registered for
        // IPluginHostViewModelFactory.
        services.AddSingleton<IViewModelFactory>(c => c.GetRequiredService<IPluginHostViewModelFactory>());
        services.AddSingleton<IViewModelLocator, ViewModelLocator>();
        services.AddSingleton<IAsyncDispatcher, InlineDispatcher>();
        // An empty handler table makes every member of the settings provider return its default
        // value.
        services.AddSingleton(StandIn.Create<IApplicationSettingsProvider>(new()));
        services.AddSingleton<IScriptingService, PythonScriptingService>();
        // Transient, so each resolution asks the scripting service for a new runner.
        services.AddTransient(c => c.GetRequiredService<IScriptingService>().CreateScriptRunner());
        configure?.Invoke(services);
        // The provider is built once; registrations made afterwards have no effect.
        Services = services.BuildServiceProvider();
    }

    public string Root { get; }
    public string ManifestRoot { get; }
    public string PluginsRoot { get; }
    public string ConfigurationRoot { get; }
    public TestLicenseManager LicenseManager { get; } = new();
    public ServiceProvider Services { get; }

    /// <summary>The host the composition creates.</summary>
    public PluginHost Host => Services.GetRequiredService<PluginHost>();

    public IPluginRegistry Registry => Services.GetRequiredService<IPluginRegistry>();

    public string WriteManifest(PluginManifest manifest)
    {
        // The file name is the plugin token plus the manifest extension, so a second manifest with
        // the same token overwrites the first.
        string path = System.IO.Path.Combine(ManifestRoot, manifest.PluginToken + PluginManifest.Extension);
        manifest.Save(path);
        return path;
    }

    /// <summary>Reads a manifest the build ships beside a plugin assembly.</summary>
    public static PluginManifest ShippedManifest(string fileName) =>
        PluginManifest.FromFile(System.IO.Path.Combine(AppContext.BaseDirectory, fileName));

    /// <summary>Installs a plugin assembly under the plugins root, where its manifest says it lives.</summary>
    public void Install(PluginManifest manifest, params string[] files)
    {
        // CreateDirectory returns an existing folder unchanged, and the copy overwrites, so
        // installing twice replaces the files; only each file's name is kept in the target folder.
        string folder = Directory.CreateDirectory(System.IO.Path.Combine(PluginsRoot, manifest.RelativeInstallPath)).FullName;
        foreach (string file in files)
            File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, file), System.IO.Path.Combine(folder, System.IO.Path.GetFileName(file)), true);
    }

    /// <summary>
    /// Single throws when no registered plugin has the name or when several do.
    /// </summary>
    public IPlugin Plugin(string name) => Registry.RegisteredPlugins.Single(p => p.Name == name);

    /// <summary>
    /// The provider is disposed first so its singletons let go of files before the folder is
    /// deleted.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        Directory.Delete(Root, true);
    }
}

/// <summary>The licence manager a test sets: the platform it reports, every plugin licence valid.</summary>
internal sealed class TestLicenseManager : IPluginLicenseManager
{
    /// <summary>
    /// Settable, so a test can change the platform the plugins see.
    /// </summary>
    public Platform CurrentPlatform { get; set; } = MirusPlatform.MirusStandard;
    public bool DemoEnabled => false;
    public Task<IPluginLicense?> GetLicense(PluginManifest pluginManifest) => Task.FromResult<IPluginLicense?>(null);
    public Task CheckLicenseValidity(PluginManifest pluginManifest) => Task.CompletedTask;
    public bool IsFeatureEnabled(string v) => false;
}

/// <summary>
/// Every call runs synchronously on the calling thread, and CheckAccess always reports access, so
/// nothing is ever queued.
/// </summary>
internal sealed class InlineDispatcher : IAsyncDispatcher
{
    public void BeginInvoke(Action action) => action();
    public bool CheckAccess() => true;
    public void Invoke(Action action) => action();
    public T Invoke<T>(Func<T> action) => action();
    public Task BeginInvoke(Func<Task> action) => action();
    public Task Invoke(Func<Task> action) => action();
    public Task<T> Invoke<T>(Func<Task<T>> action) => action();
}

/// <summary>
/// Test stand-in for an interface: each call runs the handler given for its member name; any other
/// call returns a default (a completed task for asynchronous members).
/// </summary>
public class StandIn : DispatchProxy
{
    /// <summary>
    /// Starts empty so a proxy never looks up a null table.
    /// </summary>
    private Dictionary<string, Func<object?[], object?>> _handlers = [];

    /// <summary>
    /// Create&lt;T, StandIn&gt; builds a generated type deriving from StandIn and implementing T;
    /// the cast goes through object because T and StandIn are not related at compile time.
    /// </summary>
    public static T Create<T>(Dictionary<string, Func<object?[], object?>> handlers) where T : class
    {
        var proxy = Create<T, StandIn>();
        ((StandIn)(object)proxy)._handlers = handlers;
        return proxy;
    }

    /// <summary>
    /// Handlers are matched by name only, so overloads share one handler; null arguments are passed
    /// on as an empty array.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (_handlers.TryGetValue(method!.Name, out var handler))
            return handler(args ?? []);

        var type = method.ReturnType;
        if (type == typeof(void)) return null;
        if (type == typeof(Task)) return Task.CompletedTask;
        // A Task<T> result is built by calling Task.FromResult for T through reflection with T's
        // default: Task<int> completes with 0, Task<string> with null.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = type.GenericTypeArguments[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
        }

        // Value types get their default instance, so a ValueTask return is the default ValueTask,
        // which counts as already completed.
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}
