/*
 * Decodes one sub-cycle bulk density frame and passes it to the grain measurement aggregator. The
 * raw density comes from bytes 1–2 and is scaled from tenths, and the sync count is forced to 0 on
 * sub-cycle 0.
 */
using DorneBex.Core;

namespace ELBELIA.Devices.VCG.Commands;

public class SubCycleBulkDensityHandler : PlotDataHandler<H2GrainGage> {
    public SubCycleBulkDensityHandler(H2GrainGage h2, ILogger<SubCycleBulkDensityHandler> logger) : base(VCG.Tpdo2.SubCycleBulkDensity, h2, logger) { }

    public override GrainGageDataType DataType => GrainGageDataType.SubCycle;
    public override bool Required => true;

    protected override void Parse(CanData data) {
        var observer = GetObserver(data);
        int density = EndianAwareBitConverter.ToInt16(data.Data, 1, Endianness.Native);
        var syncCount = EndianAwareBitConverter.ToUInt16(data.Data, 6, Endianness.Little);
        var subCycleNumber = data.Data[7];
        // Sub-cycle 0 always reports a sync count of zero, whatever the frame carries.
        if (subCycleNumber == 0 && syncCount != 0) {
            syncCount = 0;
        }

        SyncValue = syncCount;
        // Dividing by ten scales the raw value, for example 7523 becomes 752.3.
        var convertedDensity = density / 10.0; //Density needs to be in kg/m3
        H2.GrainMeasurementAggregator.AddSubCycleData(Tpdo2.BulkDensity, subCycleNumber, observer, convertedDensity);
    }
}
