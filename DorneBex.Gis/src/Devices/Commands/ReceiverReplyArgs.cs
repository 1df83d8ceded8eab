namespace DorneBex.Gis.Devices.Commands;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

/// <summary>
/// One chunk of received data as text or bytes; TryParse strips out the bytes a command claims and
/// collects the rest in UnhandledData for the next parser.
/// </summary>
public class ReceiverReplyArgs : EventArgs, IDisposable
{
	private readonly GnssDataReceivedEventArgs _dataReceivedEventArgs;
	private string _binaryString;
	private string _decodedData;
	private TimeSpan _receiveTimeOffset;
	private readonly Stopwatch _timer = Stopwatch.StartNew();
	public List<byte> UnhandledData { get; } = [];

	public ReceiverReplyArgs(string asciiData, TimeSpan receiveTime)
	{
		AsciiData = asciiData;
		IsAsciiData = true;
		_receiveTimeOffset = receiveTime;
		// ReceiveTime is worked back from now by the age the data already had on arrival.
		ReceiveTime = DateTime.UtcNow.Subtract(receiveTime);
	}

	public ReceiverReplyArgs(GnssDataReceivedEventArgs dataReceivedEventArgs)
	{
		_dataReceivedEventArgs = dataReceivedEventArgs ?? throw new ArgumentNullException(nameof(dataReceivedEventArgs));
		BinaryData = _dataReceivedEventArgs.Data;
		_receiveTimeOffset = _dataReceivedEventArgs.ReceiveTimeElapsed;
		ReceiveTime = DateTime.UtcNow.Subtract(_receiveTimeOffset);
	}

	/// <summary>
	/// This only gets populated if the reply is directly from a GnssAsciiDevice.
	/// </summary>
	public string AsciiData { get; }

	public Memory<byte> BinaryData { get; private set; }

	/// <summary>
	/// Gets the amount of time since the data was received.
	/// </summary>
	public TimeSpan Elapsed => _timer.Elapsed.Add(_receiveTimeOffset);

	/// <summary>
	/// Gets or sets a value indicating if the parser has already handled this data.
	/// </summary>
	public bool Handled { get; set; }

	public bool IsAsciiData { get; }

	/// <summary>
	/// Gets the time at which the data was received.
	/// </summary>
	public DateTime ReceiveTime { get; }

	public void Dispose()
	{
		// Disposes only the wrapped event args; text-only args hold nothing to release.
		_dataReceivedEventArgs?.Dispose();
	}

	/// <summary>
	/// The decoded text is cached; UpdateToUnhandledData clears the cache once BinaryData changes.
	/// </summary>
	public string GetDecodedData() => _decodedData ??= BinaryData.IsEmpty
		? AsciiData
		: Encoding.UTF8.GetString(BinaryData.ToArray(), 0, BinaryData.Length);

	public override string ToString()
	{
		if (_decodedData is not null)
		{
			return _decodedData;
		}

		if (IsAsciiData && AsciiData is not null)
		{
			return _decodedData = AsciiData.Trim();
		}

		if (!BinaryData.IsEmpty)
		{
			if (_binaryString is not null)
			{
				return _binaryString;
			}

			// Shows at most 20 bytes, for example 25 bytes print as 20 hex pairs followed by
			// "...[TRUNCATED]".
			if (BinaryData.Length < 20)
			{
				return _binaryString = BitConverter.ToString(BinaryData.ToArray());
			}

			return _binaryString = BitConverter.ToString(BinaryData.ToArray(), 0, 20) + "...[TRUNCATED]";
		}

		return string.Empty;
	}

	public void UpdateToUnhandledData()
	{
		// Leftover bytes become the new payload and Handled is reset, so another parser can read
		// the same args.
		BinaryData = UnhandledData.ToArray();
		UnhandledData.Clear();
		Handled = false;
		_decodedData = null;
	}

	public void UpdateToUnhandledData(TimeSpan timeSpan)
	{
		// The age only grows; a smaller value is ignored so timing never runs backwards.
		if (timeSpan > _receiveTimeOffset)
		{
			_receiveTimeOffset = timeSpan;
		}

		UpdateToUnhandledData();
	}
}
