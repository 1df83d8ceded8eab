using System.Buffers.Binary;

namespace DorneBex.Core
{
	/// <summary>
	/// Like <see cref="BitConverter"/>, but the byte order is named by the caller rather than taken from the
	/// platform. Without an <see cref="Endianness"/> the order is little-endian.
	/// </summary>
	public static class EndianAwareBitConverter
	{
		/// <summary>
		/// The endianness argument is ignored, since one byte has no order; true gives [1] and
		/// false gives [0].
		/// </summary>
		public static byte[] GetBytes(bool value, Endianness endianness = Endianness.Little)
			=> [value ? (byte)1 : (byte)0];

		public static byte[] GetBytes(short value, Endianness endianness = Endianness.Little)
		{
			// Each call returns a new array that the caller owns.
			var bytes = new byte[sizeof(short)];
			// Any value other than Big is written little-endian. For 0x1234, Big gives [0x12,
			// 0x34] and Little gives [0x34, 0x12].
			if (endianness == Endianness.Big) BinaryPrimitives.WriteInt16BigEndian(bytes, value);
			else BinaryPrimitives.WriteInt16LittleEndian(bytes, value);
			return bytes;
		}

		public static byte[] GetBytes(ushort value, Endianness endianness = Endianness.Little)
		{
			var bytes = new byte[sizeof(ushort)];
			if (endianness == Endianness.Big) BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
			else BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
			return bytes;
		}

		public static byte[] GetBytes(int value, Endianness endianness = Endianness.Little)
		{
			var bytes = new byte[sizeof(int)];
			if (endianness == Endianness.Big) BinaryPrimitives.WriteInt32BigEndian(bytes, value);
			else BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
			return bytes;
		}

		public static byte[] GetBytes(uint value, Endianness endianness = Endianness.Little)
		{
			var bytes = new byte[sizeof(uint)];
			if (endianness == Endianness.Big) BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
			else BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
			return bytes;
		}

		public static byte[] GetBytes(long value, Endianness endianness = Endianness.Little)
		{
			var bytes = new byte[sizeof(long)];
			if (endianness == Endianness.Big) BinaryPrimitives.WriteInt64BigEndian(bytes, value);
			else BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
			return bytes;
		}

		public static byte[] GetBytes(ulong value, Endianness endianness = Endianness.Little)
		{
			var bytes = new byte[sizeof(ulong)];
			if (endianness == Endianness.Big) BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
			else BinaryPrimitives.WriteUInt64LittleEndian(bytes, value);
			return bytes;
		}

		public static byte[] GetBytes(float value, Endianness endianness = Endianness.Little)
		{
			var bytes = new byte[sizeof(float)];
			// The float's IEEE 754 bits are written in the chosen order, so ToSingle with the same
			// order reads back the same bits.
			if (endianness == Endianness.Big) BinaryPrimitives.WriteSingleBigEndian(bytes, value);
			else BinaryPrimitives.WriteSingleLittleEndian(bytes, value);
			return bytes;
		}

		public static byte[] GetBytes(double value, Endianness endianness = Endianness.Little)
		{
			var bytes = new byte[sizeof(double)];
			if (endianness == Endianness.Big) BinaryPrimitives.WriteDoubleBigEndian(bytes, value);
			else BinaryPrimitives.WriteDoubleLittleEndian(bytes, value);
			return bytes;
		}

		/// <summary>
		/// Reads from <paramref name="startIndex"/>; throws <see cref="ArgumentOutOfRangeException"/> when fewer
		/// bytes remain than the type needs. The same holds for every To method.
		/// </summary>
		public static short ToInt16(byte[] value, int startIndex = 0, Endianness endianness = Endianness.Little)
		{
			var span = Slice(value, startIndex, sizeof(short));
			// As with GetBytes, every order other than Big is read little-endian, so writer and
			// reader must pass the same value.
			return endianness == Endianness.Big ? BinaryPrimitives.ReadInt16BigEndian(span) : BinaryPrimitives.ReadInt16LittleEndian(span);
		}

		public static ushort ToUInt16(byte[] value, int startIndex = 0, Endianness endianness = Endianness.Little)
		{
			var span = Slice(value, startIndex, sizeof(ushort));
			return endianness == Endianness.Big ? BinaryPrimitives.ReadUInt16BigEndian(span) : BinaryPrimitives.ReadUInt16LittleEndian(span);
		}

		public static int ToInt32(byte[] value, int startIndex = 0, Endianness endianness = Endianness.Little)
		{
			var span = Slice(value, startIndex, sizeof(int));
			return endianness == Endianness.Big ? BinaryPrimitives.ReadInt32BigEndian(span) : BinaryPrimitives.ReadInt32LittleEndian(span);
		}

		public static uint ToUInt32(byte[] value, int startIndex = 0, Endianness endianness = Endianness.Little)
		{
			var span = Slice(value, startIndex, sizeof(uint));
			return endianness == Endianness.Big ? BinaryPrimitives.ReadUInt32BigEndian(span) : BinaryPrimitives.ReadUInt32LittleEndian(span);
		}

		public static long ToInt64(byte[] value, int startIndex = 0, Endianness endianness = Endianness.Little)
		{
			var span = Slice(value, startIndex, sizeof(long));
			return endianness == Endianness.Big ? BinaryPrimitives.ReadInt64BigEndian(span) : BinaryPrimitives.ReadInt64LittleEndian(span);
		}

		public static ulong ToUInt64(byte[] value, int startIndex = 0, Endianness endianness = Endianness.Little)
		{
			var span = Slice(value, startIndex, sizeof(ulong));
			return endianness == Endianness.Big ? BinaryPrimitives.ReadUInt64BigEndian(span) : BinaryPrimitives.ReadUInt64LittleEndian(span);
		}

		public static float ToSingle(byte[] value, int startIndex = 0, Endianness endianness = Endianness.Little)
		{
			var span = Slice(value, startIndex, sizeof(float));
			return endianness == Endianness.Big ? BinaryPrimitives.ReadSingleBigEndian(span) : BinaryPrimitives.ReadSingleLittleEndian(span);
		}

		public static double ToDouble(byte[] value, int startIndex = 0, Endianness endianness = Endianness.Little)
		{
			var span = Slice(value, startIndex, sizeof(double));
			return endianness == Endianness.Big ? BinaryPrimitives.ReadDoubleBigEndian(span) : BinaryPrimitives.ReadDoubleLittleEndian(span);
		}

		private static ReadOnlySpan<byte> Slice(byte[] value, int startIndex, int size)
		{
			// A null array throws ArgumentNullException rather than ArgumentOutOfRangeException.
			ArgumentNullException.ThrowIfNull(value);
			// Written as a subtraction so a large startIndex cannot overflow. For a 6-byte array
			// and size 4, indexes 0 to 2 pass and 3 throws; an array shorter than size rejects
			// every index.
			if (startIndex < 0 || startIndex > value.Length - size)
				throw new ArgumentOutOfRangeException(nameof(startIndex), startIndex, $"{size} bytes are needed from the start index");
			return value.AsSpan(startIndex, size);
		}
	}

	/// <summary>
	/// Extension form of <see cref="EndianAwareBitConverter"/>'s GetBytes, used as <c>value.GetBytes(endianness)</c>.
	/// </summary>
	public static class EndianAwareBitConverterExtensions
	{
		/// <summary>
		/// Only uint has an extension form, and here the endianness has no default.
		/// </summary>
		public static byte[] GetBytes(this uint value, Endianness endianness) => EndianAwareBitConverter.GetBytes(value, endianness);
	}
}
