using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;

namespace ELBELIA.Alta.Storage.Map;

/// <summary>
/// An interface for getting values for traits.
/// </summary>
public interface ITraitStorage
{
	/// <summary>
	/// Raised when a <see cref="Trait"/> is deleted.
	/// </summary>
	event EventHandler<TraitDeletedEventArgs> TraitDeleted;

	/// <summary>
	/// Raised when a <see cref="Trait"/> is saved.
	/// </summary>
	event EventHandler<TraitSavedEventArgs> TraitSaved;

	/// <summary>
	/// Raised when a trait's data changes value.
	/// </summary>
	event EventHandler<PlotDataChangedEventArgs<TraitDataKey>> TraitDataChanged;

	/// <summary>
	/// Raised when <see cref="MapInfo.QuickNotes"/> has changed.
	/// </summary>
	event EventHandler<QuickNoteChangedEventArgs> QuickNoteChanged;

	/// <summary>
	/// Raised whenever the sequence number for a <see cref="PlotKey"/>, <see cref="NavigationOrder"/>, and <see cref="RepetitiveId"/> is changed.
	/// </summary>
	event EventHandler<SequenceNumberChangedEventArgs> SequenceNumberChanged;

	/// <summary>
	/// Gets the latest sequence number for the sub-map for the purposes of continuity when rearranging a sub-map. Or for creating a brand-new sub-map.
	/// </summary>
	/// <param name="navigationOrder">The <see cref="NavigationOrder"/> to use to look up <paramref name="subMapInfo" />'s next continuous sequence number.</param>
	/// <param name="subMapInfo">The <see cref="SubMapInfo"/> of the sub-map sequence number to look up.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<IReadOnlyList<int>> GetLatestSequenceNumbersForSubMap(SubMapInfo subMapInfo, NavigationOrder navigationOrder);

	/// <summary>
	/// Gets the latest sequence number for the given <paramref name="plotKey"/>. The results for <paramref name="plotKey"/> exist in the same sub-map. After the results are obtained, the next sequence number should be found using GetLatestSequenceNumber + 1.
	/// </summary>
	/// <param name="navigationOrder">The <see cref="NavigationOrder"/> to use to look up <paramref name="plotKey"/>'s next continuous sequence number.</param>
	/// <param name="plotKey">The <see cref="PlotKey" /> to use for looking up results. Sequence numbers in the same sub-map as <paramref name="plotKey"/> will only be returned.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<int?> GetLatestSequenceNumber(PlotKey plotKey, NavigationOrder navigationOrder);

	/// <summary>
	/// Gets the <see cref="ELBELIA.Alta.Map.Trait"/> with the given name.
	/// </summary>
	/// <param name="traitName">The name of the <c>Trait</c> to retrieve.</param>
	/// <returns>A <see cref="Task"/> that will return the <see cref="ELBELIA.Alta.Map.Trait"/> with the given name, if found; otherwise, <c>null</c>.</returns>
	Task<Trait> GetTrait(string traitName);

	/// <summary>
	/// Gets all <see cref="Trait"/>s.
	/// </summary>
	/// <returns>A <see cref="Task"/> that will return all <see cref="Trait"/>s.</returns>
	Task<IReadOnlyList<Trait>> GetAllTraits();

	/// <summary>
	/// Saves the given <paramref name="trait"/>.
	/// </summary>
	/// <param name="trait">The <see cref="Trait"/> to save.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SaveTrait(Trait trait);

	/// <summary>
	/// Deletes the named trait and all data for the trait on all plots.
	/// </summary>
	/// <param name="traitName">The name of the <see cref="Trait"/> to delete.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task DeleteTrait(string traitName);

	/// <summary>
	/// Gets all <see cref="TraitData"/>s for a given <paramref name="plotKey"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="ELBELIA.Alta.Map.PlotKey"/> to use for finding trait data.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<IReadOnlyList<TraitData>> GetTraitDataForPlot(PlotKey plotKey);

