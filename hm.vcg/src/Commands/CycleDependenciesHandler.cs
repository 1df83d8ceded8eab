/*
 * Decodes a cycle dependencies frame into three cycle samples for the device's grain measurement
 * aggregator: two 12-bit Q values scaled to thousandths, and byte 5 stored raw as AccelEop. The
 * cycle index comes from byte 7, and the timestamp offset is zeroed for index 0 and published as
 * SyncValue.
 */
using System;
using ELBELIA.Devices.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Contains cycle data from various <c>Tpdo2</c> data types.
/// </summary>
public class CycleDependenciesHandler : PlotDataHandler<VCGDevice>
{
    public CycleDependenciesHandler(VCGDevice h2, ILogger<CycleDependenciesHandler> logger)
        : base(VCG.Tpdo2.CycleDependencies, h2, logger)
    {
    }

    public override GrainGageDataType DataType => GrainGageDataType.Cycle;

    public override bool Required => true;
    
    protected override void Parse(CanData data)
    {
        int observer = GetObserver(data);

        // Byte 2 plus the low nibble of byte 3 form a 12-bit value: bytes 0xE8 and 0x53 give 0x3E8
        // = 1000, or 1.0.
        double qValuePw = (data.Data[2] + (data.Data[3].GetLowNibble() << 8)) / 1000.0;
        // The high nibble of byte 3 supplies the lowest four bits and byte 4 the upper eight,
        // again 12 bits scaled by 1/1000.
        double qValueTw = (data.Data[3].GetHighNibble() + (data.Data[4] << 4)) / 1000.0;
        int accelEop = data.Data[5];

        ushort timestampOffset = EndianAwareBitConverter.ToUInt16(data.Data, 6);

        int index = data.Data[7];

        if (index == 0 && timestampOffset != 0)
        {
            timestampOffset = 0;
        }

        // Store the timestamp offset, so everything else can sync to this element.
        SyncValue = timestampOffset;

        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.QValuePw, index, observer, qValuePw);
        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.QValueTw, index, observer, qValueTw);
        H2.GrainMeasurementAggregator.AddCycleData(Tpdo2.AccelEop, index, observer, accelEop);
    }
    
    /// <summary>
    /// Each member is its own bit, so several conditions can be set in one value; Parse does not
    /// read it.
    /// </summary>
    [Flags]
    public enum CycleDependencyFlags
    {
        None = 0,
        
        CompensatedPlotWeightInvalid = 1,

        UncompensatedPlotWeightInvalid = 2,

        AnalogModuleSupplyVoltageError = 4,

        ErraticSlopeAndMotion = 8,

        LoadCell1Bad = 16,
        
        LoadCell2Bad = 32,
        
        ErraticLoadCellData = 64,
        
        CanBusErrors = 128
    }
}
