/*
 * Decodes one sub-cycle CAN frame into an oscillator frequency and a probe temperature. Both
 * values go to the gage's grain measurement aggregator, keyed by the frame's sub-cycle number and
 * observer, and the frame's sync value is kept on the handler.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    public class SubCycleDependencies2Handler : PlotDataHandler<H2GrainGage>
    {
        public SubCycleDependencies2Handler(H2GrainGage h2, ILogger<SubCycleDependencies2Handler> logger)
            : base(VCG.Tpdo2.SubCycleDependencies2, h2, logger)
        {
        }

        public override GrainGageDataType DataType => GrainGageDataType.SubCycle;

        public override bool Required => true;

        protected override void Parse(CanData data)
        {
            var observer = GetObserver(data);

            // Bytes 1-2 little-endian, divided by 10000: a raw 12345 gives 1.2345.
            var oscFrequency = EndianAwareBitConverter.ToUInt16(data.Data, 1, Endianness.LittleEndian) / 10000d;
            // Bytes 3-4 in tenths of a degree, offset by 100: raw 1250 gives 25.0 and raw 0 gives
            // -100.
            var physicalTemperature = (0.1 * EndianAwareBitConverter.ToUInt16(data.Data, 3, Endianness.LittleEndian)) - 100;
            // Bytes 6-7 are read big-endian, so byte 7 is both the low sync byte and the sub-cycle
            // number.
            var syncValue = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.BigEndian);
            var subCycle = data.Data[7];
            // On sub-cycle 0 any sync is dropped: byte 6 = 0x12 with byte 7 = 0 reads as 4608 and
            // is stored as 0.
            if (subCycle == 0 && syncValue != 0)
            {
                syncValue = 0;
            }
            this.SyncValue = syncValue;

            H2.GrainMeasurementAggregator.AddSubCycleData(Tpdo2.OSCFrequency, subCycle, observer, oscFrequency);
            H2.GrainMeasurementAggregator.AddSubCycleData(Tpdo2.ProbeTemperature, subCycle, observer, physicalTemperature);
        }
    }
}
