using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Logging;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace ELBELIA.Alta.NoteTaking;

/// <summary>
/// Describes a specific instance of a integer trait found on a row within a form on a note taking editor.
/// </summary>
public class IntegerTraitData : TraitDataViewModel
{
    /// <summary>
    /// Creates an instance.
    /// </summary>
    public IntegerTraitData(Trait trait,
        TraitData traitData,
        INoteTakingNavigator noteTakingNavigator,
        IMapStorageAccess mapStorageAccess,
        IIdentifierContext identifierContext,
        IBackupLog backupLogger,
        ILogger<IntegerTraitData> logger)

        : base(trait, traitData, noteTakingNavigator, mapStorageAccess, identifierContext, backupLogger, logger) { }

    /// <summary>
    /// See <see cref="TraitDataViewModel.CanSaveValue"/>.
    /// </summary>
    protected override bool CanSaveValue() {
        // Only whole numbers in Int32 range pass; "3.0" or "3000000000" are rejected.
        return string.IsNullOrEmpty(StringValue)
               || int.TryParse(StringValue, out _);
    }

    /// <summary>
    /// Saves the data's value without changing the selected notes.
    /// </summary>
    protected override async Task Save() {
        // The Int32 conversion uses the same current-culture rules as the int.TryParse check, so
        // text that passed validation converts.
        if (!string.IsNullOrEmpty(StringValue))
            await MapStorageAccess.Storage.SavePlotData(
                Convert.ToInt32(StringValue, CultureInfo.CurrentCulture), TraitData.TraitKey);

        else await MapStorageAccess.Storage.DeletePlotData(TraitData.TraitKey);

        // Updated only after storage completes, so a failed save leaves the earlier LastSaved in
        // place.
        LastSaved = StringValue;
    }
}
