using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.ConfigurationInterface;

/// <summary>
/// UBX-CFG-VALSET: writes the packed key/value data to the given layers; the receiver answers with
/// ACK-ACK, or ACK-NAK when it rejects any of the values.
/// </summary>
public class ConfigurationValueSetCommand : UbloxCommand
{
    public const byte CfgValSetId = 0x8A;

    public ConfigurationValueSetCommand(ILogger<ConfigurationValueSetCommand> logger, ConfigurationData data,
        ConfigurationValueSetLayerFlags layers)
        : base("CFG-VALSET", 0x06, CfgValSetId, CreatePayload(data, layers), logger)
    {
        CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
        Timeout = TimeSpan.FromMilliseconds(2000);
    }

    private static byte[] CreatePayload(ConfigurationData data, ConfigurationValueSetLayerFlags layers)
    {
        // version 0, layers, two reserved bytes, then the key/value data.
        var payload = new List<byte> { 0x00, (byte)layers, 0x00, 0x00 };
        payload.AddRange(data.Payload);
        return payload.ToArray();
    }
}
