using DorneBex.Gis.Nmea;
using DorneBex.Gis.Positioning;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace DorneBex.Gis.Devices;

/// <summary>
/// Aligns each parsed fix's receive time with the local clock, using the pulse stopwatch, a rolling
/// clock-offset average of up to 30 samples and a reference position whose GPS time maps to a known
/// local time.
/// </summary>
public class SynchronizedNmeaGnssDevice : NmeaGnssDevice
{
	private const int DefaultTimeout = 10_000;
	private readonly List<Double> _clockOffsetAverage = [];
	private readonly NmeaStringSet _nmeaSet = new();
	private readonly Stopwatch _pulseStopwatch = new();
	private readonly Stopwatch _referenceAge = new();
	private System.Threading.Timer? _dataWatchdog;
	private int _expectedDataFrequency;
	private Boolean _isVariableRateNmea;
	private DateTime? _lastPulseCorrection;
	private UInt32 _positionsReceived;
	private Double _referenceAverage;
	private GnssPosition? _referencePosition;
	private String? _syncMessage;
	private TimeSpan? _updateRate;

	public SynchronizedNmeaGnssDevice(IGnssDataProvider dataProvider, ILogger<SynchronizedNmeaGnssDevice> logger) : base(dataProvider, logger) { }

	public Double AverageClockOffset { get; private set; }

	public Boolean DisableDataWatchdog { get; set; }

	public event EventHandler<NmeaEventArgs>? InformationalLog;

	[Obsolete("Variable rate NMEA is no longer a concern so this is no longer set")]
	public Boolean IsVariableRateNmea
	{
		get => _isVariableRateNmea;
		private set
		{
			_isVariableRateNmea = value;

			if (value)
				RaiseError(new GnssDeviceErrorEventArgs(new InvalidDataException(Resources.NmeaIsComingAtVariableRate), false));
		}
	}

