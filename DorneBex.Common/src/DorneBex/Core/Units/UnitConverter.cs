/*
 * Pairs a source and a target unit name with a conversion delegate, and offers static helpers that
 * convert values between Unit instances. FromUnit and ToUnit resolve their names through
 * Unit.GetRegistered on each access rather than storing Unit instances.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace DorneBex.Core.Units
{
    public class UnitConverter
    {
        public UnitConverter(string fromUnitName, string toUnitName, Func<object, object> convert)
        {
            FromUnitName = fromUnitName ?? throw new ArgumentNullException(nameof(fromUnitName));
            ToUnitName = toUnitName ?? throw new ArgumentNullException(nameof(toUnitName));
            _convert = convert ?? throw new ArgumentNullException(nameof(convert));
        }

        public Unit FromUnit => Unit.GetRegistered(FromUnitName);

        public string FromUnitName { get; }

        public Unit ToUnit => Unit.GetRegistered(ToUnitName);

        public string ToUnitName { get; }

        /// <summary>
        /// True only when the target unit accepts the source unit and the value converts to decimal
        /// under invariant culture; any exception during that test means false. A string skips the
        /// numeric check only when both units are Unit.None. Example: the string "1.5" parses as
        /// 1.5 and passes.
        /// </summary>
        public static bool CanConvertValue(object value, Unit fromUnit, Unit to)
        {
            if (!to.CanConvert(fromUnit))
            {
                return false;
            }
            try
            {
                if (value is string && fromUnit == Unit.None && to == Unit.None)
                {
                    return true;
                }

                System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public static object ConvertValue(object value, Unit fromUnit, Unit to)
        {
            var newValue = to.Convert(value, fromUnit);

            // Only a double input is coerced back to double, so a double in gives a double out.
            // Other inputs return whatever Unit.Convert produced.
            if (value is double)
            {
                return System.Convert.ToDouble(newValue, CultureInfo.CurrentCulture);
            }

            return newValue;
        }

        public static double ConvertValue(double value, Unit fromUnit, Unit to)
        {
            return to.Convert(value, fromUnit);
        }

        public static decimal ConvertValue(decimal value, Unit fromUnit, Unit to)
        {
            return to.Convert(value, fromUnit);
        }

        public static int ConvertValue(int value, Unit fromUnit, Unit to)
        {
            return to.Convert(value, fromUnit);
        }

        public static UnitConverter New(string fromUnit, string toUnit, Func<object, object> convert)
        {
            return new UnitConverter(fromUnit, toUnit, convert);
        }

        /// <summary>
        /// With CallerMemberName, toUnit defaults to the name of the calling member, so a property
        /// named after the target unit can build its converter without repeating that name.
        /// </summary>
        public static UnitConverter New(string fromUnit, Func<object, object> convert,
            [CallerMemberName] string toUnit = null)
        {
            return new UnitConverter(fromUnit, toUnit, convert);
        }

        public static UnitConverter New(string name)
        {
            // An identity converter whose from and to names are the same.
            return new UnitConverter(name, name, d => d);
        }

        public object Convert(object value)
        {
            return _convert(value);
        }

        private readonly Func<object, object> _convert;
    }
}
