/*
 * Decodes a chamber weight, a remaining weight and a chamber-full bit from a sub-cycle frame. Both
 * weights go to the aggregator with the full bit, and the chamber weight is recorded a second time
 * under the device's Weight entry. The sync value is stored as in the other sub-cycle handlers.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    public class SubCycleWeightData : PlotDataHandler<VCGDevice>
    {
        public SubCycleWeightData(VCGDevice h2, ILogger<SubCycleWeightData> logger)
            : base(VCG.Tpdo2.SubCycleWeightData, h2, logger)
        {
        }

        public override GrainGageDataType DataType => GrainGageDataType.SubCycle;

        public override bool Required => true;

        protected override void Parse(CanData data)
        {
            var observer = GetObserver(data);
            // This bit is passed positionally as the last argument of each AddSubCycleData call
            // below.
            var chamberFull = data.Data[1].IsBitSet(7);
            // Signed bytes 2-3 times 5: raw 200 gives 1000.0 and raw -3 gives -15.0.
            var remainingWeight = EndianAwareBitConverter.ToInt16(data.Data, 2, Endianness.LittleEndian) * 5d;
            // Signed bytes 4-5 little-endian, left unscaled.
            var chamberWeight = EndianAwareBitConverter.ToInt16(data.Data, 4, Endianness.LittleEndian);
            var subCycle = data.Data[7];
            var syncValue = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.BigEndian);
            // Sub-cycle 0 stores a sync of 0.
            if (subCycle == 0 && syncValue != 0)
            {
                syncValue = 0;
            }

            this.SyncValue = syncValue;

            H2.GrainMeasurementAggregator.AddSubCycleData(Tpdo2.ChamberWeight, subCycle, observer, (int)chamberWeight, chamberFull);
            H2.GrainMeasurementAggregator.AddSubCycleData(Tpdo2.RemainingWeight, subCycle, observer, remainingWeight, chamberFull);
            // The same raw chamber weight as the ChamberWeight entry, with no scaling.
            H2.GrainMeasurementAggregator.AddSubCycleData(H2.Weight, subCycle, observer, (int)chamberWeight, chamberFull);
        }
    }
}
