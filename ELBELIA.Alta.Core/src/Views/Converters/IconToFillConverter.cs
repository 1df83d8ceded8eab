using DorneBex.Wpf;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ELBELIA.Alta.Views.Converters
{
	/// <summary>
	/// Converts a <see cref="ButtonIcons"/> value to a <see cref="RadialGradientBrush"/>.
	/// </summary>
	public class IconToFillConverter : IValueConverter
	{
		/// <summary>
		/// Converts the specified <paramref name="value"/> to a <see cref="RadialGradientBrush"/>.
		/// </summary>
		/// <param name="value">The value to convert.</param>
		/// <param name="targetType">The target type of the conversion.</param>
		/// <param name="parameter">The converter parameter.</param>
		/// <param name="culture">The culture information.</param>
		/// <returns>A <see cref="RadialGradientBrush"/> object representing the converted value, or <see langword="null"/> if the conversion is not possible.</returns>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Any value of this enum except NoIcon gets the same brush. Values of other types get
			// no fill.
			if (value is ButtonIcons buttonIcon)
			{
				if (buttonIcon == ButtonIcons.NoIcon)
				{
					return null;
				}

				// The gradient runs from white at the centre to a translucent pale green at the
				// edge. A new collection and brush are built on every call, so bound elements
				// never share one brush instance.
				GradientStopCollection gradientStops =
				[
					new GradientStop(Colors.White, 0),
					new GradientStop((Color)ColorConverter.ConvertFromString("#AFF0FFF0"), 1),
				];

				return new RadialGradientBrush(gradientStops);
			}

			return null;
		}

		/// <summary>
		/// Converting back is not supported.
		/// </summary>
		/// <param name="value">The value to convert back.</param>
		/// <param name="targetType">The target type of the conversion.</param>
		/// <param name="parameter">The converter parameter.</param>
		/// <param name="culture">The culture information.</param>
		/// <returns>Never returns.</returns>
		/// <exception cref="NotSupportedException">Always thrown.</exception>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
