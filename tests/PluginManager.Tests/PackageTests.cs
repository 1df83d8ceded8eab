/*
 * Exercises the plugin manager through a composed host. The creator view model writes a package
 * into the Downloads folder. The install screen and MirusPluginPackage install it under the plugin
 * root and write a manifest into TestRoot.InstalledManifests. PluginViewModel rows then uninstall,
 * repair or offer to reinstall it. Most tests run inside UiThread.Run and read results from host
 * notifications, either by scanning host.Notifications or by awaiting WaitForNotification for a
 * caption, whose Actions answer confirmation prompts. MakePackage saves and reopens a one-script
 * package for tests that skip the creator.
 */
using DorneBex.Core.IO;
using DorneBex.Mvvm.Notification;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.PluginManager;
using ELBELIA.PluginManager.ViewModels;
using ELBELIA.Plugins;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Resources = ELBELIA.PluginManager.Core.Properties.Resources;

namespace PluginManager.Tests;

/// <summary>The plugin creator, install screen and plugin rows, as the composed host gives them.</summary>
public class PackageTests
{
    /// <summary>
    /// Full round trip: create, install through the screen, list, uninstall with confirmation, then
    /// list again to see the uninstalled row.
    /// </summary>
    [Fact]
    public void CreatedPackageIsInstalledIntoThePluginRootAndUninstalled() => UiThread.Run(async () =>
    {
        // Every test shares TestRoot's folders, so each one clears them before writing anything.
        TestRoot.Clear();
        using var host = new ComposedHost();
        var files = TestRoot.CreateFolder();
        File.WriteAllText(files.CombineWithFilePath("grain.py"), "print('grain')");
        // A second file of arbitrary bytes goes into the package beside the script; only grain.py
        // is checked after install.
        File.WriteAllBytes(files.CombineWithFilePath("grain.png"), [1, 2, 3]);

        var creator = host.Services.GetRequiredService<PluginCreatorViewModel>();
        creator.AddFileCommand.Execute(files.CombineWithFilePath("grain.py").FullPath);
        creator.AddFileCommand.Execute(files.CombineWithFilePath("grain.png").FullPath);
        creator.PluginToken = "grain";
        creator.AssemblyName = "grain";
        creator.PluginVersion = "2.0.1";
        creator.MinimumMirusVersion = "1.0";
        creator.RelativeInstallPath = "Grain";
        await creator.CreatePackageCommand.ExecuteAsync(null);

        // The package name joins token and version: "grain" and "2.0.1" give grain-2.0.1 followed
        // by MirusPluginPackage.Extension.
        var packageFile = PluginManagerPaths.Current.GetSpecialPath(PluginManagerPaths.SpecialPath.Downloads)
            .CombineWithFilePath("grain-2.0.1" + MirusPluginPackage.Extension);
        Assert.True(packageFile.Exists);

        // The saved file is read into a new package object and opened before the install screen
        // receives it.
        var package = new MirusPluginPackage(packageFile, TestRoot.Paths, host.Services.GetRequiredService<ILoggerFactory>());
        package.Open();
        var screen = new InstallPluginMessage(package);
        await screen.Show();
        var install = screen.ViewModel!;
        Assert.Equal("grain", install.PluginName);
        // Nothing is installed after the clear, so the screen must offer the plain Install action.
        Assert.Equal(Resources.Install, install.InstallAction);
        await install.StartInstallationCommand.ExecuteAsync(null);

        Assert.Contains(host.Notifications, n => n.Caption == Resources.InstallCompleteCaption);
        // The install folder is the Plugins special path joined with RelativeInstallPath "Grain",
        // and the manifest is stored under the token as grain.json.
        var pluginFolder = TestRoot.Paths.GetSpecialPath(MirusPaths.SpecialPath.Plugins).Combine("Grain");
        Assert.True(pluginFolder.CombineWithFilePath("grain.py").Exists);
        Assert.True(TestRoot.InstalledManifests.CombineWithFilePath("grain.json").Exists);

        var list = host.Services.GetRequiredService<PluginListViewModel>();
        // The list is filled from the manifest helper by FindPlugins; it is called again after
        // uninstalling to reread the state.
        list.FindPlugins(host.Services.GetRequiredService<IManifestHelper>());
        var row = Assert.Single(list.Plugins);
        Assert.Equal(PluginState.InstalledActive, row.PluginState);

        row.UninstallCommand.Execute(null);
        // Uninstall asks through a notification captioned AreYouSure; Actions[0] confirms here,
        // while the lock test declines with Actions[1].
        var confirmation = await host.WaitForNotification(Resources.AreYouSure);
        await confirmation.Actions[0].ExecuteAsync(null);

        Assert.False(pluginFolder.Exists);
        Assert.False(TestRoot.InstalledManifests.CombineWithFilePath("grain.json").Exists);
        // The plugin stays listed, uninstalled, with its package kept for reinstalling.
        list.FindPlugins(host.Services.GetRequiredService<IManifestHelper>());
        row = Assert.Single(list.Plugins);
        Assert.Equal(PluginState.Uninstalled, row.PluginState);
        Assert.True(row.ReinstallCommand.CanExecute(null));
    });

