/*
 * Maps a bool binding value to an opacity. True gives 1, false gives 0.45, and any non-bool value,
 * including null, gives 1. Converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ELBELIA.Devices.HSeriesGG.Views;

public class BooleanToOpacityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            if (boolValue)
            {
                return 1;
            }

            return 0.45;
        }

        return 1;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
