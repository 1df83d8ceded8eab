/*
 * Represents one Hemisphere binary message as an ON/OFF checkbox setting. The constructor stores
 * the message, uses its enum name as the display name and picks a description resource that
 * matches it.
 */
using System;
using System.Reactive.Subjects;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;

namespace DorneBex.Gis.Devices.Hemisphere
{
    internal class HemisphereBinaryMessageParameter : CheckboxConfigurationParameter
    {
        public HemisphereBinaryMessageParameter(HemisphereBinaryMessages value)
            : base(null, false, "ON", "OFF")
        {


            Value = value;
            DisplayName = Value.ToString();

            // Each binary message gets its own description resource. Handler is accepted but gets
            // no description. Any other enum value throws ArgumentOutOfRangeException, so a new
            // message must get a case here before a parameter can be created for it.
            switch (value)
            {
                case HemisphereBinaryMessages.Bin1:
                    this.Description = Properties.Resources.Bin1Description;
                    break;
                case HemisphereBinaryMessages.Bin35:
                    this.Description = Properties.Resources.Bin35Description;
                    break;
                case HemisphereBinaryMessages.Bin36:
                    this.Description = Properties.Resources.Bin36Description;
                    break;
                case HemisphereBinaryMessages.Bin65:
                    this.Description = Properties.Resources.Bin65Description;
                    break;
                case HemisphereBinaryMessages.Bin66:
                    this.Description = Properties.Resources.Bin66Description;
                    break;
                case HemisphereBinaryMessages.Bin76:
                    this.Description = Properties.Resources.Bin76Description;
                    break;
                case HemisphereBinaryMessages.Bin93:
                    this.Description = Properties.Resources.Bin93Description;
                    break;
                case HemisphereBinaryMessages.Bin94:
                    this.Description = Properties.Resources.Bin94Description;
                    break;
                case HemisphereBinaryMessages.Bin95:
                    this.Description = Properties.Resources.Bin95Desciption;
                    break;
                case HemisphereBinaryMessages.Bin96:
                    this.Description = Properties.Resources.Bin96Description;
                    break;
                case HemisphereBinaryMessages.Handler:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }

        }

        /// <summary>
        /// The message this checkbox stands for; the constructor sets it and nothing can change it
        /// afterwards.
        /// </summary>
        public HemisphereBinaryMessages Value { get; }
    }


}
