using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.ViewModels.Maps;

/// <summary>
/// The view model for the map import screen
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class ImportMapViewModel : ScreenViewModel<ImportMapMessage>, IMapImportHost
{
    /// <summary>
    /// Access to all plugins
    /// </summary>
    private readonly IPluginAccessor _pluginAccessor;

    /// <summary>
    /// The list of all files that were selected to be imported
    /// </summary>
    private ImmutableList<FilePath> _allFilesToImport = ImmutableList<FilePath>.Empty;

    /// <summary>
    /// All map projects that have been imported via this dialog
    /// </summary>
    private readonly List<MapProjectIdentifier> _importedMapProjectIdentifiers = [];

    /// <summary>
    /// The file that is currently being imported into the
    /// system.
    /// </summary>
    private FilePath? _inProcessFile;

    /// <summary>
    /// Is the import operation in a state where the user
    /// is allowed to cancel the operation?
    /// </summary>
    [ObservableProperty]
    private bool _isCancelable = true;

    /// <summary>
    /// Files that are still left to import
    /// </summary>
    private Queue<FilePath> _remainingFilesToImport = new Queue<FilePath>();

    /// <summary>
    /// Initializes a new instance of the <see cref="ImportMapViewModel"/> class.
    /// </summary>
    /// <param name="mapProjectManager">The map project manager</param>
    /// <param name="pluginAccessor">Access to all plugins</param>
    /// <param name="locator">The view model locator</param>
    /// <param name="viewFactory">The view factory</param>
    /// <param name="loggerFactory">The logger factory</param>
    public ImportMapViewModel(IMapProjectManager mapProjectManager,
        IPluginAccessor pluginAccessor,
        IViewModelLocator locator,
        IViewFactory viewFactory,
        ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        // We *are* checking the method parameters.  ReSharper doesn't seem to be grokking it.
        _pluginAccessor = pluginAccessor.ThrowIfNull();
        MapProjectManager = mapProjectManager.ThrowIfNull();
        Locator = locator.ThrowIfNull();
        ViewFactory = viewFactory.ThrowIfNull();

        HeaderText = string.Empty;
    }

    /// <summary>
    /// Gets the file currently being imported
    /// </summary>
    public FilePath? InProcessImportFile => _inProcessFile;

    /// <summary>
    /// Gets the view model locator
    /// </summary>
    public IViewModelLocator Locator { get; }

    /// <summary>
    /// Gets the view factory
    /// </summary>
    public IViewFactory ViewFactory { get; }

    /// <summary>
    /// Gets the map project manager
    /// </summary>
    public IMapProjectManager MapProjectManager { get; }

    /// <summary>
    /// Gets if this is a smart import
    /// </summary>
    public bool IsSmartImport { get; set; }

    /// <summary>
    /// Gets the files that will be imported
    /// as part of this import operation
    /// </summary>
    public IReadOnlyList<FilePath> FilesToImport => _allFilesToImport;

    /// <summary>
    /// Builds a request to create a geo map
    /// </summary>
    /// <param name="mapInfo">Map creation information</param>
    /// <param name="progressNotifier">An object that can be used to monitor progress.  This will be invoked on a background thread.</param>
    /// <param name="onCreate">The callback to invoke with the map storage being created</param>
    /// <returns>A request describing the map to create.</returns>
    public CreateMapRequest BuildCreateMapRequest(MapInfo mapInfo, IProgressNotifier progressNotifier, Func<IGeoMapStorage, IProgressNotifier, Task> onCreate)
    {
        // The request carries the storage location the user currently has selected on this screen.
        return Message.BuildCreateMapRequest(mapInfo, NewMapStorageLocation, progressNotifier, onCreate);
    }

    public async Task AdvanceToNextImportFile()
    {
        // Dequeues into _inProcessFile so InProcessImportFile and the command checks follow the
        // file now being analysed. When the queue is empty the screen closes and reports every
        // project imported so far.
        if (_remainingFilesToImport.TryDequeue(out _inProcessFile))
        {
            await StartImportFileAnalysis(_inProcessFile)
                .ConfigureAwait(false);
        }
        else
        {
            await Close()
                .ConfigureAwait(false);
        }
    }

    /// <inheritdoc/>
    public override async Task OnAppeared(ImportMapMessage message)
    {
        await base.OnAppeared(message)
            .ConfigureAwait(true);

        AllowStorageLocationSelection = LicensingExtensions.HasCloudAccess(Message.UserAccount);
        // Reset on every appearance so a choice made in an earlier import does not carry over into
        // this one.
        IsSmartImport = false;

        var filesToImport = message.ImportFiles.ToList();
        // An empty file list is treated as a caller error and throws; the Dequeue below would also
        // fail on an empty queue.
        if (filesToImport.Count <= 0)
        {
            Logger.LogError("No import files were sent to the import lightbox");
            throw new InvalidOperationException();
        }

        // A null or empty set of enabled services hides the screen before the error is shown.
        // ImportedProjects is still set, at this point to an empty list.
        if (_pluginAccessor.Plugins.MapImportServices.EnabledServiceInterfaces?.Count is null or 0)
        {
            Logger.LogError("No map import services are enabled");

            await Message.TryHide(m =>
            {
                m.ImportedProjects = _importedMapProjectIdentifiers;
            }).ConfigureAwait(true);

            await UserNotification.ShowError(
                Properties.Resource.Failed_to_find_any_Mirus_map_import_services,
                Properties.Resource.ImportToolboxViewModel_OnCreateMapCompleted_Import_error
                    )
            .ConfigureAwait(true);
            return;
        }

        // We need to reload our import items in case we didn't get nulled
        // out when we got disappeared (MAKEITHAPPEN-1260)
        _allFilesToImport = filesToImport.ToImmutableList();
        // The queue is rebuilt from the list on every appearance, so a reused instance never
        // resumes from an earlier, partly consumed queue.
        _remainingFilesToImport = new Queue<FilePath>(_allFilesToImport);
        // The first file is dequeued before any analysis starts, so the queue holds only the files
        // after the current one. CanGoNext and the header index rely on this.
        _inProcessFile = _remainingFilesToImport.Dequeue();

        // With several files the user chooses whether to combine them first, and analysis of the
        // first file starts only from the button chosen. Both buttons start the same analysis; Yes
        // also sets IsSmartImport.
        if (_allFilesToImport.Count > 1)
        {
            // This is a multi-file import, there's a good chance the user
            // would like us to try and combine these files
            await UserNotification.ShowWarning(
                Properties.Resource.EnableSmartImportMessage,
                Properties.Resource.EnableSmartImportCaption,
                NotificationAction.ForAction(() =>
                {
                    IsSmartImport = true;
                    return StartImportFileAnalysis(_inProcessFile);
                }, Properties.Resource.Yes),
                NotificationAction.ForAction(() => StartImportFileAnalysis(_inProcessFile),
                    Properties.Resource.No))
                .ConfigureAwait(true);
        }
        else
        {
            await StartImportFileAnalysis(_inProcessFile)
                .ConfigureAwait(true);
        }
    }

    /// <inheritdoc/>
    public override Task OnDisappearing(ImportMapMessage message, CancelEventArgs cancelArgs)
    {
        // The child view model may set Cancel to keep the screen open. In that case the base
        // disappearing logic is skipped entirely.
        ViewModel?.OnClose(cancelArgs);

        if (cancelArgs.Cancel)
        {
            return Task.CompletedTask;
        }

        return base.OnDisappearing(message, cancelArgs);
    }

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        // Setting this to null goes through OnViewModelChanged, which unhooks and disposes the
        // child along with this screen.
        ViewModel = null;
    }

    /// <summary>
    /// Determines if the next command is enabled
    /// </summary>
    /// <returns>Can go to the next import thing?</returns>
    private bool CanGoNext()
    {
        // Next is enabled only when the child can proceed and at least one more file is queued. On
        // the last file only Ok remains.
        if (_inProcessFile is not null && ViewModel?.CanProceed() == true)
        {
            return _remainingFilesToImport.TryPeek(out _);
        }

        return false;
    }

    /// <summary>
    /// Determines if the ok command is enabled
    /// </summary>
    /// <returns>Can view the ok command?</returns>
    private bool CanSelectOk() => ViewModel?.ValidateConfiguration() == true;

    /// <summary>
    /// Close the import process
    /// </summary>
    [RelayCommand]
    private Task Close() => Message.TryHide(m =>
    {
        // Hands back every project recorded through AddCompletedImport, including when only some
        // of the files were imported.
        m.ImportedProjects = _importedMapProjectIdentifiers;
    });

    /// <summary>
    /// Advance to the next import file
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task Next()
    {
        if (ViewModel is not null)
        {
            // If Proceed reports that it handled the step, the current file stays in place;
            // otherwise the code falls through to the next file.
            if (ViewModel.CanProceed())
            {
                var proceeded = await ViewModel.Proceed(_inProcessFile!);
                if (proceeded)
                {
                    return;
                }
            }
            else
            {
                // This is a warning and not an error, as we've actually stopped what the user wanted to do
                await UserNotification.ShowWarning(
                    string.Format(Resource.SkipImportQuestionFormat, _inProcessFile),
                     Resource.SkipImportCaption,
                    NotificationAction.ForAction(AdvanceToNextImportFile, Resource.Yes),
                    NotificationAction.NoOp(Resource.No)
                ).ConfigureAwait(false);

                return;
            }
        }

        await AdvanceToNextImportFile();
    }

    /// <summary>
    /// Proceed with the current import file
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectOk))]
    private async Task Ok()
    {
        if (ViewModel is null)
        {
            return;
        }

        await ViewModel.Proceed(_inProcessFile)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Invalidate user requests
    /// </summary>
    private void InvalidateCommands()
    {
        NextCommand.InvalidateCanExecute();
        OkCommand.InvalidateCanExecute();
    }

    /// <summary>
    /// Tries to find any services that can work with the file and
    /// advances to the next import configuration part if any are found
    /// </summary>
    /// <param name="filePath">The file to import</param>
    /// <returns>A task indicating when the operation completes.</returns>
    private async Task StartImportFileAnalysis(FilePath filePath)
    {
        IMapImportServiceProvider? bestMatch = null;
        // Starts at int.MaxValue so any priority a provider reports can compete; the null check
        // below still lets a provider reporting int.MaxValue be chosen.
        var bestMatchFileTypePriority = int.MaxValue;

        foreach (var serviceProvider in _pluginAccessor.Plugins.MapImportServices.EnabledServiceInterfaces)
        {
            if (serviceProvider.CanImportFileType(filePath, out var importFilePriority))
            {
                // A lower priority value wins. Only a strictly lower value replaces the current
                // best, so on a tie the first enabled provider found keeps the match.
                if (bestMatch == null || importFilePriority < bestMatchFileTypePriority)
                {
                    bestMatch = serviceProvider;
                    bestMatchFileTypePriority = importFilePriority;
                }
            }
        }

        // No provider claimed the file. The user is told, and acknowledging moves on to the next
        // file or closes if none remain, so one unsupported file does not end a multi-file import.
        if (bestMatch is null)
        {
            Logger.LogError("Failed to find an import service for {File}", filePath);

            await UserNotification.ShowError(
                string.Format(Properties.Resource.Could_not_find_an_import_service_for___0___, filePath),
                Properties.Resource.ImportToolboxViewModel_OnCreateMapCompleted_Import_error,
                NotificationAction.ForAction(AdvanceToNextImportFile, Properties.Resource.Ok))
            .ConfigureAwait(true);

            return;
        }

        // Counts files already taken off the queue, including the current one, so the header is
        // 1-based. Example: 3 files total with 1 left queued gives "2 of 3".
        var importIndex = _allFilesToImport.Count - _remainingFilesToImport.Count;
        HeaderText = string.Format(Resource.ImportToolboxHeaderFormat,
                importIndex, _allFilesToImport.Count);

        // Assigning ViewModel runs OnViewModelChanged, which disposes the previous file's child
        // view model, unhooks it and re-evaluates the Next and Ok commands.
        ViewModel = await bestMatch
            .Load(filePath,
                this,
                new MapImportArguments(
                    filePath.NameWithoutExtension.Trim(),
                    string.Format(CultureInfo.CurrentCulture, Resource.ImportToolboxViewModel_FillinMapInformation_Imported_from___0_, filePath)))
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Adds a new completed import to our completed imports list
    /// </summary>
    /// <param name="mapProjectIdentifier">The map project that was completed</param>
    public void AddCompletedImport(MapProjectIdentifier mapProjectIdentifier)
    {
        _importedMapProjectIdentifiers.Add(mapProjectIdentifier);
    }

    [ObservableProperty]
    private bool _allowStorageLocationSelection = false;

    [ObservableProperty]
    private string _headerText;

    [ObservableProperty]
    private CreateMapStorageLocation _newMapStorageLocation;

    [ObservableProperty]
    private ImportViewModel? _viewModel;
    /// <summary>
    /// Keeps the event subscription in step with the current child view model, so a disposed child
    /// never raises events that reach this screen, and the buttons reflect the new child straight
    /// away.
    /// </summary>
    partial void OnViewModelChanged(ImportViewModel? oldValue, ImportViewModel? newValue)
    {
        if (oldValue != null)
        {
            oldValue.PropertyChanged -= HandleChildViewModelPropertyChanged;
            oldValue.Dispose();
        }
        if (newValue != null)
        {
            newValue.PropertyChanged += HandleChildViewModelPropertyChanged;
        }

        InvalidateCommands();
    }
        /// <summary>
        /// Any property change on the child may change CanProceed or ValidateConfiguration, so both
        /// commands are re-evaluated on every change.
        /// </summary>
        void HandleChildViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            InvalidateCommands();
        }
}
