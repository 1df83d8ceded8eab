/*
 * Decodes a secondary moisture frame. A signed little-endian 16-bit value at bytes 2–3, in
 * hundredths of a percent, is added to the aggregator as the EmMoisture cycle sample. The sample
 * is keyed by the cycle index in byte 7, and the timestamp offset is published as SyncValue.
 */
using System.Diagnostics.CodeAnalysis;
using ELBELIA.Devices.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Contains <c>Tpdo2.CycleSecondaryMoisture</c> data.
/// </summary>
[SuppressMessage("ReSharper", "RedundantNameQualifier")]
public class CycleSecondaryMoistureHandler : PlotDataHandler<H2GrainGage>
{
    public CycleSecondaryMoistureHandler(H2GrainGage h2, ILogger<CycleSecondaryMoistureHandler> logger)
        : base(VCG.Tpdo2.CycleSecondaryMoisture, h2, logger)
    {
    }

    public override GrainGageDataType DataType => GrainGageDataType.Cycle;

    /// <summary>
    /// Unlike the other cycle handlers here, this frame is marked as not required.
    /// </summary>
    public override bool Required => false;

    protected override void Parse(CanData data)
    {
        int observer = GetObserver(data);

        int secondaryMoisture = EndianAwareBitConverter.ToInt16(data.Data, 2, Endianness.LittleEndian);

        int index = data.Data[7];

        ushort timestampOffset = EndianAwareBitConverter.ToUInt16(data.Data, 6);
        if (index == 0 && timestampOffset != 0)
        {
            timestampOffset = 0;
        }

        // Store the timestamp offset, so everything else can sync to this element.
        SyncValue = timestampOffset;

        // Raw 1534 becomes 15.34.
        double moisture = secondaryMoisture / 100.0; // 2 decimals, % wet basis

        H2.GrainMeasurementAggregator.AddCycleData(H2.EmMoisture, index, observer, moisture);
    }
}