	/// <summary>
	/// Gets the <see cref="TraitData"/> for the given <paramref name="traitDataKey"/>.
	/// </summary>
	/// <param name="traitDataKey">The <see cref="ELBELIA.Alta.Map.TraitDataKey"/> of the <c>TraitData</c>.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<TraitData?> GetPlotData(TraitDataKey traitDataKey);

	/// <summary>
	/// Gets the cycle <see cref="TraitData"/> for a given <paramref name="traitDataKey"/>.
	/// </summary>
	/// <param name="traitDataKey">The <see cref="ELBELIA.Alta.Map.TraitDataKey"/> of the <c>TraitData</c>.</param>
	/// <param name="cycleNumber">The cycle number.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<TraitData?> GetCycleData(TraitDataKey traitDataKey, int cycleNumber);

	/// <summary>
	/// Gets the sub-cycle <see cref="TraitData"/> for a given <paramref name="traitDataKey"/>.
	/// </summary>
	/// <param name="traitDataKey">The <see cref="ELBELIA.Alta.Map.TraitDataKey"/> of the <c>TraitData</c>.</param>
	/// <param name="cycleNumber">The cycle number.</param>
	/// <param name="subCycleNumber">The sub-cycle number.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<TraitData?> GetSubCycleData(TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber);

	/// <summary>
	/// Gets the sequence number for the given <paramref name="plotKey"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="PlotKey"/> of the plot for which to get the sequence number.</param>
	/// <param name="navigationOrder">The <see cref="NavigationOrder"/>.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/>.</param>
	/// <returns>A <see cref="Task"/> that will return the sequence number if one is found; otherwise, <see langword="null"/>.</returns>
	Task<int?> GetSequenceNumber(PlotKey plotKey, NavigationOrder navigationOrder, RepetitiveId repetitiveId);