	protected internal override void ProcessNmeaString(RawNmeaString rawNmeaString, DateTime localReceiveTime, DateTime? gpsTime)
	{
		if (!NmeaString.TryParseString(rawNmeaString, out var nmeaString))
		{
			Logger.LogDebug("Failed to parse string: {0}", rawNmeaString);
			return;
		}

		var rawComponents = rawNmeaString.GetComponents();
		var messageType = rawComponents.Message;
		var timeUpdated = false;

		// Reset the set of compatible NMEA strings if we don't already have a timestamp or are receiving a new one.

		if (_nmeaSet.TimeStamp == null)
		{
			// Since this device does all syncing with the PPS signal or a second heartbeat message, it does restart
			// measurement when it is used. Here we lock in the first message seen to be used as the blueprint for all
			// future messages to base their time on. The ZDA (if sent from the device) is pattern so that it can take
			// over as a blueprint if NMEA timing gets offset for some reason. If the device gives a unique message ahead
			// of each sentence broadcast (as the u-blox boards we use for testing do) then this will also get locked
			// onto and syncing will interpolate between GGA sentences for the quickest interval or ZDA for longer.

			if ((gpsTime == null || _nmeaSet.TimeStamp == null) &&
				(messageType.SequenceEqual(_syncMessage) || _syncMessage == null))
			{
				_nmeaSet.TimeStamp = gpsTime;
				_nmeaSet.ReceiveTime = localReceiveTime;
				_syncMessage = messageType.ToString();
			}

			timeUpdated = true;
		}

		// If we should have a timestamp from this device, then make sure that is was given, otherwise assume invalid.
		else if (gpsTime != null && gpsTime > _nmeaSet.TimeStamp && messageType.SequenceEqual(@"ZDA"))
		{
			_nmeaSet.TimeStamp = gpsTime;
			_nmeaSet.ReceiveTime = localReceiveTime;
			_syncMessage = messageType.ToString();
			timeUpdated = true;
		}

		if (NmeaString.CanProcessMessage(messageType))
			_nmeaSet.Add(nmeaString, localReceiveTime);
		else
		{
			_nmeaSet.AddOther(nmeaString, localReceiveTime);
			// Sentences this parser cannot process are stored for context but never produce a
			// position.
			return;
		}

		switch (nmeaString)
		{
			// GenericNmeaStrings have no significance since they coalesce in the NmeaParser
			case GenericNmeaString:
				return;
			case NmeaStringGga nss:
				RaiseGgaReceived(nss, localReceiveTime);
				break;
		}

		_nmeaSet.RemoveStaleKeys();

		var position = ProcessStringSet(_nmeaSet);

		// Before any rate is measured, the default 10 s timeout applies.
		if (_expectedDataFrequency <= 0)
			_expectedDataFrequency = DefaultTimeout;

		if (position != null)
		{
			// Only the sentence that set the set's timestamp adjusts timing. Other sentences in
			// the same set inherit that set's receive time.
			if (timeUpdated)
			{
				if (gpsTime is not null)
					UpdateClockOffset((localReceiveTime - gpsTime.Value)
					   .TotalMilliseconds);

				AdjustPosition(position, _nmeaSet.ReceiveTime ?? localReceiveTime);

				// The adjusted time is written back so later sentences in the set share the
				// corrected time.
				if (position.ReceiveTime != _nmeaSet.ReceiveTime)
					_nmeaSet.ReceiveTime = position.ReceiveTime;
			}

			// Determine when the position should *really* have been received
			else
				position.ReceiveTime = _nmeaSet.ReceiveTime;
		}

		if (_dataWatchdog != null)
		{
			_dataWatchdog.Dispose();
			// The watchdog is re-armed on every parsed sentence so the timeout counts from the
			// latest data. It only runs while the device is enabled, since disabling nulls the
			// field.
			_dataWatchdog = new System.Threading.Timer(OnWatchdogTimeout, null, _expectedDataFrequency, _expectedDataFrequency);
		}

		// Raise position received only if we have a new position
		if (position == null && Position == null)
			return;

		if (position != null && Position != null && GnssPosition.AreEquivalent(position, Position))
			return;

		Position = position;
		RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(position));
	}

	protected override async Task InternalDisable()
	{
		await base.InternalDisable();

		Logger.LogInformation("Disabling Synchronized NMEA GNSS Device.");

		if (_dataWatchdog is not null)
			await _dataWatchdog.TryDisposeAsync();

		_dataWatchdog = null;

		Position = null;
	}

	protected override async Task InternalEnable(CancellationToken? cancellationToken = null)
	{
		try
		{
			Logger.LogInformation("Enabling Synchronized NMEA GNSS Device.");

			// Enabling resets all timing state so offsets from an earlier session do not carry
			// over.
			_clockOffsetAverage.Clear();
			_referencePosition = null;
			_referenceAge.Restart();
			_referenceAverage = 0;

			_dataWatchdog = new System.Threading.Timer(OnWatchdogTimeout, null, DefaultTimeout, DefaultTimeout);

			await base.InternalEnable(cancellationToken);
		}
		catch (Exception ex)
		{
			// A failed enable is reported as an error and the device is torn down, rather than the
			// exception being thrown to the caller.
			RaiseError(new GnssDeviceErrorEventArgs(ex, true));
			await InternalDisable();
		}
	}

	protected virtual void RaiseInformationalLog(NmeaEventArgs e)
	{
		// Subscribers replace logging entirely; without one, the message and each sentence go to
		// the logger.
		if (InformationalLog is not null)
		{
			InformationalLog(this, e);
			return;
		}

		if (e.Message is not null)
			Logger.LogInformation(e.Message);

		if (e.NmeaStrings is not null)
			foreach (var nmeaString in e.NmeaStrings)
				Logger.LogInformation((String)nmeaString);
	}

	protected void RaiseInformationalLog(String message)
	{
		using var args = new NmeaEventArgs(DateTime.UtcNow, null)
		{
			Message = message,
		};

		RaiseInformationalLog(args);
	}

	protected override void WhenPulseReceived(Object sender, EventArgs e)
	{
		if (_pulseStopwatch.IsRunning)
			RaiseError(
				new GnssDeviceErrorEventArgs(
					new InvalidDataException(
						$"PPS signal received and previous signal from {_pulseStopwatch.ElapsedMilliseconds} ms ago had not been processed")));

		// The lock pairs with the one in InvalidatePpsSignal so a pulse cannot restart the
		// stopwatch mid-correction.
		lock (_pulseStopwatch)
			_pulseStopwatch.Restart();
	}

	private void AdjustPosition(GnssPosition? position, DateTime receiveTime)
	{
		if (position == null)
			return;

		_positionsReceived++;

		// This keeps the counter from wrapping to 0 or 1 after overflow, which would bring back
		// the warm-up early returns below.
		if (_positionsReceived == 0)
			_positionsReceived = 2;

		// The first fix has no previous position to compare against, so it is left unadjusted.
		if (_positionsReceived < 2)
			return;

		var lastPosition = Position;

		if (lastPosition == null)
			return;

		InvalidateUpdateRate(position, lastPosition);
		position.ReceiveTime ??= receiveTime;
		InvalidateReferencePosition(position);
		InvalidatePpsSignal(position);

		// Later fixes are placed by GPS-time distance from the reference. A fix 0.5 s after a
		// reference received locally at 12:00:00.100 gets 12:00:00.600, whatever its own arrival
		// jitter.
		if (_referencePosition != null && position != _referencePosition && position.TimeStamp != null)
		{
			var age = position.TimeStamp.Value - _referencePosition.TimeStamp!.Value;
			position.ReceiveTime = _referencePosition.ReceiveTime!.Value.Add(age);
		}
	}

	private void InvalidatePpsSignal(GnssPosition position)
	{
		if (!_pulseStopwatch.IsRunning || position.TimeStamp == null)
			return;

		var fractionalSeconds = position.TimeStamp.Value.Millisecond;

		lock (_pulseStopwatch)
		{
			// Stopping here marks the pulse as consumed. A pulse that arrives while the stopwatch
			// is still running raises the unprocessed-pulse error in WhenPulseReceived.
			_pulseStopwatch.Stop();

			// A pulse older than 950 ms is treated as belonging to an earlier second, so it is
			// reported and not used. The stopwatch is left stopped either way, so each pulse
			// corrects one fix at most.
			if (_pulseStopwatch.ElapsedMilliseconds > 950)
			{
				RaiseError(
					new GnssDeviceErrorEventArgs(
						new InvalidDataException(
							$"PPS was too old ({_pulseStopwatch.ElapsedMilliseconds} ms) to use")));

				return;
			}

			// Pulse elapsed time minus the fix's millisecond part gives how long ago the top of
			// the second passed. For example, 400 ms since the pulse on a fix stamped .200 moves
			// the receive time back 200 ms.
			var elapsedSinceTopOfSecond = _pulseStopwatch.Elapsed.Subtract(TimeSpan.FromMilliseconds(fractionalSeconds));

			_referencePosition = position;
			position.ReceiveTime = position.ReceiveTime?.Subtract(elapsedSinceTopOfSecond) ??
								   DateTime.UtcNow.Subtract(elapsedSinceTopOfSecond);

			_lastPulseCorrection = DateTime.UtcNow;
		}
	}

	private void InvalidateReferencePosition(GnssPosition position)
	{
		if (_referencePosition != null)
		{
			// Don't adjust time too often
			if (_referencePosition.GetElapsedTime().TotalSeconds < 1.5)
				return;
		}

		if (_clockOffsetAverage.Count == 0)
			UpdateClockOffset(position);

		if (_clockOffsetAverage.Count == 0)
			return;

		var offsetAverage = _clockOffsetAverage.Average();

		AverageClockOffset = offsetAverage;

		// Until more than three fixes are in, the average holds too few samples to move the
		// reference.
		if (_positionsReceived <= 3)
			return;

		var referenceAverageDifference = Math.Abs(_referenceAverage - offsetAverage);

		// Primarily, this ensures that offset catches all full second changes in the data. Without it, readings that
		// start changing by more than one second don't get spotted properly. That will happen if the computer is not
		// synchronizing properly or there is a bug. It may also happen with NMEA only since it's all too likely that
		// MOST devices won't synchronize properly with UTC. At least not without correction which is really the whole
		// point of using this device type.
		if (referenceAverageDifference < 12 && _referencePosition != null)
			return;

		// This relies on ClockOffset being set whenever this path is reached. A null value throws
		// here.
		var averageDifference = Math.Abs(position.ClockOffset!.Value.TotalMilliseconds - offsetAverage);

		Logger.LogDebug("New Avg: {0:N2}. Current Diff: {1:N2}", offsetAverage, averageDifference);

		// A fix within 15 ms of the average agrees with it and becomes the new reference.
		// Otherwise, a new reference is forced only when the average itself has drifted more than
		// 50 ms; in that case the receive time is rebuilt as GPS time plus the average offset.
		if (averageDifference < 15)
		{
			UpdateReferencePosition(position, offsetAverage);

			return;
		}

		// Something has really deviated. It can happen if NTP updates or there is an outlier, but usually an event such
		// as closing a program that used FFS or opening one that synchronized time itself will cause this.
		if (referenceAverageDifference > 50)
		{
			Logger.LogDebug("New Avg: {0:N2}.", offsetAverage);
			position.ReceiveTime = position.TimeStamp?.AddMilliseconds(offsetAverage);
			UpdateReferencePosition(position, offsetAverage);
		}
	}

	private void InvalidateUpdateRate(GnssPosition position, GnssPosition lastPosition)
	{
		// No sending multiple times the exact same message assumed to be the same right after receiving it.
		if (lastPosition.TimeStamp is null || position.TimeStamp == null) return;

		var updateRate = position.TimeStamp.Value - lastPosition.TimeStamp.Value;

		// A repeated timestamp carries no rate information.
		if (updateRate == TimeSpan.Zero)
			return;

		// We will presently not accept time between position reports to be more than 2 seconds.
		if (updateRate.TotalSeconds > 2)
		{
			RaiseError(
				new GnssDeviceErrorEventArgs(
					new InvalidDataException(
						$"Update rate is {updateRate.TotalSeconds} s which is larger than expected between positions")));

			_updateRate = null;
			return;
		}

		if (updateRate != _updateRate && _updateRate != null)
		{
			using var args = NmeaEventArgs.Empty;

			args.Message = string.Format(
				Resources.UpdateRateChanged,
				updateRate.TotalMilliseconds,
				_updateRate.Value.TotalMilliseconds);

			RaiseInformationalLog(args);
		}

		if (updateRate.TotalMilliseconds > 0)
		{
			_updateRate = updateRate;
			// We are willing to wait longer for data to come now given a slower update rate
			var timeout = Convert.ToInt32((int)(updateRate.TotalMilliseconds * 3));
			timeout = Math.Min(timeout, DefaultTimeout);
			timeout = Math.Max(1_000, timeout);
			_expectedDataFrequency = timeout;
		}

		else if (updateRate.TotalMilliseconds < 0)
			_updateRate = null;
	}

	private void OnWatchdogTimeout(Object? state)
	{
		if (!IsEnabled)
			return;

		var position = Position;

		// No timeout while the last fix is younger than the expected interval, which has a 50 ms
		// floor.
		if (position != null && position.GetElapsedTime().TotalMilliseconds <= Math.Max(50, _expectedDataFrequency))
			return;

		// No fix indicates we haven't received a valid position yet, so a timeout is not reported.
		if (FixQuality == FixQuality.Invalid)
			return;

		Logger.LogWarning("Timeout receiving NMEA data");

		// The warning is still logged when the watchdog is disabled; only the error and fix reset
		// are suppressed.
		if (DisableDataWatchdog)
			return;

		RaiseError(
			new GnssDeviceErrorEventArgs(
				new TimeoutException(string.Format(Resources.NMEADataTimeout, _expectedDataFrequency))));

		FixQuality = FixQuality.Invalid;
		FixType = FixType.Unknown;
		RaiseGnssFixQualityChanged(new GnssFixQualityChangedEventArgs(FixQuality.Invalid, FixType.Unknown));
	}

	private void UpdateClockOffset(GnssPosition? position)
	{
		if (position == null || position.ClockOffset == null)
			return;

		// Offsets from the first three fixes are skipped; only offsets passed straight in bypass
		// this warm-up.
		if (_positionsReceived < 4)
			return;

		var offsetMs = position.ClockOffset.Value.TotalMilliseconds;
		UpdateClockOffset(offsetMs);
	}

	private void UpdateClockOffset(Double offset)
	{
		_clockOffsetAverage.Add(offset);

		// The window is capped at 30 samples, dropping the oldest, so the average follows recent
		// drift.
		if (_clockOffsetAverage.Count > 30)
			_clockOffsetAverage.RemoveAt(0);
	}

	private void UpdateReferencePosition(GnssPosition position, Double averageClockOffsetAtTimeOfReference)
	{
		_referenceAge.Restart();
		_referenceAverage = averageClockOffsetAtTimeOfReference;
		_referencePosition = position;

		using var args = NmeaEventArgs.Empty;

		args.Message =
			$"New Ref. Pos. GPS: {_referencePosition.TimeStamp:HH:mm:ss.fff} Local: {_referencePosition.ReceiveTime:HH:mm:ss.fff} Avg offset {averageClockOffsetAtTimeOfReference:N1}";

		RaiseInformationalLog(args);
	}
}
