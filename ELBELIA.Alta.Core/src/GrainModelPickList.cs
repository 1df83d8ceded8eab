/*
 * Translates grain model values between the int, string and GrainModel forms that a device
 * property uses, looking each one up in a lazily supplied list of grain type information. String
 * input is matched first by Name, then by InvariantName, then by GrainModel enum name, and the
 * first match wins. Lookups that find nothing give null, except GetValueFromString, which returns
 * GrainModel -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Devices;
using DorneBex.Core;
using DeviceProperties = ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta
{
    /// <summary>
    /// Converts between grain pick list values and string or int representations.
    /// </summary>
    /// <seealso cref="DeviceProperties.PickListValueFormatter" />
    // A grain model pick list value is represented as either
    // 1) raw int -or-
    // 2) the name, invariant name or enum name as a string
    public class GrainModelPickList : DeviceProperties.PickListValueFormatter
    {
        /// <summary>
        /// Holds the enumerable itself rather than a copy, so each lookup below enumerates it
        /// again.
        /// </summary>
        private readonly Lazy<IEnumerable<GrainTypeInformation>> _lazyGrainTypeInformation;
        /// <summary>
        /// A null argument is replaced by an empty array passed through WithNone. That replacement
        /// is deferred until the lazy value is first read.
        /// </summary>
        public GrainModelPickList(IEnumerable<GrainTypeInformation> grainTypeInformation) : this(new Lazy<IEnumerable<GrainTypeInformation>>(() => grainTypeInformation ?? Array.Empty<GrainTypeInformation>().WithNone()))
        {
        }

        public GrainModelPickList(Lazy<IEnumerable<GrainTypeInformation>> lazyGrainTypeInformation)
        {
            _lazyGrainTypeInformation = lazyGrainTypeInformation ?? throw new ArgumentNullException(nameof(lazyGrainTypeInformation));
        }

        private IEnumerable<GrainTypeInformation> GrainTypeInformation => _lazyGrainTypeInformation.Value;

        /// <summary>
        /// Returns the names in list order, as a new list on each read.
        /// </summary>
        public override IList<string> PickListValues => _lazyGrainTypeInformation.Value.Select(i => i.Name).ToList();

        public override int? GetValueAsInt(object value)
        {
            if (value is string stringValue)
            {
                var matchName = GrainTypeInformation.FirstOrDefault(i => i.Name == stringValue);
                if (matchName != null)
                {
                    return (int)matchName.GrainModel;
                }

                var matchInvariantName = GrainTypeInformation.FirstOrDefault(i => i.InvariantName == stringValue);
                if (matchInvariantName != null)
                {
                    return (int)matchInvariantName.GrainModel;
                }

                // Enum.TryParse is case-sensitive here and also accepts numeric text, so "3"
                // yields 3 whether or not 3 is a defined GrainModel.
                if (Enum.TryParse(stringValue, out GrainModel gm))
                {
                    return (int)gm;
                }
            }
            else if (value is GrainModel grainModel)
            {
                return (int)grainModel;
            }
            else if (value is int intValue)
            {
                // Raw ints are returned as given, without checking that they match a known grain
                // model. Any other input type, or an unmatched string, ends with null.
                return intValue;
            }

            return null;
        }

        public override string GetValueAsString(object value, DeviceProperties.Units unit)
        {
            // A string is returned unchanged only when it is a known Name or InvariantName. Any
            // other string gives null.
            if (value is string stringValue)
            {
                // Show it assuming it's already the Name
                if (GrainTypeInformation.Any(i => i.Name == stringValue))
                {
                    return stringValue;
                }

                // Show it if it's a known invariant name
                else if (GrainTypeInformation.Any(i => i.InvariantName == stringValue))
                {
                     return stringValue;
                }
            }
            else if (value is GrainModel grainModel)
            {
                // Defined enum values use the display description and fall back to the invariant
                // name when that is null. Undefined values are looked up in the list and give that
                // entry's Name, or null.
                if (Enum.IsDefined(typeof(GrainModel), grainModel))
                {
                    return grainModel.GetDisplayDescription() ?? grainModel.GetInvariantName();
                }

                // Find the grain model with matching value, then print name
                return GrainTypeInformation.FirstOrDefault(i => i.GrainModel == grainModel)?.Name;
            }
            // pick list is actual list value
            else if (value is int intValue)
            {
                // Find the grain model with matching value, then print name
                return GrainTypeInformation.FirstOrDefault(i => (int)i.GrainModel == intValue)?.Name;
            }

            return null;
        }

        public override object GetValueFromInt(int value)
        {
            // The cast accepts any int, so undefined numbers also come back as GrainModel values.
            return (GrainModel)value;
        }

        public override object GetValueFromString(string value)
        {
            var grainType = GrainTypeInformation.FirstOrDefault(i => i.Name == value);
            if (grainType == null)
            {
                var invariantNameMatch = GrainTypeInformation.FirstOrDefault(i => i.InvariantName == value);
                if (invariantNameMatch == null)
                {
                    // When no Name, InvariantName or enum name matches, the result is GrainModel
                    // -1.
                    return Enum.TryParse(value, out GrainModel grain) ? grain : (GrainModel)(-1);
                }

                return invariantNameMatch.GrainModel;
            }

            return grainType.GrainModel;
        }
    }
}
