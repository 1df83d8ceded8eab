using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.PluginManager;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WixToolset.BootstrapperApplicationApi;

/// <summary>
/// Resolves and installs bundled MirusPlugins from the bundles directory beside the application, handling
/// dependency ordering and failures gracefully.
/// </summary>
public sealed class BundledPluginsInstaller
{
    private readonly IEngine _engine;
    private readonly ILogger _logger;

    public BundledPluginsInstaller(IEngine engine, ILogger logger)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void InstallDeviceBundles(Action<string>? setMessage = null)
    {
        var bundlesPath = Path.Combine(AppContext.BaseDirectory, "bundles");
        _logger.LogInformation("searching for bundles in {0}", bundlesPath);
        if (!Directory.Exists(bundlesPath))
        {
            // This message goes to the bootstrapper engine log rather than _logger, so it is
            // written even though no bundles directory exists.
            _engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard, "Skipping bundle install. No bundles to install.");
            return;
        }

        var bundleFiles = Directory.GetFiles(bundlesPath, $"*{MirusPluginPackage.Extension}").ToList();
        var paths = MirusPaths.Current;
        _logger.LogInformation("Starting plugin bundle installation...{Count} bundle(s) found", bundleFiles.Count);

        if (bundleFiles.Count == 0)
        {
            return;
        }

        // Create package instances

        _logger.LogInformation("Validating plugin dependencies...");
        var packages = new List<MirusPluginPackage>();
        foreach (var bundle in bundleFiles)
        {
            MirusPluginPackage package;
            try
            {
                package = new MirusPluginPackage(bundle, paths, new LoggerFactoryWrapper(_logger));

                _logger.LogInformation("Created package from bundle {0}", bundle);
                package.Open();
                _logger.LogInformation("Opened package in preparation for install");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create or open package from bundle {0}", bundle);
                // A bundle that fails to create or open is left out of the graph. Packages
                // depending on it get no edge to it and are still attempted, and their install may
                // then fail and be logged.
                continue;
            }

            // At this point, we should have all of the other packages because we only append a package after everything is ready.
            // So we can say this:
            // 1. For all other packages
            // 2. Any of their manifests is not null
            // 3. And one of their dependencies is equal to at least one of the manifests in our current package.
            // 4. Then add that to our dependency packages.
            // 5. Repeat for our current package.
            // Basically, map out dependency trees so we can verify that all of the dependencies are resolved before attempting to install as many packages as
            // possible at one time.
            foreach (var otherPackage in packages)
            {
                // Edges are found in both directions against every earlier package, so a
                // dependency is recorded whatever order the files are listed in. A match is by
                // plugin name only, with no version check. A manifest with null Dependencies
                // counts as having none.
                if (otherPackage.Manifests.Any(otherPackageManifest => otherPackageManifest.Dependencies?.Any(dependency => package.Manifests.Any(packageManifest => packageManifest.PluginName.Equals(dependency.ComponentName))) ?? false))
                {
                    otherPackage.DependencyPackages.Add(package);
                }

                if (package.Manifests.Any(packageManifest => packageManifest.Dependencies?.Any(dependency => otherPackage.Manifests.Any(otherPackageManifest => otherPackageManifest.PluginName.Equals(dependency.ComponentName))) ?? false))
                {
                    package.DependencyPackages.Add(otherPackage);
                }
            }

            // The package is appended only after its edges are linked, so the loop above only ever
            // compares fully opened packages.
            packages.Add(package);
        }

        // Order by dependencies of other packages
        var sortedPackages = TopologicalSort(packages);

        // One by one...we're worried about locking if we do anything else and lots of things will attempt to commit configuration if we install in parallel.
        foreach (var package in sortedPackages)
        {
            // Packages that are already installed are skipped. They still take part in the sort,
            // so their dependents keep their place after them.
            if (!package.Installed)
            {
                TryInstallPackage(package, setMessage);
            }
        }

