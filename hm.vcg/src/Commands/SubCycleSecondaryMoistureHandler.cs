/*
 * Reads the secondary EM moisture from a sub-cycle frame, scales it to percent and sends it to the
 * aggregator and the diagnostic EM moisture value. It is the only handler in this set whose
 * Required returns false. The sync value is kept, as in the other handlers.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    public class SubCycleSecondaryMoistureHandler : PlotDataHandler<H2GrainGage>
    {
        public SubCycleSecondaryMoistureHandler(H2GrainGage h2, ILogger<SubCycleSecondaryMoistureHandler> logger)
            : base(VCG.Tpdo2.SubCycleSecondaryMoisture, h2, logger)
        {
        }

        public override GrainGageDataType DataType => GrainGageDataType.SubCycle;

        public override bool Required => false;

        protected override void Parse(CanData data)
        {
            // Signed bytes 2-3 little-endian in hundredths: raw 1250 becomes 12.50 after the
            // division below.
            var emMoisture = EndianAwareBitConverter.ToInt16(data.Data, 2, Endianness.LittleEndian);
            var syncValue = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.BigEndian);
            var subCycle = data.Data[7];
            // Sub-cycle 0 clears the sync even though byte 7, its low byte, is then 0.
            if (subCycle == 0 && syncValue != 0)
            {
                syncValue = 0;
            }
            this.SyncValue = syncValue;
            var emMoistureValue = emMoisture / 100d;

            var observer = GetObserver(data);
            H2.GrainMeasurementAggregator.AddSubCycleData(H2.EmMoisture, subCycle, observer, emMoistureValue);
            H2.DiagnosticModule.EmMoisture.TrySetValue(emMoistureValue);
        }
    }
}
