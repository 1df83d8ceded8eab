/*
 * Decodes one sub-cycle frame carrying moisture and oscillator voltages and feeds three values to
 * the grain measurement aggregator. Moisture is stored twice: once with the moisture sensor's tare
 * voltage subtracted and once as the absolute raw reading. The sync count is zeroed on sub-cycle
 * 0, as in the bulk density handler.
 */
using DorneBex.Core;

namespace ELBELIA.Devices.VCG.Commands;

public class SubCycleDependencies1Handler : PlotDataHandler<H2GrainGage> {
    public SubCycleDependencies1Handler(H2GrainGage h2, ILogger<SubCycleDependencies1Handler> logger) : base(VCG.Tpdo2.SubCycleDependencies1, h2, logger) { }

    public override GrainGageDataType DataType => GrainGageDataType.SubCycle;
    public override bool Required => true;

    protected override void Parse(CanData data) {
        var observer = GetObserver(data);
        int moisture = EndianAwareBitConverter.ToUInt16(data.Data, 1, Endianness.Native);
        int oscillatorVoltage = EndianAwareBitConverter.ToUInt16(data.Data, 3, Endianness.Native);
        var syncCount = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.Little);
        var subCycleNumber = data.Data[7];
        if (subCycleNumber == 0 && syncCount != 0) {
            syncCount = 0;
        }

        SyncValue = syncCount;
        // Subtracts the current tare setting, so a raw 1500 with a tare of 200 is stored as 1300.
        // The value can go negative when the tare is larger than the reading.
        double derivedMoisture = moisture - H2.Commands.MoistureSensor.MoistureTareVoltage.Value;
        H2.GrainMeasurementAggregator.AddSubCycleData(Tpdo2.MoistureVoltage, subCycleNumber, observer, derivedMoisture);
        H2.GrainMeasurementAggregator.AddSubCycleData(Tpdo2.OSCVoltage, subCycleNumber, observer,
            oscillatorVoltage);
        // The untared reading is kept separately from the derived moisture above.
        H2.GrainMeasurementAggregator.AddSubCycleData(Tpdo2.AbsoluteMoistureVolts, subCycleNumber, observer,
            moisture);
    }
}
