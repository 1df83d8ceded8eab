/*
 * Decodes a cycle weight frame: status bits from byte 1, a weight from bytes 2–3 and CPWEOP from
 * byte 4. All of these are added to the device's aggregator under the cycle index in byte 7, with
 * the flush bit passed alongside each sample. The handler also keeps the overflow state on the
 * IsOverflowCycle property and raises an overflow warning on the device when that bit is set.
 */
using ELBELIA.Devices.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Contains <c>Tpdo2.CycleWeightData</c> data.
/// </summary>
public class CycleWeightDataHandler : PlotDataHandler<VCGDevice>
{
    public CycleWeightDataHandler(VCGDevice h2, ILogger<CycleWeightDataHandler> logger)
        : base(VCG.Tpdo2.CycleWeightData, h2, logger)
    {
    }

    public override GrainGageDataType DataType => GrainGageDataType.Cycle;

    public override bool Required => true;

    protected override void Parse(CanData data)
    {
        int observer = GetObserver(data);

        // Bit 1 marks a cycle started by the overflow sensor, bit 7 a flush cycle.
        bool isOverflowCycle = data.Data[1].IsBitSet(1);
        bool isFlush = data.Data[1].IsBitSet(7);
        
        // Counts of 5 lbs, kept as an integer: raw 300 gives 1500.
        int uncompensatedWeight = EndianAwareBitConverter.ToInt16(data.Data, 2, Endianness.LittleEndian) * 5; // lbs
        byte CPWEOP = data.Data[4];

        int index = data.Data[7];

        ushort timestampOffset = EndianAwareBitConverter.ToUInt16(data.Data, 6);
        if (index == 0 && timestampOffset != 0)
        {
            timestampOffset = 0;
        }

        // Store the timestamp offset, so everything else can sync to this element.
        SyncValue = timestampOffset;

        // The property holds the latest overflow state apart from the aggregated sample.
        Tpdo2.IsOverflowCycle.SetValue(isOverflowCycle);

        H2.GrainMeasurementAggregator.AddCycleData(H2.Weight, index, observer, uncompensatedWeight, isFlush);
        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.CPWEOP, index, observer, CPWEOP, isFlush);
        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.IsOverflowCycle, index, observer, isOverflowCycle, isFlush);
        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.IsFlush, index, observer, isFlush, isFlush);

        // The warning is raised for each frame with the overflow bit set, after its samples are
        // stored.
        if (isOverflowCycle)
        {
            H2.NotifyWarningOccurred(new WarningEventArgs(Resource.CycleWeightDataHandler_Parse_A_cycle_was_started_due_to_the_overflow_sensor_triggering__You_may_need_to_lower_the_trip_capacity_setting_to_trip_sooner_, Resource.CycleWeightDataHandler_Parse_Overflow_Warning, WarningCodes.Overflow));
        }
    }
}
