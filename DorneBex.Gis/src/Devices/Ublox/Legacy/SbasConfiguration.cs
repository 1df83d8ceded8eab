/*
 * Maps a legacy u-blox receiver's SBAS settings to one pick-list choice and back. Refresh reads
 * the receiver's SBAS configuration and selects None, Auto, or the single system whose PRNs are
 * all being scanned. Save reads the configuration again and turns the selection into an enabled
 * flag and a PRN scan bitmask. It then sends them with the receiver's own usage and tracking
 * count. Both methods cast the receiver to LegacyUbloxReceiver, so any other receiver type throws
 * InvalidCastException.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class SbasConfiguration : ReceiverConfiguration
{
	/// <summary>
	/// Single pick-list parameter that Refresh fills and Save reads back.
	/// </summary>
	private readonly SbasParameter _sbasPickListParameter;
	private readonly ILoggerFactory _loggerFactory;
	private readonly ILogger<SbasConfiguration> _logger;

	public SbasConfiguration(ILoggerFactory loggerFactory)
		: base(3)
	{
		_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
		_logger = _loggerFactory.CreateLogger<SbasConfiguration>();

		DisplayName = Resources.SBAS;
		Description = Resources.SBASDescription;

		_sbasPickListParameter = new(this);

		Parameters.Add(_sbasPickListParameter);
	}

	public async override Task Refresh(IGnssReceiver receiver)
	{
		var ubloxReceiver = (LegacyUbloxReceiver)receiver;
		var result = await ubloxReceiver.RetrieveSbasConfigurations().ConfigureAwait(false);

		// Without the auto-scan flag no choice can be made, so Refresh stops with a warning and
		// leaves the current selection as it was.
		if (!result.AutoScan.HasValue)
		{
			throw new ConfigurationWarningException(Resources.SBASConfigureWarning, Resources.SBASConfigureWarning);
		}

		// A missing enabled flag is handled the same as a disabled one.
		if (!result.Enabled.HasValue || !result.Enabled.Value)
		{
			_sbasPickListParameter.Select(SBAS.None);
		}
		else if (result.AutoScan.Value)
		{
			_sbasPickListParameter.Select(SBAS.Auto);
		}
		else
		{
			// A system is a candidate only when every PRN code of its cluster is in the scanned
			// list; extra scanned PRNs don't rule it out, so a cluster listing 133 and 135 matches
			// a scan of 133, 135 and 138.
			var candidates = new List<SBAS>();

			foreach (var cluster in SbasCluster.SbasClusters)
			{
				var hasAllPrns = true;
				foreach (var prn in cluster.PrnCodes)
				{
					if (!result.ScannedPrns.Contains(Convert.ToInt32(prn)))
					{
						hasAllPrns = false;
						break;
					}
				}

				if (hasAllPrns)
				{
					candidates.Add(cluster.SbasCode);
				}
			}

			// Zero matches fall to the else branch as well as two or more, so both cases select
			// Auto.
			if (candidates.Count == 1)
			{
				_sbasPickListParameter.Select(candidates.First());
			}
			else
			{
				_logger.LogWarning("Multiple SBAS modes detected, defaulting to AUTO");

				foreach (var candidate in candidates)
				{
					_logger.LogWarning("Detected mode {Mode} {Index}/{Count}", candidate, candidates.IndexOf(candidate), candidates.Count);
				}

				_sbasPickListParameter.Select(SBAS.Auto);
			}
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
			result.ScanMode2 == null ||
			result.Usage == null ||
			_sbasPickListParameter.SelectedItem == null)
		{
			// The command below reuses usage and tracking count from the receiver, and needs a
			// selection, so any missing value stops the save.
			_logger.LogWarning("Failed to save {DisplayName} after requesting configuration", DisplayName);
			throw new ConfigurationWarningException(
				string.Format(Resources.FailedToRefreshConfigurations, DisplayName),
				Resources.FailedToSave);
		}

		// The switch below gives each named system its PRN bitmask, disables SBAS for None, and
		// throws ArgumentOutOfRangeException for any other value.
		var sbasMode = (SBAS)_sbasPickListParameter.SelectedItem.Item;

		_logger.LogInformation("Updating SBAS to {Selected}", sbasMode);

		(bool enabled, SbasScanMode1Prn scanPrns) = sbasMode switch
		{
			SBAS.Auto => (true, SbasScanMode1Prn.Auto),
			SBAS.EGNOS => (true, SbasScanMode1Prn.Prn120 | SbasScanMode1Prn.Prn124 | SbasScanMode1Prn.Prn126),
			SBAS.GAGAN => (true, SbasScanMode1Prn.Prn127),
			SBAS.MSAS => (true, SbasScanMode1Prn.Prn129 | SbasScanMode1Prn.Prn137),
			SBAS.SDCM => (true, SbasScanMode1Prn.Prn125 | SbasScanMode1Prn.Prn140 | SbasScanMode1Prn.Prn141),
			SBAS.SouthPAN => (true, SbasScanMode1Prn.Prn122),
			SBAS.WAAS => (true, SbasScanMode1Prn.Prn133 | SbasScanMode1Prn.Prn135 | SbasScanMode1Prn.Prn138),
			SBAS.None => (false, SbasScanMode1Prn.Auto),
			_ => throw new ArgumentOutOfRangeException(),
		};

		// Usage and tracking count are passed back as read, so only the enabled flag and scan mask
		// change; the second scan-mode argument is zero.
		var configureSbasCommand = new ConfigureSbasCommand(enabled, result.Usage.Value, (byte)result.MaxSBASTracking.Value,
			0, (uint)scanPrns, _loggerFactory.CreateLogger<ConfigureSbasCommand>());

		await receiver.SendCommandWithSilentFailure(configureSbasCommand).ConfigureAwait(false);
	}
}
