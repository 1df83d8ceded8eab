/*
 * Decodes the plot weight frame and records the weight under the device's Weight key. It logs the
 * Weight property at debug level before and after the aggregator call, so the call's effect on it
 * can be traced.
 */
using Microsoft.Extensions.Logging;

using DorneBex.Core;

namespace ELBELIA.Devices.VCG.Commands
{
    public class PlotWeightDataHandler : PlotDataHandler<VCGDevice>
    {
        public PlotWeightDataHandler(VCGDevice h2, ILogger<PlotWeightDataHandler> logger)
            : base(VCG.Tpdo2.PlotWeightData, h2, logger)
        { }

        public override GrainGageDataType DataType => GrainGageDataType.Plot;
        public override bool Required => true;

        protected override void Parse(CanData data)
        {
            var observer = GetObserver(data);
            // Bytes 2-5 are read as a signed 32-bit little-endian integer and used unscaled; they
            // end just before the plot number in bytes 6-7.
            var weight = EndianAwareBitConverter.ToInt32(data.Data, 2, Endianness.LittleEndian);
            var plotNumber = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.LittleEndian);
            SyncValue = plotNumber;
            Logger.LogDebug("({VcgDevice}) Parsing Plot Weight ({Weight}) data for plot number {PlotNumber} with pre-value{WeightProperty}", H2.DisplayName, weight, plotNumber, H2.Weight);
            H2.GrainMeasurementAggregator.AddPlotData(H2.Weight, plotNumber, observer, weight);
            Logger.LogDebug("After AddPlotData weight: ({WeightProperty})", H2.Weight);
        }
    }
}
