using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Ublox.Legacy
{
	/// <summary>
	/// Configuration for the receiver's position update rate.
	/// </summary>
	internal class UpdateRateConfiguration : ReceiverConfiguration
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="loggerFactory">The logger factory, so that created command objects can be logged.</param>
		/// <exception cref="ArgumentNullException">Forwarded from base constructors.</exception>
		public UpdateRateConfiguration(ILoggerFactory loggerFactory) : base(1)
		{
			_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
			_logger = _loggerFactory.CreateLogger<UpdateRateConfiguration>();
			DisplayName = Resources.UpdateRate;
			Description = Resources.UpdateRateDescription;
			Parameters.Add(new ReceiverUpdateRateParameter(this));
		}

		/// <summary>
		/// The maximum allowed receiver update rate. Set from polled capabilities.
		/// </summary>
		public ReceiverUpdateRates? MaximumRate { get; set; }

		/// <summary>
		/// Refreshes the configuration by querying the receiver for current settings.
		/// </summary>
		/// <param name="receiver">The GNSS receiver to query.</param>
		/// <returns>A task that represents the asynchronous refresh operation.</returns>
		public override async Task Refresh(IGnssReceiver receiver)
		{
			PollUpdateRate cmd = new PollUpdateRate(_loggerFactory.CreateLogger<PollUpdateRate>());
			await receiver.SendCommandWithSilentFailure(cmd).ConfigureAwait(false);
			// A failed poll is silent, so without a measured rate the current selection is left
			// unchanged.
			if (cmd.MeasurementRate.HasValue)
			{
				ReceiverUpdateRates updateRate =
					ReceiverUpdateRateExtensions.FromMilliseconds(cmd.MeasurementRate.Value);
				ReceiverUpdateRateParameter rateParam =
					(ReceiverUpdateRateParameter)Parameters.First();
				rateParam.Select(updateRate);
			}
		}

		/// <summary>
		/// Saves the update rate configuration to the receiver.
		/// </summary>
		/// <param name="receiver">The GNSS receiver to write a command to.</param>
		/// <returns>A task that represents the asynchronous save operation.</returns>
		public override async Task Save(IGnssReceiver receiver)
		{
			ReceiverUpdateRateParameter rateParam =
				(ReceiverUpdateRateParameter)Parameters.First();
			// With nothing selected the save is skipped and no command is sent.
			if (rateParam.SelectedItem == null)
			{
				_logger.LogWarning("No update rate selected to save");
				return;
			}
			ReceiverUpdateRates selectedRate = (ReceiverUpdateRates)rateParam.SelectedItem.Item;
			ConfigureRateCommand cmd = new ConfigureRateCommand(selectedRate,
				_loggerFactory.CreateLogger<ConfigureRateCommand>());
			await receiver.SendCommandWithSilentFailure(cmd).ConfigureAwait(false);
		}

		private readonly ILoggerFactory _loggerFactory;

		private readonly ILogger<UpdateRateConfiguration> _logger;

		internal class ReceiverUpdateRateParameter : EnumPickListConfigurationParameter<ReceiverUpdateRates>
		{
			public ReceiverUpdateRateParameter(UpdateRateConfiguration parent) : base(parent)
			{
				_updateRateConfig = parent;
			}

			protected override string GetDisplayValue(ReceiverUpdateRates type)
			{
				switch (type)
				{
					case ReceiverUpdateRates.Zero:
						return Resources.Off;
					case ReceiverUpdateRates.One:
						return Resources.Rate1Hz;
					case ReceiverUpdateRates.Two:
						return Resources.Rate2Hz;
					case ReceiverUpdateRates.Four:
						return Resources.Rate4Hz;
					case ReceiverUpdateRates.Five:
						return Resources.Rate5Hz;
					case ReceiverUpdateRates.Ten:
						return Resources.Rate10Hz;
					case ReceiverUpdateRates.Twenty:
						return Resources.Rate20Hz;
					case ReceiverUpdateRates.FiveSeconds:
						return Resources.Rate5Sec;
					default:
						throw new ArgumentOutOfRangeException(nameof(type), type, null);
				}
			}

			protected override bool IsEligible(PickListItem value, ReceiverUpdateRates enumValue)
			{
				// The comparison relies on the enum order of the rates; when the maximum is
				// unknown, no rate is excluded by it.
				if (_updateRateConfig.MaximumRate != null && enumValue > _updateRateConfig.MaximumRate)
				{
					return false;
				}
				// Off, four hertz and five-second rates have display text but are never offered
				// for selection.
				switch (enumValue)
				{
					case ReceiverUpdateRates.One:
					case ReceiverUpdateRates.Two:
					case ReceiverUpdateRates.Five:
					case ReceiverUpdateRates.Ten:
					case ReceiverUpdateRates.Twenty:
						return true;
					default:
						return false;
				}
			}

			private readonly UpdateRateConfiguration _updateRateConfig;
		}
	}
}
