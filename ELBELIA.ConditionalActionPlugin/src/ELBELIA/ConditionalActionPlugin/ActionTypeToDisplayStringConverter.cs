/*
 * Turns a ConditionalActionType into its localized label from the resource table for display in
 * WPF bindings; null yields null and any non-enum value is passed through unchanged, so a binding
 * to an already formatted string still shows it.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ELBELIA.ConditionalActionPlugin
{
    public class ActionTypeToDisplayStringConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            if (value is not ConditionalActionType actionType)
            {
                return value;
            }

            string result;
            switch (actionType)
            {
                case ConditionalActionType.RunScript:
                    result = Properties.Resources.Run_Script;
                    break;
                case ConditionalActionType.Actuate:
                    result = Properties.Resources.Actuate;
                    break;
                case ConditionalActionType.Delay:
                    result = Properties.Resources.Delay;
                    break;
                case ConditionalActionType.Cycle:
                    result = Properties.Resources.Cycle;
                    break;
                default:
                    // An enum value outside the four known members, such as one cast from an
                    // integer, throws instead of showing a blank label.
                    throw new ArgumentOutOfRangeException();
            }
            return result;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Conversion runs one way only; a two-way binding that writes back through this
            // converter throws.
            throw new NotImplementedException();
        }
    }
}
