/*
 * Reads the moisture sensor supply voltage from a sub-cycle frame and adds it, unscaled, to the
 * aggregator under the frame's sub-cycle number and observer. It also records the frame's sync
 * value, zeroing it for sub-cycle 0 as the other sub-cycle handlers do.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    public class SubCycleDependencies3Handler : PlotDataHandler<H2GrainGage>
    {
        public SubCycleDependencies3Handler(H2GrainGage h2, ILogger<SubCycleDependencies3Handler> logger)
            : base(VCG.Tpdo2.SubCycleDependencies3, h2, logger)
        {
        }

        public override GrainGageDataType DataType => GrainGageDataType.SubCycle;

        public override bool Required => true;

        protected override void Parse(CanData data)
        {
            var observer = GetObserver(data);

            // Bytes 2-3 little-endian as an unsigned raw count, from 0 to 65535, with no scaling
            // applied.
            var emSupplyVoltage = EndianAwareBitConverter.ToUInt16(data.Data, 2, Endianness.LittleEndian);
            // Byte 7 supplies both the low half of this big-endian sync and the sub-cycle number
            // below.
            var syncValue = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.BigEndian);
            var dependencyFlags = (SubCycleDependencyFlags)data.Data[6].GetHighNibble();
            var moistureStatus = data.Data[6].GetLowNibble();
            var subCycle = data.Data[7];

            // A frame for sub-cycle 0 always stores a sync of 0.
            if (subCycle == 0 && syncValue != 0)
            {
                syncValue = 0;
            }
            this.SyncValue = syncValue;

            H2.GrainMeasurementAggregator.AddSubCycleData(Tpdo2.EmSupplyVoltage, subCycle, observer, emSupplyVoltage);
        }

        /// <summary>
        /// Bit values combine by OR: 6 means MoistureReadingInvalid together with
        /// TestWeightReadingInvalid, and 0 means None.
        /// </summary>
        [Flags]
        public enum SubCycleDependencyFlags
        {
            None = 0,
            LoadCell3Bad = 1,
            MoistureReadingInvalid = 2,
            TestWeightReadingInvalid = 4,
            MoistureSensorSupplyVoltageError = 8,
            MoistureSensorCOMMError = 0x10
        }
    }
}
