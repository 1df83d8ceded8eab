using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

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
public class SynchronizedNmeaReceiver : NmeaGnssReceiver {
	/// <summary>
	/// The device is created here so this receiver always holds a SynchronizedNmeaGnssDevice, which
	/// the cast in SynchronizedNmea relies on.
	/// </summary>
	public SynchronizedNmeaReceiver(ILoggerFactory loggerFactory, IGnssDataProvider dataProvider,
	                                ISocketProvider socketProvider)
		: base(loggerFactory, new SynchronizedNmeaGnssDevice(dataProvider, loggerFactory.CreateLogger<SynchronizedNmeaGnssDevice>()),
		       socketProvider) { }

	public override string ReceiverName => Resources.PerformanceNMEAReceiverType;

	public SynchronizedNmeaGnssDevice SynchronizedNmea => (SynchronizedNmeaGnssDevice)base.NmeaProcessor;

	/// <summary>
	/// The command list sees replies first; only replies it does not mark handled pass to the base
	/// handling.
	/// </summary>
	protected override void HandleReplyData(GnssDataReceivedEventArgs e) {
		using ReceiverReplyArgs args = new ReceiverReplyArgs(e.Borrow());
		CommandList.HandleReply(args);
		if ( args.Handled ) {
			return;
		}
		base.HandleReplyData(e);
	}

	/// <summary>
	/// The processor is disposed after the base receiver so the base stops sending data to it
	/// first.
	/// </summary>
	protected override void Dispose(bool disposing) {
		base.Dispose(disposing);
		if ( disposing )
			SynchronizedNmea.Dispose();
	}

	protected override async ValueTask DisposeAsync(bool disposing) {
		await base.DisposeAsync(disposing).ConfigureAwait(false);
		if ( disposing )
			await SynchronizedNmea.DisposeAsync().ConfigureAwait(false);
	}
}
