/*
 * WPF converter that shows a ConditionOperators value as its symbol or word, such as
 * GreaterThanOrEqual as ">=" and Contains as "contains". Null returns null, values of other types
 * pass through unchanged, and an enum value with no case here throws ArgumentOutOfRangeException.
 * It works one way only: ConvertBack throws.
 */
using System;
using System.Windows.Data;

namespace ELBELIA.ConditionalActionPlugin
{
    public class OperatorToControlConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            if (!(value is ConditionOperators conditionOperators))
            {
                return value;
            }

            return conditionOperators switch
            {
                ConditionOperators.Equal => "=",
                ConditionOperators.GreaterThan => ">",
                ConditionOperators.LessThan => "<",
                ConditionOperators.GreaterThanOrEqual => ">=",
                ConditionOperators.LessThanOrEqual => "<=",
                ConditionOperators.NotEqual => "!=",
                ConditionOperators.Contains => "contains",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
