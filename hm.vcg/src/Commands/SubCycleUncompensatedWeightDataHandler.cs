/*
 * Decodes an uncompensated weight and two single-byte values from a sub-cycle frame and adds each
 * to the aggregator as an integer, under the frame's sub-cycle number and observer. It also
 * records the frame's sync value.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    public class SubCycleUncompensatedWeightDataHandler : PlotDataHandler<VCGDevice>
    {
        public SubCycleUncompensatedWeightDataHandler(VCGDevice h2, ILogger<SubCycleUncompensatedWeightDataHandler> logger)
            : base(VCG.Tpdo2.SubCycleUncompensatedWeightData, h2, logger)
        {
        }

        public override GrainGageDataType DataType => GrainGageDataType.SubCycle;

        public override bool Required => true;

        protected override void Parse(CanData data)
        {
            var observer = GetObserver(data);
            // Signed bytes 1-2 little-endian, recorded without scaling.
            var uncompensatedWeight = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian);
            // Bytes 3 and 4 are each taken whole, so these values range from 0 to 255.
            var ctweop = data.Data[3];
            var utweop = data.Data[4];
            var subCycle = data.Data[7];
            var syncValue = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.BigEndian);
            // Sub-cycle 0 forces the stored sync to 0.
            if (subCycle == 0 && syncValue != 0)
            {
                syncValue = 0;
            }
            this.SyncValue = syncValue;

            // The casts to int pick the integer overload of AddSubCycleData, matching how the
            // other weights in this frame are stored.
            H2.GrainMeasurementAggregator.AddSubCycleData(Tpdo2.UncompensatedWeight, subCycle, observer, (int)uncompensatedWeight);
            H2.GrainMeasurementAggregator.AddSubCycleData(Tpdo2.CTWEOP, subCycle, observer, (int)ctweop);
            H2.GrainMeasurementAggregator.AddSubCycleData(Tpdo2.UTWEOP, subCycle, observer, (int)utweop);
        }
    }
}
