/*
 * Edits a free-text trait value. Saving writes a non-empty value to map storage, while an empty or
 * null value deletes the stored plot data, and LastSaved then records the value. Unlike
 * PickListTraitData, it adds no handling of its own when the value changes.
 */
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Map;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.NoteTaking;

public class StringTraitData : TraitDataViewModel
{
    #region Constructors

    public StringTraitData(Trait trait, TraitData traitData, INoteTakingNavigator noteTakingNavigator, IMapStorageAccess mapStorageAccess, IIdentifierContext identifierContext, Logging.IBackupLog backupLogger, ILogger<StringTraitData> logger) : base(trait, traitData, noteTakingNavigator, mapStorageAccess, identifierContext, backupLogger, logger)
    {
    }

    #endregion

    #region Overrides

    protected override bool CanSaveValue()
    {
        return true;
    }

    protected override async Task Save()
    {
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

    #endregion
}
