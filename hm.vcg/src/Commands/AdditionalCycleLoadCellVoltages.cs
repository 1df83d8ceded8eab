using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;
/// <summary>
/// 2B 2801 – 2803: Additional cycle load cell voltages
/// 2B, then the message priority, followed by the following 6 values:
/// LC3 volts, LC4 volts, LC5 volts, LC6 volts, Sync Value, Observation number
/// The Sync Value and observation number are the same for all messages in the cycle. 
/// Three messages are sent – two containing 2 load cell voltages each and one containing 
/// 2 load cell voltages and the Sync Value and observation number. 
/// The structure is the same as the TPDO2 (2B 2703).
/// </summary>
public class AdditionalCycleLoadCellVoltages(VCGDevice h2, ILogger<AdditionalCycleLoadCellVoltages> logger)
    : PlotDataHandler<VCGDevice>(VCG.Tpdo2.AdditionalCycleLoadCellVoltages, h2, logger)
{
    public override GrainGageDataType DataType => GrainGageDataType.Cycle;

    public override bool Required => true;

    /// <summary>
    /// The two voltages are signed 16-bit little-endian values at bytes 1 and 3. The sync value
    /// starts at byte 6 and the observation number is byte 7.
    /// </summary>
    protected override void Parse(CanData data)
    {
        var volts1 = (int)EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian);
        var volts2 = (int)EndianAwareBitConverter.ToInt16(data.Data, 3, Endianness.LittleEndian);

        var syncValue = EndianAwareBitConverter.ToUInt16(data.Data, 6);
        var observationNumber = data.Data[7];

        // Observation 0 with a non-zero sync value is forced to sync 0, so the first cycle after
        // reboot matches.
        if (observationNumber == 0 && syncValue != 0)
        {
            // this means that the card has just been rebooted, so SyncValue *must* be zero in the first cycle
            syncValue = 0;
        }

        SyncValue = syncValue;

        var actuatorId = GetObserver(data);

        // The voltages are stored as load cells 3 and 4 under this observation and actuator.
        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.LoadCell3Volts, observationNumber, actuatorId, volts1);
        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.LoadCell4Volts, observationNumber, actuatorId, volts2);
    }
}
