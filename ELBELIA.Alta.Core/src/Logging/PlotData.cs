/*
 * Bundles the grain gage weight, moisture and test weight values of a plot with an immutable list
 * of extra data-source values, and finds a capture by property identifier across that list.
 */
using System.Collections.Immutable;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Logging
{
    public class PlotData
    {
        public PlotData(GrainGagePlotValue weight, GrainGagePlotValue moisture,
            GrainGagePlotValue testWeight, ImmutableList<DataSourcePlotValue> additionalData)
        {
            Weight = weight;
            Moisture = moisture;
            TestWeight = testWeight;
            // The list is stored as given; the lookup iterates it directly, so callers pass a list
            // rather than null, as Empty and WithoutDependencies do.
            AdditionalData = additionalData;
        }

        /// <summary>
        /// Builds a new instance on every access, with null gage values and an empty list.
        /// </summary>
        public static PlotData Empty => new PlotData(null, null, null, ImmutableList<DataSourcePlotValue>.Empty);

        public ImmutableList<DataSourcePlotValue> AdditionalData { get; }

        public GrainGagePlotValue Moisture { get; }

        public GrainGagePlotValue TestWeight { get; }

        public GrainGagePlotValue Weight { get; }

        public static PlotData WithoutDependencies(GrainGagePlotValue weight, GrainGagePlotValue moisture,
            GrainGagePlotValue testWeight)
        {
            return new PlotData(weight, moisture, testWeight, ImmutableList<DataSourcePlotValue>.Empty);
        }

        /// <summary>
        /// Uses the same search order as CycleData: each entry's own capture first, then its
        /// dependency map, and the first match wins; capture is null on a miss.
        /// </summary>
        public bool TryGetAdditionalDataCapture(DevicePropertyIdentifier propertyIdentifier,
            out DevicePropertyValueCapture capture)
        {
            foreach (var cycleValue in AdditionalData)
            {
                if (cycleValue.Capture.Property.GetId() == propertyIdentifier)
                {
                    capture = cycleValue.Capture;
                    return true;
                }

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
