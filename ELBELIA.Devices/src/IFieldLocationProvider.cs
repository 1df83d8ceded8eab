using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Interface defining the behavior for an object that provides GIS location.
/// </summary>
public interface IFieldLocationProvider
{
	/// <summary>
	/// Gets a value indicating whether the GIS subsistem is enabled.
	/// </summary>
	bool IsEnabled { get; }

	/// <summary>
	/// Gets a value indicating whether a gps is connected.
	/// </summary>
	bool IsGeoLocationAvailable { get; }

	/// <summary>
	/// Disables the GIS subsystem.
	/// </summary>
	Task Disable();

	/// <summary>
	/// Enables the GIS subsystem.
	/// </summary>
	Task Enable();

	/// <summary>
	/// Gets the GIS location.
	/// </summary>
	Task<FieldLocationInfo> GetLocation();
}
