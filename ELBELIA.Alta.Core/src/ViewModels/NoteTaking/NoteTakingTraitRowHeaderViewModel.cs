/*
 * Backs the header of one trait row, exposing the trait's name, data type, length and icon. It
 * also keeps its IsSelected flag in step with a shared ITraitSelection. A mouse-up toggles
 * IsSelected, which writes to the selection, and changes made elsewhere return through
 * SelectedTraitChanged to set or clear the flag. Saved copies of the trait from storage replace
 * the one held here, and palette changes drop the cached icon. The constructor subscribes to
 * storage and to a static palette event, so Dispose must run to release both.
 */
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels.Spatial;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.NoteTaking;

[Injectable(InjectAs.Transient)]
public sealed partial class NoteTakingTraitRowHeaderViewModel
    : ScreenViewModel<NoteTakingTraitRowHeaderMessage>, IScreenChangeMessageDefaultProvider
{
    private readonly IMapStorageAccess _mapStorageAccess;
    private readonly ITraitVisualRegistry _traitVisualRegistry;
    /// <summary>
    /// Cached icon, built on first read of Icon and reset to null when the palette or the trait
    /// changes.
    /// </summary>
    private object? _icon;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Icon))]
    private ITraitSelection? _traitSelection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DataType))]
    [NotifyPropertyChangedFor(nameof(Icon))]
    [NotifyPropertyChangedFor(nameof(Length))]
    [NotifyPropertyChangedFor(nameof(Name))]
    private Trait _trait;

    public NoteTakingTraitRowHeaderViewModel(IMapStorageAccess mapStorageAccess,
        ITraitVisualRegistry traitVisualRegistry)
    {
        _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
        _traitVisualRegistry =
            traitVisualRegistry ?? throw new ArgumentNullException(nameof(traitVisualRegistry));

        _mapStorageAccess.TraitSaved += OnTraitSaved;
        // ColorPaletteChanged is static, so this subscription keeps the instance reachable until
        // Dispose removes it.
        CustomTraitColorsSettingsViewModel.ColorPaletteChanged += OnColorPaletteChanged;
    }

    public DataType DataType => Trait.DataType;

    public object Icon
    {
        get
        {
            // The icon is keyed by the trait's Name, not by its DisplayName.
            return _icon ??= _traitVisualRegistry.CreateIcon(Trait.Name);
        }
    }

    public int Length
    {
        get => Trait.Length;
        set
        {
            // Only a real change raises notifications; the value is written into the Trait object
            // itself, so anything else holding that object sees it too.
            if (Trait.Length != value)
            {
                OnPropertyChanging();
                Trait.Length = value;
                OnPropertyChanged();
            }
        }
    }

    public string Name => Trait.DisplayName ?? Trait.Name;

    /// <inheritdoc cref="IScreenChangeMessageDefaultProvider.CreateScreenMessage"/>
    public IScreenChangeMessage CreateScreenMessage()
    {

        return new NoteTakingTraitRowHeaderMessage();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        _mapStorageAccess.TraitSaved -= OnTraitSaved;
        CustomTraitColorsSettingsViewModel.ColorPaletteChanged -= OnColorPaletteChanged;
        // Earlier selections were already unhooked in OnTraitSelectionChanging, so only the
        // current one remains.
        if (TraitSelection is not null)
        {
            TraitSelection.SelectedTraitChanged -= OnSelectedTraitChanged;
        }
    }

    [RelayCommand]
    private void MouseUp()
    {
        IsSelected = !IsSelected;
    }

    private void OnColorPaletteChanged(object? sender, EventArgs e)
    {
        _icon = null;
        OnPropertyChanged(nameof(Icon));
    }

    private void OnSelectedTraitChanged(object? sender, EventArgs e)
    {
        // For example, when another row selects its trait, this row's trait no longer matches and
        // IsSelected goes false.
        if (TraitSelection!.SelectedTrait == Trait)
        {
            if (!IsSelected)
            {
                IsSelected = true;
            }
        }
        else
        {
            // This does not clear the shared selection: OnIsSelectedChanged clears it only when
            // SelectedTrait still equals Trait.
            IsSelected = false;
        }
    }

    private void OnTraitSaved(object? sender, TraitSavedEventArgs e)
    {
        // The saved trait compares equal to the held one, so the generated Trait setter would
        // treat it as unchanged and keep the old instance. The field is therefore assigned
        // directly, and every dependent notification is raised by hand.
        if (Trait is not null && Trait.Equals(e.Trait))
        {
            var oldTrait = Trait;
            OnPropertyChanging(nameof(Trait));
            _trait = e.Trait;
            OnTraitChanged(oldTrait, e.Trait);
            OnPropertyChanged(nameof(Trait));
            OnPropertyChanged(nameof(DataType));
            OnPropertyChanged(nameof(Icon));
            OnPropertyChanged(nameof(Length));
            OnPropertyChanged(nameof(Name));
        }
    }

    partial void OnIsSelectedChanged(bool value)
    {
        if (TraitSelection is not null)
        {
            if (IsSelected)
            {
                // Selecting this row replaces whatever trait the selection held before.
                TraitSelection.SelectedTrait = Trait;
            }
            else if (TraitSelection.SelectedTrait == Trait)
            {
                // Deselecting clears the shared selection only if it still points at this row's
                // trait.
                TraitSelection.SelectedTrait = null;
            }
        }
    }

    partial void OnTraitSelectionChanging(ITraitSelection? oldValue, ITraitSelection? newValue)
    {
        // Unhooking before the new selection is stored means at most one selection drives this
        // row.
        if (oldValue is not null)
        {
            oldValue.SelectedTraitChanged -= OnSelectedTraitChanged;
        }
    }

    partial void OnTraitSelectionChanged(ITraitSelection? value)
    {
        if (value is not null)
        {
            value.SelectedTraitChanged += OnSelectedTraitChanged;
        }
    }

    partial void OnTraitChanged(Trait? oldValue, Trait newValue)
    {
        // Re-derives IsSelected for the new trait from the shared selection; with no selection
        // attached, the row shows as unselected.
        if (TraitSelection is not null && TraitSelection.SelectedTrait == Trait)
        {
            IsSelected = true;
        }
        else
        {
            IsSelected = false;
        }

        _icon = null;
    }
}
