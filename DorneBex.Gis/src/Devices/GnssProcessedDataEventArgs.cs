/*
 * Carries one processed GNSS payload to event handlers: a parsed NMEA sentence, a plain text
 * message, or text plus a byte buffer. Disposing releases only the buffer owner.
 */
using System;
using System.Buffers;
using DorneBex.Gis.Nmea;

namespace DorneBex.Gis.Devices;

public sealed class GnssProcessedDataEventArgs : EventArgs, IDisposable
{
	private readonly IMemoryOwner<byte>? _binaryData;
	private readonly string? _message;

	public GnssProcessedDataEventArgs(NmeaEventArgs nmeaEventArgs)
	{
		NmeaEventArgs = nmeaEventArgs;
		IsNmea = true;

		// With null arguments, Timestamp stays null.
		if (nmeaEventArgs is not null)
		{
			Timestamp = nmeaEventArgs.LocalReceiveTime;
		}
	}

	public GnssProcessedDataEventArgs(string message)
	{
		_message = message;
		IsBinary = false;
	}

	public GnssProcessedDataEventArgs(string message, IMemoryOwner<byte> binaryData, int dataLength, bool? isBinary = null, DateTime? receiveTime = null)
	{
		_message = message;
		_binaryData = binaryData;
		IsBinary = isBinary;
		Timestamp = receiveTime;

		// Data views the owner's memory, so it is valid only until Dispose; Slice throws if
		// dataLength exceeds that memory.
		Data = binaryData.Memory.Slice(0, dataLength);
	}

	public Memory<byte> Data { get; }

	public bool? IsBinary { get; }

	public bool IsNmea { get; }

	public string? Message => NmeaEventArgs?.Message ?? _message;

	public NmeaEventArgs? NmeaEventArgs { get; }

	public DateTime? Timestamp { get; }

	public void Dispose() => _binaryData?.Dispose();
}
