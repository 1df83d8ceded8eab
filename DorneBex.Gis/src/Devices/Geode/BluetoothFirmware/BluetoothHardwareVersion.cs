namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware;

/// <summary>
/// The Bluetooth module revision, which decides which firmware applies.
/// </summary>
public enum BluetoothHardwareVersion
{
	Unknown,

	/// <summary>
	/// Uses Silabs EFR32MG12
	/// </summary>
	BT43H,

	/// <summary>
	/// Uses Silabs BG21
	/// </summary>
	BT53I,

	/// <summary>
	/// Uses Silabs BG22
	/// </summary>
	BT53H
}
