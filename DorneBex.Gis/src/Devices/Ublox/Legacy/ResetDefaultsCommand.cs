/*
 * Builds a CFG-CFG request (id 0x09) that clears stored settings and loads from the same device
 * byte used when saving.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class ResetDefaultsCommand : ConfigureUbloxCommand
{
    public ResetDefaultsCommand(ILogger<ResetDefaultsCommand> logger) : base(0x09, CreatePayload(), logger,
        "CFG-RESET-DEFAULTS")
    {
    }

    /// <summary>
    /// The layout is the same as LoadConfigCommand's, plus a clear mask of FF FB 00 00. In 0xFB,
    /// bit 2 of the second byte (mask bit 10) stays unset.
    /// </summary>
    private static byte[] CreatePayload()
    {
        var lPayload = new List<byte>();
        //clear ioPort, msgConf, Inf, NavConf, RxmConf
        lPayload.Add(0xFF);
        lPayload.Add(0xFB);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        // The third group, FF FF 00 00, is the load mask and matches LoadConfigCommand.
        lPayload.Add(0xFF);
        lPayload.Add(0xFF);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0x03);
        return lPayload.ToArray();
    }
}
