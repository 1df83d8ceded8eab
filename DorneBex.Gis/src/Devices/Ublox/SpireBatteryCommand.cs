using System.Globalization;
using DorneBex.Gis.Devices.Hemisphere;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

/// <summary>
///     Defines the set battery report rate command.
/// </summary>
/// <seealso cref="SpireConfigCommand" />
public class SpireBatteryCommand : SpireConfigCommand
{
    /// <summary>
    ///     The command argument.
    /// </summary>
    private const string Argument = "BAT";

    /// <summary>
    ///     Initializes a new instance of the <see cref="SpireBatteryCommand" /> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public SpireBatteryCommand(ILogger<SpireBatteryCommand> logger)
        : base(Argument, logger)
    {
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="SpireBatteryCommand" /> class.
    /// </summary>
    /// <param name="hz">The hz.</param>
    /// <param name="logger">The logger.</param>
    public SpireBatteryCommand(string hz, ILogger<SpireBatteryCommand> logger)
        : base(Argument, hz, logger)
    {
    }

    /// <summary>
    ///     Gets the report rate, of 0 if not enabled.
    /// </summary>
    /// <value>The rate.</value>
    public double? Rate { get; private set; }

    /// <summary>
    ///     Processes the received value.
    /// </summary>
    /// <param name="value">The value.</param>
    protected override void ProcessReceivedValue(string value)
    {
        // The base implementation does nothing, but calling it keeps this override correct if the
        // base ever gains behaviour.
        base.ProcessReceivedValue(value);

        // Invariant culture so a reply such as "0.1" parses the same on a device set to a
        // comma-decimal locale.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) == false)
        {
            // A reply that does not parse leaves Rate null, which the caller reads as a failed
            // query.
            this.Logger.LogWarning("Failed to parse battery reply: '{reply}'", value);
        }
        else
        {
            // A rate of 0 means battery reporting is disabled on the receiver.
            this.Rate = result;
        }
    }
}
