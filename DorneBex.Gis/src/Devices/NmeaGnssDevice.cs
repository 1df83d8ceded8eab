/*
 * Moves raw GNSS data from a provider into NMEA parsing through a background queue, so the
 * provider's event thread only enqueues and a separate task does the parsing. Provider events
 * reach ProcessRawNmeaData, which writes a borrowed copy into an unbounded channel, and
 * ProcessRawStrings drains that channel into ProcessDataReceived. Enable builds the channel, a
 * cancellation source, the parse task and a watchdog that sets Status to NoData when data stops
 * arriving. Disable tears these down in a fixed order, ending with Status set to Disabled, and
 * both dispose paths run the same teardown.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Positioning;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices;

public class NmeaGnssDevice : NmeaProcessor, INmeaGnssDevice {
	/// <summary>
	/// Handlers are attached here already, and InternalEnable removes them before adding them again
	/// so that a later Enable does not subscribe twice.
	/// </summary>
	public NmeaGnssDevice(IGnssDataProvider dataProvider, ILogger<NmeaGnssDevice> logger) : base(logger) {
		DataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
		DataProvider.DataReceived += WhenDataIsReceived;
		DataProvider.Error        += WhenErrorIsReceived;
		DataProvider.PulseReceived += WhenPulseReceived;
		Logger = logger;
	}

	public IGnssDataProvider DataProvider { get; }
	public bool              IsEnabled    => DataProvider?.IsEnabled ?? false;

	#region methods
	/// <summary>
	/// Being already disabled is only logged; the full teardown still runs.
	/// </summary>
	public Task Disable() {
		if ( Status == GnssPositionStatus.Disabled )
			Logger.LogDebug("NMEA device already appears disabled");
		return InternalDisable();
	}

	public async Task Enable(CancellationToken cancellationToken = default) {
		if ( Status != GnssPositionStatus.Disabled ) {
			Logger.LogWarning("Enabling NMEA processing. Current: {Status} {DataProvider}", Status, DataProvider);
			// With Status not Disabled, an existing parse or watchdog task means the device counts
			// as running and nothing is restarted; after Disable these fields still hold finished
			// tasks, but Status is then Disabled, so this check is skipped.
			if ( _parseTask != null || _watchdogTask != null )
				return;
		}
		Status = GnssPositionStatus.Initializing;
		await InternalEnable(cancellationToken).ConfigureAwait(false);
	}

	protected virtual async Task InternalDisable() {
		// Handlers come off first so that no new data is queued during shutdown.
		UnsubscribeDataProvider(DataProvider);
		Status = GnssPositionStatus.NoData;
		await DataProvider.Disable().ConfigureAwait(false);
		if ( _cancellationTokenSource != null )
			await _cancellationTokenSource.CancelAsync();
		// Once the writer is completed, every later TryWrite fails, which sends ProcessRawNmeaData
		// into its fallback branch.
		_receivedData?.Writer.TryComplete();
		if ( _parseTask != null )
			await _parseTask.ConfigureAwait(false);
		if ( _watchdogTask != null )
			await _watchdogTask.ConfigureAwait(false);

		_cancellationTokenSource?.Dispose();
		_cancellationTokenSource = null;
		Status                   = GnssPositionStatus.Disabled;
	}

	protected virtual async Task InternalEnable(CancellationToken? cancellationToken = null) {
		// Disable removes the provider handlers, so they are attached again here without duplicates.
		UnsubscribeDataProvider(DataProvider);
		DataProvider.DataReceived  += WhenDataIsReceived;
		DataProvider.Error         += WhenErrorIsReceived;
		DataProvider.PulseReceived += WhenPulseReceived;
		// The parse and watchdog tasks start before the provider is enabled, so the channel
		// already exists when the first data arrives.
		StartParseThread();
		try {
			if ( !DataProvider.IsEnabled ) {
				Logger.LogDebug("Enabling {DataProvider} to process NMEA", DataProvider.GetType().Name);
				await DataProvider.Enable(cancellationToken).ConfigureAwait(false);
			}
		} catch ( Exception ex ) {
			// Cancellation is not reported as an error, but both cases tear down through
			// InternalDisable and rethrow, so the caller gets the original exception and Status
			// ends as Disabled.
			if ( ex is not OperationCanceledException ) {
				Logger.LogError(ex, "Failed to enable GNSS data provider");
				RaiseError(new GnssDeviceErrorEventArgs(ex, true));
			}
			await InternalDisable().ConfigureAwait(false);
			throw;
		}
	}

	public override void ProcessRawNmeaData(GnssDataReceivedEventArgs e) {
		try {
			// The channel holds its own borrowed reference, which the reader disposes after
			// parsing.
			if ( _receivedData != null && _receivedData.Writer.TryWrite(e.Borrow()) )
				return;
			// Check if the parse thread is running. If it is not, then we have a big problem.
			// We are getting raw data, but not processing it.
			// The result is that this will break everything.  Raise an error.
			if ( _receivedData == null ) {
				const string msg = "NMEA parsing thread is not running and data is being received";
				Logger.LogError(msg);
				// The missing channel is raised as a fatal error only when the provider is
				// enabled.
				RaiseError(new GnssDeviceErrorEventArgs(new InvalidOperationException(msg), IsEnabled));
			} else {
				// This branch is reached when the channel exists but refuses the write, as happens
				// after its writer is completed.
				const string message = "Failed to write data to channel.";
				Logger.LogWarning(message);
				using NmeaEventArgs temp = new(e.Borrow());
				RaiseNmeaParseFailed(temp);
				RaiseError(new GnssDeviceErrorEventArgs(new InvalidOperationException(message), false));
			}
			// In both failure branches the data is still parsed, synchronously on the calling
			// thread.
			ProcessDataReceived(e);
		} catch ( Exception x ) {
			Logger.LogWarning(x, "Failed to process NMEA data");
			RaiseError(new GnssDeviceErrorEventArgs(x, false));
		}
	}

	protected async Task ProcessRawStrings(CancellationToken token) {
		Logger.LogInformation("Starting task to process raw NMEA strings.");
		Status = GnssPositionStatus.NoData;
		try {
			// The loop ends normally once the channel is completed and empty, because
			// WaitToReadAsync then returns false; cancellation surfaces as
			// OperationCanceledException and is only logged.
			while ( await _receivedData!.Reader.WaitToReadAsync(token).ConfigureAwait(false) &&
			        !token.IsCancellationRequested ) {
				using var data = await _receivedData.Reader.ReadAsync(token).ConfigureAwait(false);
				try {
					ProcessDataReceived(data);
				} catch ( Exception x ) {
					// A failing item raises a non-fatal error, and the loop goes on to the next
					// item.
					RaiseError(new GnssDeviceErrorEventArgs(x, false));
				}
			}
		} catch ( OperationCanceledException ) {
			Logger.LogDebug("NMEA string parsing cancelled.");
		} catch ( ObjectDisposedException x ) {
			Logger.LogDebug(x, "An error occurred while parsing NMEA strings.");
			// Disposal and unexpected exceptions end the task and are raised as fatal errors.
			RaiseError(new GnssDeviceErrorEventArgs(x, true));
		} catch ( Exception x ) {
			Logger.LogError(x, "An unknown error occurred while parsing NMEA strings.");
			RaiseError(new GnssDeviceErrorEventArgs(x, true));
		} finally {
			Logger.LogInformation("Ending {ProcessRawStrings} task.", nameof(ProcessRawStrings));
		}
	}

	protected virtual void WhenPulseReceived(object sender, EventArgs e) {
		// Do nothing for now
	}

	#region private
	private void StartParseThread() {
		Logger.LogDebug("Creating NMEA processing thread");
		var cancellationTokenSource = new CancellationTokenSource();
		_cancellationTokenSource = cancellationTokenSource;
		// Every enable creates a fresh unbounded channel, so writes fail only after completion and
		// never for lack of capacity.
		_receivedData            = Channel.CreateUnbounded<GnssDataReceivedEventArgs>();
		_parseTask               = ProcessRawStrings(cancellationTokenSource.Token);
		_watchdogTask            = StartWatchdog(cancellationTokenSource.Token);
	}

	private async Task StartWatchdog(CancellationToken token) {
		while ( !token.IsCancellationRequested ) {
			try {
				await Task.Delay(2000, token).ConfigureAwait(false);
				// The check runs every 2000 ms: a LastReceiveTime of 2.5 s at a tick sets NoData,
				// while one of 1.9 s leaves Status as it is.
				if ( LastReceiveTime.TotalSeconds > 2 )
					Status = GnssPositionStatus.NoData;
			} catch ( Exception x ) when ( x is OperationCanceledException or ObjectDisposedException ) {
				return;
			}
		}
		Logger.LogDebug("Exiting NMEA watchdog");
	}

	private void UnsubscribeDataProvider(IGnssDataProvider dataProvider) {
		// A null provider is skipped.
		if ( dataProvider != null ) {
			dataProvider.DataReceived  -= WhenDataIsReceived;
			dataProvider.Error         -= WhenErrorIsReceived;
			dataProvider.PulseReceived -= WhenPulseReceived;
		}
	}

	private void WhenDataIsReceived(object sender, GnssDataReceivedEventArgs e) => ProcessRawNmeaData(e);

	private void WhenErrorIsReceived(object sender, GnssDeviceErrorEventArgs e) => RaiseError(e);

	protected override void Dispose(bool disposing) {
		base.Dispose(disposing);
		// When disposing, the same teardown as Disable runs after the base disposal.
		if ( disposing )
			SyncOverAsync.RunSync(InternalDisable);
	}

	protected override async ValueTask DisposeAsync(bool disposing) {
		await base.DisposeAsync(disposing).ConfigureAwait(false);
		if ( disposing )
			await InternalDisable().ConfigureAwait(false);
	}

	#endregion
	#endregion
	#region state
	/// <summary>
	/// Created by StartParseThread, then cancelled, disposed and cleared by InternalDisable.
	/// </summary>
	private CancellationTokenSource?                   _cancellationTokenSource;
	private Task?                                      _parseTask;
	private Task?                                      _watchdogTask;
	private Channel<GnssDataReceivedEventArgs>?        _receivedData;
	#endregion
}
