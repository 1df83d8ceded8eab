/*
 * Decodes the secondary moisture frame and records it under the device's EmMoisture key; unlike
 * the weight and primary moisture handlers, this handler is not Required.
 */
using Microsoft.Extensions.Logging;


using DorneBex.Core;

namespace ELBELIA.Devices.VCG.Commands
{
    public class PlotSecondaryMoistureHandler : PlotDataHandler<H2GrainGage>
    {
        public PlotSecondaryMoistureHandler(H2GrainGage h2, ILogger<PlotSecondaryMoistureHandler> logger)
            : base(VCG.Tpdo2.PlotSecondaryMoisture, h2, logger)
        { }

        public override GrainGageDataType DataType => GrainGageDataType.Plot;
        public override bool Required => false;

        protected override void Parse(CanData data)
        {
            // Bytes 1-2 hold a signed little-endian value in hundredths, so a raw 1402 becomes
            // 14.02.
            var moisture = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian);
            var plotNumber = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.LittleEndian);

            var moistureValue = moisture / 100.0;

            var observer = GetObserver(data);

            SyncValue = plotNumber;
            H2.GrainMeasurementAggregator.AddPlotData(H2.EmMoisture, plotNumber, observer, moistureValue);
        }
    }
}
