/*
 * Joins the names of grain type entries into one list string for the current culture, and splits
 * such a string back into entries by parsing each piece as a GrainModel name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;


namespace ELBELIA.Devices.VCG.DeviceProperties
{
    internal class GrainTypeInformationListFormatter : IDevicePropertyValueFormatter
    {
        public string GetValueAsString(object value, Units unit)
        {
            if (value is IEnumerable<GrainTypeInformation> p)
            {
                var separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                // The invariant list separator is a comma, so in that case the output reads "A, B"
                // instead of "A,B".
                if (separator == CultureInfo.InvariantCulture.TextInfo.ListSeparator)
                {
                    separator += " ";
                }
                return string.Join(separator, p.Select(i => i.Name));
            }

            // A null value or any other type gives an empty string.
            return string.Empty;
        }

        public object GetValueFromString(string value)
        {
            // The split uses the bare separator and trims each piece, so "A, B" still parses. A
            // piece that is not a valid GrainModel, including an empty string, becomes an entry
            // with GrainModel -1 and InvariantName "Unknown" instead of failing. A null input
            // throws.
            return value.Split(new[] { CultureInfo.CurrentCulture.TextInfo.ListSeparator }, StringSplitOptions.None)
                        .Select(s => (success: Enum.TryParse(s.Trim(), out GrainModel o), value: o))
                        .Select(p => p.success ? new GrainTypeInformation(){GrainModel = p.value, InvariantName = p.value.GetInvariantName()}
                                               : new GrainTypeInformation(){GrainModel = (GrainModel)(-1), InvariantName = "Unknown"}).ToList().AsReadOnly();
        }
    }
}