        _logger.LogInformation("Plugin bundle installation complete");
    }

    /// <summary>
    /// Simply groups packages in order such that any package in the list that depends on another is installed after that package.
    /// </summary>
    private List<MirusPluginPackage> TopologicalSort(List<MirusPluginPackage> packages)
    {
        // DependencyCount holds, for each package, how many of its in-group dependencies are not
        // yet placed in the sorted list. A package with two such dependencies starts at 2 and is
        // queued only once both have been dequeued.
        var dependencyCount = new Dictionary<MirusPluginPackage, int>();

        // Initialize count
        foreach (var pkg in packages)
        {
            if (!dependencyCount.ContainsKey(pkg))
            {
                dependencyCount[pkg] = 0;
            }

            foreach (var dep in pkg.DependencyPackages)
            {
                // Only count dependencies that are in this group
                if (packages.Contains(dep))
                {
                    dependencyCount[pkg]++;
                }
            }
        }

        // Queue all packages with zero dependencies
        var queue = new Queue<MirusPluginPackage>();
        foreach (var pkg in packages)
        {
            if (dependencyCount[pkg] == 0)
            {
                queue.Enqueue(pkg);
            }
        }

        var sorted = new List<MirusPluginPackage>();

        // A package is enqueued only when its count reaches zero, which happens once, so no
        // package can appear twice in the sorted list.
        while (queue.Count > 0)
        {
            var pkg = queue.Dequeue();
            sorted.Add(pkg);

            // Decrement dependency count for packages that depend on this one
            foreach (var otherPkg in packages)
            {
                // This scans every package for each dequeued one, so the sort is quadratic in the
                // number of bundles. That is acceptable for the small sets found beside an
                // installer.
                if (otherPkg.DependencyPackages.Contains(pkg))
                {
                    dependencyCount[otherPkg]--;
                    if (dependencyCount[otherPkg] == 0)
                    {
                        queue.Enqueue(otherPkg);
                    }
                }
            }
        }

        // Detect circular dependencies
        if (sorted.Count != packages.Count)
        {
            // Packages left over are those in a cycle or depending on one. Throwing here
            // propagates out of InstallDeviceBundles, so a cycle stops every bundle from
            // installing, not just the packages in it.
            var problemPackages = packages.Except(sorted).ToList();
            var problemNames = string.Join(", ", problemPackages.Select(p => p.FileName));
            throw new InvalidOperationException($"Circular dependency detected in packages: {problemNames}");
        }

        return sorted;
    }

    private void TryInstallPackage(MirusPluginPackage package, Action<string>? setMessage)
    {
        try
        {
            setMessage?.Invoke(package.FileName);
            // Manifest may be null, so the start message is only logged when there is one, and
            // later messages fall back to "Unknown".
            if (package.Manifest != null)
            {
                _logger.LogInformation("[PLUGIN] Installing {PluginName} v{PluginVersion}...", package.Manifest.PluginName, package.Manifest.PluginVersion);
            }

            package.Install(CancellationToken.None);
            _logger.LogInformation("Installation of bundle at {Bundle} completed successfully.", package.FilePath);
            _logger.LogInformation("[PLUGIN-OK] Successfully installed: {PluginName}", package.Manifest?.PluginName ?? "Unknown");
        }
        catch (Exception ex)
        {
            // Log error but don't halt installer - plugin installation failures should not block MIRUS installation
            _logger.LogError(ex, "[PLUGIN-FAIL] Installation failed: {PluginName} ({Bundle}) - {Error}", package.Manifest?.PluginName ?? "Unknown", package.FilePath, ex.Message);
        }
    }

    /// <summary>
    /// Simple wrapper that satisfies ILoggerFactory by always giving back the supplied logger.
    /// </summary>
    private sealed class LoggerFactoryWrapper : ILoggerFactory
    {
        private readonly ILogger _logger;

        public LoggerFactoryWrapper(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Dispose()
        {
            // nothing to free
        }

        /// <summary>
        /// The category name is ignored, so every logger the package creates writes through the
        /// single installer logger.
        /// </summary>
        public ILogger CreateLogger(string categoryName)
        {
            return _logger;
        }

        public void AddProvider(ILoggerProvider provider)
        {
            // no-op
        }
    }
}
