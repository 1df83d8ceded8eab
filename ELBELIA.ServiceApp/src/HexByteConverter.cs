/*
 * WPF value converter that shows a value as an uppercase hex byte and parses hex text back into a
 * byte; any failure in either direction returns the input unchanged.
 */
using System.Globalization;
using System.Windows.Data;

namespace ELBELIA.ServiceApp;

public class HexByteConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            var convertedValue = System.Convert.ToByte(value);
            // The "X" format has no padding, so 10 becomes "A" and 255 becomes "FF"; a value such
            // as 300 overflows ToByte and falls to the catch.
            return convertedValue.ToString("X", culture);
        }
        catch (Exception)
        {
            return value;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            // HexNumber takes digits only, so "1a" gives 26 while "0x1A" fails to parse and is
            // returned as given.
            return byte.Parse(value.ToString()!, NumberStyles.HexNumber, culture);
        }
        catch (Exception)
        {
            return value;
        }
    }
}
