using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Defines the behavior for a class that provides GrainTypeInformation
/// </summary>
/// <remarks>
/// This interface unifies IEssentialRefresher and QueryMoistureGrainTypeInformation
/// <para></para>
/// The event ActivatingUnsupportedGrainModel allows a listener to cancel the switch to an unsupported type
/// </remarks>
public interface IGrainTypeInformationProvider
{
	/// <summary>
	/// Raised when the device is activating the specified unsupported grain model.
	/// </summary>
	event EventHandler<ActivatingUnsupportedGrainModelEventArguments> ActivatingUnsupportedGrainModel;

	/// <summary>
	/// Gets the currently supported grain type information
	/// </summary>
	IEnumerable<GrainTypeInformation> SupportedGrainTypeInformation { get; }

	/// <summary>
	/// Gets the list of unsupported grain models that the end user can activate
	/// </summary>
	IEnumerable<GrainTypeInformation> UnsupportedGrainTypeInformation { get; }
	/// <summary>
	/// Gets the list of all grain models to be displayed to the end user.
	/// </summary>
	IEnumerable<GrainTypeInformation> AvailableGrainTypeInformation { get; }

	/// <summary>
	/// Queries the moisture grain type information
	/// </summary>
	Task QueryMoistureGrainTypeInformation();
}
