/*
 * Decodes a cycle load-cell voltage frame and adds both load-cell readings to the device's grain
 * measurement aggregator as cycle samples. The readings are signed little-endian 16-bit values at
 * bytes 1–2 and 3–4, stored without scaling. The cycle index comes from byte 7, and the timestamp
 * offset starting at byte 6 is published as SyncValue.
 */
using ELBELIA.Devices.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Contains Tpdo2.CycleLoadCellVoltages data.
/// </summary>
public class CycleLoadCellVoltages : PlotDataHandler<VCGDevice>
{
    public CycleLoadCellVoltages(VCGDevice h2, ILogger<CycleLoadCellVoltages> logger)
        : base(VCG.Tpdo2.CycleLoadCellVoltages, h2, logger)
    {
    }

    public override GrainGageDataType DataType => GrainGageDataType.Cycle;

    public override bool Required => true;
    
    protected override void Parse(CanData data)
    {
        int lc1Volts = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian);
        int lc2Volts = EndianAwareBitConverter.ToInt16(data.Data, 3, Endianness.LittleEndian);

        ushort timestampOffset = EndianAwareBitConverter.ToUInt16(data.Data, 6);

        int index = data.Data[7];

        // Index 0 starts the cycle's elements, so its offset is zeroed to serve as the sync
        // reference.
        if (index == 0 && timestampOffset != 0)
        {
            timestampOffset = 0;
        }

        // Store the timestamp offset, so everything else can sync to this element.
        SyncValue = timestampOffset;

        int observer = GetObserver(data);
        
        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.LoadCell1Volts, index, observer, lc1Volts);
        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.LoadCell2Volts, index, observer, lc2Volts);
    }
}
