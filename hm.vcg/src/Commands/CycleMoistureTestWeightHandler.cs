using System.Diagnostics.CodeAnalysis;
using ELBELIA.Devices.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Contains Tpdo2.CycleMoistureTestWeight data.
/// </summary>
[SuppressMessage("ReSharper", "RedundantNameQualifier")]
public class CycleMoistureTestWeightHandler : PlotDataHandler<H2GrainGage>
{
    public CycleMoistureTestWeightHandler(H2GrainGage h2, ILogger<CycleMoistureTestWeightHandler> logger)
        : base(VCG.Tpdo2.CycleMoistureTestWeight, h2, logger)
    {
    }

    public override GrainGageDataType DataType => GrainGageDataType.Cycle;

    public override bool Required => true;

    protected override void Parse(CanData data)
    {
        int observer = GetObserver(data);

        // Bit 0 of byte 1 flags that the minimum weight was not met. The data added below is
        // passed the inverse of this flag.
        bool minWeightNotSatisfied = data.Data[1].IsBitSet(0);
        
        // Moisture is in hundredths (bytes 2 to 3) and test weight is in tenths (bytes 4 to 5),
        // both little-endian signed.
        int moisture = EndianAwareBitConverter.ToInt16(data.Data, 2, Endianness.LittleEndian);
        int testWeight = EndianAwareBitConverter.ToInt16(data.Data, 4, Endianness.LittleEndian);

        int index = data.Data[7];

        ushort timestampOffset = EndianAwareBitConverter.ToUInt16(data.Data, 6);
        // The first element of a cycle always syncs at offset 0.
        if (index == 0 && timestampOffset != 0)
        {
            timestampOffset = 0;
        }

        // Store the timestamp offset, so everything else can sync to this element.
        SyncValue = timestampOffset;

        // This is an edge case where moisture can be disabled while this units commands are connected.
        if (!H2.Commands.H2ControlCommands.MoistureDisable)
        {
            // For example, a raw 1523 becomes 15.23 %.
            double moisturePercent = moisture / 100.0; // 2 decimals, % wet basis

            H2.GrainMeasurementAggregator.AddCycleData(H2.Moisture, index, observer, moisturePercent, null, !minWeightNotSatisfied);
        }

        // For example, a raw 562 becomes 56.2 lbs/bu.
        double weight = testWeight / 10.0; // lbs/bu
        
        H2.GrainMeasurementAggregator.AddCycleData(H2.TestWeight, index, observer, weight, null, !minWeightNotSatisfied);
        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.MinWeightNotSatisfied, index, observer, minWeightNotSatisfied, null, !minWeightNotSatisfied);

        // This ensures the value will be stored for reference until SyncValue changes.
        Tpdo2.MinWeightNotSatisfied.SetValue(minWeightNotSatisfied);
    }
}
