/*
 * Polls the receiver (class 0x27, id 0x3) for its unique chip id and keeps both the raw bytes and
 * an uppercase hex string. Both properties stay null until a reply payload arrives.
 */
using Microsoft.Extensions.Logging;
using System.Text;

namespace DorneBex.Gis.Devices.Ublox;

public class UniqueChipIdCommand : UbloxCommand
{
    private const byte Class = 0x27;
    private const byte Id = 0x3;

    public UniqueChipIdCommand(ILogger<UniqueChipIdCommand> logger) : base(Class, Id, logger: logger)
    {
        // Acknowledgement is matched against this command's own id.
        CommandAcknowledgementReplyType = UbloxResponse.MatchedCommandId;
    }

    public byte[] UniqueChipId { get; private set; }

    public string UniqueChipIdDisplay { get; private set; }

    protected override bool OnPayloadReceived(List<byte> receivedPayload)
    {
        // The first four payload bytes are dropped; everything after them is treated as the id.
        // For example, a tail of 0A FF gives the display string "0AFF".
        UniqueChipId = [.. receivedPayload.Skip(4)];

        var sb = new StringBuilder();
        foreach (var b in UniqueChipId) { sb.Append(b.ToString("X2")); }
        UniqueChipIdDisplay = sb.ToString();

        return true;
    }
}
