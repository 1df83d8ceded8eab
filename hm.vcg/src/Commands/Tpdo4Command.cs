/*
 * Decodes incoming TPDO4 CAN packets for a VCG device and pushes the values into the parent's
 * diagnostic module and weight properties. ProcessReply filters on packet type and the Handled
 * flag, then dispatches on the packet's index to one parser. It marks the packet handled only when
 * a parser ran or the index is DebugStreamData. Module status packets are kept in a concurrent
 * dictionary keyed by module number, and each update hands a snapshot of all known modules to the
 * parent. Reset clears that dictionary together with the base state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;
using EndianAwareBitConverter = DorneBex.Core.EndianAwareBitConverter;
using Endianness = DorneBex.Core.Endianness;

namespace ELBELIA.Devices.VCG.Commands;

public class Tpdo4Command : H2VCGCommand<VCGDevice>
{
    private readonly ConcurrentDictionary<int, ActuatorModuleStatus> _actuatorModules = new();

    public Tpdo4Command(VCGDevice parent, ILoggerFactory loggerFactory)
        : base(H2VCGCommandKeys.Tpdo4, parent, loggerFactory)
    {
    }

    #region Properties

    /// <summary>
    /// Builds a new list from the dictionary values on every access, so callers get a snapshot
    /// whose order follows dictionary enumeration rather than module number.
    /// </summary>
    public IReadOnlyList<ActuatorModuleStatus> ActuatorModules =>
        _actuatorModules.Values.ToList();

    public DiagnosticModule Diagnostics => H2.DiagnosticModule;

    public override bool IsHandler => true;

    /// <summary>
    /// The command only listens for packets, so reading SendData always throws.
    /// </summary>
    public override CanData SendData => throw new InvalidOperationException();

    protected override CanCommandType Type => CanCommandType.Normal;

    #endregion

    #region Methods

    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        try
        {
            // Packets already handled elsewhere, or of another packet type, are left as they are
            // and are not marked handled.
            if (args.Handled || args.Data.PacketType != PacketType.Tpdo4)
                return;

            var data = args.Data;

            switch ((Tpdo4) data.Index)
            {
                case Tpdo4.RealTimeWeight:
                    ParseRealTimePlotWeight(data);
                    break;
                // Indexes that return here skip setting Handled, so other handlers can still claim
                // the packet. DebugStreamData uses break instead, so it is marked handled without
                // being parsed.
                case Tpdo4.ActuatorStateInfo:
                    return;
                case Tpdo4.DiagnosticLevelReadings:
                    return;
                case Tpdo4.DiagnosticWeight:
                    ParseDiagnosticPlotWeight(data);
                    break;
                case Tpdo4.AdditionalVoltages:
                    ParseAdditionalVoltages(data);
                    break;
                case Tpdo4.DiagnosticPlotWeightData:
                    ParseDiagnosticPlotWeightData(data);
                    break;
                case Tpdo4.DiagnosticBulkDensity:
                    return;
                case Tpdo4.DiagnosticMoisture:
                    return;
                case Tpdo4.DiagnosticMoistureDependencies:
                    return;
                case Tpdo4.DiagnosticTestWeight:
                    return;
                case Tpdo4.DiagnosticMiscData:
                    ParseMiscData(data);
                    break;
                case Tpdo4.DiagnosticTareCheckValues:
                    ParseDiagnosticTareCheckValues(data);
                    break;
                case Tpdo4.DebugStreamData:
                    break;
                case Tpdo4.ModuleStatus:
                    await ParseActuatorModuleStatus(data);
                    break;
                default:
                    // An unknown index is logged and left unhandled.
                    Logger.LogError("unhandled TPDO4 index: {0}", data.Index);
                    return;
            }

            args.Handled = true;
        }
        catch (Exception ex)
        {
            // Exceptions from any parser, such as a payload shorter than the offsets it reads, are
            // logged and not rethrown, and Handled stays false.
            Logger.LogError(ex, "Failed to parse Temperature");
        }
    }

    public override void Reset()
    {
        base.Reset();
        // After clearing, the next status packet for every module gets Unknown as its previous
        // status.
        _actuatorModules.Clear();
    }

    /// <summary>
    /// The Status stored now for a module becomes the PreviousStatus of the next entry built for
    /// it. When no entry exists yet, the result is Unknown.
    /// </summary>
    protected internal ModuleStatus GetPrevious(int moduleNumber)
    {
        if (!_actuatorModules.TryGetValue(moduleNumber, out var status))
            return ModuleStatus.Unknown;

        return status.Status;
    }

    private Task ParseActuatorModuleStatus(CanData canData)
    {
        // Bytes 1 to 3 are read below, so shorter payloads are logged and dropped.
        if (canData.Data.Length < 4)
        {
            Logger.LogError("Invalid actuator module status packet of length {0} data: {1}.  Firmware may be out of date", canData.Data.Length, BitConverter.ToString(canData.Data));
            return Task.CompletedTask;
        }

        var data = canData.Data;
        var moduleNumber = data[1];
        var address = data[2];
        var moduleStatus = (ModuleStatus) data[3];
        var status = new ActuatorModuleStatus(moduleNumber, address, moduleStatus, GetPrevious(moduleNumber));

        // The expected module number is GetLowNibble of the address plus one. For example, a
        // nibble of 3 gives module 4.
        var expectedModuleNumber = status.Address.GetLowNibble() + 1;

        // A reported number below 1, or one that differs from the expected number, is replaced by
        // the expected number and that number's previous status. For example, a reported 0 with an
        // expected 4 is stored under 4.
        if (status.ModuleNumber < 1 || expectedModuleNumber != status.ModuleNumber)
        {
            status = new ActuatorModuleStatus(expectedModuleNumber, status.Address, status.Status, GetPrevious(expectedModuleNumber));
        }

        // The warning fires only while no entry exists under the corrected number. Later packets
        // from the same module therefore do not log again.
        if (!_actuatorModules.ContainsKey(status.ModuleNumber) && expectedModuleNumber != moduleNumber)
        {
            Logger.LogWarning("Connected module {0:X2} is reporting module number {1}. Custom module mapping is currently unsupported.",
                status.Address,
                status.ModuleNumber);
        }

        // Adds or overwrites without comparing with the old entry, so the latest packet for a
        // module number wins.
        _actuatorModules.AddOrUpdate(status.ModuleNumber,
            _ => status,
            (_, _) => status);
        // The task returned by the parent is what ProcessReply awaits.
        return H2.InvalidateConnectedModules(_actuatorModules.Values.ToList());
    }

    private void ParseAdditionalVoltages(CanData data)
    {
        // Both voltages are signed 16-bit little-endian values at offsets 1 and 3, stored
        // unscaled.
        var lc3Voltage = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian);
        var lc4Voltage = EndianAwareBitConverter.ToInt16(data.Data, 3, Endianness.LittleEndian);

        Diagnostics.LoadCell3Voltage.TrySetValue(lc3Voltage, false, true);
        Diagnostics.LoadCell4Voltage.TrySetValue(lc4Voltage, false, true);
    }

    private void ParseDiagnosticPlotWeight(CanData data)
    {
        // Both weights are raw counts times 5, for example raw 16 gives 80. The first is an
        // integer and the second a double.
        var weight = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian) * 5;
        var weight2 = EndianAwareBitConverter.ToInt16(data.Data, 3, Endianness.LittleEndian) * 5.0d;
        // q1 takes byte 5 as its low 8 bits plus GetLowNibble of byte 6 shifted left 8. With byte
        // 5 = 0xE8 and a nibble of 3, q1 = 232 + 768 = 1000, which is published as 1.0. q2
        // combines the high nibble of byte 6 with byte 7 shifted left 4.
        var q1 = (short) (data.Data[5] + (data.Data[6].GetLowNibble() << 8));
        var q2 = (short) (data.Data[6].GetHighNibble() + (data.Data[7] << 4));

        Diagnostics.Weight.TrySetValue(weight, false, true);
        Diagnostics.UncompensatedWeight.TrySetValue(weight2, false, true);
        Diagnostics.QValuePW.TrySetValue(q1 / 1000.0, false, true);

        // The test-weight Q value is published only when the parent is an H2GrainGage.
        if (H2 is H2GrainGage gg)
        {
            gg.DiagnosticModule.QValueTW.TrySetValue(q2 / 1000.0, false, true);
        }
    }

    private void ParseDiagnosticPlotWeightData(CanData data)
    {
        var lc1Voltage = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian);
        var lc2Voltage = EndianAwareBitConverter.ToInt16(data.Data, 3, Endianness.LittleEndian);
        var unstableWeight = data.Data[5];
        var motion = data.Data[6];
        // Byte 7 is optional. A 7-byte payload records -1 as the complete value.
        var complete = data.Data.Length > 7
            ? data.Data[7]
            : -1;

        Diagnostics.LoadCell1Voltage.TrySetValue(lc1Voltage, false, true);
        Diagnostics.LoadCell2Voltage.TrySetValue(lc2Voltage, false, true);
        Diagnostics.UPWEOP.TrySetValue(unstableWeight, false, true);
        Diagnostics.AccelEOP.TrySetValue(motion, false, true);
        Diagnostics.CPWEOP.TrySetValue(complete, false, true);
    }


    private void ParseDiagnosticTareCheckValues(CanData data)
    {
        var weight = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian);
        // The unit value is carried in hundredths and the test weight in tenths. For example, raw
        // 1250 gives 12.5.
        var unitValue = EndianAwareBitConverter.ToInt16(data.Data, 3, Endianness.LittleEndian) / 100.0;
        var testWeightValue = EndianAwareBitConverter.ToInt16(data.Data, 5, Endianness.LittleEndian) / 10.0;


        // Byte 7 is a bit field. Bits 0 to 3 are warnings, bits 4 to 6 enable the individual
        // checks, and bit 7 gates the level-detect report.
        bool IsLevelDetectWarning(byte b) => b.IsBitSet(3);
        bool IsMoistureWarning(byte b) => b.IsBitSet(1);
        bool IsTestWeightTareCheckWarning(byte b) => b.IsBitSet(2);
        bool IsWeightTareCheckWarning(byte b) => b.IsBitSet(0);
        bool IsMoistureCheckEnabled(byte b) => b.IsBitSet(5);
        bool IsTestWeightCheckEnabled(byte b) => b.IsBitSet(6);
        bool IsWeightCheckEnabled(byte b) => b.IsBitSet(4);
        bool DenoteAllValues(byte b) => b.IsBitSet(7);

        if (IsWeightCheckEnabled(data.Data[7]))
        {
            Diagnostics.WeightTareCheck.TrySetValue(weight, false, true);
            // The last argument flags a raw weight of 32767, the largest Int16 value.
            H2.SetTareWarningFlag(TareType.Weight, IsWeightTareCheckWarning(data.Data[7]), weight, weight == 32767);
        }

        if (H2 is H2GrainGage gg)
        {
            if (IsMoistureCheckEnabled(data.Data[7]))
            {
                gg.DiagnosticModule.MoistureTareCheck.TrySetValue(unitValue, false, true);
                // Scaling back by 100 compares the raw reading, so a raw 1250 or more (12.5) sets
                // the flag.
                H2.SetTareWarningFlag(TareType.Moisture, IsMoistureWarning(data.Data[7]), unitValue, unitValue*100 >= 1250);
            }

            if (IsTestWeightCheckEnabled(data.Data[7]))
            {
                gg.DiagnosticModule.TestWeightTareCheck.TrySetValue(testWeightValue, false, true);
                // Scaling back by 10 compares the raw reading, so a raw 127 or more (12.7) sets
                // the flag.
                H2.SetTareWarningFlag(TareType.TestWeight, IsTestWeightTareCheckWarning(data.Data[7]), testWeightValue, testWeightValue*10 >= 127);
            }
        }

        if (DenoteAllValues(data.Data[7]))
        {
            // Level detect carries no value, so 0 and false are passed.
            H2.SetTareWarningFlag(TareType.LevelDetect, IsLevelDetectWarning(data.Data[7]), 0, false);
        }
    }

    private void ParseMiscData(CanData data)
    {
        var lc3Voltage = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian);
        var moisturePntsRemaining = data.Data[3];
        var illuminatorOut = EndianAwareBitConverter.ToInt16(data.Data, 4, Endianness.LittleEndian);
        // Temperature is raw tenths minus 100. For example, raw 1250 gives 125.0 - 100 = 25.0.
        // Payloads without byte 7 give NaN.
        var temperature = data.Data.Length > 7
            ? EndianAwareBitConverter.ToInt16(data.Data, 6, Endianness.LittleEndian) * 0.1 - 100.0
            : double.NaN;

        Diagnostics.LoadCell3Voltage.TrySetValue(lc3Voltage, false, true);

        if (H2 is H2GrainGage gg)
        {
            gg.DiagnosticModule.UTWEOP.TrySetValue(moisturePntsRemaining, false, true);
        }

        Diagnostics.SlopeAndMotionVoltage.TrySetValue(illuminatorOut, false, true);
        Diagnostics.AccelerometerTemperature.TrySetValue(temperature, false, true);
    }

    private void ParseRealTimePlotWeight(CanData canData)
    {
        // The same scaled weight goes to both the live weight and the diagnostic weight.
        var weight = EndianAwareBitConverter.ToInt16(canData.Data, 1, Endianness.LittleEndian) * 5;
        H2.Weight.TrySetValue(weight, false, true);
        Diagnostics.Weight.TrySetValue(weight, false, true);
    }

    #endregion
}
