using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Positioning;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorneBex.Gis.Devices;

/// <summary>
/// GNSS Receiver.  Used to process and control GNSS devices.
/// <para/>
/// This receiver uses the NMEA protocol to process GNSS
///	data. It also has the ability to pass along RTCM 
///	data, which can be used for providing correction data to a
/// device.
/// </summary>
[Injectable(InjectAs.Transient)]
public class NmeaGnssReceiver : GnssReceiver {
	public NmeaGnssReceiver(ILoggerFactory loggerFactory) : base(loggerFactory, null, null) { }

	protected NmeaGnssReceiver(ILoggerFactory loggerFactory, INmeaProcessor nmeaProcessor, ISocketProvider socketProvider)
		: base(loggerFactory, nmeaProcessor, socketProvider) { }

	public override string ReceiverName => Resources.GenericNmeaReceiver;

	#region methods
	protected bool CheckForNmeaData(string data) {
		// A "$GP" talker prefix is enough, or any '$' together with a CRLF sentence ending.
		if ( data.Contains("$GP") || ( data.Contains('$') && data.Contains("\r\n") ) )
			return true;
		// A complete non-NMEA line clears the buffer, so later checks only look at text after the
		// last newline.
		if ( data.Contains(Environment.NewLine) ) {
			Logger.LogInformation("Found data on {ReceiverName}. NMEA not yet determined. Data [{Data}]",
			                      ReceiverName, data);
			_dataDetectBuffer.Clear();
		}
		return false;
	}
	#endregion
	#region detection methods
	protected override Task<bool> OnDetectionCompleted() {
		_dataDetectBuffer.Clear();
		if ( !DetectionSuccessful ) {
			lock ( _detectionDataReceived ) {
				_detectionDataReceived.ForEach(d => d.Dispose());
				_detectionDataReceived.Clear();
			}
		}
		return Task.FromResult(DetectionSuccessful);
	}

	protected override Task OnDetectionStart(IGnssDataProvider dataProvider) {
		_dataDetectBuffer.Clear();
		return Task.CompletedTask;
	}

	/// <summary>
	/// If detection is successful, process any data we received while we were detecting
	/// </summary>
	/// <returns>Whether or not data was successfully processed</returns>
	protected override DetectionResult OnDetectionSuccessful() {
		base.OnDetectionSuccessful();
		// This lock is shared with HandleDetectionData, so a data event cannot queue an item while
		// the buffered items are replayed and cleared.
		lock ( _detectionDataReceived ) {
			try {
				foreach ( var data in _detectionDataReceived ) {
					// Each buffered item is disposed once, in the finally block below.
					NmeaProcessor.ProcessRawNmeaData(data);
				}
			} finally {
				// Disposes all buffered items, including ones not reached if processing throws.
				_detectionDataReceived.ForEach(d => d.Dispose());
				_detectionDataReceived.Clear();
			}
		}
		return DetectionResult.Success;
	}

	protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e) {
		if ( IsDetecting ) {
			HandleDetectionData(e);
			return true;
		}
		NmeaProcessor.ProcessRawNmeaData(e);
		return true;
	}

	private void HandleDetectionData(GnssDataReceivedEventArgs e) {
		lock ( _detectionDataReceived ) {
			// if detection is either not running or has completed, process the data
			if ( !IsDetecting || DetectionSuccessful ) {
				Logger.LogDebug("Received data in the process of completing the detection. Processing data immediately");
				NmeaProcessor.ProcessRawNmeaData(e);
				return;
			}
			// Borrowed so the data stays valid until OnDetectionSuccessful replays it.
			_detectionDataReceived.Add(e.Borrow());
		}
		// Too many errors ends detection as unsuccessful without inspecting the data.
		if ( ErrorCount > MaxDetectionErrorCount ) {
			Logger.LogWarning("Error count {Count}", ErrorCount);
			DetectionSuccessful = false;
			SignalDetectionResponseReceived();
			return;
		}
		string data = e.AsciiData;
		_dataDetectBuffer.Append(data);

		Logger.LogDebug("Data received {ReceiverName}: [{Data}]", ReceiverName, data);
		string msg = _dataDetectBuffer.ToString();
		if ( CheckForNmeaData(msg) ) {
			if ( !DetectionSuccessful )
				Logger.LogInformation("Detected NMEA data on {ReceiverName}", ReceiverName);
			DetectionSuccessful = true;
			SignalDetectionResponseReceived();
			return;
		}
		// If there is over 1800 characters, assume this is not an NMEA device. It doesn't follow standards
		if ( msg.Length > 1800 ) {
			Logger.LogInformation("Found a lot of data, but does not appear to be NMEA data.  Assuming this is not an NMEA device");
			DetectionSuccessful = false;
			SignalDetectionResponseReceived();
		}
	}
	#endregion
	#region state
	private readonly StringBuilder               _dataDetectBuffer       = new();
	private readonly List<GnssDataReceivedEventArgs> _detectionDataReceived   = [];
	#endregion
}
