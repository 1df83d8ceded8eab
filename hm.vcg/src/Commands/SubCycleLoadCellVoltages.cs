/*
 * Reads the signed load cell 3 voltage from a sub-cycle frame and adds the raw reading to the
 * aggregator under the frame's sub-cycle number and observer. It keeps the frame's sync value,
 * with sub-cycle 0 forcing that value to 0.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    public class SubCycleLoadCellVoltages : PlotDataHandler<ELBELIA.Devices.VCG.VCGDevice>
    {
        public SubCycleLoadCellVoltages(ELBELIA.Devices.VCG.VCGDevice h2, ILogger<SubCycleLoadCellVoltages> logger)
            : base(VCG.Tpdo2.SubCycleLoadCellVoltages, h2, logger)
        {
        }

        public override GrainGageDataType DataType => GrainGageDataType.SubCycle;

        public override bool Required => true;

        protected override void Parse(CanData data)
        {
            // Signed bytes 1-2 little-endian, so a negative reading such as 0xFFFF arrives as -1
            // and is recorded unscaled.
            var loadCell3Volts = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.LittleEndian);
            var syncValue = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.BigEndian);
            var subCycle = data.Data[7];
            // With a sub-cycle of 0, a sync read from bytes 6-7 can only come from byte 6, and it
            // is discarded.
            if (subCycle == 0 && syncValue != 0)
            {
                syncValue = 0;
            }

            var observer = GetObserver(data);
            this.SyncValue = syncValue;

            H2.GrainMeasurementAggregator.AddSubCycleData(Tpdo2.LoadCell3Volts, subCycle, observer, loadCell3Volts);
        }
    }
}
