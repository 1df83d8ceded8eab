/*
 * Reads and writes a module's eight-character serial number over CAN. RetrieveSerial sends command
 * 11 and SetSerial sends command 0x0F. ProcessReply completes whichever request is pending when a
 * reply with either command ID arrives.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;
public class SerialNumberCommand : ServiceVCGCommand
{
    private const byte SetSerialCommandId = 0x0f;

    public SerialNumberCommand(ModuleInterface module, ILoggerFactory loggerFactory)
        : base(11, module, loggerFactory)
    {
        // Starts at the module's own address, which the base class keeps in step when the address
        // changes.
        ReceiverNodeId = module.Address;
    }

    public override bool IsHandler => true;
    public override CanData SendData { get; }
    public string Serial { get; private set; }
    protected override CanCommandType Type => default;

    internal string RawSerial { get; private set; }

    public override ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        if (!IsPending)
            return ValueTask.CompletedTask;

        // Ignore the sender because, we never set that bit here.
        if ((args.Data.CommandId & 0x7f) == 0x0b)
        {
            // RawSerial decodes every byte one-to-one, 0xFF fill included. Serial drops 0xFF bytes
            // before decoding, then trims NULs and surrounding whitespace.
            byte[] data = args.Data.Data.Where(b => b != 0xFF).ToArray();
            RawSerial = System.Text.Encoding.Latin1.GetString(args.Data.Data);
            Serial = System.Text.Encoding.UTF8.GetString(data, 0, data.Length).Trim('\0').Trim();
            args.Handled = true;
            return CompleteCommand();
        }

        if ((args.Data.CommandId & 0x7f) == SetSerialCommandId)
        {
            args.Handled = true;
            return CompleteCommand();
        }

        return ValueTask.CompletedTask;
    }

    public Task RetrieveSerial() =>
        Send(false, default(CanCommandType), new CanData(11, ReceiverNodeId), default(int?));

    public Task SetSerial(string serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
            throw new ArgumentException("Invalid serial");

        // Serial is updated before the send, so it holds the new value even if the write then
        // fails.
        Serial = serial;

        var buffer = new byte[8];
        // Short serials are space-padded to eight bytes, so "AB12" is sent as "AB12" followed by
        // four spaces. Longer input fails the length check below.
        var bytes = System.Text.Encoding.ASCII.GetBytes(serial.PadRight(8, ' '));
        if (bytes.Length > 8)
            throw new ArgumentException("Serial number must be less than or equal to 8 characters.");

        Array.Copy(bytes, buffer, bytes.Length);

        return Send(false, default(CanCommandType), new CanData(SetSerialCommandId, ReceiverNodeId, buffer), default);
    }
}
