using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Interface which defines collector reset behavior
/// </summary>
/// <remarks>
/// The device adding Collector awareness to a device will likely need to be reset at the end of a cycle.  This interface defines the method to be called and also is required to have a CollectorNumber property added to the device that implements it.
/// <para></para>
/// Edit: Jan 2024. Since I refactored collector attachments to derive directly from device, they all need to know the collection data associated with the data they are collected with.
/// </remarks>
public interface ICollectionAware
{
	/// <summary>
	/// Gets the location where this instance's data should be position within a collection
	/// </summary>
	/// <remarks>
	/// If the device is not a device with more than one observer then the left data position is returned
	/// </remarks>
	DataPosition DataPosition { get; set; }

	/// <summary>
	/// Gets the device's collector number identifier which is used to distinguish collectors within a collection.
	/// </summary>
	IdentifierConfiguration Identifiers { get; set; }

	/// <summary>
	/// Method to setup a collector attached device.
	/// </summary>
	/// <remarks>
	/// This method is intended to setup the device for a collection within a collection.  This method is where the collector-aspect aware device
	/// should do any configuration and setup needed in preparation for syncing to a new collection (e.g. clear device measurement data for new collection)
	/// </remarks>
	Task SetupForCollect();
}
