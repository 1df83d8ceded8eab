/*
 * Decodes the uncompensated weight frame and records the raw integer weight for the plot under the
 * plot data command's UncompensatedWeight key.
 */
using DorneBex.Core;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    public class PlotUncompensatedWeightDataHandler : PlotDataHandler<VCGDevice>
    {
        public PlotUncompensatedWeightDataHandler(VCGDevice h2, ILogger<PlotUncompensatedWeightDataHandler> logger)
            : base(VCG.Tpdo2.PlotUncompensatedWeightData, h2, logger)
        { }
        public override GrainGageDataType DataType => GrainGageDataType.Plot;
        public override bool Required => true;

        protected override void Parse(CanData data)
        {
            // A 32-bit little-endian read from offset 1 covers bytes 1-4, and the value is passed
            // on unscaled, unlike bulk density or moisture.
            var weight = EndianAwareBitConverter.ToInt32(data.Data, 1, Endianness.LittleEndian);
            var plotNumber = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.LittleEndian);
            var observer = GetObserver(data);

            SyncValue = plotNumber;
            H2.GrainMeasurementAggregator.AddPlotData(Tpdo2.UncompensatedWeight, plotNumber, observer, weight);
        }
    }
}
