/*
 * Holds one logged measurement cycle: the grain gage weight, moisture and test weight values, a
 * cycle number, a flush flag and an immutable list of extra data-source values. The two lookup
 * methods walk that list in order. For each entry they check its own capture before its dependency
 * captures and return the first match.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Logging
{
    public class CycleData
    {
        /// <summary>
        /// This form leaves the gage values null and IsFlush false; the fuller constructor chains
        /// here to set the number and the list.
        /// </summary>
        public CycleData(int cycleNumber, ImmutableList<DataSourceCycleValue> additionData = null)
        {
            CycleNumber=cycleNumber;
            // A null list becomes the shared empty list, so both lookups can iterate
            // AdditionalData without a null check.
            AdditionalData = additionData ?? ImmutableList<DataSourceCycleValue>.Empty;
        }

        public CycleData(GrainGageCycleValue weight, GrainGageCycleValue moisture,
            GrainGageCycleValue testWeight, int cycleNumber,
            bool isFlush, ImmutableList<DataSourceCycleValue> additionalData = null) : this(cycleNumber, additionalData)
        {
            Weight = weight;
            Moisture = moisture;
            TestWeight = testWeight;
            IsFlush = isFlush;
        }

       
        public int CycleNumber { get; }

        public ImmutableList<DataSourceCycleValue> AdditionalData { get; }

        public bool IsFlush { get; set; }
        public GrainGageCycleValue Moisture { get; set; }
        public GrainGageCycleValue TestWeight { get; set; }
        public GrainGageCycleValue Weight { get; set; }

        public bool TryGetAdditionalDataCapture(Predicate<DevicePropertyValueCapture> predicate,
            out DevicePropertyValueCapture capture)
        {
            foreach (var cycleValue in AdditionalData)
            {
                if (predicate(cycleValue.Capture))
                {
                    capture = cycleValue.Capture;
                    return true;
                }

                // FirstOrDefault over key-value pairs returns a default pair whose Value is null
                // when no capture matches, so the null test below means nothing was found in this
                // entry.
                var kvp = cycleValue.DependencyValues.FirstOrDefault(k => predicate(k.Value));
                if (kvp.Value != null)
                {
                    capture = kvp.Value;
                    return true;
                }
                
            }
            capture = null;
            return false;
        }

        public bool TryGetAdditionalDataCapture(DevicePropertyIdentifier propertyIdentifier, out DevicePropertyValueCapture capture)
        {
            foreach (var cycleValue in AdditionalData)
            {
                if (cycleValue.Capture.Property.GetId() == propertyIdentifier)
                {
                    capture = cycleValue.Capture;
                    return true;
                }

                // An entry whose own property differs can still supply the capture through its
                // dependency map, keyed by identifier; on a miss the loop moves on, and the final
                // null assignment covers the case where no entry matches.
                if (cycleValue.DependencyValues.TryGetValue(propertyIdentifier, out capture))
                {
                    return true;
                }
            }
            capture = null;
            return false;
        }
    }
}
