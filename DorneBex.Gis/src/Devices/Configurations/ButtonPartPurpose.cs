/*
 * Purposes a configuration button part can have. None is the default.
 */
namespace DorneBex.Gis.Devices.Configurations;

public enum ButtonPartPurpose
{
	None,

	Add,

	Delete,

	Download,

	Edit,

	Search
}
