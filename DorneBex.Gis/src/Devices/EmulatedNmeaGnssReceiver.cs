/*
 * Provides an NMEA receiver whose data comes from an EmulatedGnssDataProvider rather than a
 * device. Each convenience constructor creates that provider either from a seed location or from a
 * log file. The constructor registers an update-rate configuration whose selection writes into the
 * emulated provider's UpdateRate. The correction-source properties follow the NTRIP controller's
 * connection state. Disposal disposes the base receiver first, then the emulated provider.
 */
using DorneBex.Core.IO;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Ublox;
using DorneBex.Gis.Ntrip;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices;

public class EmulatedNmeaGnssReceiver : NmeaGnssReceiver, ICorrectedReceiver
{
	private class UpdateRateConfiguration : ReceiverConfiguration
	{
		public ReceiverUpdateRateParameter Parameter { get; }

		public UpdateRateConfiguration()
			: base(1)
		{
			DisplayName = Resources.UpdateRate;
			Description = Resources.UpdateRateDescription;
			Parameter = new ReceiverUpdateRateParameter(this);
			Parameters.Add(Parameter);
		}

		/// <summary>
		/// Copies the provider's current rate into the parameter. For any other provider type the
		/// parameter is left unchanged.
		/// </summary>
		public override Task Refresh(IGnssReceiver receiver)
		{
			if (receiver.DataProvider is EmulatedGnssDataProvider provider)
			{
				Parameter.Select(provider.UpdateRate);
			}

			return Task.CompletedTask;
		}
	}

	private EmulatedGnssDataProvider? _emulatedProvider;

	public EmulatedNmeaGnssReceiver(ILoggerFactory loggerFactory, ISocketProvider? socketProvider = null) :
		base(loggerFactory, null, socketProvider)
	{
		DetectionTimeout = 1100;

		RegisterConfigurations();
		NtripController.ConnectionStateChanged += OnNtripConnectionChanged;
	}

	public EmulatedNmeaGnssReceiver(
		ILoggerFactory loggerFactory, double seedLatitude, double seedLongitude, double radiusMeters,
		ReceiverUpdateRates updateRate = ReceiverUpdateRates.One) :
		this(loggerFactory)
	{
		// Also stored separately, so disposal reaches the provider this receiver created even if
		// DataProvider is later reassigned.
		DataProvider = _emulatedProvider = EmulatedGnssDataProvider.FromSeedLocation(seedLatitude, seedLongitude, radiusMeters, updateRate);
	}

	public EmulatedNmeaGnssReceiver(
		ILoggerFactory loggerFactory, string logFilePath,
		ReceiverUpdateRates updateRate = ReceiverUpdateRates.Zero) :
		this(loggerFactory)
	{
		DataProvider = _emulatedProvider = EmulatedGnssDataProvider.FromLogFile(logFilePath, updateRate);
	}

	public override string ReceiverName => Resources.EmulatedNmeaReceiver;

	public CorrectionSourceType ActiveCorrectionSource { get; set; }

	public CorrectionOption PreferredCorrection { get; set; }

	public CorrectionSourceType RequestedCorrectionSource { get; set; }

	public event EventHandler? ActiveCorrectionSourceChanged;
	public event EventHandler? PreferredCorrectionChanged;
	public event EventHandler? RequestedCorrectionSourceChanged;

	private void OnNtripConnectionChanged(object? sender, NtripConnectionStateChangedEventArgs e)
	{
		// Connected switches all three correction properties to NTRIP. Every other state resets
		// them to None, Auto and None.
		if (e.NewState == NtripConnectionState.Connected)
		{
			ActiveCorrectionSource = CorrectionSourceType.NTRIP;
			PreferredCorrection = CorrectionOption.NTRIP;
			RequestedCorrectionSource = CorrectionSourceType.NTRIP;
		}
		else
		{
			ActiveCorrectionSource = CorrectionSourceType.None;
			PreferredCorrection = CorrectionOption.Auto;
			RequestedCorrectionSource = CorrectionSourceType.None;
		}

		// All three change events fire on every connection change, even when the values did not
		// actually change.
		ActiveCorrectionSourceChanged?.Invoke(this, EventArgs.Empty);
		PreferredCorrectionChanged?.Invoke(this, EventArgs.Empty);
		RequestedCorrectionSourceChanged?.Invoke(this, EventArgs.Empty);
	}

	private void RegisterConfigurations()
	{
		var updateRateConfiguration = new UpdateRateConfiguration();
		this.Register(updateRateConfiguration, -1);
		updateRateConfiguration.Parameter.SelectedItemChanged += (_, _) =>
		{
			// A rate is applied only when the current provider is emulated and the selected item
			// is a ReceiverUpdateRates value. Otherwise the selection has no effect.
			if (DataProvider is EmulatedGnssDataProvider emulatedGnssDataProvider &&
				updateRateConfiguration.Parameter.SelectedItem.Item is ReceiverUpdateRates selectedItemValue)
			{
				emulatedGnssDataProvider.UpdateRate = selectedItemValue;
			}
		};
	}

	public Task<DetectionResult> Detect(CancellationToken cancellationToken = default)
	{
		// The parameterless constructor leaves DataProvider unset, so Detect fails unless a
		// provider was assigned afterwards.
		if (DataProvider == null)
		{
			throw new InvalidOperationException($"{nameof(DataProvider)} must be set prior to calling {nameof(Detect)}");
		}

		return Detect(DataProvider, cancellationToken);
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);

		// Managed disposal only. The provider is released after the base receiver.
		if (disposing)
			_emulatedProvider?.Dispose();
	}

	protected override async ValueTask DisposeAsync(bool disposing)
	{
		await base.DisposeAsync(disposing).ConfigureAwait(false);

		if (disposing && _emulatedProvider != null)
			await _emulatedProvider.DisposeAsync().ConfigureAwait(false);
	}
}
