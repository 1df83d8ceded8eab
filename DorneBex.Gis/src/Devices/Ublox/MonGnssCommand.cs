/*
 * Builds the MON-GNSS request with an empty payload, which polls the receiver for that message.
 */
using DorneBex.Gis.Devices.Ublox.Messages;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

public class MonGnssCommand : UbloxCommand
{
    public MonGnssCommand(ILogger<MonGnssCommand> logger)
        : base("MON-GNSS", (byte)UbloxClass.UbxClassMon, (byte)UbxMonMessageIdentifier.MonGnss, [], logger)
    {
    }
}
