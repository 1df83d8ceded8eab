/*
 * Decodes an uncompensated weight frame into two cycle samples for the device's aggregator. The
 * weight comes from a signed little-endian 16-bit count at bytes 1–2, and byte 5 is stored raw as
 * UPWEOP. The cycle index is byte 7, and the timestamp offset, zeroed for index 0, is published as
 * SyncValue.
 */
using ELBELIA.Devices.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Contains <c>Tpdo2.CycleUncompensatedWeightData</c> data.
/// </summary>
public class CycleUncompensatedWeightDataHandler : PlotDataHandler<VCGDevice>
{
    public CycleUncompensatedWeightDataHandler(VCGDevice h2, ILogger<CycleUncompensatedWeightDataHandler> logger)
        : base(VCG.Tpdo2.CycleUncompensatedWeightData, h2, logger)
    { }

    public override GrainGageDataType DataType => GrainGageDataType.Cycle;

    public override bool Required => true;

    protected override void Parse(CanData data)
    {
        int observer = GetObserver(data);
        
        // Each count is 5 lbs, so raw 240 gives 1200.0.
        double uncompensatedWeight = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian) * 5.0; // lbs
        int UPWEOP = data.Data[5];

        int index = data.Data[7];

        ushort timestampOffset = EndianAwareBitConverter.ToUInt16(data.Data, 6);
        if (index == 0 && timestampOffset != 0)
        {
            timestampOffset = 0;
        }

        // Store the timestamp offset, so everything else can sync to this element.
        SyncValue = timestampOffset;

        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.UncompensatedWeight, index, observer, uncompensatedWeight);
        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.UPWEOP, index, observer, UPWEOP);
    }
}
