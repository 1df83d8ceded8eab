/*
 * Edits a trait value chosen from the trait's pick list, saving it to map storage or deleting the
 * stored value when it is emptied. From construction until Dispose it listens to the storage's
 * trait-saved and template-changed events, so that a change to SelectableValues is announced
 * whenever the trait definition may have changed.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.NoteTaking;

public class PickListTraitData : TraitDataViewModel
{
    #region Constructors

    public PickListTraitData(Trait trait, TraitData traitData, INoteTakingNavigator notesNavigator, IMapStorageAccess mapStorageAccess, IIdentifierContext identifierContext, Logging.IBackupLog backupLogger, ILogger<PickListTraitData> logger) : base(trait, traitData, notesNavigator, mapStorageAccess, identifierContext, backupLogger, logger)
    {
        mapStorageAccess.TraitSaved += OnTraitSaved;
        mapStorageAccess.TemplateChanged += OnTemplateChanged;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Read through Trait each time, so replacing Trait in OnTraitSaved is enough to change the
    /// list.
    /// </summary>
    public List<string> SelectableValues => Trait.PickListValues;

    #endregion

    #region Overrides

    protected override bool CanSaveValue()
    {
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        MapStorageAccess.TraitSaved -= OnTraitSaved;
        MapStorageAccess.TemplateChanged -= OnTemplateChanged;
    }

    protected override async Task Save()
    {
        // A null or empty value deletes the stored plot data instead of saving an empty string;
        // LastSaved is updated only after the storage call completes.
        if (!string.IsNullOrEmpty(StringValue))
        {
            await MapStorageAccess.Storage.SavePlotData(StringValue, TraitData.TraitKey);
        }
        else
        {
            await MapStorageAccess.Storage.DeletePlotData(TraitData.TraitKey);
        }
        LastSaved = StringValue;
    }

    protected override async Task StringValueChanged(string? value)
    {
        await base.StringValueChanged(value);

        // A null value fails Contains before Length is read. Only listed values shorter than
        // Trait.Length save and advance: with Length 4, a listed "YES" does, while a listed
        // four-character value does not.
        if (SelectableValues.Contains(value)
            && value.Length < Trait.Length)
        {
            await SaveAndMoveNext();
        }
    }

    #endregion

    private void OnTemplateChanged(object? sender, TemplateChangedEventArgs e)
    {
        OnPropertyChanged(nameof(SelectableValues));
    }

    private void OnTraitSaved(object? sender, TraitSavedEventArgs e)
    {
        // Matched by name, so a saved copy of this trait replaces the one held here, and saves of
        // other traits are ignored.
        if (e.Trait != null && e.Trait.Name == Trait.Name)
        {
            Trait = e.Trait;

            OnPropertyChanged(nameof(SelectableValues));
        }
    }
}