    /// <summary>
    /// Installs directly, deletes the plugin's script, then builds a row from the installed
    /// manifest; RepairCommand must restore the script, the installed package copy and the
    /// manifest.
    /// </summary>
    [Fact]
    public void RepairRestoresTheFilesOfAnInstalledPlugin() => UiThread.Run(async () =>
    {
        TestRoot.Clear();
        using var host = new ComposedHost();
        var loggerFactory = host.Services.GetRequiredService<ILoggerFactory>();
        var package = MakePackage(loggerFactory, "repairme");
        // Install reports its outcome in the returned result's Error, which is null on success.
        Assert.Null(package.Install(CancellationToken.None).Error);
        var manifest = package.Manifest;
        var pluginFile = TestRoot.Paths.GetSpecialPath(MirusPaths.SpecialPath.Plugins).Combine("repairme").CombineWithFilePath("repairme.py");
        File.Delete(pluginFile);

        // The row reads the manifest back from the installed location that GetInstallPath gives,
        // rather than using the package's in-memory copy.
        var row = new PluginViewModel(PluginManifest.FromFile(PluginManifestHelper.GetInstallPath(manifest, TestRoot.Paths)), TestRoot.Paths, loggerFactory);
        Assert.True(row.RepairCommand.CanExecute(null));
        await row.RepairCommand.ExecuteAsync(null);

        Assert.True(pluginFile.Exists);
        Assert.True(File.Exists(MirusPluginPackage.GetInstalledPackagePath(manifest, TestRoot.Paths)));
        Assert.True(TestRoot.InstalledManifests.CombineWithFilePath("repairme.json").Exists);
    });

    /// <summary>
    /// A declined uninstall must still release the single-instance lock, which is checked from
    /// another thread.
    /// </summary>
    [Fact]
    public void AnsweringNoToUninstallReleasesTheSingleInstanceLock() => UiThread.Run(async () =>
    {
        TestRoot.Clear();
        using var host = new ComposedHost();
        var manifest = TestRoot.InstallManifest("kept");
        var row = new PluginViewModel(manifest, TestRoot.Paths, host.Services.GetRequiredService<ILoggerFactory>());

        row.UninstallCommand.Execute(null);
        var confirmation = await host.WaitForNotification(Resources.AreYouSure);
        // Actions[1] declines the uninstall.
        await confirmation.Actions[1].ExecuteAsync(null);

        // Another thread, as another instance would, can take the lock again.
        Assert.True(await Task.Run(() =>
        {
            // LockSingleInstance returns true when it took the lock; it is released straight away
            // so no lock outlives the test.
            var free = AltaInstanceManager.LockSingleInstance();
            AltaInstanceManager.UnlockSingleInstance();
            return free;
        }));
    });

