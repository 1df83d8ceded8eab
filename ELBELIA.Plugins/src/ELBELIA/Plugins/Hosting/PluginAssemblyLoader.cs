using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using ELBELIA.Alta.Plugins;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Plugins.Hosting;

public class PluginAssemblyLoader
{
    private readonly ILogger _logger;

    /// <summary>
    /// A dictionary of known plugin assemblies. These are assemblies that we
    /// explicitly loaded as part of loading the plugin and the specific
    /// versions are required by the plugin. They will never be unloaded while the application is running.
    /// </summary>
    private readonly ConcurrentDictionary<string, Assembly> _knownPluginAssemblies =
        new ConcurrentDictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

    public PluginAssemblyLoader(ILogger<PluginAssemblyLoader> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Subscribing here means every instance hooks the default context for the process
        // lifetime; the handler is never removed in this class, so each extra instance adds
        // another handler over its own cache.
        AssemblyLoadContext.Default.Resolving += WhenDefaultContextResolving;
    }

    /// <summary>
    /// Creates an instance of the specified type from the specified assembly under the plugin context
    /// </summary>
    /// <param name="assemblyName">The name of the assembly to load</param>
    /// <param name="typeName">The name of the type to load</param>
    /// <returns>An instance of the specified type</returns>
    public IPluginCreator GetCreatorFromAssembly(string assemblyName, string? assemblyPath, string typeName)
    {
        var assembly = GetOrLoadAssembly(assemblyName, assemblyPath);
        // Type lookup ignores case and throws when the type is absent rather than returning null.
        var type = assembly.GetType(typeName, true, true)!;

        // Requires a public parameterless constructor; a type that builds but is not an
        // IPluginCreator is rejected.
        if (Activator.CreateInstance(type) is not IPluginCreator t)
        {
            throw new InvalidOperationException("The specified type is not an IPluginCreator");
        }

        return t;
    }

    /// <summary>
    /// Gets or loads an assembly by name.
    /// </summary>
    /// <param name="assemblyName">The name of the assembly to load</param>
    /// <returns>The loaded assembly</returns>
    public Assembly GetOrLoadAssembly(string assemblyName, string? assemblyPath)
    {
        if (!_knownPluginAssemblies.TryGetValue(assemblyName, out Assembly? assembly))
        {
            // Falls back to assemblies already in the default context, matched by exact case, and
            // caches them so later resolution events can redirect to them.
            assembly = AssemblyLoadContext.Default.Assemblies
                .FirstOrDefault(a => a.GetName().Name == assemblyName);

            if (assembly is not null)
            {
                _knownPluginAssemblies.AddOrUpdate(assemblyName, _ => (Assembly)assembly,
                    (_, _) => (Assembly)assembly);
            }
        }

        if (assembly != null)
        {
            _logger.LogDebug("Assembly {0} already loaded.", assemblyName);
            return assembly;
        }

        // With no path the bare name is passed to LoadFromAssemblyPath, which requires an absolute
        // path, so this ends in the generic load exception below.
        var pathToLoad = string.IsNullOrEmpty(assemblyPath) ? assemblyName : assemblyPath;
        try
        {
            _logger.LogInformation("Loading dependency dll {0}.", assemblyPath);
            assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(pathToLoad);

            // Overwrites any entry for the same name, so the most recent load wins for later
            // lookups and redirects.
            _knownPluginAssemblies.AddOrUpdate(assemblyName, _ => (Assembly)assembly,
                (_, _) => (Assembly)assembly);
            return assembly;
        }
        catch (BadImageFormatException ex)
        {
            throw new PluginLoadException(String.Format(Alta.Properties.Resource.PluginAssemblyLoader_GetOrLoadAssembly_The_file_at_path__0__is_not_a__NET_assembly_or_is_missing_a_dependency_, assemblyPath), ex);
        }
        catch (Exception ex)
        {
            throw new PluginLoadException(String.Format(Alta.Properties.Resource.PluginAssemblyLoader_GetOrLoadAssembly_The_file_at_path__0__could_not_be_loaded_, assemblyPath), ex);
        }
    }

    /// <summary>
    /// Preload the configured assemblies that this Plugin needs.
    /// </summary>
    public void PreloadAssemblies(PluginConfiguration configuration)
    {
        // A manifest with no preload entries, null or empty, loads nothing.
        if (configuration.PluginManifest.AssembliesToPreload == null ||
            configuration.PluginManifest.AssembliesToPreload.Count == 0)
        {
            return;
        }

        foreach (var fileMatch in configuration.PluginManifest.AssembliesToPreload)
        {
            string[] foundFiles = configuration.FileSystem.Directory.GetFiles(configuration.PluginRoot,
                fileMatch,
                true);

            foreach (string foundFile in foundFiles)
            {
                // The key is the file name without extension, so the assembly is cached under that
                // even if its identity name differs.
                GetOrLoadAssembly(Path.GetFileNameWithoutExtension(foundFile),
                    foundFile);
            }
        }
    }

    /// <summary>
    /// The runtime calls this only after the default context fails to find an assembly by itself,
    /// so returning null lets normal failure proceed.
    /// </summary>
    private Assembly? WhenDefaultContextResolving(AssemblyLoadContext context, AssemblyName assemblyName)
    {
        // Don't try to resolve resources satellites
        if (string.IsNullOrEmpty(assemblyName.Name) ||
            assemblyName.Name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase) ||
            assemblyName.Name.EndsWith(".xmlserializers", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // If the requested assembly is a known plugin assembly, redirect to it.
        Assembly? assembly = _knownPluginAssemblies.GetValueOrDefault(assemblyName.Name);

        if (assembly == null)
        {
            return null;
        }

        _logger.LogInformation(
            "{AssemblyName} resolution was redirected to known plugin assembly",
            assemblyName);

        return assembly;
    }
}
