/*
 * Edits one trait value for one plot position on a note-taking screen. Update stores the plot,
 * trait and navigator, then RetrieveTraitData loads the stored value from cached storage, or an
 * empty record, and either builds an editor for the trait's data type or refreshes the existing
 * one. The constructor subscribes to editor changes on the injected navigator and to trait saves
 * on storage, and Dispose removes both subscriptions. A save of this trait reruns Update, and
 * focus on the inner editor is raised again as GotFocus.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.NoteTaking;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Views;

using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

using Microsoft.Extensions.Logging;

using System;
using System.Threading.Tasks;

namespace ELBELIA.Alta.ViewModels.NoteTaking;

[Injectable(InjectAs.Transient)]
public partial class NoteTakingTraitValueViewModel : ScreenViewModel<NoteTakingTraitValueMessage>, IScreenChangeMessageDefaultProvider
{
    private readonly IBackupLog _backupLogger;
    private readonly IFloatingTenKey _floatingTenKey;
    private readonly IIdentifierContext _identifierContext;
    private readonly ILoggerFactory _loggerFactory;
    private readonly INoteTakingNavigator _noteTakingNavigator;
    private readonly IMapStorageAccess _storageAccess;

    /// <summary>
    /// Key cache filled lazily by TraitDataKey and reset by RetrieveTraitData, so a new plot or
    /// trait gets a new key.
    /// </summary>
    private TraitDataKey _dataKey;

    [ObservableProperty]
    private PlotPosition _plot;
    [ObservableProperty]
    private Trait _trait;
    [ObservableProperty]
    private TraitDataViewModel _traitData;

    public NoteTakingTraitValueViewModel(
        IMapStorageAccess storageAccess,
        INoteTakingNavigator noteTakingNavigator,
        IIdentifierContext identifierContext,
        IBackupLog backupLogger,
        IFloatingTenKey floatingTenKey,
        ILoggerFactory loggerFactory)
    {
        _storageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
        _noteTakingNavigator = noteTakingNavigator ?? throw new ArgumentNullException(nameof(noteTakingNavigator));
        _identifierContext = identifierContext ?? throw new ArgumentNullException(nameof(identifierContext));
        _backupLogger = backupLogger ?? throw new ArgumentNullException(nameof(backupLogger));
        _floatingTenKey = floatingTenKey ?? throw new ArgumentNullException(nameof(floatingTenKey));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        _noteTakingNavigator.CurrentEditorChanged += OnEditorChanged;

        _storageAccess.TraitSaved += OnTraitSaved;
    }

    /// <summary>
    /// True only when the navigator passed to Update has a current editor whose ViewModel is this
    /// instance. The injected navigator's change event triggers the refresh in OnEditorChanged.
    /// </summary>
    public bool IsCurrentEditor => NotesNavigator?.Current != null && NotesNavigator.Current.ViewModel == this;

    public INoteTakingNavigator NotesNavigator { get; private set; }

    /// <summary>
    /// Repetitive traits use RepetitiveId.Today and all others use RepetitiveId.None. Both Trait
    /// and Plot must be set before the first read.
    /// </summary>
    public TraitDataKey TraitDataKey =>
        _dataKey ??= new TraitDataKey(Trait.Name, Trait.Repetitive ? RepetitiveId.Today : RepetitiveId.None, new PlotKey(Plot));

    public event EventHandler GotFocus;

    /// <summary>
    /// Looks up the first identifier for the current plot's key; Id2 and Id3 below work the same
    /// way.
    /// </summary>
    public Task<string> GetId1Value()
    {
        if (TraitDataKey == null)
            return Task.FromResult((string) null);

        return _identifierContext.GetId1Value(TraitDataKey.PlotKey);
    }

    public Task<string> GetId2Value()
    {
        if (TraitDataKey == null)
            return Task.FromResult((string) null);

        return _identifierContext.GetId2Value(TraitDataKey.PlotKey);
    }

    public Task<string> GetId3Value()
    {
        if (TraitDataKey == null)
            return Task.FromResult((string) null);

        return _identifierContext.GetId3Value(TraitDataKey.PlotKey);
    }

    public async Task<bool> RetrieveTraitData()
    {
        // Without all three there is neither a key nor an editor to build, so the method reports
        // no change.
        if (Trait == null || Plot == null || NotesNavigator == null)
        {
            return false;
        }

        // Resetting the key makes TraitDataKey rebuild it from the current Trait and Plot.
        _dataKey = null;

        // When nothing is stored, an empty record with the same key, name, type and repetition
        // takes its place, so newTraitData is never null below.
        var newTraitData = await _storageAccess.CachedStorage.GetPlotData(TraitDataKey)
                           ??
                           ELBELIA.Alta.Map.TraitData.Empty(TraitDataKey.PlotKey, TraitDataKey.TraitName, Trait.DataType, TraitDataKey.RepetitiveId);

        // Read before the editor may be replaced, so the return value can compare the previous
        // value with the new one.
        var oldTraitData = TraitData?.CurrentTraitData;

        // A new editor is built when none exists, when the data type differs, or when the
        // pick-list flag differs from the editor's trait. Otherwise the existing editor is reused
        // and refreshed.
        if (TraitData == null || TraitData.DataType != newTraitData.DataType || Trait.IsPickList != TraitData.Trait.IsPickList)
        {
            // The old editor is disposed first. Assigning TraitData then moves the GotFocus
            // subscription through the partial change hooks.
            TraitData?.Dispose();

            // String traits are split on IsPickList, and any other data type throws.
            TraitData = Trait.DataType switch
            {
                DataType.Int => new IntegerTraitData(Trait, newTraitData, NotesNavigator, _storageAccess, _identifierContext, _backupLogger,
                    _loggerFactory.CreateLogger<IntegerTraitData>()),
                DataType.Float => new FloatTraitData(Trait, newTraitData, NotesNavigator, _storageAccess, _identifierContext, _backupLogger,
                    _loggerFactory.CreateLogger<FloatTraitData>()),
                DataType.DateTime => new DateTimeTraitData(Trait, newTraitData, _floatingTenKey, NotesNavigator, _storageAccess, _identifierContext,
                    _backupLogger, _loggerFactory.CreateLogger<DateTimeTraitData>()),
                DataType.String => Trait.IsPickList
                    ? new PickListTraitData(Trait, newTraitData, NotesNavigator, _storageAccess, _identifierContext, _backupLogger,
                        _loggerFactory.CreateLogger<PickListTraitData>())
                    : new StringTraitData(Trait, newTraitData, NotesNavigator, _storageAccess, _identifierContext, _backupLogger,
                        _loggerFactory.CreateLogger<StringTraitData>()),
                _ => throw new ArgumentOutOfRangeException(),
            };
        }
        else
        {
            TraitData.SetTraitData(newTraitData, Trait, true);
        }

        // True only when a value exists and differs from the previous one. With no previous editor
        // and a stored value it is true. With equal values it is false.
        return newTraitData?.Value != null && (oldTraitData == null || newTraitData.Value != oldTraitData.Value);
    }

    public void SetFocus()
    {
        TraitData?.Focus();
    }

    public Task<bool> Update(PlotPosition collector, Trait trait, INoteTakingNavigator notesNavigator)
    {
        Plot = collector;
        Trait = trait;
        NotesNavigator = notesNavigator;

        // The caller gets RetrieveTraitData's changed flag.
        return RetrieveTraitData();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Both handlers are removed from the injected services, so those services stop calling
        // back into a disposed instance.
        _noteTakingNavigator.CurrentEditorChanged -= OnEditorChanged;
        _storageAccess.TraitSaved -= OnTraitSaved;
        TraitData?.Dispose();
    }

    private void OnEditorChanged(object sender, CurrentEditorChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsCurrentEditor));
    }

    partial void OnTraitDataChanging(TraitDataViewModel oldValue, TraitDataViewModel newValue)
    {
        // With this hook and the next one, only the current editor stays subscribed to GotFocus.
        if (oldValue is not null) oldValue.GotFocus -= OnTraitDataGotFocus;
    }

    partial void OnTraitDataChanged(TraitDataViewModel value)
    {
        if (value is not null) value.GotFocus += OnTraitDataGotFocus;
    }

    private void OnTraitDataGotFocus(object sender, EventArgs e)
    {
        GotFocus?.Invoke(this, e);
    }

    private async void OnTraitSaved(object sender, TraitSavedEventArgs e)
    {
        // Saves of other traits are ignored.
        if (!e.Trait.Equals(Trait))
            return;

        // Reloads with the saved trait object while keeping the current plot and navigator, and
        // runs inside e.HandleAsync.
        await e.HandleAsync(async () => await Update(Plot, e.Trait, NotesNavigator));
    }

    public IScreenChangeMessage CreateScreenMessage()
    {
        // Supplies a parameterless message as the default for screen changes.
        return new NoteTakingTraitValueMessage();
    }
}
