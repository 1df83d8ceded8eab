using System;
using System.Collections.Generic;
using DorneBex.Core;

namespace DorneBex.Gis.Devices.Ublox.ConfigurationInterface;

/// <summary>
/// Holds packed payload of key/value data for configuration set commands.
/// </summary>
public class ConfigurationData
{
	/// <summary>
	/// Gets the packed payload of key/value data.
	/// </summary>
	public IReadOnlyList<byte> Payload => _payload;

	/// <summary>
	/// Adds a new byte data item with the key. The byte data must be the byte representation of the key's declared
	/// value type.
	/// </summary>
	/// <param name="key">The configuration key.</param>
	/// <param name="value">The data to store for the given key.</param>
	/// <exception cref="ArgumentException">Thrown if the storage size of <paramref name="key"/> does not match the
	/// declared storage size of <paramref name="value"/>.</exception>
	public void AddData(ConfigurationKey key, byte value)
	{
		ValidateDataSize(key, value);
		// Each entry is the 32-bit key in little-endian order followed directly by its value
		// bytes, with no separators, so the size check must run first to keep the payload
		// parseable.
		_payload.AddRange(EndianAwareBitConverter.GetBytes(key.Key, Endianness.Little));
		_payload.Add(value);
	}

	/// <summary>
	/// Adds a new signed byte data item with the key. The byte data must be the byte representation of the key's
	/// declared value type.
	/// </summary>
	/// <param name="key">The configuration key.</param>
	/// <param name="value">The data to store for the given key.</param>
	/// <exception cref="ArgumentException">Thrown if the storage size of <paramref name="key"/> does not match the
	/// declared storage size of <paramref name="value"/>.</exception>
	public void AddData(ConfigurationKey key, sbyte value)
	{
		ValidateDataSize(key, value);
		_payload.AddRange(EndianAwareBitConverter.GetBytes(key.Key, Endianness.Little));
		// The unchecked cast keeps the two's-complement bit pattern, so -1 is stored as 0xFF.
		_payload.Add(unchecked((byte)value));
	}

	/// <summary>
	/// Adds a new unsigned 16-bit word data item with the key. The word data must be the byte representation of the
	/// key's declared value type.
	/// </summary>
	/// <param name="key">The configuration key.</param>
	/// <param name="value">The data to store for the given key.</param>
	/// <exception cref="ArgumentException">Thrown if the storage size of <paramref name="key"/> does not match the
	/// declared storage size of <paramref name="value"/>.</exception>
	public void AddData(ConfigurationKey key, ushort value)
	{
		ValidateDataSize(key, value);
		_payload.AddRange(EndianAwareBitConverter.GetBytes(key.Key, Endianness.Little));
		_payload.AddRange(EndianAwareBitConverter.GetBytes(value, Endianness.Little));
	}

	/// <summary>
	/// Adds a new unsigned 32-bit word data item with the key. The double word data must be the byte representation of
	/// the key's declared value type.
	/// </summary>
	/// <param name="key">The configuration key.</param>
	/// <param name="value">The data to store for the given key.</param>
	/// <exception cref="ArgumentException">Thrown if the storage size of <paramref name="key"/> does not match the
	/// declared storage size of <paramref name="value"/>.</exception>
	public void AddData(ConfigurationKey key, uint value)
	{
		ValidateDataSize(key, value);
		_payload.AddRange(EndianAwareBitConverter.GetBytes(key.Key, Endianness.Little));
		_payload.AddRange(EndianAwareBitConverter.GetBytes(value, Endianness.Little));
	}

