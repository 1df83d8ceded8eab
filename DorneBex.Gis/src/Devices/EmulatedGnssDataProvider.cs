/*
 * Emulates a serial GNSS receiver without hardware by raising DataReceived with ASCII NMEA
 * sentences. It runs in one of two modes. Seed mode keeps producing random positions inside a
 * circle around a seed point. Log mode replays an NMEA log file in a loop, grouping sentences by
 * their UTC time. Enable starts one background loop with its own cancellation source. Disable
 * cancels that loop and waits for it, and both dispose methods go through Disable. The command and
 * serial-port members do nothing or report no port.
 */
using DorneBex.Core.IO.Ports;
using DorneBex.Gis.Geometry;
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Positioning;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static DorneBex.Gis.Nmea.NmeaSentenceBuilder;

namespace DorneBex.Gis.Devices;

public sealed class EmulatedGnssDataProvider : ISerialGnssDataProvider
{
	private readonly Random _random = new Random();
	private readonly string? _logFilePath;
	private readonly double _radiusMeters;
	private readonly double _seedLatitude;
	private readonly double _seedLongitude;
	private CancellationTokenSource? _cts;
	private bool _disposed;
	private bool _isEnabled;
	private Task? _runTask;

	/// <summary>
	/// Zero is replaced with One here because seed emulation uses UpdateRate directly as its delay
	/// between fixes.
	/// </summary>
	private EmulatedGnssDataProvider(double latitude, double longitude, double radiusMeters, ReceiverUpdateRates updateRate)
	{
		_seedLatitude = latitude;
		_seedLongitude = longitude;
		_radiusMeters = radiusMeters;
		UpdateRate = updateRate == ReceiverUpdateRates.Zero ? ReceiverUpdateRates.One : updateRate;
	}

	/// <summary>
	/// Log mode keeps Zero as given. Zero tells playback to pace itself by the timestamps in the
	/// file.
	/// </summary>
	private EmulatedGnssDataProvider(string logFilePath, ReceiverUpdateRates updateRate)
	{
		_logFilePath = logFilePath ?? throw new ArgumentNullException(nameof(logFilePath));
		UpdateRate = updateRate;
	}

	public ReceiverUpdateRates UpdateRate { get; set; }

	public bool IsEnabled => _isEnabled;

	public event EventHandler<GnssDeviceErrorEventArgs>? Error;
	public event EventHandler? PulseReceived;
	public event EventHandler<SerialPortChangedEventArgs>? SerialPortChanged;
	public event EventHandler<GnssDataReceivedEventArgs>? DataReceived;
	public event EventHandler? IsEnabledChanged;

	public static EmulatedGnssDataProvider FromSeedLocation(double latitude, double longitude, double radiusMeters, ReceiverUpdateRates updateRate = ReceiverUpdateRates.One)
	{
		return new EmulatedGnssDataProvider(latitude, longitude, radiusMeters, updateRate);
	}

	public static EmulatedGnssDataProvider FromLogFile(string logFilePath, ReceiverUpdateRates updateRate = ReceiverUpdateRates.Zero)
	{
		return new EmulatedGnssDataProvider(logFilePath, updateRate);
	}

	/// <summary>
	/// The chosen loop starts at once. Its synchronous part runs before Enable returns, meaning a
	/// first seed fix or the whole log-file parse. Errors from reading the file are stored in the
	/// run task and surface when Disable awaits it.
	/// </summary>
	public Task Enable(CancellationToken? cancellationToken = null)
	{
		if (_isEnabled)
			return Task.CompletedTask;

		_cts = new CancellationTokenSource();
		_runTask = _logFilePath != null
			? RunLogFilePlayback(_cts.Token)
			: RunSeedEmulation(_cts.Token);

		_isEnabled = true;
		IsEnabledChanged?.Invoke(this, EventArgs.Empty);

		return Task.CompletedTask;
	}

	public async Task Disable()
	{
		if (!_isEnabled)
			return;

		// Cancels the loop, then awaits it. The loop then stops at its next cancellation check or
		// delay before the enabled flag is cleared.
		_cts?.Cancel();

		try
		{
			await (_runTask ?? Task.CompletedTask).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// Expected on cancel.
		}
		finally
		{
			_cts?.Dispose();
			_cts = null;
			_runTask = null;
		}

		_isEnabled = false;
		IsEnabledChanged?.Invoke(this, EventArgs.Empty);
	}

	public ValueTask SendCommand(string text) => ValueTask.CompletedTask;

	public ValueTask SendCommand(byte[] data) => ValueTask.CompletedTask;

	public void Dispose()
	{
		if (_disposed)
			return;
		_disposed = true;
		// Blocks the calling thread until the run loop has stopped.
		Disable().GetAwaiter().GetResult();
	}

	public async ValueTask DisposeAsync()
	{
		if (_disposed)
			return;
		_disposed = true;
		await Disable().ConfigureAwait(false);
	}

	private async Task RunSeedEmulation(CancellationToken ct)
	{
		while (!ct.IsCancellationRequested)
		{
			var (lat, lon) = SamplePositionWithinRadius();
			// The third argument is a second random draw, made independently of the distance used
			// for the position.
			var sentences = BuildPositionUpdate(
				latitude: lat,
				longitude: lon,
				Math.Sqrt(_random.NextDouble()) * _radiusMeters,
				utcTime: DateTime.UtcNow,
				satellites: 9,
				hdop: 1.01);

			FireSentences(sentences);

			// UpdateRate is read on every pass, so changing it takes effect at the next delay.
			await Task.Delay(UpdateRate.ToMilliseconds(), ct).ConfigureAwait(false);
		}
	}