	/// <summary>
	/// Gets the observer for the plot.
	/// </summary>
	/// <param name="plotKey">The plot key.</param>
	/// <param name="repetitiveId">The repetitive id.</param>
	Task<int?> GetObserverForPlot(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Get test weight value for a given plot and repetitive id.
	/// </summary>
	/// <param name="plotKey">The plot to get the test weight value.</param>
	/// <param name="repetitiveId">The repetitive id used to get the test weight.</param>
	Task<double?> GetTestWeightData(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Gets the quick note for a given <paramref name="plotKey"/> and <paramref name="repetitiveId"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="PlotKey"/> of the note to retrieve.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/> of the note to retrieve.</param>
	/// <returns>A <see cref="Task"/> that will return <see cref="String.Empty"/> if no note exists; otherwise, the contents of the note.</returns>
	Task<string> GetQuickNote(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Gets all <see cref="RepetitiveId"/> instances for the a given repetitive trait name.
	/// </summary>
	/// <param name="repetitiveTraitName">The name of the trait to look up unique <see cref="RepetitiveId"/> values.</param>
	/// <param name="addToday">Whether to add today's date.</param>
	/// <returns>A list of <see cref="RepetitiveId"/> instances sorted by descending date order (most recent first).</returns>
	/// <remarks>When <paramref name="addToday"/> is <see langword="true"/>, today's date is added if it is missing, and it is moved to the top of the list otherwise.</remarks>
	Task<IReadOnlyList<RepetitiveId>> GetRepetitiveIds(string repetitiveTraitName, bool addToday);

	/// <summary>
	/// Gets all available <see cref="RepetitiveId"/> instances.
	/// </summary>
	Task<IReadOnlyList<RepetitiveId>> GetAllRepetitiveIds();

	/// <summary>
	/// Gets the most recently added matching repetitive id.
	/// </summary>
	/// <param name="plotKey">The plot.</param>
	Task<RepetitiveId> GetLatestRepetitiveId(PlotKey plotKey);

	/// <summary>
	/// Gets the weight data for a given plot .
	/// </summary>
	/// <param name="plotKey">The plot.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/> of the note to retrieve.</param>
	/// <returns>Weight for the plot</returns>
	Task<double?> GetWeightData(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Gets all grain gage data for a given plot.
	/// </summary>
	/// <param name="plotKey">The plot.</param>
	/// <returns>GrainGageData</returns>
	Task<GrainGageData> GetAllGrainGageData(PlotKey plotKey);

	/// <summary>
	/// Determines whether there are any <see cref="TraitData"/> instances for the given <see cref="PlotKey"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="PlotKey"/> to use for finding trait data.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<bool> HasAnyData(PlotKey plotKey);

	/// <summary>
	/// Determines whether there is custom trait data for a given <paramref name="plotKey"/> and <paramref name="repetitiveId"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="ELBELIA.Alta.Map.PlotKey"/> to use for finding trait data.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/> to use for finding trait data. If not provided, <see cref="DateTime.Today"/> is used.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<bool> HasCustomTraitData(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Determines whether there is data for all given trait names in the database for a given <paramref name="plotKey"/> and <paramref name="repetitiveId"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="ELBELIA.Alta.Map.PlotKey"/> to use for finding trait data.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/> to use for finding trait data. If not provided, <see cref="DateTime.Today"/> is used.</param>
	/// <param name="traitNames">The names of the traits.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<bool> HasDataForAllTraits(PlotKey plotKey, RepetitiveId repetitiveId, params string[] traitNames);

	/// <summary>
	/// Determines whether there is data for any of the given trait names in the database for a given <paramref name="plotKey"/> and <paramref name="repetitiveId"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="ELBELIA.Alta.Map.PlotKey"/> to use for finding trait data.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/> to use for finding trait data. If not provided, <see cref="DateTime.Today"/> is used.</param>
	/// <param name="traitNames">The names of the traits.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<bool> HasDataForAnyTrait(PlotKey plotKey, RepetitiveId repetitiveId, params string[] traitNames);

	/// <summary>
	/// Determines whether there is custom data from traits for a given <paramref name="plotKey"/> and <paramref name="repetitiveId"/>. This excludes Grain Gage data and is used for determining whether all custom traits are completed.
	/// </summary>
	/// <param name="plotKey">The <see cref="ELBELIA.Alta.Map.PlotKey"/> to use for finding trait data.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/> to use for finding trait data. If not provided, <see cref="DateTime.Today"/> is used.</param>
	/// <param name="traits">The traits already determined to have data.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<bool> HasDataForTraitsOtherThan(PlotKey plotKey, RepetitiveId repetitiveId, params string[] traits);

	/// <summary>
	/// Determines whether there is test weight data in the database for a given <paramref name="plotKey"/> and <paramref name="repetitiveId"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="ELBELIA.Alta.Map.PlotKey"/> to use for finding trait data.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/> to use for finding trait data. If not provided, <see cref="DateTime.Today"/> is used.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<bool> HasTestWeightData(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Determines whether there is weight data in the database for a given <paramref name="plotKey"/> and <paramref name="repetitiveId"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="ELBELIA.Alta.Map.PlotKey"/> to use for finding trait data.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/> to use for finding trait data. If not provided, <see cref="DateTime.Today"/> is used.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<bool> HasWeightData(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Determines whether there is moisture data in the database for a given <paramref name="plotKey"/> and <paramref name="repetitiveId"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="ELBELIA.Alta.Map.PlotKey"/> to use for finding trait data.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/> to use for finding trait data.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<bool> HasMoistureData(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Determines if all grain gage data is present for a given plot and repetitive id.
	/// </summary>
	/// <param name="plotKey">The plot key.</param>
	/// <param name="repetitiveId">The repetitive id.</param>
	Task<bool> HasAllGrainGageData(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Determines if any grain gage data is present for a given plot and repetitive id.
	/// </summary>
	Task<bool> HasAnyGrainGageData(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Saves the <paramref name="value"/> for the plot.
	/// </summary>
	/// <param name="value">The plot data to save.</param>
	/// <param name="traitDataKey">The <see cref="TraitDataKey"/> of the <c>TraitData</c> to save.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SavePlotData(string value, TraitDataKey traitDataKey);

	/// <summary>
	/// Saves the <paramref name="value"/> for the plot.
	/// </summary>
	/// <param name="value">The plot data to save.</param>
	/// <param name="traitDataKey">The <see cref="TraitDataKey"/> of the <c>TraitData</c> to save.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SavePlotData(DateTime value, TraitDataKey traitDataKey);

	/// <summary>
	/// Saves the <paramref name="value"/> for the plot.
	/// </summary>
	/// <param name="value">The plot data to save.</param>
	/// <param name="traitDataKey">The <see cref="TraitDataKey"/> of the <c>TraitData</c> to save.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SavePlotData(double value, TraitDataKey traitDataKey);

	/// <summary>
	/// Saves the <paramref name="value"/> for the plot.
	/// </summary>
	/// <param name="value">The plot data to save.</param>
	/// <param name="traitDataKey">The <see cref="TraitDataKey"/> of the <c>TraitData</c> to save.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SavePlotData(int value, TraitDataKey traitDataKey);

	/// <summary>
	/// Saves the <paramref name="value"/> for the cycle.
	/// </summary>
	/// <param name="value">The cycle data to save.</param>
	/// <param name="traitDataKey">The <see cref="TraitDataKey"/> of the <c>TraitData</c> to save.</param>
	/// <param name="cycleNumber">The cycle number.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SaveCycleData(string value, TraitDataKey traitDataKey, int cycleNumber);

	/// <summary>
	/// Saves the <paramref name="value"/> for the cycle.
	/// </summary>
	/// <param name="value">The cycle data to save.</param>
	/// <param name="traitDataKey">The <see cref="TraitDataKey"/> of the <c>TraitData</c> to save.</param>
	/// <param name="cycleNumber">The cycle number.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SaveCycleData(DateTime value, TraitDataKey traitDataKey, int cycleNumber);

	/// <summary>
	/// Saves the <paramref name="value"/> for the cycle.
	/// </summary>
	/// <param name="value">The cycle data to save.</param>
	/// <param name="traitDataKey">The <see cref="TraitDataKey"/> of the <c>TraitData</c> to save.</param>
	/// <param name="cycleNumber">The cycle number.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SaveCycleData(double value, TraitDataKey traitDataKey, int cycleNumber);

	/// <summary>
	/// Saves the <paramref name="value"/> for the cycle.
	/// </summary>
	/// <param name="value">The cycle data to save.</param>
	/// <param name="traitDataKey">The <see cref="TraitDataKey"/> of the <c>TraitData</c> to save.</param>
	/// <param name="cycleNumber">The cycle number.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SaveCycleData(int value, TraitDataKey traitDataKey, int cycleNumber);

	/// <summary>
	/// Saves the <paramref name="value"/> for the sub-cycle.
	/// </summary>
	/// <param name="value">The sub-cycle data to save.</param>
	/// <param name="traitDataKey">The <see cref="TraitDataKey"/> of the <c>TraitData</c> to save.</param>
	/// <param name="cycleNumber">The cycle number.</param>
	/// <param name="subCycleNumber">The sub-cycle number.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SaveSubCycleData(string value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber);

	/// <summary>
	/// Saves the <paramref name="value"/> for the sub-cycle.
	/// </summary>
	/// <param name="value">The sub-cycle data to save.</param>
	/// <param name="traitDataKey">The <see cref="TraitDataKey"/> of the <c>TraitData</c> to save.</param>
	/// <param name="cycleNumber">The cycle number.</param>
	/// <param name="subCycleNumber">The sub-cycle number.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SaveSubCycleData(DateTime value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber);

	/// <summary>
	/// Saves the <paramref name="value"/> for the sub-cycle.
	/// </summary>
	/// <param name="value">The sub-cycle data to save.</param>
	/// <param name="traitDataKey">The <see cref="TraitDataKey"/> of the <c>TraitData</c> to save.</param>
	/// <param name="cycleNumber">The cycle number.</param>
	/// <param name="subCycleNumber">The sub-cycle number.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SaveSubCycleData(double value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber);

	/// <summary>
	/// Saves the <paramref name="value"/> for the sub-cycle.
	/// </summary>
	/// <param name="value">The sub-cycle data to save.</param>
	/// <param name="traitDataKey">The <see cref="TraitDataKey"/> of the <c>TraitData</c> to save.</param>
	/// <param name="cycleNumber">The cycle number.</param>
	/// <param name="subCycleNumber">The sub-cycle number.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SaveSubCycleData(int value, TraitDataKey traitDataKey, int cycleNumber, int subCycleNumber);

	/// <summary>
	/// Saves the sequence number for the given <paramref name="plotKey"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="PlotKey"/> of the plot for which to save the sequence number.</param>
	/// <param name="navigationOrder">The <see cref="NavigationOrder"/>.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/>.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<int> SetSequenceNumber(PlotKey plotKey, NavigationOrder navigationOrder, RepetitiveId repetitiveId);

	/// <summary>
	/// Sets the observer for the plot.
	/// </summary>
	/// <param name="plotKey">The plot key.</param>
	/// <param name="observer">The new observer value to save.</param>
	/// <param name="repetitiveId">The repetitive id.</param>
	Task SetObserverForPlot(PlotKey plotKey, int observer, RepetitiveId repetitiveId);

	/// <summary>
	/// Saves the quick note for the given <paramref name="plotKey"/>.
	/// </summary>
	/// <param name="note">The note to set as the quick note.</param>
	/// <param name="plotKey">The <see cref="PlotKey"/> of the plot for which to save the quick note.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/>.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SaveQuickNote(string note, PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Save test weight data for a given plot and repetitive trait name.
	/// </summary>
	/// <param name="value">The value to save.</param>
	/// <param name="plotKey">The plot to save the test weight value.</param>
	/// <param name="repetitiveId">The repetitive id used to get the test weight.</param>
	Task SaveTestWeightData(double value, PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Save moisture data for a given plot and repetitive trait name.
	/// </summary>
	/// <param name="value">The value to save.</param>
	/// <param name="plotKey">The plot to save the moisture value.</param>
	/// <param name="repetitiveId">The repetitive id used to save the moisture.</param>
	Task SaveMoistureData(double value, PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Gets the moisture data for a given plot and repetitive id.
	/// </summary>
	/// <param name="plotKey">The plot.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/> of the note to retrieve.</param>
	/// <returns>The moisture for the plot.</returns>
	Task<double?> GetMoistureData(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Saves the custom weight data for a given plot and repetitive name.
	/// </summary>
	/// <param name="value">The value to save.</param>
	/// <param name="plotKey">The <see cref="PlotKey"/> of the plot for which to save weight value.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/>.</param>
	Task SaveWeightData(double value, PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Determines whether there is a quick note for the given <paramref name="plotKey"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="PlotKey"/> of the plot for which to check for the presence of a quick note.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/>.</param>
	/// <returns>A <see cref="Task"/> that will return <see langword="true"/> if a note exists; otherwise, <see langword="false"/>.</returns>
	Task<bool> HasQuickNote(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Deletes the quick note for the given <paramref name="plotKey"/>.
	/// </summary>
	/// <param name="plotKey">The <see cref="PlotKey"/> of the plot for which to delete the quick note.</param>
	/// <param name="repetitiveId">The <see cref="RepetitiveId"/>.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task DeleteQuickNote(PlotKey plotKey, RepetitiveId repetitiveId);

	/// <summary>
	/// Deletes <see cref="TraitData"/> and related data for the given <paramref name="traitDataKey"/>.
	/// </summary>
	/// <param name="traitDataKey">The <see cref="TraitDataKey"/>.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task DeletePlotData(TraitDataKey traitDataKey);
}
