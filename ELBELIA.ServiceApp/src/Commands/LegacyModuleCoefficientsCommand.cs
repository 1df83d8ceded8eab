/*
 * Reads and writes twelve module calibration coefficients, named A to D for x, y and z, using
 * command ids 0x78 and 0x79. Retrieve and Store each send a request that starts with a control
 * byte. While the command is pending, ProcessReply either decodes a retrieve reply into the field
 * or checks the status of a store reply, and then completes the command. Values travel as
 * little-endian 32-bit floats.
 */
using ELBELIA.Devices;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;

public class LegacyModuleCoefficientsCommand : ServiceVCGCommand, IModuleCoefficientsCommand
{
    private const byte RetrieveModuleCalibrationControl = 2;
    private const byte StatusSuccess = 1;

    private const byte StoreModuleCalibrationControl = 3;

    /// <summary>
    /// ProcessReply fills this field one member at a time; the Coefficients property returns it and
    /// replaces it.
    /// </summary>
    private ModuleCoefficients _coefficients;

    public LegacyModuleCoefficientsCommand(ModuleInterface module, ILoggerFactory loggerFactory) : base(13, module,
        loggerFactory)
    {
        ReceiverNodeId = module.Address;
    }

    public override bool IsHandler => true;

    public override CanData SendData { get; }

    protected override CanCommandType Type => CanCommandType.Normal;

    public ModuleCoefficients Coefficients
    {
        get => _coefficients;
        set => _coefficients = value;
    }

    public Task Retrieve()
    {
        var data = new CanData(0x78, ReceiverNodeId, RetrieveModuleCalibrationControl);
        return Send(false, CanCommandType.Normal, data, 250);
    }

    public Task Store(ModuleCoefficients coefficients)
    {
        // One control byte plus twelve four-byte floats makes 49 bytes.
        var commandData = new byte[49];
        commandData[0] = StoreModuleCalibrationControl;
        // The order of this array sets the order on the wire: the x coefficients first, then y,
        // then z.
        double[] values =
        [
            coefficients.Ax, coefficients.Bx, coefficients.Cx, coefficients.Dx, coefficients.Ay, coefficients.By,
            coefficients.Cy, coefficients.Dy, coefficients.Az, coefficients.Bz, coefficients.Cz, coefficients.Dz
        ];

        for (var i = 0; i < values.Length; i++)
        {
            var bytes = EndianAwareBitConverter.GetBytes((float)values[i], Endianness.LittleEndian);
            // Each value lands at 1 + 4 × i; for example, Dx at i = 3 fills bytes 13 to 16, and Dz
            // at i = 11 fills bytes 45 to 48. Narrowing to float can change the stored value
            // slightly.
            Array.Copy(bytes, 0, commandData, 1 + 4 * i, 4);
        }

        var data = new CanData(0x79, ReceiverNodeId, commandData);
        return Send(false, CanCommandType.Normal, data, 250);
    }

    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        // Frames that arrive while nothing is pending, or that are shorter than two bytes, return
        // with Handled left unset.
        if (!IsPending || args.Data.Data.Length < 2) return;
        // Masking with 0x7F ignores the top bit of the command id. The retrieve reply must be
        // exactly 81 bytes, and the twelve floats are read at offsets 1 through 45, the same
        // offsets Store writes.
        if ((args.Data.CommandId & 0x7F) == 0x78 && args.Data.Data.Length == 81)
        {
            _coefficients.Ax =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 1, Endianness.LittleEndian);
            _coefficients.Bx =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 5, Endianness.LittleEndian);
            _coefficients.Cx =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 9, Endianness.LittleEndian);
            _coefficients.Dx =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 13, Endianness.LittleEndian);
            _coefficients.Ay =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 17, Endianness.LittleEndian);
            _coefficients.By =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 21, Endianness.LittleEndian);
            _coefficients.Cy =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 25, Endianness.LittleEndian);
            _coefficients.Dy =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 29, Endianness.LittleEndian);
            _coefficients.Az =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 33, Endianness.LittleEndian);
            _coefficients.Bz =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 37, Endianness.LittleEndian);
            _coefficients.Cz =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 41, Endianness.LittleEndian);
            _coefficients.Dz =
                EndianAwareBitConverter.ToSingle(args.Data.Data, 45, Endianness.LittleEndian);
            args.Handled = true;
            await CompleteCommand();
        }
        else if ((args.Data.CommandId & 0x7F) == 0x79 && args.Data.Data.Length >= 2 &&
                 args.Data.Data[1] == StoreModuleCalibrationControl)
        {
            // Any status other than 1 fails the command, and the code is included in the exception
            // message.
            var status = args.Data.Data[0];
            if (status != StatusSuccess)
                await FailCommand(new Exception($"Store module coefficients returned error {status}."));

            args.Handled = true;
            await CompleteCommand();
        }
    }
}
