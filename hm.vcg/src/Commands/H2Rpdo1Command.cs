
/*
 * Extends the base RPDO1 tare retrieval for the H2 grain gage. It first reads the moisture tare
 * voltage, frequency and Vp from the moisture sensor. It then lets the base class read its own
 * tare values. Last, it reads level-detect tares, and how many depends on the gage type. Each read
 * is awaited before the next starts, so the requests go out one at a time in this order.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices.VCG.Commands
{
    public class H2Rpdo1Command : Rpdo1Command
    {
        private readonly IH2GrainGage _h2;

        public H2Rpdo1Command(IH2GrainGage grainGageDevice, ILoggerFactory loggerFactory)
            : base(grainGageDevice, loggerFactory)
        {
            // The same device is kept under its narrower interface type so the H2-only command
            // groups, MoistureSensor and LevelSensor, can be reached.
            _h2 = grainGageDevice;
        }

        public override async Task RetrieveTareValuesAsync()
        {
            await _h2.Commands.MoistureSensor.ReadAsync(VCG.Sdo.MoistureSensor.MoistureTareVoltage);
            await _h2.Commands.MoistureSensor.ReadAsync(VCG.Sdo.MoistureSensor.MoistureTareFrequency);
            await _h2.Commands.MoistureSensor.ReadAsync(VCG.Sdo.MoistureSensor.MoistureTareVp);
            await base.RetrieveTareValuesAsync();
            // Twin gages read the left and right level tares, Triple gages also read a second
            // right tare, and any other type reads no level tares.
            if (_h2.GrainGageType == GrainGageType.Triple || _h2.GrainGageType == GrainGageType.Twin)
            {
                await _h2.Commands.LevelSensor.ReadAsync(VCG.Sdo.LevelSensor.LeftLevelDetectTare);
                await _h2.Commands.LevelSensor.ReadAsync(VCG.Sdo.LevelSensor.RightLevelDetectTare);
                if (_h2.GrainGageType == GrainGageType.Triple)
                {
                    await _h2.Commands.LevelSensor.ReadAsync(VCG.Sdo.LevelSensor.Right2LevelDetectTare);
                }
            }
        }
    }
}
