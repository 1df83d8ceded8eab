/*
 * Builds a fixed CFG-CFG request (id 0x09, the same id as SaveConfigCommand) whose only nonzero
 * mask bytes sit in the third four-byte group, the load mask.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class LoadConfigCommand : ConfigureUbloxCommand
{
    public LoadConfigCommand(ILogger<LoadConfigCommand> logger) : base(0x09, CreatePayload(), logger,
        "CFG-CFG-LOAD")
    {
    }

    /// <summary>
    /// Thirteen bytes: clear, save and load masks of four bytes each, then the 0x03 device byte
    /// that SaveConfigCommand also uses.
    /// </summary>
    private static byte[] CreatePayload()
    {
        var lPayload = new List<byte>();
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0xFF);
        lPayload.Add(0xFF);
        lPayload.Add(0);
        lPayload.Add(0);
        lPayload.Add(0x03);
        return lPayload.ToArray();
    }
}
