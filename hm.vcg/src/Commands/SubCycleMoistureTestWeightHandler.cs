/*
 * Decodes moisture, test weight and chamber status bits from a sub-cycle frame. The chamber-full
 * bit goes to the aggregator with each reading as its weight requirement. Readings also update the
 * diagnostic values, and a set fill-warning bit raises a device warning. Moisture is skipped
 * entirely while the control commands disable it.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    public class SubCycleMoistureTestWeightHandler : PlotDataHandler<H2GrainGage>
    {
        public SubCycleMoistureTestWeightHandler(H2GrainGage h2, ILogger<SubCycleMoistureTestWeightHandler> logger)
            : base(VCG.Tpdo2.SubCycleMoistureTestWeight, h2, logger)
        {
        }

        public override GrainGageDataType DataType => GrainGageDataType.SubCycle;

        public override bool Required => true;

        protected override void Parse(CanData data)
        {
            var chamberFillWarning = data.Data[1].IsBitSet(5);
            var chamberFull = data.Data[1].IsBitSet(6);
            // Signed bytes 2-3 in tenths: raw 562 becomes 56.2 below.
            var testWeight = EndianAwareBitConverter.ToInt16(data.Data, 2, Endianness.LittleEndian);
            // Signed bytes 4-5 in hundredths: raw 1534 becomes 15.34 below.
            var moisture = EndianAwareBitConverter.ToInt16(data.Data, 4, Endianness.LittleEndian);
            var syncValue = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.BigEndian);
            var subCycle = data.Data[7];
            // Sub-cycle 0 stores a sync of 0 whatever bytes 6-7 hold.
            if (subCycle == 0 && syncValue != 0)
            {
                syncValue = 0;
            }

            this.SyncValue = syncValue;

            var moistureValue = moisture / 100d;
            var testWeightValue = testWeight / 10d;
            var observer = GetObserver(data);

            // When moisture is disabled, neither the aggregator, the diagnostics nor the EM
            // moisture value receive it, but test weight is still recorded.
            if (!H2.Commands.H2ControlCommands.MoistureDisable)
            {
                H2.GrainMeasurementAggregator.AddSubCycleData(H2.Moisture, subCycle, observer, (float)moistureValue, meetsWeightRequirement: chamberFull);
                H2.DiagnosticModule.Moisture.TrySetValue(moistureValue);
                // A null curve makes this comparison false, so the EM moisture copy only happens
                // when a curve exists and its M2 model is None.
                if (H2.MoistureCurveProvider.MoistureCurve?.M2GrainModel == GrainModel.None)
                {
                    H2.EmMoisture.TrySetValue(moistureValue, true);
                }
            }

            H2.GrainMeasurementAggregator.AddSubCycleData(H2.TestWeight, subCycle, observer, (float)testWeightValue, meetsWeightRequirement: chamberFull);
            H2.DiagnosticModule.TestWeight.TrySetValue(testWeightValue);

            // The warning is raised again for every frame that has the bit set, not once per fill.
            if (chamberFillWarning)
            {
                H2.RaiseWarningOccurred(new WarningEventArgs(Devices.Properties.Resource.ChamberFillWarning, Devices.Properties.Resource.ChamberDidNotFill));
            }
        }
    }
}
