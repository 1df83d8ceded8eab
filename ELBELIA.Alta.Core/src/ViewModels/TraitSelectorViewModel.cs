/*
 * Keeps one merged, name-unique trait list built from map storage and system storage, and exposes
 * it both as a raw observable list and as a read-only collection bound on the UI dispatcher. Each
 * time the screen appears, the list is rebuilt with CombineTraits and applied as a diff. Between
 * reloads, storage events patch the same source list. Map saves always overwrite; system saves and
 * deletes are ignored when the loaded map already holds that name; a map delete falls back to the
 * system trait of the same name. The constructor subscribes to the four storage events and Dispose
 * removes them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System.Collections.ObjectModel;

namespace ELBELIA.Alta.ViewModels;

[Injectable(InjectAs.Transient)]
public sealed partial class TraitSelectorViewModel : ScreenViewModel<TraitSelectorMessage>, IScreenChangeMessageDefaultProvider
{
    public const int MaxTraits = 30;
    private readonly IMapStorageAccess _mapStorage;
    private readonly ISystemStorage _systemStorage;
    private readonly ReadOnlyObservableCollection<Trait> _traits;
    private readonly SourceList<Trait> _traitsSource;

    [ObservableProperty]
    private Trait? _selectedTrait;

    [ObservableProperty]
    private ObservableCollection<Trait> _selectedTraits = [];

    public TraitSelectorViewModel(ISystemStorage systemStorage, IMapStorageAccess mapStorage, IAsyncDispatcher dispatcher)
    {
        _systemStorage = systemStorage ?? throw new ArgumentNullException(nameof(systemStorage));
        _mapStorage = mapStorage ?? throw new ArgumentNullException(nameof(mapStorage));

        // The SourceList is the only mutable store; both views below are derived from it and
        // disposed with the view model.
        _traitsSource = new SourceList<Trait>().DisposeWith(this);
        TraitsObservable = _traitsSource.Connect().AsObservableList().DisposeWith(this);

        // ObserveOnUI comes before Bind so that _traits is changed on the dispatcher;
        // TraitsObservable gets no such marshaling.
        _traitsSource
            .Connect()
            .ObserveOnUI(dispatcher)
            .Bind(out _traits)
            .Subscribe()
            .DisposeWith(this);

        _mapStorage.TraitSaved += WhenMapTraitIsSaved;
        _mapStorage.TraitDeleted += WhenMapTraitIsDeleted;
        _systemStorage.TraitSaved += WhenStorageTraitIsSaved;
        _systemStorage.TraitDeleted += WhenStorageTraitIsDeleted;

        // Writing the field directly raises no change notification during construction; the
        // handler turns item adds and removes into a SelectedTraits change.
        var traits = new ObservableCollection<Trait>();
        traits.CollectionChanged += WhenSelectedTraitsCollectionChanged;
        _selectedTraits = traits;
    }

    /// <remarks>
    ///     Provides access to the unfiltered, unsorted traits for events and data custom behaviors
    /// </remarks>
    public IObservableList<Trait> TraitsObservable { get; }

    public ReadOnlyObservableCollection<Trait> Traits => _traits;

    IScreenChangeMessage IScreenChangeMessageDefaultProvider.CreateScreenMessage() => new TraitSelectorMessage();

    public override async Task OnAppeared(TraitSelectorMessage message)
    {
        await base.OnAppeared(message);

        await ReloadTraits();
    }

    public async Task ReloadTraits()
    {
        IReadOnlyList<Trait> traits = await CombineTraits(_mapStorage, _systemStorage);

        // EditDiff brings the source in line with traits by emitting only the needed changes,
        // rather than clearing and refilling it.
        _traitsSource.EditDiff(traits);
    }

    public static async Task<IReadOnlyList<Trait>> CombineTraits(IMapStorageAccess mapStorage, ISystemStorage systemStorage)
    {
        // Map traits are read only while the map is loaded, and nulls, device-sourced traits,
        // hidden traits and the names Weight, TestWeight and Moisture are dropped; a null result
        // from GetAllTraits becomes an empty list.
        var mapTraits = (mapStorage.IsLoaded ? await mapStorage.CachedStorage.GetAllTraits() : Array.Empty<Trait>())
            ?.Where(t => t is not null && t.DataSource != TraitDataSource.Device && !t.Hidden && !"Weight".Equals(t.Name) && !"TestWeight".Equals(t.Name) && !"Moisture".Equals(t.Name))
            ?.ToList() ?? [];

        IReadOnlyList<Trait> systemTraits = await systemStorage.GetAllTraits();

        // System traits are added only for names the map lacks, so the map wins. For example, map
        // {A, C} plus system {B, C} adds only B, giving A, C, B.
        mapTraits.AddRange(systemTraits.ExceptBy(mapTraits.Select(t => t.Name), t => t.Name));

        // With ordinal comparison uppercase sorts before lowercase, e.g. "Zinc" comes before
        // "ash".
        mapTraits.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));

        return mapTraits;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        _mapStorage.TraitSaved -= WhenMapTraitIsSaved;
        _mapStorage.TraitDeleted -= WhenMapTraitIsDeleted;
        _systemStorage.TraitSaved -= WhenStorageTraitIsSaved;
        _systemStorage.TraitDeleted -= WhenStorageTraitIsDeleted;
    }

    /// <summary>
    /// System traits are fetched before Edit, so the edit itself stays synchronous; the map trait
    /// is removed and a system trait with the same name takes its place unless one is already
    /// listed.
    /// </summary>
    private async void WhenMapTraitIsDeleted(object? sender, TraitDeletedEventArgs e) => await e.HandleAsync(async () =>
    {
        IReadOnlyList<Trait> systemTraits = await _systemStorage.GetAllTraits();
        Trait? systemTrait = systemTraits.FirstOrDefault(t => t.Name == e.TraitName);

        _traitsSource.Edit(l =>
        {
            Trait? trait = l.FirstOrDefault(t => t.Name == e.TraitName);
            if (trait != null)
            {
                l.Remove(trait);
            }

            if (systemTrait != null)
            {
                var exists = l.Any(t => t.Name == systemTrait.Name);
                if (!exists)
                {
                    l.Add(systemTrait);
                }
            }
        });
    });

    /// <summary>
    /// Map saves skip the CombineTraits filters; Replace keeps an existing trait's position, while
    /// a new trait is appended unsorted.
    /// </summary>
    private void WhenMapTraitIsSaved(object? sender, TraitSavedEventArgs e) => _traitsSource.Edit(l =>
    {
        Trait? trait = l.FirstOrDefault(t => t.Name == e.Trait.Name);
        if (trait != null)
        {
            l.Replace(trait, e.Trait);
        }
        else
        {
            l.Add(e.Trait);
        }
    });

    private async void WhenStorageTraitIsSaved(object? sender, TraitSavedEventArgs e) => await e.HandleAsync(async () =>
    {
        IReadOnlyList<Trait> mapTraits = _mapStorage.IsLoaded ? await _mapStorage.CachedStorage.GetAllTraits() : Array.Empty<Trait>();
        // A map trait with this name shadows the system one, so the list is left unchanged.
        if (mapTraits.Any(t => t.Name == e.Trait.Name))
        {
            return;
        }

        _traitsSource.Edit(l =>
        {
            Trait? trait = l.FirstOrDefault(t => t.Name == e.Trait.Name);
            if (trait != null)
            {
                l.Replace(trait, e.Trait);
            }
            else
            {
                l.Add(e.Trait);
            }
        });
    });

    private async void WhenStorageTraitIsDeleted(object? sender, TraitDeletedEventArgs e) => await e.HandleAsync(async () =>
    {
        IReadOnlyList<Trait> mapTraits = _mapStorage.IsLoaded ? await _mapStorage.CachedStorage.GetAllTraits() : Array.Empty<Trait>();
        // The map's trait of this name stays listed, so a system delete must not remove it.
        if (mapTraits.Any(t => t.Name == e.TraitName))
        {
            return;
        }

        _traitsSource.Edit(l =>
        {
            Trait? trait = l.FirstOrDefault(t => t.Name == e.TraitName);
            if (trait != null)
            {
                l.Remove(trait);
            }
        });
    });

    private void WhenSelectedTraitsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Notifies bindings on SelectedTraits when its items change, not only when the collection
        // is replaced.
        OnPropertyChanged(nameof(SelectedTraits));
    }
}
