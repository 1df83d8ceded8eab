using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using System;

namespace DorneBex.Gis.Devices.Ublox.Legacy
{
    /// <summary>
    /// The parameter associated with the pick list for talker Ids
    /// </summary>
    public class UbloxNmeaTalkerParameter : EnumPickListConfigurationParameter<NmeaTalkerIds>
    {
        /// <summary>
        /// Creates a new instance of the UbloxNmeaTalkerParameter
        /// </summary>
        /// <param name="parent">The configuration object that owns this parameter</param>
        public UbloxNmeaTalkerParameter(ReceiverConfiguration parent) : base(parent)
        {

        }

        /// <summary>
        /// Returns a <see cref="NmeaTalkerIds"/>'s tooltip
        /// </summary>
        /// <param name="value">The value to be described</param>
        /// <returns>The <see cref="NmeaTalkerIds"/>'s tooltip description from the language resources</returns>
        protected override string GetDescription(NmeaTalkerIds value)
        {
            // Only Auto, GP and GN have tooltips, matching the values that IsEligible allows.
            switch (value)
            {
                case NmeaTalkerIds.Auto:
                    {
                        return Resources.AutoTalkerIdDescription;                        
                    }
                case NmeaTalkerIds.Gp:
                    {
                        return Resources.GPTalkerIdDescription;
                    }
                case NmeaTalkerIds.Gn:
                    {
                        return Resources.GNTalkerIdDescription;
                    }                
            };

            // Any other talker gets no tooltip.
            return null;
        }

        /// <summary>
        /// Returns a <see cref="NmeaTalkerIds"/>'s string equivalent
        /// </summary>
        /// <param name="type">The NmeaTalkerIds who's value will be returned</param>
        /// <returns>The display value of the NmeaTalkerIds enum</returns>
        protected override string GetDisplayValue(NmeaTalkerIds type)
        {
            // Every enum value needs a display text, even ones that are not eligible, or the pick
            // list throws here.
            switch (type)
            {
                case NmeaTalkerIds.Auto:
                    {
                        // Only Auto is localised; the fixed talkers show as their two-letter
                        // prefixes.
                        return Resources.Auto;
                    }
                case NmeaTalkerIds.Gp:
                    {
                        return "GP";
                    }
                case NmeaTalkerIds.Gl:
                    {
                        return "GL";
                    }
                case NmeaTalkerIds.Gn:
                    {
                        return "GN";
                    }
                case NmeaTalkerIds.Ga:
                    {
                        return "GA";
                    }
                case NmeaTalkerIds.Gb:
                    {
                        return "GB";
                    }
            }

            // Reached only for a value added to NmeaTalkerIds without a case here.
            throw new ArgumentOutOfRangeException(paramName: nameof(type), actualValue: type, null);
        }

        /// <summary>
        /// Returns whether a <see cref="NmeaTalkerIds"/> may be selected
        /// </summary>
        /// <param name="value">Unused</param>
        /// <param name="enumValue">The menu item selected</param>
        /// <returns>True if the NmeaTalkerIds value is eligible</returns>
        protected override bool IsEligible(PickListItem value, NmeaTalkerIds enumValue)
        {
            // Limits the pick list to Auto, GP and GN; GL, GA and GB are listed but cannot be
            // selected.
            switch (enumValue)
            {
                case NmeaTalkerIds.Auto:
                    {
                        return true;
                    }
                case NmeaTalkerIds.Gp:
                    {
                        return true;
                    }
                case NmeaTalkerIds.Gl:
                    {
                        return false;
                    }
                case NmeaTalkerIds.Gn:
                    {
                        return true;
                    }
                case NmeaTalkerIds.Ga:
                    {
                        return false;
                    }
                case NmeaTalkerIds.Gb:
                    {
                        return false;
                    }
            }

            // Also fails for any new enum value, so a new talker must be added here and to
            // GetDisplayValue.
            throw new ArgumentOutOfRangeException(paramName: nameof(enumValue), actualValue: enumValue, null);
        }
    }
}
