/*
 * Reads and writes eight chassis calibration coefficients on a module using command ids 0x78 and
 * 0x79. Retrieve and Store each send a request that starts with a control byte. While the command
 * is pending, ProcessReply either decodes a retrieve reply into the field or checks the status of
 * a store reply, and then completes the command. Values travel as little-endian 32-bit floats.
 */
using ELBELIA.Devices;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;

public class LegacyChassisCoefficientsCommand : ServiceVCGCommand, IChassisCoefficientsCommand
{
    private const byte RetrieveChassisCalibrationControl = 4;
    private const byte StatusSuccess = 1;

    private const byte StoreChassisCalibrationControl = 5;

    /// <summary>
    /// ProcessReply fills this field one member at a time; the Coefficients property returns it and
    /// replaces it.
    /// </summary>
    private ChassisCoefficients _coefficients;

    public LegacyChassisCoefficientsCommand(ModuleInterface module, ILoggerFactory loggerFactory) : base(12, module,
        loggerFactory)
    {
        ReceiverNodeId = module.Address;
    }

    public override bool IsHandler => true;

    public override CanData SendData { get; }

    protected override CanCommandType Type => CanCommandType.Normal;

    public ChassisCoefficients Coefficients
    {
        get => _coefficients;
        set => _coefficients = value;
    }

    public Task Retrieve()
    {
        var data = new CanData(0x78, ReceiverNodeId, RetrieveChassisCalibrationControl);
        return Send(false, CanCommandType.Normal, data, 250);
    }

    public Task Store(ChassisCoefficients coefficients)
    {
        // One control byte plus eight four-byte floats makes 33 bytes, with offsets 1, 5, 9 up to
        // 29; for example, Dt sits at 1 + 7 × 4 = 29.
        var commandData = new byte[33];
        commandData[0] = StoreChassisCalibrationControl;
        SerializeCoefficient(commandData, 1, coefficients.Ap);
        SerializeCoefficient(commandData, 5, coefficients.Bp);
        SerializeCoefficient(commandData, 9, coefficients.Cp);
        SerializeCoefficient(commandData, 13, coefficients.Dp);
        SerializeCoefficient(commandData, 17, coefficients.At);
        SerializeCoefficient(commandData, 21, coefficients.Bt);
        SerializeCoefficient(commandData, 25, coefficients.Ct);
        SerializeCoefficient(commandData, 29, coefficients.Dt);
        var data = new CanData(0x79, ReceiverNodeId, commandData);
        return Send(false, CanCommandType.Normal, data, 250);
    }

    private static void SerializeCoefficient(byte[] data, int index, double value)
    {
        // Narrowing to float keeps only about seven significant digits, so a stored value can read
        // back slightly changed.
        var bytes = EndianAwareBitConverter.GetBytes((float)value, Endianness.LittleEndian);
        Array.Copy(bytes, 0, data, index, 4);
    }

    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        // Frames that arrive while nothing is pending, or that are shorter than two bytes, return
        // with Handled left unset.
        if (!IsPending || args.Data.Data.Length < 2) return;
        // Masking with 0x7F ignores the top bit of the command id, so 0xF8 and 0x78 both match.
        // The retrieve reply must be exactly 33 bytes, in the same layout that Store writes.
        if ((args.Data.CommandId & 0x7F) == 0x78 && args.Data.Data.Length == 33)
        {
            _coefficients.Ap =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 1, Endianness.LittleEndian);
            _coefficients.Bp =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 5, Endianness.LittleEndian);
            _coefficients.Cp =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 9, Endianness.LittleEndian);
            _coefficients.Dp =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 13, Endianness.LittleEndian);
            _coefficients.At =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 17, Endianness.LittleEndian);
            _coefficients.Bt =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 21, Endianness.LittleEndian);
            _coefficients.Ct =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 25, Endianness.LittleEndian);
            _coefficients.Dt =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 29, Endianness.LittleEndian);
            args.Handled = true;
            await CompleteCommand();
        }
        else if ((args.Data.CommandId & 0x7F) == 0x79 && args.Data.Data.Length >= 2 &&
                 args.Data.Data[1] == StoreChassisCalibrationControl)
        {
            // A store reply carries its status in byte 0 and echoes control byte 5 in byte 1,
            // which the condition above checks.
            var status = args.Data.Data[0];
            if (status != StatusSuccess)
                await FailCommand(new Exception($"Store chassis coefficients returned error {status}."));

            args.Handled = true;
            await CompleteCommand();
        }
    }
}