    [Fact]
    public void PackageWhoseDependencyIsNotInstalledIsRefused() => UiThread.Run(async () =>
    {
        TestRoot.Clear();
        using var host = new ComposedHost();
        var loggerFactory = host.Services.GetRequiredService<ILoggerFactory>();
        // A fresh Guid names a component that no installed plugin can have, so the dependency
        // check must fail.
        var package = MakePackage(loggerFactory, "needy", new ComponentDependency { ComponentId = Guid.NewGuid(), ComponentName = "base", MinimumComponentVersion = new Version(1, 0) });

        var screen = new InstallPluginMessage(package);
        await screen.Show();
        await screen.ViewModel!.StartInstallationCommand.ExecuteAsync(null);

        // The screen turns the refusal into an Error notification and writes no manifest, while
        // calling Install directly throws DependencyNotInstalledException.
        Assert.Contains(host.Notifications, n => n.Caption == Resources.Error);
        Assert.DoesNotContain(host.Notifications, n => n.Caption == Resources.InstallCompleteCaption);
        Assert.False(TestRoot.InstalledManifests.CombineWithFilePath("needy.json").Exists);
        Assert.Throws<DependencyNotInstalledException>(() => package.Install(CancellationToken.None));
    });

    [Fact]
    public void CreatorRefusesAnInvalidVersionAndWritesNoPackage() => UiThread.Run(async () =>
    {
        TestRoot.Clear();
        using var host = new ComposedHost();
        var files = TestRoot.CreateFolder();
        File.WriteAllText(files.CombineWithFilePath("bad.py"), "pass");
        var creator = host.Services.GetRequiredService<PluginCreatorViewModel>();
        creator.AddFileCommand.Execute(files.CombineWithFilePath("bad.py").FullPath);
        creator.PluginToken = "bad";
        creator.AssemblyName = "bad";
        // "two" cannot be parsed as a version, which the creator must reject before writing
        // anything.
        creator.PluginVersion = "two";
        creator.MinimumMirusVersion = "1.0";
        creator.RelativeInstallPath = "Bad";

        await creator.CreatePackageCommand.ExecuteAsync(null);

        var notification = await host.WaitForNotification(Resources.InvalidManifest);
        Assert.Equal(Resources.InvalidPluginVersion, notification.Message);
        // GetFiles("bad*") matches any file named from the "bad" token, so an empty result shows
        // no package was written under any version.
        Assert.Empty(PluginManagerPaths.Current.GetSpecialPath(PluginManagerPaths.SpecialPath.Downloads).GetFiles("bad*"));
    });

    [Fact]
    public void CreatorPackagesAZipAmongThePluginFiles() => UiThread.Run(async () =>
    {
        TestRoot.Clear();
        using var host = new ComposedHost();
        var files = TestRoot.CreateFolder();
        File.WriteAllText(files.CombineWithFilePath("packed.py"), "pass");
        // The zip holds one empty entry; the test only needs a valid archive listed among the
        // plugin's files.
        using (var archive = System.IO.Compression.ZipFile.Open(files.CombineWithFilePath("data.zip"), System.IO.Compression.ZipArchiveMode.Create))
            archive.CreateEntry("data.csv");
        var creator = host.Services.GetRequiredService<PluginCreatorViewModel>();
        creator.AddFileCommand.Execute(files.CombineWithFilePath("packed.py").FullPath);
        creator.AddFileCommand.Execute(files.CombineWithFilePath("data.zip").FullPath);
        creator.PluginToken = "packed";
        creator.AssemblyName = "packed";
        creator.PluginVersion = "1.0.0";
        creator.MinimumMirusVersion = "1.0";
        creator.RelativeInstallPath = "Packed";

        await creator.CreatePackageCommand.ExecuteAsync(null);

        Assert.True(PluginManagerPaths.Current.GetSpecialPath(PluginManagerPaths.SpecialPath.Downloads)
            .CombineWithFilePath("packed-1.0.0" + MirusPluginPackage.Extension).Exists);
    });

