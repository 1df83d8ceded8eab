/*
 * Pick-list formatter offering fixed serial baud rates from 110 to 128000 and converting between
 * the stored int and its text.
 */
using System;
using System.Collections.Generic;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Plugins
{
    public class BaudRatePickList : PickListValueFormatter
    {
        private readonly List<int> _baudrates;

        public BaudRatePickList()
        {
            _baudrates = new List<int>
            {
                110, 300, 600, 1200, 2400, 4800,
                9600, 14400, 19200, 28800, 38400,
                56000, 57600, 115200, 128000
            };
        }

        /// <summary>
        /// Builds a new list of strings on each read; for example, 9600 becomes "9600".
        /// </summary>
        public override IList<string?>? PickListValues => _baudrates.ConvertAll(Convert.ToString);

        /// <summary>
        /// An int passes through and a non-empty string is parsed, so non-numeric text throws
        /// FormatException. Null, an empty string and any other type, such as a long, give null.
        /// </summary>
        public override int? GetValueAsInt(object? value)
        {
            if (value is int intValue)
                return intValue;
            string? stringValue = value as string;
            return string.IsNullOrEmpty(stringValue) ? null : Convert.ToInt32(stringValue);
        }

        /// <summary>
        /// unit is ignored, and a null value gives an empty string.
        /// </summary>
        public override string? GetValueAsString(object? value, Units unit)
        {
            return Convert.ToString(value);
        }

        public override object? GetValueFromInt(int value)
        {
            return value;
        }

        /// <summary>
        /// The parsed number is not checked against the list, so "1234" yields 1234.
        /// </summary>
        public override object? GetValueFromString(string value)
        {
            return Convert.ToInt32(value);
        }
    }
}
