using System;
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Hemisphere;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware.InstalledFirmware;

/// <summary>
/// Firmware state of a Geode Bluetooth module, filled in by one of the Populate methods.
/// </summary>
public interface IInstalledFirmware
{
	GpsEngine GpsEngine { get; }

	BluetoothHardwareVersion Hardware { get; }

	string ModelNumber { get; set; }

	string SerialNumber { get; set; }

	/// <summary>
	/// The version number of the installed bluetooth firmware.
	/// </summary>
	Version Version { get; }

	/// <summary>
	/// Reboot the SBG1 into bootloader mode.
	/// </summary>
	Task EnterBootloaderAsync();

	/// <summary>
	/// Check to see if the receiver has been configured to use the specific default settings.
	/// </summary>
	Task<bool> IsConfiguredAsync();

	/// <summary>
	/// Device being ready is the last state of filling out the installed firmware object.
	/// </summary>
	bool IsReadyToReconfigure();

	/// <summary>
	/// Reads firmware details directly from the device.
	/// </summary>
	Task PopulateInfoAsync();

	/// <summary>
	/// Reads firmware details through the Bluetooth bridge.
	/// </summary>
	Task PopulateInfoViaBluetoothBridgeAsync();

	/// <summary>
	/// Reads firmware details from a source other than the device.
	/// </summary>
	Task PopulateInfoViaExternalSourceAsync();

	/// <summary>
	/// Returns false if reconfiguration did not succeed.
	/// </summary>
	Task<bool> ReconfigureAsync();
}
