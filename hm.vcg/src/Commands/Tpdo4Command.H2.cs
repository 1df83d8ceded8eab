/*
 * Decodes the H2-specific TPDO4 diagnostic packets. ProcessReply first lets the base Tpdo4Command
 * handle the packet. Only if the packet stays unhandled and is a TPDO4 packet does it switch on
 * the index byte to one of the parse methods. Each parser reads big-endian 16-bit fields at byte
 * offsets 1, 3 and 5, and some also byte 7, then scales them and pushes them into the Diagnostics
 * properties. Only the moisture parser reads other state: the moisture sensor's tare voltage from
 * the parent gage.
 */
using DorneBex.Core;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// VCG Transmit PDO 4 Command
/// </summary>
public class H2Tpdo4Command : Tpdo4Command
{
    /// <summary>
    /// Kept as the concrete H2 type so ParseDiagnosticMoisture can reach the moisture sensor
    /// command's tare voltage.
    /// </summary>
    private readonly H2GrainGage _h2Parent;

    /// <summary>
    /// Initializes a new instance of the <see cref="H2Tpdo4Command" /> class.
    /// </summary>
    /// <param name="parent">The parent grain gage</param>
    /// <param name="loggerFactory">Logger Factory</param>
    public H2Tpdo4Command(H2GrainGage parent, ILoggerFactory loggerFactory) : base(parent, loggerFactory)
    {
        _h2Parent = parent;
    }

    /// <summary>
    /// Processes the Grain Gage Return reply
    /// </summary>
    /// <param name="args">CanDataReceivedEventArgs</param>
    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        // Base processing runs first; if it marked the args handled, the H2 decoding below is
        // skipped so a packet is not decoded twice.
        await base.ProcessReply(args);
        if (args.Handled)
        {
            return;
        }

        if (args.Data.PacketType != PacketType.Tpdo4)
        {
            return;
        }

        var data = args.Data;

        switch (data.Index)
        {
            case (byte)VCG.Tpdo4.DiagnosticMoisture:
                ParseDiagnosticMoisture(data);
                break;
            case (byte)VCG.Tpdo4.DiagnosticMoistureDependencies:
                ParseDiagnosticMoistureDependencies(data);
                break;
            case (byte)VCG.Tpdo4.DiagnosticTestWeight:
                ParseDiagnosticTestWeight(data);
                break;
            case (byte)VCG.Tpdo4.DiagnosticLevelReadings:
                ParseDiagnosticLevelReadings(data);
                break;
            // Actuator state packets return without parsing and without setting Handled, so they
            // are neither logged as errors nor marked handled here.
            case (byte)VCG.Tpdo4.ActuatorStateInfo:
                return;
            case (byte)VCG.Tpdo4.DiagnosticBulkDensity:
                ParseDiagnosticBulkDensity(data);
                break;
            case (byte)VCG.Tpdo4.DiagnosticSecondaryMoisture:
                ParseDiagnosticSecondaryMoisture(data);
                break;   
            // Unknown indexes are logged and returned without setting Handled.
            default:
                Logger.LogError("unhandled TPDO4 index: {0}", data.Index);
                return;
        }

