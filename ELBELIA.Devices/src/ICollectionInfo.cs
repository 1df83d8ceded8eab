namespace ELBELIA.Devices;

/// <summary>
/// Interface defining the functionality a <see cref="IPlotCollector"/> must implement in order to communicate 
/// to the UI something unique about the collection
/// </summary>
public interface ICollectionInfo
{
	/// <summary>
	/// Indexing path to an image embedded in the application's resources
	/// </summary>
	string CollectionImagePath { get; }

	/// <summary>
	/// A visual command prompt to be shown in the UI after collection setup
	/// </summary>
	/// <remarks>
	/// This should be provided in the session language
	/// <para>
	/// This should be very short and to the point, e.g. "Collect Wheat" or "Collect Barley"
	/// </para>
	/// </remarks>
	string CollectionVerbage { get; }
}
