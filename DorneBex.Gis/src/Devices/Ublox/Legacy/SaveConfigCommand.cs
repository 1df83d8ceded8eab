/*
 * Builds a fixed CFG-CFG save request. ResetReceiverConfiguration sends it after the common
 * default settings.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class SaveConfigCommand : ConfigureUbloxCommand
{
    public const byte CfgCfgId = 0x09;

    public SaveConfigCommand(ILogger<SaveConfigCommand> logger) : base(CfgCfgId,
        CreatePayload(), logger, "CFG-CFG")
    {
    }

    /// <summary>
    /// Thirteen bytes make up the request: a zero clear mask, a save mask of FF FF 00 00, a zero
    /// load mask, then the device byte. The clear and load masks stay zero so that saving neither
    /// wipes nor reloads anything.
    /// </summary>
    private static byte[] CreatePayload()
    {
        var lPayload = new List<byte>();
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        //save ioport, msgconf, infmsg, navconf, rxmconf
        lPayload.Add(0xFF);
        lPayload.Add(0xFF);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        //save to BBR and FLASH
        lPayload.Add(0x03);
        return lPayload.ToArray();
    }
}
