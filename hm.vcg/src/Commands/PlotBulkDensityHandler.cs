
/*
 * Decodes the plot bulk density frame and adds the value to the gage's measurement aggregator,
 * keyed by plot number and observer; the handler is marked Required.
 */
using DorneBex.Core;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    public class PlotBulkDensityHandler : PlotDataHandler<H2GrainGage>
    {
        public PlotBulkDensityHandler(H2GrainGage h2, ILogger<PlotBulkDensityHandler> logger)
            : base(VCG.Tpdo2.PlotBulkDensity, h2, logger)
        { }

        public override GrainGageDataType DataType => GrainGageDataType.Plot;
        public override bool Required => true;

        protected override void Parse(CanData data)
        {
            var observer = GetObserver(data);
            // Bytes 1-2 hold a signed little-endian value in tenths, so a raw 1234 becomes a bulk
            // density of 123.4; the plot number is read from bytes 6-7, as in the other plot
            // handlers.
            var weight = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian);
            var plotNumber = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.LittleEndian);
            var bulkDensity = weight / 10d;
            // The plot number doubles as the sync value that the base class compares before and
            // after parsing.
            SyncValue = plotNumber;
            H2.GrainMeasurementAggregator.AddPlotData(Tpdo2.BulkDensity, plotNumber, observer, bulkDensity);
        }
    }
}
