/*
 * Maps a bool to a Grid column or row size: true gives one star share of the space, while false or
 * any non-bool value gives zero pixels and collapses it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ELBELIA.Devices.HSeriesGG.Views;

public class BooleanToGridWidthConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value is bool)
		{
			if (!(bool)value)
			{
				return new GridLength(0.0, GridUnitType.Pixel);
			}
			return new GridLength(1.0, GridUnitType.Star);
		}
		return new GridLength(0.0, GridUnitType.Pixel);
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// One-way converter only; a binding that writes back through it gets
		// NotSupportedException.
		throw new NotSupportedException();
	}
}
