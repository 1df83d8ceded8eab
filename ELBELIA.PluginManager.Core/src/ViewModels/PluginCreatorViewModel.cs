/*
 * Collects the fields of a plugin manifest and a list of plugin files, then either builds a
 * package from them or fills them in from an existing manifest or package. Files come in through
 * AddFile, which also guesses the image and the plugin name, and each file's RemoveRequested event
 * takes it back out. CreatePackage parses the versions, infers the file type and builds a
 * manifest, which MirusPluginPackage validates before the package and a JSON copy are written on a
 * background thread. LoadManifest opens a file dialog whose result handler overwrites the fields
 * and re-adds each listed file through AddFile.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.PluginManager.Core.Properties;
using ELBELIA.PluginManager.Messaging;
using ELBELIA.Plugins;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ELBELIA.PluginManager.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class PluginCreatorViewModel : ScreenViewModel<PluginCreatorMessage>
{
    #region Private Fields
    private readonly MirusPaths _currentPaths;
    private readonly ILoggerFactory _loggerFactory;
    #endregion

    #region Properties
    /// <summary>
    /// The properties marked with NotifyCanExecuteChangedFor are exactly the ones CanCreatePackage
    /// reads, so editing any of them re-evaluates whether CreatePackage is enabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreatePackageCommand))]
    private string? _assemblyName;

    [ObservableProperty]
    private string? _displayName;

    [ObservableProperty]
    private PluginFileType _fileType;

    [ObservableProperty]
    private string? _imageFilePath;

    [ObservableProperty]
    private string? _loaderName;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreatePackageCommand))]
    private string? _minimumMirusVersion;

    private IList<MirusPlatform>? _mirusPlatforms;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreatePackageCommand))]
    private ObservableCollection<PluginFileViewModel>? _pluginFiles;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreatePackageCommand))]
    private string? _pluginName;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreatePackageCommand))]
    private string? _pluginToken;

    [ObservableProperty]
    private PluginType _pluginType;

    private IList<PluginType>? _pluginTypes;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreatePackageCommand))]
    private string? _pluginVersion;

    [ObservableProperty]
    private string? _relativeInstallPath;

    [ObservableProperty]
    private MirusPlatform _selectedMirusPlatform;

    [ObservableProperty]
    private string? _typeName;

    /// <summary>
    /// Each new instance starts with a fresh random id, and loading a manifest replaces it with the
    /// stored one.
    /// </summary>
    [ObservableProperty]
    private Guid _pluginId = Guid.NewGuid();

    public IList<MirusPlatform> MirusPlatforms => _mirusPlatforms ??= Enum.GetValues(typeof(MirusPlatform)).Cast<MirusPlatform>().ToList();

    public IList<PluginType> PluginTypes
    {
        get { return _pluginTypes ??= Enum.GetValues<PluginType>().ToList(); }
    }
    #endregion

    #region Constructor
    public PluginCreatorViewModel(MirusPaths currentPaths, ILoggerFactory loggerFactory) : base(loggerFactory) 
    {
        _currentPaths = currentPaths ?? throw new ArgumentNullException(nameof(currentPaths));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }
    #endregion

    /// <summary>
    /// Adds a file unless the same path string is already listed, using an exact, case-sensitive
    /// match, so choosing a file twice leaves one entry.
    /// </summary>
    [RelayCommand]
    private void AddFile(string filePath)
    {
        PluginFiles ??= new ObservableCollection<PluginFileViewModel>();

        if (PluginFiles.Any(file => file.FilePath.Equals(filePath)))
            return;

        PluginFileViewModel pluginFile = new(filePath);

        // The handler reads the PluginFiles property when the removal happens, so it removes from
        // whichever collection is current at that time.
        pluginFile.RemoveRequested += (sender, args) => 
        { 
            if (sender is PluginFileViewModel toBeRemoved) 
            {
                PluginFiles.Remove(toBeRemoved); 
                // Changing the collection's contents raises no property change, so the command
                // must be told directly that its enabled state may differ.
                CreatePackageCommand.NotifyCanExecuteChanged();
            }
        };

        string extension = Path.GetExtension(filePath);

        // Only the first image added fills ImageFilePath, and the extension check is
        // case-sensitive, so "logo.PNG" is not picked up.
        if (ImageFilePath is null && (extension is ".jpg" or ".jpeg" or ".png" or ".gif"))
            ImageFilePath = filePath;

        // The first .py or .dll added names the plugin when no name is set yet, so
        // "C:\src\MyTool.dll" gives "MyTool".
        if (PluginName is null && (extension is ".py" or ".dll"))
            PluginName = Path.GetFileNameWithoutExtension(filePath);

        PluginFiles.Add(pluginFile);
        CreatePackageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The command is enabled only when all five text fields are non-empty and at least one file is
    /// listed, and a null PluginFiles counts as empty.
    /// </summary>
    private bool CanCreatePackage() => !(string.IsNullOrEmpty(PluginName) || string.IsNullOrEmpty(PluginToken) || string.IsNullOrEmpty(AssemblyName) 
        || string.IsNullOrEmpty(PluginVersion) || string.IsNullOrEmpty(MinimumMirusVersion) || PluginFiles?.Count is <= 0 or null);

    private bool CanLoadManifest() => true;

    [RelayCommand(CanExecute = nameof(CanCreatePackage))]
    private async Task CreatePackage()
    {
        // Version.TryParse needs two to four numeric parts, so "1.2" passes while "1" or
        // "1.2-beta" stop here with an error.
        if (!Version.TryParse(MinimumMirusVersion, out Version? minVer))
        {
            UserNotificationPost.SendError(Resources.InvalidMirusVersion, Resources.InvalidManifest);
            return;
        }

        if (!Version.TryParse(PluginVersion, out Version? pluginVer))
        {
            UserNotificationPost.SendError(Resources.InvalidPluginVersion, Resources.InvalidManifest);
            return;
        }

        List<string> relativefilenames = PluginFiles.Select(file => file.FileName).ToList();
        List<string> files = PluginFiles.Select(file => file.FilePath).ToList();
        // The image's file name is added to the manifest names only when no chosen file already
        // has that name.
        if (!string.IsNullOrEmpty(ImageFilePath))
        {
            string fileName = Path.GetFileName(ImageFilePath);
            if (!relativefilenames.Contains(fileName))
                relativefilenames.Add(fileName);
        }
        // The first .py or .dll in list order decides the file type, and if neither occurs,
        // FileType keeps its current value.
        foreach (string file in relativefilenames)
        {
            string extension = Path.GetExtension(file);
            if (extension == ".py")
            {
                FileType = PluginFileType.Python;
                break;
            }
            else if (extension == ".dll")
            {
                FileType = PluginFileType.CSharp;
                break;
            }
        }

        PluginManifest manifest = new()
        {
            PluginName = PluginName,
            DisplayName = DisplayName,
            MinimumMirusVersion = minVer,
            PluginVersion = pluginVer,
            PluginAssemblyName = AssemblyName,
            RelativeInstallPath = RelativeInstallPath,
            PluginToken = PluginToken,
            PluginId = PluginId,
            PluginType = PluginType,
            MirusPlatform = SelectedMirusPlatform,
            PluginDataFiles = relativefilenames,
            PluginFileType = FileType,
        };

        // Validation runs before the progress message is shown, so a rejected manifest reports its
        // error without opening one.
        try
        {
            MirusPluginPackage.ValidateManifest(manifest, _currentPaths, files);
        }
        catch (Exception ex)
        {
            UserNotificationPost.SendError(ex.Message, Resources.InvalidManifest);
            return;
        }

        // The progress message stays open until the method returns, so it covers both the success
        // notice and the failure notice.
        await using ProgressMessage msg = await ProgressMessage.ShowAsync();
        try
        {
            string exportname = await CreatePackageAsync(manifest, files);
            UserNotificationPost.SendSuccess(string.Format(Resources.FileExportFormateMessage, MirusPluginPackage.Extension, exportname), Resources.Saved);
        }
        catch (Exception ex)
        {
            UserNotificationPost.SendError(ex.Message, Resources.ExportFailureCaption);
        }
    }

    /// <summary>
    /// Writes into the Downloads special path on a thread-pool thread and names both outputs after
    /// the plugin name and version, such as "MyTool-1.2.0" followed by the package extension and
    /// "MyTool-1.2.0.json". It returns the package's full path.
    /// </summary>
    private Task<string> CreatePackageAsync(PluginManifest manifest, IList<string> files)
    {
        return Task.Run(() => 
        {
            MirusPluginPackage package = new(manifest, _currentPaths, _loggerFactory, files.ToArray());

            DirectoryPath downloadPath = PluginManagerPaths.Current.GetSpecialPath(PluginManagerPaths.SpecialPath.Downloads);
            FilePath exportFileName = downloadPath.CombineWithFilePath(manifest.PluginName + "-" + manifest.PluginVersion?.ToString() + MirusPluginPackage.Extension);
            exportFileName.TryDelete();
            package.Save(exportFileName);

            manifest.Save(downloadPath.CombineWithFilePath(manifest.PluginName + "-" + manifest.PluginVersion?.ToString() + ".json"));

            return exportFileName.FullPath;
        });
    }

    [RelayCommand(CanExecute = nameof(CanLoadManifest))]
    private void LoadManifest()
    {
        OpenFileDialogMsg msg = new();
        // The filter accepts both bare JSON manifests and packages, and OnOpenFileDialogResult
        // tells the two apart by extension.
        msg.Filter = Resources.ManifestFiles + $"|*.json;*{MirusPluginPackage.Extension}";

        msg.Result += OnOpenFileDialogResult;

        msg.Send();
    }

    private void OnOpenFileDialogResult(object? sender, OpenFileDialogEventArgs e)
    {
        // Acts only when the dialog returned true, and a null or false result changes nothing.
        if (e.Result.HasValue)
        {
            if (e.Result.Value)
            {
                try
                {
                    string fileExtension = Path.GetExtension(e.FileName);
                    PluginManifest? manifest = null;
                    // A package is opened to read the manifest it carries, and any other file is
                    // read as a JSON manifest.
                    if (fileExtension == MirusPluginPackage.Extension)
                    {
                        MirusPluginPackage package = new(e.FileName, _currentPaths, _loggerFactory);
                        package.Open();
                        manifest = package.Manifest;
                    }
                    else
                    {
                        manifest = PluginManifest.FromFile(e.FileName);
                    }

                    if (manifest is not null)
                    {
                        PluginName = manifest.PluginName;
                        DisplayName = manifest.DisplayName;
                        PluginToken = manifest.PluginToken;
                        PluginType = manifest.PluginType;
                        PluginVersion = manifest.PluginVersion.ToString();
                        PluginId = manifest.PluginId;
                        MinimumMirusVersion = manifest.MinimumMirusVersion.ToString();
                        AssemblyName = manifest.PluginAssemblyName;
                        RelativeInstallPath = manifest.RelativeInstallPath;
                        FileType = manifest.PluginFileType;
                        // Clearing the list and the image lets AddFile build a fresh collection
                        // and pick the image again from the loaded files. PluginName is already
                        // set, so AddFile keeps it.
                        PluginFiles = null;
                        ImageFilePath = null;
                        if (manifest.PluginDataFiles is not null)
                        {
                            foreach (string filename in manifest.PluginDataFiles)
                            {
                                // Each listed name is resolved under the Plugins special path plus
                                // the manifest's RelativeInstallPath, so "MyTool" and "a.dll" give
                                // Plugins\MyTool\a.dll.
                                string filePath = Path.GetFullPath(_currentPaths.GetSpecialPath(MirusPaths.SpecialPath.Plugins).Combine(manifest.RelativeInstallPath).CombineWithFilePath(filename));
                                AddFile(filePath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while opening or reading the file is shown to the user, and
                    // fields already assigned before the failure stay as they are.
                    UserNotificationPost.SendError(ex.Message, Resources.Error);
                }
            }
        }
    }
}
