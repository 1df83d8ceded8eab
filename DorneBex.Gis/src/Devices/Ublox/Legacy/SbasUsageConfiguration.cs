/*
 * Exposes the receiver's SBAS usage flags as two checkboxes, ranging and differential corrections.
 * Refresh copies the matching bits from the receiver's SBAS configuration into the checkboxes.
 * Save rebuilds a usage value from the checked boxes and resends the configuration, with every
 * other SBAS field taken as read from the receiver.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class SbasUsageConfiguration : ReceiverConfiguration
{
	private readonly SbasUsageParameter _differentialCorrectionsParameter;
	private readonly SbasUsageParameter _rangingParameter;
	private readonly ILoggerFactory _loggerFactory;
	private readonly ILogger<SbasUsageConfiguration> _logger;

	public SbasUsageConfiguration(ILoggerFactory loggerFactory)
		: base(4)
	{
		_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
		_logger = _loggerFactory.CreateLogger<SbasUsageConfiguration>();

		DisplayName = Resources.SBASServices;
		Description = Resources.SBASServicesDescription;

		_rangingParameter = new(SbasUsage.Range);
		_differentialCorrectionsParameter = new(SbasUsage.DiffCorr);

		Parameters.Add(_rangingParameter);
		Parameters.Add(_differentialCorrectionsParameter);
	}

	public async override Task Refresh(IGnssReceiver receiver)
	{
		var ubloxReceiver = (LegacyUbloxReceiver)receiver;
		var result = await ubloxReceiver.RetrieveSbasConfigurations().ConfigureAwait(false);

		// If the receiver reported no usage, both checkboxes keep their previous state.
		if (result.Usage.HasValue)
		{
			_rangingParameter.IsChecked = result.Usage.Value.HasFlag(SbasUsage.Range);
			_differentialCorrectionsParameter.IsChecked = result.Usage.Value.HasFlag(SbasUsage.DiffCorr);
		}
	}

	public async override Task Save(IGnssReceiver receiver)
	{
		var ubloxReceiver = (LegacyUbloxReceiver)receiver;
		var result = await ubloxReceiver.RetrieveSbasConfigurations().ConfigureAwait(false);

		// If we failed to obtain results then the UBX device probably isn't setup correctly through all this
		if (result.Enabled == null ||
			result.MaxSBASTracking == null ||
			result.ScanMode1 == null ||
			result.ScanMode2 == null)
		{
			// Usage isn't required here because Save rebuilds it from the checkboxes.
			_logger.LogWarning("Failed to save {DisplayName} after requesting configuration", DisplayName);
			throw new ConfigurationWarningException(
				string.Format(Resources.FailedToRefreshConfigurationFormat, DisplayName),
				Resources.FailedToSave);
		}

		var usage = GetUsage();

		// The comparison is against a nullable, so a missing receiver usage also counts as a
		// change and is logged.
		if (usage != result.Usage)
		{
			_logger.LogInformation("Changing receiver SBAS usage from {FromUsage} to {ToUsage}",
				result.Usage, usage);
		}

		// Enabled state, tracking count and both scan modes go back unchanged, so only usage
		// differs from what the receiver holds.
		var configureSbasCommand = new ConfigureSbasCommand(result.Enabled.Value,
			usage, (byte)result.MaxSBASTracking.Value, result.ScanMode2.Value, result.ScanMode1.Value,
			_loggerFactory.CreateLogger<ConfigureSbasCommand>());

		await receiver.SendCommandWithSilentFailure(configureSbasCommand).ConfigureAwait(false);
	}

	/// <summary>
	/// Sums the byte value of each checked parameter's usage and casts the total back to SbasUsage,
	/// returning SbasUsage.None when nothing is checked. The sum equals a bitwise combination only
	/// while the checked usages share no bits.
	/// </summary>
	private SbasUsage GetUsage()
	{
		var usages = new List<SbasUsage>();

		foreach (var configParam in Parameters.OfType<SbasUsageParameter>())
		{
			if (configParam.IsChecked)
			{
				usages.Add(configParam.Usage);
			}
		}

		if (usages.Count == 0)
		{
			return SbasUsage.None;
		}

		byte usage = 0;

		foreach (var item in usages)
		{
			usage += (byte)item;
		}

		return (SbasUsage)usage;
	}
}
