/*
 * Decodes the tare check frame. It reads the weight tare check from bytes 1-2, the moisture and
 * test weight tare checks as signed tenths from bytes 3 and 4, four warning bits from byte 5, and
 * the plot number from bytes 6-7. The three values go to the aggregator and the diagnostic module.
 * Each tare type's warning flag is then set on the device together with an out-of-range
 * indication. This handler accepts any VCGDevice, but it updates the moisture and test weight
 * diagnostics only on an H2GrainGage.
 */
using Microsoft.Extensions.Logging;


using DorneBex.Core;

namespace ELBELIA.Devices.VCG.Commands
{
    public class PlotTareCheckValues : PlotDataHandler<VCGDevice>
    {
        public PlotTareCheckValues(VCGDevice h2, ILogger<PlotTareCheckValues> logger)
            : base(VCG.Tpdo2.PlotTareCheckValues, h2, logger)
        { }

        public override GrainGageDataType DataType => GrainGageDataType.Plot;

        public override bool Required => false;

        protected override void Parse(CanData data)
        {
            int weightTareCheck = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian);
            // The byte is read as signed, so 0xF6 is -10 and becomes -1.0, while 0x19 becomes 2.5.
            var moistureTareCheck = (sbyte)data.Data[3] / 10.0;
            var testWeightTareCheck = (sbyte)data.Data[4] / 10.0;
            // Bits 0 to 3 of byte 5 are the weight, moisture, test weight and level-detect flags,
            // in that order.
            var isWeightTareWarning = data.Data[5].IsBitSet(0);
            var isMoistureTareWarning = data.Data[5].IsBitSet(1);
            var isTestWeightTareWarning = data.Data[5].IsBitSet(2);
            var isLevelDetectError = data.Data[5].IsBitSet(3);
            var plotNumber = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.LittleEndian);
            // Out-of-range is tested on the signed byte, so only raw values from 125 to 127
            // count; negative readings do not.
            var isMoistureOutOfRange = (sbyte)data.Data[3] >= 125;
            var isTestWeightOutOfRange = (sbyte)data.Data[4] >= 125;

            SyncValue = plotNumber;
            var observer = GetObserver(data);
            H2.GrainMeasurementAggregator.AddPlotData(Tpdo2.WeightTareCheck, plotNumber, observer, weightTareCheck);
            H2.GrainMeasurementAggregator.AddPlotData(Tpdo2.MoistureTareCheck, plotNumber, observer, moistureTareCheck);
            H2.GrainMeasurementAggregator.AddPlotData(Tpdo2.TestWeightTareCheck, plotNumber, observer, testWeightTareCheck);

            // Update diagnostic module
            H2.DiagnosticModule.WeightTareCheck.TrySetValue(weightTareCheck, false, false);

            // For any other device, only the weight diagnostic is set.
            if (H2 is H2GrainGage h2)
            {
                h2.DiagnosticModule.MoistureTareCheck.TrySetValue(moistureTareCheck, false, false);
                h2.DiagnosticModule.TestWeightTareCheck.TrySetValue(testWeightTareCheck, false, false);
            }

            // Update error states
            H2.SetTareWarningFlag(TareType.Weight, isWeightTareWarning, weightTareCheck, int.MaxValue == weightTareCheck, plotNumber);
            H2.SetTareWarningFlag(TareType.Moisture, isMoistureTareWarning, moistureTareCheck, isMoistureOutOfRange, plotNumber);
            H2.SetTareWarningFlag(TareType.TestWeight, isTestWeightTareWarning, testWeightTareCheck, isTestWeightOutOfRange, plotNumber);
            // Level detect has only its flag, so it is reported with a value of 0 and never as out
            // of range.
            H2.SetTareWarningFlag(TareType.LevelDetect, isLevelDetectError, 0, false, plotNumber);
        }
    }
}
