/*
 * Decodes the plot moisture and test weight frame. Moisture is read from bytes 2-3 in hundredths
 * and test weight from bytes 4-5 in tenths, both signed little-endian, and the plot number from
 * bytes 6-7. The values are recorded under the device's Moisture and TestWeight keys.
 */
using Microsoft.Extensions.Logging;


using DorneBex.Core;

namespace ELBELIA.Devices.VCG.Commands
{
    public class PlotMoistureTestWeightHandler : PlotDataHandler<H2GrainGage>
    {
        public PlotMoistureTestWeightHandler(H2GrainGage h2, ILogger<PlotMoistureTestWeightHandler> logger)
            : base(VCG.Tpdo2.PlotMoistureTestWeight, h2, logger)
        { }

        public override GrainGageDataType DataType => GrainGageDataType.Plot;
        public override bool Required => true;

        protected override void Parse(CanData data)
        {
            // The Plot Moisture / Test Weight TPDO to check for new data
            // The moisture TPDO also contains the Observer byte
            var moisture = EndianAwareBitConverter.ToInt16(data.Data, 2, Endianness.LittleEndian);
            var testWeight = EndianAwareBitConverter.ToInt16(data.Data, 4, Endianness.LittleEndian);
            var plotNumber = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.LittleEndian);

            // A raw moisture of 1525 gives 15.25, and a raw test weight of 563 gives 56.3.
            var moistureValue = moisture / 100.0;
            var testWeightValue = testWeight / 10.0;

            var observer = GetObserver(data);

            SyncValue = plotNumber;
            // When moisture is disabled in the control commands, only the test weight is recorded
            // for the plot.
            if (!H2.Commands.H2ControlCommands.MoistureDisable)
                H2.GrainMeasurementAggregator.AddPlotData(H2.Moisture, plotNumber, observer, moistureValue);
            H2.GrainMeasurementAggregator.AddPlotData(H2.TestWeight, plotNumber, observer, testWeightValue);
        }
    }
}