	private (double Latitude, double Longitude) SamplePositionWithinRadius()
	{
		// Taking the square root of a uniform draw spreads points evenly over the disc's area. For
		// example, 0.25 gives 0.5, so with a 100 m radius the point lies 50 m out. The bearing is
		// a whole number of degrees from 0 to 359.
		var distanceM = Math.Sqrt(_random.NextDouble()) * _radiusMeters;
		var bearing = _random.Next(0, 360);

		GnssPosition position = GeoMath.GetDestinationCoordinate(new Point2D(_seedLongitude, _seedLatitude), bearing, distanceM);

		return (position.Latitude, position.Longitude);
	}

	private async Task RunLogFilePlayback(CancellationToken ct)
	{
		// If the file has no usable lines, the task ends at once and nothing is emitted.
		var sentenceGroups = ParseLogFile(_logFilePath!);
		if (sentenceGroups.Count == 0)
			return;

		while (!ct.IsCancellationRequested)
		{
			TimeSpan? previousTimeOfDay = null;
			var isFirst = true;

			foreach (var (timestamp, sentences) in sentenceGroups)
			{
				if (ct.IsCancellationRequested)
					break;

				if (!isFirst)
				{
					int delayMs;
					// A fixed update rate overrides the file's own timing.
					if (UpdateRate != ReceiverUpdateRates.Zero)
						delayMs = UpdateRate.ToMilliseconds();
					else
						delayMs = ComputeDelayMs(previousTimeOfDay, timestamp);

					await Task.Delay(delayMs, ct).ConfigureAwait(false);
				}
				else
				{
					// The first group of each pass waits only 1 ms, so the loop always yields and
					// observes cancellation.
					await Task.Delay(1, ct).ConfigureAwait(false);
				}

				isFirst = false;
				previousTimeOfDay = timestamp;

				FireSentences(sentences);
			}
		}
	}

	private static int ComputeDelayMs(TimeSpan? previous, TimeSpan? current)
	{
		// Falls back to one second when either group has no timestamp.
		if (!previous.HasValue || !current.HasValue)
			return 1000;

		var delta = current.Value - previous.Value;
		// Handles wrapping past midnight. For example, 23:59:59 followed by 00:00:01 gives minus
		// 23:59:58, and adding 24 h turns that into 2 s, or 2000 ms.
		if (delta < TimeSpan.Zero)
			delta = delta.Add(TimeSpan.FromHours(24));

		var deltaMs = (int)delta.TotalMilliseconds;

		// Clamps the gap to between 50 ms and 10 s, so bursts are slowed down and long gaps in a
		// log are shortened.
		return Math.Max(50, Math.Min(deltaMs, 10_000));
	}

	private static List<(TimeSpan? Timestamp, string[] Sentences)> ParseLogFile(string path)
	{
		var groups = new List<(TimeSpan?, string[])>();
		TimeSpan? currentTimeOfDay = null;
		var currentGroup = new List<string>();

		foreach (var rawLine in File.ReadLines(path))
		{
			// Strip everything before the first '$' character.

			var line = rawLine.Trim();
			// Skips blank lines and lines starting with '#'.
			if (string.IsNullOrEmpty(line) || line[0] == '#')
				continue;

			var dollarIndex = line.IndexOf('$');
			if (dollarIndex > 0)
				line = line.Substring(dollarIndex);

			var timeOfDay = TryExtractNmeaTime(line);
			// A new time closes the current group. Lines without a time stay in the current group.
			// Lines before the first timed line form a group with a null timestamp.
			if (timeOfDay.HasValue && timeOfDay != currentTimeOfDay)
			{
				if (currentGroup.Count > 0)
				{
					groups.Add((currentTimeOfDay, currentGroup.ToArray()));
					currentGroup.Clear();
				}
				currentTimeOfDay = timeOfDay;
			}

			currentGroup.Add(line);
		}

		if (currentGroup.Count > 0)
			groups.Add((currentTimeOfDay, currentGroup.ToArray()));

		return groups;
	}

	private static TimeSpan? TryExtractNmeaTime(string sentence)
	{
		// NMEA sentences starts with "$XXAAA,hhmmss.sss" where hhmmss is the time (UTC).

		if (sentence == null || sentence.Length < 10)
			return null;

		if (NmeaString.TryGetTimeStamp((RawNmeaString)sentence, out var timestamp))
			return timestamp.TimeOfDay;

		return null;
	}

	private void FireSentences(string[] sentences)
	{
		// Copies the delegate first, so a handler removed during the loop does not cause a null
		// call.
		var handler = DataReceived;
		if (handler == null)
			return;

		foreach (var sentence in sentences)
		{
			// Each sentence is emitted separately and terminated with CRLF, like a line from a
			// real serial device.
			var toEmit = sentence + "\r\n";
			var asciiData = Encoding.ASCII.GetBytes(toEmit);

			MemoryPool<byte> pool = MemoryPool<byte>.Shared;
			// The rented buffer may be longer than the data, so the exact byte count is passed
			// along with it.
			IMemoryOwner<byte> memoryOwner = pool.Rent(asciiData.Length);
			asciiData.CopyTo(memoryOwner.Memory.Span);

			// The args are disposed as soon as the handler returns, so a handler must use the data
			// before returning.
			using var args = GnssDataReceivedEventArgs.Create(memoryOwner, asciiData.Length);
			handler(this, args);
		}
	}

	public int BaudRate { get; set; } = -1;

	public bool IsBluetooth => false;

	public string PortName { get; set; } = null!;

	public bool PulseEnabled { get; set; }

	/// <summary>
	/// No physical port stands behind this provider.
	/// </summary>
	public ISerialPort? SerialPort => null;
}