        // Reached only after one of the parse methods ran.
        args.Handled = true;
    }

    /// <summary>
    /// Parses the Diagnostic Moisture
    /// </summary>
    /// <param name="data">The sensor status data</param>
    protected void ParseDiagnosticMoisture(CanData data)
    {
        // Signed hundredths: bytes 0x03 0xE8 at offset 1 give 1000, so moisture is 10.00.
        var moisture = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.BigEndian) / 100.0;
        var absoluteMoistureVoltage = EndianAwareBitConverter.ToUInt16(data.Data, 3, Endianness.BigEndian);
        // Raw tenths with an offset of 100: a raw 1250 gives 0.1 * 1250 - 100 = 25.0, and any raw
        // value below 1000 gives a negative temperature.
        var probeTemperature = 0.1 * EndianAwareBitConverter.ToUInt16(data.Data, 5, Endianness.BigEndian) - 100.0;
        // Moisture voltage is the absolute reading minus the moisture sensor's current tare
        // voltage, e.g. 2500 - 400 = 2100. The result therefore depends on whatever tare value is
        // held when the packet arrives.
        var moistureVoltage = absoluteMoistureVoltage - _h2Parent.Commands.MoistureSensor.MoistureTareVoltage.Value;
        Diagnostics.Moisture.TrySetValue(moisture, false, true);
        Diagnostics.AbsoluteMoistureVoltage.TrySetValue(absoluteMoistureVoltage, false, true);
        Diagnostics.ProbeTemperature.TrySetValue(probeTemperature, false, true);
        Diagnostics.MoistureVoltage.TrySetValue(moistureVoltage, false, true);
    }

    /// <summary>
    /// Parses the Diagnostic Bulk density
    /// </summary>
    /// <param name="data">The sensor status data</param>
    private void ParseDiagnosticBulkDensity(CanData data)
    {
        // Signed tenths: a raw 755 gives 75.5.
        var bulkDensity = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.BigEndian) * 0.1;
        Diagnostics.BulkDensity.TrySetValue(bulkDensity, false, true);
    }

    /// <summary>
    /// Parses the Diagnostic Level Readings
    /// </summary>
    /// <param name="data">The sensor status data</param>
    private void ParseDiagnosticLevelReadings(CanData data)
    {
        var levelReading = EndianAwareBitConverter.ToUInt16(data.Data, 1, Endianness.BigEndian);
        var right = EndianAwareBitConverter.ToUInt16(data.Data, 3, Endianness.BigEndian);
        var right2 = EndianAwareBitConverter.ToUInt16(data.Data, 5, Endianness.BigEndian);
        // Any nonzero byte 7 counts as overflow.
        var overflow = data.Data[7] != 0;

        Diagnostics.OverflowSensor.TrySetValue(overflow, false, true);
        Diagnostics.LeftLevelReading.TrySetValue(levelReading, false, true);
        Diagnostics.RightLevelReading.TrySetValue(right, false, true);
        Diagnostics.Right2LevelReading.TrySetValue(right2, false, true);
    }

    /// <summary>
    /// Parses the Diagonstic Moisture Dependencies
    /// </summary>
    /// <param name="data">The sensor status data</param>
    private void ParseDiagnosticMoistureDependencies(CanData data)
    {
        // Raw value in ten-thousandths: 12345 becomes 1.2345.
        var oscFrequency = EndianAwareBitConverter.ToUInt16(data.Data, 1, Endianness.BigEndian) / 10000.0;
        var oscVoltage = EndianAwareBitConverter.ToUInt16(data.Data, 3, Endianness.BigEndian);
        var emSupplyVoltage = EndianAwareBitConverter.ToUInt16(data.Data, 5, Endianness.BigEndian);

        Diagnostics.OSCFrequency.TrySetValue(oscFrequency, false, true);
        Diagnostics.OSCVoltage.TrySetValue(oscVoltage, false, true);
        Diagnostics.EMSupplyVoltage.TrySetValue(emSupplyVoltage, false, true);
    }

    /// <summary>
    /// Parses the Diagnostic Secondary Moisture
    /// </summary>
    /// <param name="data">The sensor status data</param>
    private void ParseDiagnosticSecondaryMoisture(CanData data)
    {
        var emMoisture = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.BigEndian) / 100.0;
        Diagnostics.EmMoisture.TrySetValue(emMoisture, false, true);
    }

    /// <summary>
    /// Parses the Diagnostic Test weight 
    /// </summary>
    /// <param name="data">The sensor status data</param>
    private void ParseDiagnosticTestWeight(CanData data)
    {
        // Test weight is in signed tenths, while chamber and uncompensated weights are passed on
        // unscaled.
        var testWeight = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.BigEndian) * 0.1;
        var chamberWeight = EndianAwareBitConverter.ToInt16(data.Data, 3, Endianness.BigEndian);
        var uncompensatedWeight = EndianAwareBitConverter.ToInt16(data.Data, 5, Endianness.BigEndian);
        // Byte 7 is passed through as a raw value.
        var ctWeop = data.Data[7];

        Diagnostics.TestWeight.TrySetValue(testWeight, false, true);
        Diagnostics.ChamberWeight.TrySetValue(chamberWeight, false, true);
        Diagnostics.UncompensatedChamberWeight.TrySetValue(uncompensatedWeight, false, true);
        Diagnostics.CTWEOP.TrySetValue(ctWeop, false, true);
    }
}
