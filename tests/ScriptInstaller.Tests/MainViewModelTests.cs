using DorneBex.Core.IO;
using ELBELIA.Alta;
using ScriptInstaller.ViewModels;

namespace ScriptInstaller.Tests;

/// <summary>
/// The script installer's jobs through its main view model, with the configuration folder in a
/// temporary directory. The view model unpacks the archive embedded in the program.
/// </summary>
public sealed class MainViewModelTests : IDisposable
{
    private const string BackupTime = "2024-01-31 09-05-00";

    private readonly TempDirectory _root = TempDirectory.Create();

    private readonly MirusPaths _paths;

    public MainViewModelTests()
    {
        _paths = new MirusPaths(_root.Directory, _root.Directory.Combine("User"), MirusPaths.MissingPathStrategy.AutoCreate);
    }

    private string ConfigFolder => Path.Combine(_root.Directory, "Config", "H-SeriesGG");

    public void Dispose() => _root.Dispose();

    [Fact]
    public void The_archive_is_unpacked_and_its_manifest_listed()
    {
        using var viewModel = new MainViewModel(_paths);

        var manifest = Assert.Single(viewModel.Manifests);
        Assert.Equal("HSeriesGGScripts", manifest.UniqueName);
        Assert.Equal(ConfigFolder, manifest.TargetInstallDirectory);
        Assert.True(File.Exists(Path.Combine(manifest.SourceInstallDirectory, "Scripts", "Tare.py")));
        Assert.True(manifest.HasFiles);
        Assert.False(manifest.IsInstalled);
    }

    [Fact]
    public void Installing_the_selected_manifest_copies_its_script_and_backs_up_the_old_one()
    {
        string target = Path.Combine(ConfigFolder, "Scripts", "Tare.py");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllText(target, "old");

        using var viewModel = new MainViewModel(_paths);
        viewModel.SelectedManifest = viewModel.Manifests[0];
        Assert.True(viewModel.IsScriptInstallToLocationVisible);

        // What the confirmation shows before OnOkayClick installs.
        var preview = viewModel.SelectedManifest.PreviewInstall();
        var result = Assert.Single(preview);
        Assert.True(result.IsOverwrite);
        Assert.Contains("1 existing file to be backed up to", viewModel.SelectedManifest.FormatInstallResults(preview, BackupTime));

        viewModel.SelectedManifest.Install(BackupTime);

        Assert.Equal("old", File.ReadAllText(Path.Combine(ConfigFolder, "Backups", BackupTime, "Scripts", "Tare.py")));
        Assert.StartsWith("# Tare script", File.ReadAllText(target));
        Assert.True(File.Exists(Path.Combine(ConfigFolder, InstallationManifestViewModel.ManifestFileName)));
        Assert.True(viewModel.SelectedManifest.IsInstalled);
        Assert.False(viewModel.IsScriptInstallToLocationVisible);

        // A later start finds the package installed from the manifest left beside the scripts.
        using var restarted = new MainViewModel(_paths);
        Assert.True(restarted.Manifests[0].IsInstalled);
    }

    [Fact]
    public void A_missing_source_file_fails_the_install_and_leaves_the_package_not_installed()
    {
        using var viewModel = new MainViewModel(_paths);
        var manifest = viewModel.Manifests[0];
        File.Delete(Path.Combine(manifest.SourceInstallDirectory, "Scripts", "Tare.py"));

        var error = Assert.Throws<FileNotFoundException>(() => manifest.Install(BackupTime));

        Assert.Contains("Tare.py", error.Message);
        // The manifest is copied last, so the failed install is not taken for an installed one.
        Assert.False(File.Exists(Path.Combine(ConfigFolder, InstallationManifestViewModel.ManifestFileName)));
        Assert.False(manifest.IsInstalled);
    }
}
