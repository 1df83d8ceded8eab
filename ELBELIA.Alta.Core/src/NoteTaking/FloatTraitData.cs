using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Logging;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace ELBELIA.Alta.NoteTaking;

/// <summary>
/// Describes a specific instance of a float trait found on a row within a form in an <see cref="NoteTakingEditor"/>.
/// </summary>
public class FloatTraitData : TraitDataViewModel
{
    /// <summary>
    /// Creates an instance.
    /// </summary>
    public FloatTraitData(
        Trait trait,
        TraitData traitData,
        INoteTakingNavigator noteTakingNavigator,
        IMapStorageAccess mapStorageAccess,
        IIdentifierContext identifierContext,
        IBackupLog backupLogger,
        ILogger<FloatTraitData> logger)
        : base(trait, traitData, noteTakingNavigator, mapStorageAccess, identifierContext, backupLogger, logger) {
    }

    /// <summary>
    /// See <see cref="TraitDataViewModel.CanSaveValue"/>.
    /// </summary>
    protected override bool CanSaveValue() {
        return string.IsNullOrEmpty(StringValue)
               || double.TryParse(StringValue, out _);
    }

    /// <summary>
    /// Saves the data's value without changing the selected notes.
    /// </summary>
    protected override async Task Save() {
        // Non-empty text is expected to have passed CanSaveValue already; otherwise Convert throws
        // a FormatException before anything is stored.
        if (!string.IsNullOrEmpty(StringValue))
            await MapStorageAccess.Storage.SavePlotData(
                Convert.ToDouble(StringValue, CultureInfo.CurrentCulture), TraitData.TraitKey);

        else await MapStorageAccess.Storage.DeletePlotData(TraitData.TraitKey);

        // Records the text even when it was a deletion, so an empty string stands for the cleared
        // value.
        LastSaved = StringValue;
    }
}
