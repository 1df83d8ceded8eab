/*
 * Drives the installer window. Construction copies an embedded zip resource into a temp directory,
 * extracts it, and builds one InstallationManifestViewModel per manifest found anywhere inside.
 * The okay command acts on SelectedManifest: it previews the plan, asks for confirmation,
 * installs, then rechecks every package's installed state. The temp directory holds the extracted
 * files that packages install from, and it is disposed with this object.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ELBELIA.Alta;
using ELBELIA.Alta.Views.Controls;

using DorneBex.Core.IO;
using DorneBex.Mvvm.ViewModel;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using ScriptInstaller.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows;

namespace ScriptInstaller.ViewModels;

[DorneBex.Core.Injectable(DorneBex.Core.InjectAs.Transient)]
public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Name of the embedded resource, also used as the file name of its extracted copy in the temp
    /// directory.
    /// </summary>
    private const string ScriptsArchiveResourceName = "ScriptsArchive.zip";

    /// <summary>
    /// Filled only during construction and raises no change notifications.
    /// </summary>
    public List<InstallationManifestViewModel> Manifests { get; set; } = new List<InstallationManifestViewModel>();

    private readonly MirusPaths _mirusPaths;

    private readonly TempDirectory _tempDirectory;

    /// <summary>
    /// Changing either field re-raises IsScriptInstallToLocationVisible and the okay command's
    /// CanExecute. This is what disables the button during an install and refreshes it when the
    /// selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScriptInstallToLocationVisible))]
    [NotifyCanExecuteChangedFor(nameof(OkayClickCommand))]
    private bool _isProgressVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScriptInstallToLocationVisible))]
    [NotifyCanExecuteChangedFor(nameof(OkayClickCommand))]
    private InstallationManifestViewModel? _selectedManifest;

    /// <summary>
    /// The comparisons with true and false make a null selection give false.
    /// </summary>
    public bool IsScriptInstallToLocationVisible => SelectedManifest?.HasFiles == true && SelectedManifest?.IsInstalled == false && !IsProgressVisible;

    public string VersionNumber { get; }

    public MainViewModel(MirusPaths mirusPaths)
    {
        _mirusPaths = mirusPaths ?? throw new ArgumentNullException(nameof(mirusPaths));

        VersionNumber = Assembly.GetExecutingAssembly().GetInformationalVersion();

        // Must exist before GatherManifests writes the archive into it.
        _tempDirectory = TempDirectory.Create();
        GatherManifests();

        Manifests.ForEach(manifest => manifest.UpdateIsInstalled());
    }

    /// <summary>
    /// The temp directory is disposed only on explicit disposal, not when disposing is false.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            _tempDirectory?.Dispose();
        }
    }

    /// <summary>
    /// The resource stream is fully written and the file closed before ExtractToDirectory opens it.
    /// A missing resource makes GetManifestResourceStream return null, CopyTo then throws, and
    /// construction fails.
    /// </summary>
    private void GatherManifests()
    {
        FilePath archivePath = _tempDirectory.Directory.CombineWithFilePath(ScriptsArchiveResourceName);

        // Allow extracting files but don't allow the program to continue until completed
        using (Stream resourceStream = typeof(MainViewModel).Assembly.GetManifestResourceStream(ScriptsArchiveResourceName)!)
        using (FileStream fs = File.OpenWrite(archivePath))
        {
            resourceStream.CopyTo(fs);
        }
        ZipFile.ExtractToDirectory(archivePath, _tempDirectory.Directory);

        // Find manifest in extracted resources
        IEnumerable<string> manifestPaths = Directory.EnumerateFiles(_tempDirectory.Directory, InstallationManifestViewModel.ManifestFileName, SearchOption.AllDirectories);

        // An exception while reading one manifest shows an error and stops the loop. This includes
        // exceptions from the InstallationManifestViewModel constructor scanning its folder and
        // reading installed manifests. Packages added before the failure remain in Manifests, in
        // file system enumeration order.
        foreach (string currentPath in manifestPaths)
        {
            // Create view models from the manifests
            try
            {
                string json = File.ReadAllText(currentPath);
                InstallationManifestModel? manifestModel = JsonConvert.DeserializeObject<InstallationManifestModel>(json);

                if (manifestModel is not null)
                {
                    string manifestDirectory = Path.GetDirectoryName(currentPath) ?? throw new InvalidOperationException("Manifest directory was null.");
                    Manifests.Add(new InstallationManifestViewModel(_mirusPaths, manifestModel, manifestDirectory));
                }
                else
                {
                    throw new InvalidOperationException("Deserialized manifest was null.");
                }
            }
            catch (Exception ex)
            {
                ShowError($"{ex.Message}", $"Error Reading Manifest {Path.GetFileName(currentPath)}");
                break;
            }
        }

        // Also reached when the first manifest failed, in which case the user sees two messages.
        if (Manifests.Count == 0)
        {
            ShowError($"No manifest files found under {Path.GetFullPath(_tempDirectory.Directory)}", "No Installation Files Found");
        }
    }

    /// <summary>
    /// Kept apart from GatherManifests, so unpacking and reading the archive loads no WPF assembly
    /// until a message is shown.
    /// </summary>
    private static void ShowError(string message, string caption)
    {
        MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// CanExecute ties the command to IsScriptInstallToLocationVisible, so it is off while
    /// IsProgressVisible is true. The null check still guards a direct call.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsScriptInstallToLocationVisible))]
    private void OnOkayClick()
    {
        if (SelectedManifest is null)
        {
            return;
        }

        IsProgressVisible = true;
        // The timestamp becomes a Backups subfolder name, with dashes instead of colons. It is
        // computed once so the confirmation text and Install use the same folder.
        try
        {
            // Create time string for backup
            string backupTimeString = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");

            // Preview the installation and verify with the user that they wish to install
            // If cancelled exit, finally block ensures progress bar visibility is reset
            List<InstallationManifestViewModel.InstallResult> installPreview = SelectedManifest.PreviewInstall();
            if (!ShowConfirmationMessageBox(installPreview, backupTimeString))
            {
                return;
            }

            // Perform the installation
            SelectedManifest.Install(backupTimeString);

            // All packages are rechecked, not just the selected one, because they can share
            // install locations and an install replaces the manifest there.
            Manifests.ForEach(manifest => manifest.UpdateIsInstalled());
        }
        catch (Exception ex)
        {
            // Failures are logged and shown to the user. Installed states are rechecked because the
            // install may have stopped partway.
            App.Logger.LogError(ex, "Failed to install manifest {Manifest}", SelectedManifest.UniqueName);
            ShowError(ex.Message, $"Error Installing {SelectedManifest.UniqueName}");
            Manifests.ForEach(manifest => manifest.UpdateIsInstalled());
        }
        finally
        {
            // Reset on every path, including cancellation and failure, which re-enables the
            // command.
            IsProgressVisible = false;
        }
    }

    [RelayCommand]
    private void OnQuestionMarkClicked()
    {
        _ = MessageBox.Show(
            $"Utility to install scripts, settings and conditional actions.{Environment.NewLine}" +
            Environment.NewLine +
            $"Install the scripts with Mirus closed.{Environment.NewLine}" +
            Environment.NewLine +
            $"If you are asked to overwrite the settings stored on the GrainGage, select \"Yes, Overwrite\".",
            "Help", MessageBoxButton.OK, MessageBoxImage.Question);
    }

    /// <summary>
    /// Returns true only when the user presses OK. Cancel or closing the box gives false, and with
    /// no selection it returns false without showing anything.
    /// </summary>
    private bool ShowConfirmationMessageBox(List<InstallationManifestViewModel.InstallResult> installPreview, string backupTimeString)
    {
        if (SelectedManifest is null)
        {
            return false;
        }

        string installFiles = $"{SelectedManifest.FormatInstallResults(installPreview, backupTimeString)}" +
            $"{Environment.NewLine}" +
            $"Continue with the installation of these files?";

        MessageBoxResult okay = MessageBox.Show(installFiles, "Install Actions", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        return okay == MessageBoxResult.OK;
    }
}
