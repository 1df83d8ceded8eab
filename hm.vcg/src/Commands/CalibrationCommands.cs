using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Builds and sends the calibration RPDO3 frames and tracks the calibration state and status
/// reported back in PDOc3 replies. The first payload byte picks the procedure: 1 weight, 2 chamber,
/// 3 test weight, 5 slope and motion.
/// </summary>
public class CalibrationCommands : H2VCGCommand<IVCGDevice>
{
    public CalibrationCommands(IVCGDevice parent, ILoggerFactory loggerFactory)
        : base(H2VCGCommandKeys.Calibration, parent, loggerFactory)
    {
    }

    public string? CalibrationDisplayStatus { get; private set; }

    public State CalibrationState { get; private set; }

    public Status CalibrationStatus { get; private set; }

    public override bool IsHandler => true;

    public override CanData SendData => LastSent;

    protected override CanCommandType Type => CanCommandType.Normal;

    public async Task AbortChamberCalibration()
    {
        var data = new List<byte> { 2, 0xFF };
        // Set before sending so that a failure of the abort is logged as a warning and marked
        // ignored instead of being raised as a device error.
        FailSilently = true;
        await SendRpdo3(data);
    }

    public Task BeginChamberCalibration(bool calibrateLegacyEM, bool calibrateM2, GrainModel m2GrainModel,
        int insertCount, bool recalibrateExisting)
    {
        Logger.LogInformation("Begin calibration. EM:{0} M2:{1} M2Model:{2} insert:{3}", calibrateLegacyEM,
            calibrateM2, m2GrainModel, insertCount);
        // Bit 0 is legacy EM, bit 1 is M2, bit 2 is recalibrate existing. For example EM and
        // recalibrate with no M2 give 0x05.
        byte flags = (byte)((calibrateLegacyEM ? 0x01 : 0) | (calibrateM2 ? 0x02 : 0) | (recalibrateExisting ? 0x04 : 0));
        // insertCount is truncated to one byte, so 256 is sent as 0.
        var data = new List<byte> { 2, 1, flags, (byte)m2GrainModel, (byte)insertCount };
        return SendRpdo3(data);
    }

    public event EventHandler<ValueChangedEventArgs<State>>? CalibrationStateChanged;

    public Task DeleteSample(byte deletionIndex)
    {
        var data = new List<byte> { 2, 6, deletionIndex };
        return SendRpdo3(data);
    }

    public Task FinishChamberCalibration()
    {
        var data = new List<byte> { 2, 4 };
        return SendRpdo3(data);
    }

