using DorneBex.Core.Units;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Ublox.Legacy
{
	/// <summary>
	/// Configuration for the static hold distance threshold in u-blox receivers.
	/// </summary>
	public class StaticHoldThresholdConfiguration : ReceiverConfiguration
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="loggerFactory">The logger factory, so that created command objects can be logged.</param>
		/// <exception cref="ArgumentNullException">Forwarded from base constructors.</exception>
		public StaticHoldThresholdConfiguration(ILoggerFactory loggerFactory) : base(6)
		{
			_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
			_logger = _loggerFactory.CreateLogger<StaticHoldThresholdConfiguration>();
			DisplayName = Resources.StaticHold;
			StaticHoldThresholdParameter = new StringConfigurationParameter(Resources.StaticHoldThreshold,
				ValidateStaticHoldThreshold, Unit.MilesPerHour, Unit.KilometersPerHour,
				Resources.NumberFormatOptional1Decimal)
			{
				Description = Resources.StaticHoldThresholdDescription
			};
			StaticHoldDistanceParameter = new NumericConfigurationParameter(0, Resources.StaticHoldDistance)
			{
				Description = Resources.StaticHoldDistanceDescription,
				ImperialUnits = Unit.Yard,
				MetricUnits = Unit.Meter,
				MinValue = 1,
				MaxValue = 200
			};
			Parameters.Add(StaticHoldThresholdParameter);
			Parameters.Add(StaticHoldDistanceParameter);
		}

		/// <summary>
		/// Parameter for the static hold distance.
		/// </summary>
		public NumericConfigurationParameter StaticHoldDistanceParameter { get; }

		/// <summary>
		/// Parameter for the static hold velocity threshold.
		/// </summary>
		public StringConfigurationParameter StaticHoldThresholdParameter { get; }

		/// <summary>
		/// Refreshes the configuration by querying the receiver for current settings.
		/// </summary>
		/// <param name="receiver">The GNSS receiver to query.</param>
		/// <returns>A task that represents the asynchronous refresh operation.</returns>
		/// <exception cref="ReceiverCommandFailedException">
		/// Thrown when the receiver response does not contain expected configuration values.
		/// </exception>
		public override async Task Refresh(IGnssReceiver receiver)
		{
			LegacyUbloxReceiver ubloxReceiver = (LegacyUbloxReceiver)receiver;
			PollNavigationEngineSettingsCommand pollSettingsCmd =
				await ubloxReceiver.RetrieveEngineSettings().ConfigureAwait(false);
			// Both values are needed to fill the parameters; a response missing either one fails
			// the whole refresh rather than leaving one parameter stale.
			if (!pollSettingsCmd.StaticHoldThreshold.HasValue || !pollSettingsCmd.StaticHoldDistance.HasValue)
			{
				throw new ReceiverCommandFailedException(string.Format(
					Resources.FailedToRefreshFormat,
					DisplayName), pollSettingsCmd);
			}
			byte staticHoldSpeedInRaw = pollSettingsCmd.StaticHoldThreshold.Value;
			// The raw threshold is in cm/s; 1 cm/s is 0.036 km/h, so a raw 255 gives 9.18 km/h,
			// the metric upper bound used in validation.
			double staticHoldSpeedInKmh = staticHoldSpeedInRaw * 0.036;
			StaticHoldThresholdParameter.SetValue(new UnitValue(staticHoldSpeedInKmh,
				Unit.KilometersPerHour));
			StaticHoldDistanceParameter.Value = pollSettingsCmd.StaticHoldDistance.Value;
		}

		/// <summary>
		/// Saves the static hold threshold configuration to the receiver.
		/// </summary>
		/// <param name="receiver">The GNSS receiver to write a command to.</param>
		/// <returns>A task that represents the asynchronous save operation.</returns>
		public override Task Save(IGnssReceiver receiver)
		{
			double staticHoldThresholdValue = Convert.ToDouble(StaticHoldThresholdParameter.Value);
			double staticHoldDistanceValue = Convert.ToDouble(StaticHoldDistanceParameter.Value);
			byte staticHoldThresholdCmValue;
			UInt16 staticHoldDistanceValueM;
			switch (StaticHoldThresholdParameter.Units)
			{
				case UnitSystem.Imperial:
					// 1 mph is 44.704 cm/s, so 5.7 mph gives about 254.8 and rounds to 255;
					// anything larger would overflow the byte and Convert.ToByte would throw.
					staticHoldThresholdCmValue = Convert.ToByte(staticHoldThresholdValue * 44.704);
					// The distance is passed through without conversion in either unit system, so
					// the parameter value is sent as metres as it stands.
					staticHoldDistanceValueM = Convert.ToUInt16(staticHoldDistanceValue);
					break;
				default:
					// Inverse of the refresh conversion: 9.18 km/h divided by 0.036 gives 255
					// cm/s, the largest value a byte holds.
					staticHoldThresholdCmValue = Convert.ToByte(staticHoldThresholdValue * (1 / 0.036));
					staticHoldDistanceValueM = Convert.ToUInt16(staticHoldDistanceValue);
					break;
			}
			_logger.LogInformation("Updating static hold threshold: {Threshold} cm/s distance: {Distance} m",
					staticHoldThresholdCmValue, staticHoldDistanceValueM);
			// The three leading nulls leave the other engine settings out of the command, so only
			// the static hold fields are written.
			NavigationEngineSettingsCommand cmd = new NavigationEngineSettingsCommand(
					_loggerFactory.CreateLogger<NavigationEngineSettingsCommand>(), null, null,
					null, staticHoldThresholdCmValue, staticHoldDistanceValueM);
			return receiver.SendCommandWithSilentFailure(cmd);
		}

		private bool IsValidDouble(string arg)
		{
			// Empty or whitespace input counts as invalid, so the later double.Parse only ever
			// sees parseable text.
			return (string.IsNullOrWhiteSpace(arg) || !double.TryParse(arg, out double _)) ? false : true;
		}

		private bool ValidateStaticHoldThreshold(string displayValue, UnitSystem unitSystem)
		{
			if (!IsValidDouble(displayValue))
			{
				return false;
			}
			double value = double.Parse(displayValue);
			switch (unitSystem)
			{
				case UnitSystem.Imperial:
					// 5.7 mph is the largest imperial value whose cm/s conversion still fits in a
					// byte.
					if (value is > 5.7 or < 0) return false;
					break;
				case UnitSystem.Metric:
					// 9.18 km/h corresponds to 255 cm/s, the byte limit of the receiver field.
					if (value is > 9.18 or < 0) return false;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(unitSystem), unitSystem, null);
			}
			return true;
		}

		private readonly ILoggerFactory _loggerFactory;

		private readonly ILogger<StaticHoldThresholdConfiguration> _logger;
	}
}
