/*
 * Extends a cycle record with a sub-cycle number. All gage values, the flush flag and the extra
 * data go to the CycleData constructor, which turns a null extra-data list into an empty one.
 */
using System.Collections.Immutable;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Logging
{
    public class SubCycleData : CycleData
    {
        public SubCycleData(GrainGageCycleValue weight, GrainGageCycleValue moisture, GrainGageCycleValue testWeight,
            int cycleNumber, bool isFlush, int subCycleNumber, ImmutableList<DataSourceCycleValue> additionalData)
            : base(weight, moisture, testWeight, cycleNumber, isFlush, additionalData)
        {
            SubCycleNumber = subCycleNumber; 
        }

        public int SubCycleNumber { get; }
    }
}
