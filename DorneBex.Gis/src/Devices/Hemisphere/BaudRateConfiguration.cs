/*
 * Exposes a receiver's serial baud rate as a pick-list setting. Refresh and Save both get the
 * port's active configuration through GetJShowActiveConfigurationCommand, which reuses the
 * receiver's cached JSHOW result when it is still valid and otherwise sends a new query. Refresh
 * selects the entry that matches the parsed rate. Save sends a change only when the selection
 * differs, then expires the cached configuration so the next read queries the receiver again.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Hemisphere;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorneBex.Gis.Devices.Hemisphere;

internal class BuadRateConfiguration : ReceiverConfiguration
{

    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    /// <summary>
    /// Holds a single BaudRateParameter, which Refresh and Save reach with Parameters.First() and a
    /// cast, so it must stay first in the list.
    /// </summary>
    public BuadRateConfiguration(ILoggerFactory loggerFactory) : base(3)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = loggerFactory.CreateLogger(GetType());
        DisplayName = Properties.Resources.BaudRate;

        Parameters.Add(new BaudRateParameter(this));

        Description = Properties.Resources.BaudRate_ChangeDescription;
    }

    /// <summary>
    /// Yields Unspecified when there is no usable query result and otherwise parses the JSHOW
    /// response; because of the as-cast, a receiver that is not a HemisphereReceiver reaches
    /// GetBaudRate as null.
    /// </summary>
    private static BaudRate GetCurrentRate(JshowCommand? configurationForPort, IGnssReceiver receiver)
    {
        
        if (configurationForPort == null || configurationForPort.Expired)
        {
            return BaudRate.Unspecified;
        }

        var output = configurationForPort.Response;
        var hemisphereReceiver = receiver as HemisphereReceiver;
        return JshowCommand.GetBaudRate(output, hemisphereReceiver);
    }

    public override async Task Refresh(IGnssReceiver receiver)
    {
        var configurationForPort = await GetJShowActiveConfigurationCommand(receiver);
        // A failed query leaves the current selection as it was rather than clearing it.
        if (configurationForPort == null || configurationForPort.Expired)
        {
            _logger.LogError("Failed to refresh baud rate");
            return;
        }

        var rate = GetCurrentRate(configurationForPort, receiver);

        var parameter = (BaudRateParameter)Parameters.First();

        // Must do manual enumeration because entries are doubled.
        foreach (var entry in parameter.AvailableItems)
        {
            // If no entry matches the parsed rate, Unspecified included, the loop ends without
            // changing the selection.
            if ((BaudRate)entry.Item == rate)
            {
                    parameter.SelectedItem = entry;
                    break;
            }
        }
    }

    public override async Task Save(IGnssReceiver receiver)
    {
        var hemisphereReceiver = receiver as HemisphereReceiver;
        var configurationForPort = await GetJShowActiveConfigurationCommand(receiver).ConfigureAwait(false);
        var currentRate = GetCurrentRate(configurationForPort, receiver);
        var parameter = (BaudRateParameter)Parameters.First();
        var targetRate = (BaudRate)parameter.SelectedItem.Item;

        // A failed or expired query gives Unspecified, which the pick list never offers, so in
        // that case the change is still sent.
        if (currentRate != targetRate)
        {
            // The port in use is changed through the receiver's own UpdateBaudRate; any other port
            // gets a plain JBAUD configuration command.
            if (hemisphereReceiver.IsConfiguringConnectedPort)
            {
                await hemisphereReceiver.UpdateBaudRate(targetRate).ConfigureAwait(false);
            }
            else
            {
                var jBaudCommand = new JBaudCommand(NullLogger<JBaudCommand>.Instance).AtRate(targetRate);
                await hemisphereReceiver.SendConfigurationCommand(jBaudCommand).ConfigureAwait(false);
            }

            // Marks the cached configuration stale so that a later Refresh or Save does not read
            // the old rate.
            hemisphereReceiver.ExpireActiveConfiguration();
        }
        else
        {
            _logger.LogDebug("The baud rate is already set at {Rate}", currentRate);
        }
    }

    /// <summary>
    /// Sends the stale command object again, or a new one, when the cache is unusable. A failed
    /// send is logged and returned as null, so callers check both null and Expired.
    /// </summary>
    private async Task<JshowCommand> GetJShowActiveConfigurationCommand(IGnssReceiver receiver)
    {
        var configurationForPort =
                await ((HemisphereReceiver)receiver).GetValidActiveConfiguration(false).ConfigureAwait(false);
        if (configurationForPort == null || configurationForPort.Expired)
        {
            configurationForPort ??= new JshowCommand(_loggerFactory);
            try
            {
                await receiver.SendCommand(configurationForPort).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogError(e,"Failed to get port information");
                return null;
            }
        }

        return configurationForPort;
    }
}

internal class BaudRateParameter : EnumPickListConfigurationParameter<BaudRate>
{
    public BaudRateParameter(ReceiverConfiguration parent) : base(parent)
    {
        PreCommitSelectionChanged += HandlePreCommitSelectionChanged;
       
    }

    /// <summary>
    /// Lists each rate by its integer value instead of its enum name.
    /// </summary>
    protected override string GetDisplayValue(BaudRate type)
    {
        return ((int)type).ToString();
    }

    private void HandlePreCommitSelectionChanged(object? sender, PreviewSelectionArgs e)
    {
        // Warns only on a real change by the user, not on undo or on choosing the same value
        // again.
        if (e.Selection != e.Original && !e.IsUndo)
        {
            if (e.Selection is BaudRate value && value == BaudRate.B4800)
            {
                e.AddUserWarningContents(Properties.Resources.ReduceNmeaWarningMessage,
                    Properties.Resources.ReduceNmeaWarningCaption);
            }
        }
    }

    protected override bool IsEligible(PickListItem value, BaudRate enumValue)
    {
        // Keeps Unspecified, which only marks an unknown rate, out of the pick list.
        if (enumValue == BaudRate.Unspecified)
            return false;

        return base.IsEligible(value, enumValue);
    }
}
