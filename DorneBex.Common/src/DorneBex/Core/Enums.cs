namespace DorneBex.Core
{
	public enum BluetoothPermission
	{
		NotAvailable,
		Denied,
		Allowed
	}

	public enum BuildType
	{
		Development,
		Alpha,
		Beta,
		Release
	}

	public enum GeoLocatorPermission
	{
		Denied,
		InUse,
		Always
	}

	/// <summary>
	/// Unspecified is 0, so the default value is Unspecified.
	/// </summary>
	public enum ApplicationPlatform
	{
		Unspecified,
		Wpf,
		Android,
		AppleIos,
	}

	public enum ClientApplication
	{
		Uinta,
		Mirus,
		Geode
	}

	public enum Endianness
	{
		Big,
		Little,
		// The names the device code reads; CAN/CANopen data and the hosts are little-endian.
		BigEndian = Big,
		LittleEndian = Little,
		Forward = Little,
		Native = Little,
		DeviceOrder = Little
	}

	/// <summary>
	/// Internal, so it cannot be used outside this assembly.
	/// </summary>
	internal enum InjectAs
	{
		Transient,
		Singleton,
		ForwardSingleton
	}
}
