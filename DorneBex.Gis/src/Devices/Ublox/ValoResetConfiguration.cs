/*
 * Reuses the Spire reset behaviour for the given port, but makes its battery-reporting step do
 * nothing by returning a completed task.
 */
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

public class ValoResetConfiguration(UbloxMsgOutPort port, ILoggerFactory loggerFactory) : SpireResetConfiguration(port, loggerFactory)
{
    protected override Task ConfigureBatteryReporting(IGnssReceiver receiver)
    {
        return Task.CompletedTask;
    }
}
