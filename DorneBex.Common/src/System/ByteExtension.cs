/*
 * Bit and nibble helpers for one byte, with bit 0 as the least significant bit, plus an array
 * slice copy and event data that holds a Type with either bytes or an object.
 */
namespace System;

public static class ByteExtension
{
	public static int GetBit(this byte value, int bitNumber) =>
		value.IsBitSet(bitNumber) ? 1 : 0;

	/// <summary>
	/// Shifting left by left drops the bits above the field, then shifting right by left + index
	/// drops the bits below it. For example, 0b10110110 with index 2 and length 3 gives left 3,
	/// right 5 and result 0b101. Needs index + length of at most 8.
	/// </summary>
	public static byte GetBits(this byte value, int index, int length)
	{
		var left = (8 - (index + length));
		var right = left + index;

		return (byte)((byte)(value << left) >> right);
	}

	public static byte GetHighNibble(this byte value) => (byte)((value >> 4) & 0xFF);

	public static byte GetLowNibble(this byte value) => (byte)(value & 0xF);

	public static bool IsBitSet(this byte value, int bitNumber) => ((value >> bitNumber) & 1) != 0;

	public static byte SetBit(this byte value, int bitNumber, bool high)
	{
		if (!high) return (byte)(value & ~(1 << bitNumber));

		return (byte)(value | (1 << bitNumber));
	}

	public static T[] SubArray<T>(this T[] data, int index, int length)
	{
			var result = new T[length];
			Array.Copy(data, index, result, 0, length);
			return result;
	}


	public class ByteExtensionEventArgs : EventArgs
	{
		public ByteExtensionEventArgs(Type type, byte[]? byteArray)
		{
			Type = type;
			ByteArray = byteArray;
		}

		public ByteExtensionEventArgs(Type type, object typedObject)
		{
			Type = type;
			TypedObject = typedObject;
		}

		public byte[]? ByteArray { get; set; }

		public Type Type { get; }

		public object? TypedObject { get; set; }
		}
	}