	/// <summary>
	/// Adds a new unsigned 64-bit word data item with the key. The long word data must be the byte representation of
	/// the key's declared value type.
	/// </summary>
	/// <param name="key">The configuration key.</param>
	/// <param name="value">The data to store for the given key.</param>
	/// <exception cref="ArgumentException">Thrown if the storage size of <paramref name="key"/> does not match the
	/// declared storage size of <paramref name="value"/>.</exception>
	public void AddData(ConfigurationKey key, ulong value)
	{
		ValidateDataSize(key, value);
		_payload.AddRange(EndianAwareBitConverter.GetBytes(key.Key, Endianness.Little));
		_payload.AddRange(EndianAwareBitConverter.GetBytes(value, Endianness.Little));
	}

	/// <summary>
	/// Adds a new bool (1-bit) data item with the key. The data must be the byte representation of the key's declared
	/// value type.
	/// </summary>
	/// <param name="key">The configuration key.</param>
	/// <param name="value">The data to store for the given key.</param>
	/// <exception cref="ArgumentException">Thrown if the storage size of <paramref name="key"/> does not match the
	/// declared storage size of <paramref name="value"/>.</exception>
	public void AddData(ConfigurationKey key, bool value)
	{
		ValidateDataSize(key, value);
		_payload.AddRange(EndianAwareBitConverter.GetBytes(key.Key, Endianness.Little));
		// A one-bit value still occupies a whole byte in the payload, holding 0 or 1.
		_payload.Add(value ? (byte)1 : (byte)0);
	}

	/// <summary>
	/// Validates the storage size of <paramref name="key"/> against the value type of <paramref name="value"/>.
	/// </summary>
	/// <param name="key">The configuration key.</param>
	/// <param name="value">The data of declared type to store for the given key.</param>
	/// <typeparam name="T">The value type of type <see cref="ConfigurationKey"/>.</typeparam>
	/// <exception cref="ArgumentException">Thrown if the storage size of <paramref name="key"/> does not match the
	/// declared storage size of <paramref name="value"/>.</exception>
	private static void ValidateDataSize<T>(ConfigurationKey key, T value)
		where T : unmanaged
	{
		ConfigurationStorageSizeEnum storageSizeIdentifier = key.GetStorageSizeIdentifier();
		ConfigurationStorageSizeEnum specifiedSizeFromValue = GetStorageSizeFromValue(value);
		// The C# type of the value decides its size, so passing an int for a two-byte key throws
		// even when the number would fit.
		if (specifiedSizeFromValue != storageSizeIdentifier)
		{
			throw new ArgumentException($"Attempting to store data with length {specifiedSizeFromValue}, but the " +
				$"configuration key {key} is expecting data of length {storageSizeIdentifier}.", nameof(key));
		}
	}

	/// <summary>
	/// Gets the <see cref="ConfigurationStorageSizeEnum"/> from the declared C# type of a given value. This is the
	/// Storage Size associated with the value type.
	/// </summary>
	/// <param name="value">The value to evaluate. The value's choice of declared C# type implies a
	/// <see cref="ConfigurationStorageSizeEnum"/>.</param>
	/// <typeparam name="T">Some type.</typeparam>
	/// <returns>The storage size associated with the value type.</returns>
	/// <exception cref="ArgumentException">Thrown if the value is unsupported by the configuration interface.</exception>
	private static ConfigurationStorageSizeEnum GetStorageSizeFromValue<T>(T value)
		where T : unmanaged
	{
		// Signed, unsigned and floating types of the same width share one storage size; only the
		// byte count is checked, not the interpretation.
		return value switch
		{
			bool => ConfigurationStorageSizeEnum.OneBit,
			byte or sbyte => ConfigurationStorageSizeEnum.OneByte,
			short or ushort or char => ConfigurationStorageSizeEnum.TwoBytes,
			int or uint or float => ConfigurationStorageSizeEnum.FourBytes,
			long or ulong or double => ConfigurationStorageSizeEnum.EightBytes,
			_ => throw new ArgumentException($"Unsupported configuration value type {value}", nameof(value))
		};
	}

	/// <summary>
	/// Entries accumulate in the order added; there is no check for a key added twice.
	/// </summary>
	private readonly List<byte> _payload = [];
}