    /// <summary>
    /// Saving under a .zip name instead of MirusPluginPackage.Extension must still leave an
    /// installable package, and a later AddFile must still record the file in the manifest's
    /// PluginDataFiles.
    /// </summary>
    [Fact]
    public void PackageSavedUnderAnotherExtensionInstallsAndTakesMoreFiles()
    {
        TestRoot.Clear();
        var files = TestRoot.CreateFolder();
        var script = files.CombineWithFilePath("renamed.py");
        File.WriteAllText(script, "pass");
        var manifest = new PluginManifest
        {
            PluginId = Guid.NewGuid(),
            PluginName = "renamed",
            PluginToken = "renamed",
            PluginVersion = new Version(1, 0, 0),
            MinimumMirusVersion = new Version(1, 0),
            RelativeInstallPath = "renamed",
            PluginFileType = PluginFileType.Python,
        };
        // This overload takes the manifest and the files to pack instead of a saved package file.
        var package = new MirusPluginPackage(manifest, TestRoot.Paths, Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance, script);

        package.Save(files.CombineWithFilePath("renamed.zip"));

        Assert.Null(package.Install(CancellationToken.None).Error);
        Assert.True(TestRoot.Paths.GetSpecialPath(MirusPaths.SpecialPath.Plugins).Combine("renamed").CombineWithFilePath("renamed.py").Exists);
        package.AddFile(files.CombineWithFilePath("readme.txt"));
        // Only the file name is expected in PluginDataFiles, not the full path AddFile was given.
        Assert.Contains("readme.txt", package.Manifest.PluginDataFiles);
    }

    [Fact]
    public void PackageWhosePythonFilesAreInAZipBesideOtherFilesIsSaved()
    {
        TestRoot.Clear();
        var files = TestRoot.CreateFolder();
        var scripts = files.CombineWithFilePath("scripts.zip");
        using (var archive = System.IO.Compression.ZipFile.Open(scripts, System.IO.Compression.ZipArchiveMode.Create))
            archive.CreateEntry("zipped.py");
        var readme = files.CombineWithFilePath("readme.txt");
        File.WriteAllText(readme, "zipped");
        var manifest = new PluginManifest
        {
            PluginId = Guid.NewGuid(),
            PluginName = "zipped",
            PluginToken = "zipped",
            PluginVersion = new Version(1, 0, 0),
            MinimumMirusVersion = new Version(1, 0),
            RelativeInstallPath = "zipped",
            PluginFileType = PluginFileType.Python,
        };
        // The Python script sits only inside scripts.zip, with readme.txt beside it; Save must
        // still succeed and leave FilePath pointing at an existing file.
        var package = new MirusPluginPackage(manifest, TestRoot.Paths, Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance, scripts, readme);

        package.Save(files.CombineWithFilePath("zipped" + MirusPluginPackage.Extension));

        Assert.True(File.Exists(package.FilePath));
    }

    /// <summary>A saved single-plugin package with one Python file, opened as the installer opens it.</summary>
    private static MirusPluginPackage MakePackage(ILoggerFactory loggerFactory, string token, params ComponentDependency[] dependencies)
    {
        var files = TestRoot.CreateFolder();
        var script = files.CombineWithFilePath(token + ".py");
        File.WriteAllText(script, "pass");
        // With no dependencies passed, params supplies an empty array, so the manifest lists none.
        var manifest = new PluginManifest
        {
            PluginId = Guid.NewGuid(),
            PluginName = token,
            PluginToken = token,
            PluginVersion = new Version(1, 0, 0),
            MinimumMirusVersion = new Version(1, 0),
            RelativeInstallPath = token,
            PluginFileType = PluginFileType.Python,
            Dependencies = dependencies,
        };
        var packageFile = files.CombineWithFilePath(token + MirusPluginPackage.Extension);
        // One object writes the file and a second reads it back, so the returned package carries
        // only what survived Save.
        new MirusPluginPackage(manifest, TestRoot.Paths, loggerFactory, script).Save(packageFile);

        var package = new MirusPluginPackage(packageFile, TestRoot.Paths, loggerFactory);
        package.Open();
        return package;
    }
}