    public string? GetDisplayStatus(int value, bool isWeightCalibration)
    {
        Status vcgValue = (Status)value;
        // Status values 4 to 6 mean different things for weight and for chamber calibration
        // because the enum members share values. The flag picks which name to show; other values
        // fall through to ToString, which may return either alias.
        return isWeightCalibration
            ? vcgValue switch
            {
                Status.UnstableReading => nameof(Status.UnstableReading),
                Status.WeightTooSmall => nameof(Status.WeightTooSmall),
                Status.WeightChangeTooSmall => nameof(Status.WeightChangeTooSmall),
                _ => vcgValue.ToString()
            }
            : vcgValue switch
            {
                Status.UnstableReading => nameof(Status.InsufficientMoistureRange),
                Status.WeightTooSmall => nameof(Status.InvalidPoint),
                Status.WeightChangeTooSmall => nameof(Status.NoSamples),
                _ => vcgValue.ToString()
            };
    }

    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        if (args.Data.PacketType == PacketType.Tpdo3)
        {
            args.Handled = true;

            VCG.Tpdo3 tpdo = (VCG.Tpdo3)args.Data.Index;
            switch (tpdo)
            {
                case VCG.Tpdo3.WeightCalibration:
                case VCG.Tpdo3.TestWeightCalibration:
                case VCG.Tpdo3.ChamberCalibration:
                case VCG.Tpdo3.SlopeAndMotionCalibration:
                    // The state byte is compared with the enum's underlying value. Different
                    // procedures reuse the same numbers, so moving between procedures at an equal
                    // raw value raises no change event.
                    if (args.Data.Data[1] != (byte)CalibrationState)
                    {
                        // notify of state change so we can update spin module's loop running flag
                        var state = (State)args.Data.Data[1];
                        // CalibrationgEmpty shares 0x01 with Busy and SmCalibrating, so this also
                        // matches those states on every handled index.
                        if (state == State.CalibrationgEmpty)
                        {
                            // stop expecting external harvest cycles since there may not be any, now that we are
                            // into synchronous insert calibration meaning that VCGMan will drive the insert cycles
                            H2.VcgCommands.H2StateInfo.ExternalHarvestCyclesExpected = false;
                        }
                        // Subscribers see the old value still in CalibrationState while the event
                        // runs, because the property is only updated afterwards.
                        RaiseCalibrationStateChanged(state, CalibrationState);
                        CalibrationState = state;
                    }
                    // Status and display text are refreshed on every reply, even when the state
                    // did not change.
                    CalibrationStatus = (Status)args.Data.Data[2];
                    bool isWeightCalibration = tpdo == VCG.Tpdo3.WeightCalibration || tpdo == VCG.Tpdo3.TestWeightCalibration;
                    CalibrationDisplayStatus = GetDisplayStatus(args.Data.Data[2], isWeightCalibration);
                    // Synchronous calibration is only initiated in response to VCGMan sending a calibration command.
                    // If the sync calibration initiation fails the device will not invoke AwaitSyncCalibrationCompletion
                    // and will send off a response PDOc3 to VCGMan indicating failure.
                    // The parser will not retry the command and will throw a DeviceCommandException.
                    // Other calibrations still rely on VCGMan to watch the PDOc3 response and retry the command
                    // if need be.
                    if (CalibrationStatus != Status.Success && CalibrationStatus != Status.AbortRequested)
                    {
                        Logger.LogWarning("Calibration command '{0}' failed with error {1}", tpdo,
                            CalibrationDisplayStatus);
                        // Forces CanRetry false for this failure only; the host clears the
                        // override after it reads it.
                        OverrideCanRetry = false;
                        await FailCommand(new DeviceCommandException(
                            string.Format(Properties.Resources.CalibrationCommands_ProcessReply_Calibration_command___0___failed_with_error_,
                                tpdo) + CalibrationDisplayStatus));
                        // Leaves the switch without completing the command, so each reply either
                        // fails or completes it but never both.
                        break;
                    }

                    await CompleteCommand();
                    break;
                default:
                    Logger.LogError("Unknown calibration PDO index {0}", args.Data.Index);
                    break;
            }
        }
    }

    public Task ProcessSample(double? knownMoisture, double? knownTestWeight)
    {
        // Moisture is sent in hundredths and test weight in tenths, each as a signed 16-bit value.
        // For example 15.5 gives 1550 and 56.2 gives 562. Convert.ToInt16 rounds, and throws
        // OverflowException when the value is above 327.67 or 3276.7.
        short? moisturePercent = knownMoisture.Map(m => Convert.ToInt16(m * 100));
        short? weightCentigrams = knownTestWeight.Map(t => Convert.ToInt16(t * 10));

        if (Device is H2GrainGage gage)
        {
            gage.ResetDataAggregation();
        }

        // Calibration data has some additional control data
        byte flags = 0;
        // Bit 0 marks moisture as present and bit 1 marks test weight as present. An absent value
        // is still sent as two zero bytes so the frame length stays fixed.
        flags = flags.SetBit(0, moisturePercent != null);
        flags = flags.SetBit(1, weightCentigrams != null);
        var data = new List<byte> { 2, 2, flags };
        data.AddRange(EndianAwareBitConverter.GetBytes(moisturePercent ?? 0, Endianness.LittleEndian));
        data.AddRange(EndianAwareBitConverter.GetBytes(weightCentigrams ?? 0, Endianness.LittleEndian));

        // Set before sending because the sample's harvest cycles are expected after this command.
        // It is cleared again when the empty calibration state is reported.
        H2.VcgCommands.H2StateInfo.ExternalHarvestCyclesExpected = true;

        return SendRpdo3(data);
    }

    public void ResetState()
    {
        CalibrationState = State.None;
        CalibrationStatus = Status.Success;
    }

    public Task Send(SlopeAndMotionCalibration command)
    {
        var data = new List<byte> { 5, (byte)command };
        // The end or done command is sent as Tpdo3, which waits for no reply; every other step
        // expects one.
        return SendRpdo3(data, command != SlopeAndMotionCalibration.EndCalibration);
    }

    public Task Send(TestWeightLoadCellCalibration command, float? calibrationWeight = null)
    {
        var data = new List<byte> { 3, (byte)command };
        if (calibrationWeight != null)
        {
            // When a weight is given, the four bytes of the float are appended little-endian after
            // the command byte.
            data.AddRange(EndianAwareBitConverter.GetBytes(calibrationWeight.Value, Endianness.LittleEndian));
        }
        return SendRpdo3(data, command != TestWeightLoadCellCalibration.Done);
    }

    public Task Send(WeightCalibrationControl command, float? calibrationWeight = null)
    {
        var data = new List<byte> { 1, (byte)command };
        if (calibrationWeight != null)
        {
            data.AddRange(EndianAwareBitConverter.GetBytes(calibrationWeight.Value, Endianness.LittleEndian));
        }
        return SendRpdo3(data, command != WeightCalibrationControl.Done);
    }

    private void RaiseCalibrationStateChanged(State newState, State oldState)
    {
        CalibrationStateChanged?.Invoke(this, new ValueChangedEventArgs<State>(newState, oldState));
    }

    private Task SendRpdo3(IEnumerable<byte> data, bool expectReply = true)
    {
        return Send(false, expectReply ? CanCommandType.Normal : CanCommandType.NoReply,
            CanData.CreateRpdo3Data(data.ToArray(), ReceiverNodeId));
    }

    /// <summary>
    /// <para>We are only using this list internally in the VCG right now, but external applications want a literal "cancel" operation.</para>
    /// <para>This list is here in case we ever publicize these control settings.</para>
    /// <para><see cref="ChamberCalibrationControl.DeleteSample"/> is not technically a "control" but a "correction" but is grouped with
    /// others here so it can be communicated in one consistent RPDO.</para>
    /// Note that abort is used in two opposite contexts.  If you are busy with the calibration it's global abort
    /// If you just happen to have left the UI you may want to complete the insert...a special abort, see how that's used
    /// in the calibration manager for doing secret VCG shutdown cleanup when left in limbo
    /// </summary>
    public enum ChamberCalibrationControl
    {
        /// <summary>
        /// These values match the second payload byte that the chamber methods in this class send.
        /// </summary>
        None = 0x00,
        Begin = 0x01,
        ProcessSample = 0x02,
        Finish = 0x04,
        Abort = 0xFF,
        DeleteSample = 0x06
    }

    public enum SlopeAndMotionCalibration
    {
        BeginCalibration = 0x01,
        EndCalibration = 0x02,
        AbortCalibration = 0xff
    }

    public enum State
    {
        // VCC calibration
        None = 0x00,
        Busy = 0x01,
        AwaitingSample = 0x02,
        Aborted = 0xFF,
        Finished = 0x04,
        CalibrationgEmpty = 0x01,
        EmptyCalibrationComplete = 0x02,

        // Test weight calibration
        TwCalibratingWithWeight = 0x03,
        TwCalibrationComplete = 0x04,

        // Slope and Motion
        SmCalibrating = 0x01,
        SmSaving = 0x02,
        SmFinished = 0x03,

        // Power calibration
        PwCalibratingLeft = 0x03,
        PwLeftCalibrationComplete = 0x04,
        PwCalibratingRight = 0x05,
        PwCalibrationComplete = 0x06
    }

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public enum Status
    {
        Success = 0x00,
        CmdInvalid = 0x01,
        AbortRequested = 0x02,
        Timeout = 0x03,
        UnstableReading = 0x04,
        WeightTooSmall = 0x05,
        WeightChangeTooSmall = 0x06,
        InsufficientMoistureRange = 0x04,
        InvalidPoint = 0x05,
        NoSamples = 0x06,
        InvalidIndex = 0x07,
        TooManyPoints = 0x08
    }

    public enum TestWeightLoadCellCalibration
    {
        None = 0x00,
        BeginEmpty = 0x01,
        BeginWeight = 0x02,
        Done = 0x03,
        Abort = 0xff
    }

    public enum WeightCalibrationControl
    {
        None = 0x00,
        BeginEmpty = 0x01,
        BeginFirstWeight = 0x02,
        BeginSecondWeight = 0x03,
        Done = 0x04,
        Abort = 0xff
    }
}
