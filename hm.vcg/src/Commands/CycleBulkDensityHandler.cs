/*
 * Decodes a cycle bulk-density frame and adds it to the gage's grain measurement aggregator as one
 * cycle sample. Parse takes a signed little-endian 16-bit value in tenths from bytes 1–2 and the
 * cycle index from byte 7. It reads a 16-bit timestamp offset starting at byte 6 and publishes it
 * as SyncValue for other handlers to align to.
 */
using System.Diagnostics.CodeAnalysis;
using ELBELIA.Devices.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Contains <c>Tpdo2.CycleBulkDensity</c> data.
/// </summary>
[SuppressMessage("ReSharper", "RedundantNameQualifier")]
public class CycleBulkDensityHandler : PlotDataHandler<H2GrainGage>
{
    public CycleBulkDensityHandler(H2GrainGage h2, ILogger<CycleBulkDensityHandler> logger)
        : base(VCG.Tpdo2.CycleBulkDensity, h2, logger)
    {
    }

    public override GrainGageDataType DataType => GrainGageDataType.Cycle;

    public override bool Required => true;

    protected override void Parse(CanData data)
    {
        int observer = GetObserver(data);

        int bulkDensity = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian);

        int index = data.Data[7];

        ushort timestampOffset = EndianAwareBitConverter.ToUInt16(data.Data, 6);
        // Index 0 is the first element, so its offset is forced to zero to make it the reference
        // point.
        if (index == 0 && timestampOffset != 0)
        {
            timestampOffset = 0;
        }

        // Store the timestamp offset, so everything else can sync to this element.
        SyncValue = timestampOffset;

        // Raw 452 becomes 45.2.
        double density = bulkDensity / 10.0; // lbs/ft^3

        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.BulkDensity, index, observer, density);
    }
}
