/*
 * Turns a CycleInfo item into one layout or style value for a WPF template, such as font weight,
 * alignment, margin, border thickness, corner radius, padding, font size or twin column width. The
 * binding's ConverterParameter picks which value is computed. Each result is chosen from the
 * item's Type (Plot, Cycle, SubCycle), its MaxSubCycleCount, its observer number and observer
 * count, and its DisplayCycleNumber text. When the bound value is not a CycleInfo, it is passed
 * through unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ELBELIA.Devices.HSeriesGG.Views;

public class CycleDataBrushConverter : IValueConverter
{
	/// <summary>
	/// Enum values match ConverterParameter numbers 0–9 after the modulo in Convert, so reordering
	/// members changes what existing parameters select.
	/// </summary>
	public enum ConversionType
	{
		Background,
		Border,
		FontWeight,
		Alignment,
		Margin,
		BorderThickness,
		CornerRadius,
		Padding,
		FontSize,
		TwinGridWidth
	}

	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Only the last two digits of the parameter count: "105" and 5 both select Margin, and 2
		// selects FontWeight. No parameter means Background. The parameter must parse as an int,
		// or Convert.ToInt32 throws.
		ConversionType conversionType = ((parameter != null) ? ((ConversionType)(System.Convert.ToInt32(parameter) % 100)) : ConversionType.Background);
		if (value is ViewModels.CycleInfo cycleInfo)
		{
			switch (conversionType)
			{
			case ConversionType.Background:
				// Background and Border return Binding.DoNothing, so the target property keeps its
				// current or default value.
				return Binding.DoNothing;
			case ConversionType.Border:
				return Binding.DoNothing;
			case ConversionType.FontWeight:
				// A Cycle with only one sub-cycle is drawn Normal like a sub-cycle row. Plots and
				// multi-sub-cycle Cycles are Bold.
				if (cycleInfo.Type != ViewModels.CycleInfo.CycleType.SubCycle)
				{
					if (cycleInfo.Type == ViewModels.CycleInfo.CycleType.Cycle && cycleInfo.MaxSubCycleCount == 1)
					{
						return FontWeights.Normal;
					}
					return FontWeights.Bold;
				}
				return FontWeights.Normal;
			case ConversionType.Alignment:
				if (cycleInfo.Type == ViewModels.CycleInfo.CycleType.Plot)
				{
					// With two observers, observer 1 (odd) goes Left and observer 2 goes Right,
					// placing the pair side by side.
					if (cycleInfo.TotalObservers == 2)
					{
						if (cycleInfo.Observer % 2 != 1)
						{
							return HorizontalAlignment.Right;
						}
						return HorizontalAlignment.Left;
					}
					return HorizontalAlignment.Center;
				}
				// For non-Plot rows the same odd-left, even-right rule applies to any count of two
				// or more observers. With one observer, SubCycle rows go Right and all other types
				// go Left.
				if (cycleInfo.TotalObservers >= 2)
				{
					if (cycleInfo.Observer % 2 != 1)
					{
						return HorizontalAlignment.Right;
					}
					return HorizontalAlignment.Left;
				}
				if (cycleInfo.Type != ViewModels.CycleInfo.CycleType.SubCycle)
				{
					return HorizontalAlignment.Left;
				}
				return HorizontalAlignment.Right;
			case ConversionType.Margin:
				// A margin of 2,1,2,1 is used for exactly two observers. Any other count gets a
				// uniform 1.
				if (cycleInfo.TotalObservers == 2)
				{
					return new Thickness(2.0, 1.0, 2.0, 1.0);
				}
				return new Thickness(1.0);
			case ConversionType.BorderThickness:
				if (cycleInfo.Type == ViewModels.CycleInfo.CycleType.Cycle)
				{
					return new Thickness(0.0);
				}
				if (cycleInfo.Type == ViewModels.CycleInfo.CycleType.Plot)
				{
					// A Plot draws a 2-pixel bottom line unless it is an odd-numbered observer in
					// a group of two or more. For example, observer 2 of 2 gets the line and
					// observer 1 of 2 gets none.
					if (cycleInfo.TotalObservers < 2 || cycleInfo.Observer % 2 != 1)
					{
						return new Thickness(0.0, 0.0, 0.0, 2.0);
					}
					return new Thickness(0.0);
				}
				return new Thickness(0.0, 0.0, 0.0, 0.0);
			case ConversionType.CornerRadius:
				if (cycleInfo.Type == ViewModels.CycleInfo.CycleType.Plot)
				{
					// A plot with one sub-cycle rounds its bottom corners. Single-sub-cycle Cycles
					// round the top only on cycle "1", and multi-sub-cycle Cycles round the
					// bottom, so the plot and cycle rows read as one rounded block.
					if (cycleInfo.MaxSubCycleCount == 1)
					{
						return new CornerRadius(0.0, 0.0, 4.0, 4.0);
					}
					return new CornerRadius(0.0);
				}
				if (cycleInfo.Type == ViewModels.CycleInfo.CycleType.Cycle)
				{
					if (cycleInfo.MaxSubCycleCount == 1)
					{
						if (cycleInfo.DisplayCycleNumber == "1")
						{
							return new CornerRadius(4.0, 4.0, 0.0, 0.0);
						}
						return new CornerRadius(0.0);
					}
					return new CornerRadius(0.0, 0.0, 4.0, 4.0);
				}
				// For sub-cycle rows, a number containing ".1", such as "2.1", marks the first
				// sub-cycle and gets the rounded top.
				if (cycleInfo.DisplayCycleNumber.Contains(".1"))
				{
					return new CornerRadius(4.0, 4.0, 0.0, 0.0);
				}
				return new CornerRadius(0.0, 0.0, 0.0, 0.0);
			case ConversionType.Padding:
				if (cycleInfo.Type == ViewModels.CycleInfo.CycleType.Plot)
				{
					if (cycleInfo.MaxSubCycleCount == 1)
					{
						// The 1-pixel bottom for observer 1 of 2 replaces the 4-pixel bottom that
						// other single-sub-cycle plots get.
						if (cycleInfo.TotalObservers == 2 && cycleInfo.Observer == 1)
						{
							return new Thickness(6.0, 0.0, 6.0, 1.0);
						}
						return new Thickness(6.0, 0.0, 6.0, 4.0);
					}
					return new Thickness(1.0, 0.0, 1.0, 2.0);
				}
				if (cycleInfo.Type == ViewModels.CycleInfo.CycleType.Cycle)
				{
					if (cycleInfo.MaxSubCycleCount == 1)
					{
						// Only the first cycle of the first observer (Observer 0 or 1) gets the
						// 6-pixel top padding that opens the block.
						if (cycleInfo.DisplayCycleNumber == "1" && cycleInfo.Observer <= 1)
						{
							return new Thickness(6.0, 6.0, 6.0, 0.0);
						}
						return new Thickness(6.0, 0.0, 6.0, 0.0);
					}
					return new Thickness(6.0, 0.0, 6.0, 6.0);
				}
				// "1.1" is tested before ".1" because "1.1" also contains ".1". The first
				// sub-cycle of cycle 1 gets a 6-pixel top, while "3.1" gets 1 pixel.
				if (cycleInfo.DisplayCycleNumber.Contains("1.1"))
				{
					return new Thickness(6.0, 6.0, 6.0, 0.0);
				}
				if (cycleInfo.DisplayCycleNumber.Contains(".1"))
				{
					return new Thickness(6.0, 1.0, 6.0, 0.0);
				}
				return new Thickness(6.0, 0.0, 6.0, 0.0);
			case ConversionType.FontSize:
				// Sizes go Plot 24, Cycle 22 and SubCycle 18. A Type outside these three throws
				// ArgumentOutOfRangeException.
				int fontSize = cycleInfo.Type switch
				{
					ViewModels.CycleInfo.CycleType.Plot => 24, 
					ViewModels.CycleInfo.CycleType.Cycle => 22, 
					ViewModels.CycleInfo.CycleType.SubCycle => 18, 
					_ => throw new ArgumentOutOfRangeException(), 
				};
				return fontSize;
			case ConversionType.TwinGridWidth:
				// The second column of a twin layout takes a star share when there are two or more
				// observers. Otherwise it collapses to zero width.
				if (cycleInfo.TotalObservers >= 2)
				{
					return new GridLength(1.0, GridUnitType.Star);
				}
				return new GridLength(0.0, GridUnitType.Pixel);
			default:
				// Reached when the parameter's last two digits are not 0–9, for example 12 or 250.
				throw new ArgumentOutOfRangeException();
			}
		}
		return value;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
