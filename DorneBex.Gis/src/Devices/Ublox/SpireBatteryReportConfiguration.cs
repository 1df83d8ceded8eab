using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

/// <summary>
///     Defines the battery status output rate configuration.
/// </summary>
/// <seealso cref="ReceiverConfiguration" />
public class SpireBatteryReportConfiguration : ReceiverConfiguration
{
    /// <summary>
    /// The rate parameter
    /// </summary>
    private readonly SpireBatteryReportRateParameter? _rateParameter;

    /// <summary>
    ///     The logger factory.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    ///     A typed logger.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    ///     Initializes a new instance of the <see cref="SpireBatteryReportConfiguration" /> class.
    /// </summary>
    /// <param name="loggerFactory">Factory for loggers.</param>
    public SpireBatteryReportConfiguration(ILoggerFactory loggerFactory)
        : base(7)
    {
        this._loggerFactory = loggerFactory;
        // The logger is created under the parameter type's category, so these messages are logged
        // under that name.
        this._logger = this._loggerFactory.CreateLogger<SpireBatteryReportRateParameter>();
        this.DisplayName = Resources.Configuration_BatteryName;
        this.Description = Resources.Configuration_BatteryDescription;
        // The parameter takes this configuration as its parent, so it is built only after the
        // display fields are set.
        this._rateParameter = new SpireBatteryReportRateParameter(this);
        this.Parameters.Add(this._rateParameter);
    }

    /// <summary>
    ///     Requests all configured values.
    /// </summary>
    /// <param name="receiver">The receiver.</param>
    /// <returns>A Task representing the asynchronous operation.</returns>
    public override async Task Refresh(IGnssReceiver receiver)
    {
        // FetchReportRate returns -1 when no rate was read, so any negative value means the query
        // failed.
        var reportRate = await this.FetchReportRate(receiver).ConfigureAwait(false);
        if (reportRate < 0)
        {
            this._logger.LogError("Failed to refresh battery report rate");
            return;
        }

        // The parameter's selection is matched by display string, so a rate with no matching entry
        // leaves SelectedItem null.
        var rate = BatteryReportRateExtensions.FromHz(reportRate);

        // Select corresponding rate.
        this._rateParameter!.SelectedItem =
            this._rateParameter.AvailableItems.FirstOrDefault(d => d.DisplayName == rate.ToDisplayString());
    }

    /// <summary>
    ///     Saves the configured values to the receiver.
    /// </summary>
    /// <param name="receiver">The receiver.</param>
    /// <returns>A Task representing the asynchronous operation.</returns>
    public override async Task Save(IGnssReceiver receiver)
    {
        // Save the configured value
        var rate = (this._rateParameter!.SelectedItem?.Item as BatteryReportRate?)?.AsHzString() ?? "0";

        // With no selection the rate string falls back to "0", which sends a disable request
        // rather than skipping the save.
        var command = new SpireBatteryCommand(rate, this._loggerFactory.CreateLogger<SpireBatteryCommand>())
        {
            FailSilently = true
        };

        // Sent once without retry and with failures suppressed, so a lost save is not reported
        // here.
        await receiver.SendCommand(command).ConfigureAwait(false);
    }

    /// <summary>
    ///     Fetches the current report rate.
    /// </summary>
    /// <param name="receiver">The receiver.</param>
    /// <returns>A Task representing the asynchronous operation with a value of the report rate.</returns>
    private async Task<double> FetchReportRate(IGnssReceiver receiver)
    {
        // Request the report rate.
        var command = new SpireBatteryCommand(this._loggerFactory.CreateLogger<SpireBatteryCommand>())
        {
            FailSilently = true
        };

        await receiver.SendCommandWithRetry(command).ConfigureAwait(false);

        // Rate stays null when no reply arrived or the reply did not parse; -1 signals that to
        // Refresh.
        return command.Rate ?? -1;
    }
}
