using System;
using System.Diagnostics.CodeAnalysis;

namespace DorneBex.Gis.Devices.Ublox.ConfigurationInterface;

/// <summary>
/// A configuration key.
/// </summary>
/// <param name="Key">The raw 32-bit key identifier.</param>
[SuppressMessage("Minor Code Smell", "S4035:Classes implementing \"IEquatable<T>\" should be sealed",
	Justification = "Do not seal this record.")]
public readonly record struct ConfigurationKey(uint Key)
{
	/// <summary>
	/// Gets this configuration key's data length.
	/// </summary>
	/// <returns>The number of bytes used to store data interpreted by this key.</returns>
	public byte GetDataLengthBytes()
	{
		return GetStorageSizeIdentifier() switch
		{
			ConfigurationStorageSizeEnum.OneBit => 1,
			ConfigurationStorageSizeEnum.OneByte => 1,
			ConfigurationStorageSizeEnum.TwoBytes => 2,
			ConfigurationStorageSizeEnum.FourBytes => 4,
			ConfigurationStorageSizeEnum.EightBytes => 8,
			_ => throw new ArgumentOutOfRangeException()
		};
	}

	/// <summary>
	/// Gets this configuration key's storage size identifier.
	/// </summary>
	/// <returns>A <see cref="ConfigurationStorageSizeEnum"/> value indicating the storage size.</returns>
	/// <exception cref="ArgumentOutOfRangeException">Thrown if the key's size bits do not name a defined storage
	/// size.</exception>
	public ConfigurationStorageSizeEnum GetStorageSizeIdentifier()
	{
		// Bits 28 to 30 of the key hold the storage size code, for example a key of 0x20xxxxxx
		// gives code 2.
		byte size = unchecked((byte)((Key >> 28) & 0b111));
		// Codes not defined in the enum throw, so every size-dependent method fails on a key with
		// undefined size bits.
		if (!Enum.IsDefined(typeof(ConfigurationStorageSizeEnum), size))
		{
			throw new ArgumentOutOfRangeException();
		}
		return (ConfigurationStorageSizeEnum)size;
	}

	/// <summary>CFG-RATE-MEAS: the nominal time between measurements, in ms (U2).</summary>
	public static readonly ConfigurationKey RateMeasurementPeriodMillis = 0x30210001u;

	/// <summary>CFG-SBAS-USE_TESTMODE (L).</summary>
	public static readonly ConfigurationKey SbasUseTestMode = 0x10360002u;

	/// <summary>CFG-SBAS-USE_RANGING (L).</summary>
	public static readonly ConfigurationKey SbasUseRanging = 0x10360003u;

	/// <summary>CFG-SBAS-USE_INTEGRITY (L).</summary>
	public static readonly ConfigurationKey SbasUseIntegrity = 0x10360005u;

	/// <summary>CFG-SBAS-PRNSCANMASK: bit n enables PRN 120+n (X8).</summary>
	public static readonly ConfigurationKey SbasPrnScanMask = 0x50360006u;

	/// <inheritdoc />
	public override string ToString()
	{
		return "0x" + Key.ToString("X8");
	}

	/// <summary>
	/// Converts a raw key identifier to a configuration key.
	/// </summary>
	/// <param name="key">The raw 32-bit key identifier.</param>
	public static implicit operator ConfigurationKey(uint key)
	{
		return new ConfigurationKey(key);
	}
}
