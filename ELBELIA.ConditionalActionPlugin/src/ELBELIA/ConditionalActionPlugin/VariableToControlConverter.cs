/*
 * Turns a ConditionVariables value into a WPF Grid, with an icon in the first column and a text
 * label in an auto-sized second column. Icons come from a lazily created DynamicIconConverter.
 * Weight, moisture and test weight pass a theme brush as its parameter. Labels are localized
 * resources, or the enum name for ID1 to ID3. Null gives null, other value types pass through
 * unchanged, and converting back is not supported.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using ELBELIA.Alta;
using ELBELIA.ConditionalActionPlugin.Properties;
using DorneBex.Wpf;
using DorneBex.Wpf.Converters;
using Brushes = System.Windows.Media.Brushes;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Size = System.Drawing.Size;
using TextAlignment = System.Windows.TextAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ELBELIA.ConditionalActionPlugin;

public class VariableToControlConverter : IValueConverter
{
	private DynamicIconConverter? _buttonConverter;

	/// <summary>
	/// The icon converter is created on first use and reused by every later conversion.
	/// </summary>
	protected DynamicIconConverter ButtonConverter
	{
		get { return _buttonConverter ?? (_buttonConverter = new DynamicIconConverter()); }
	}

	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is null)
		{
			return null;
		}

		// Values that are not ConditionVariables are returned as they are, for the binding to show
		// directly.
		if (value is not ConditionVariables)
		{
			return value;
		}

		var variable = (ConditionVariables)value;
		// ID1 to ID3 share the UserInput icon, and IsFlush shares the CycleCount icon; these pass
		// no brush. An enum value not listed here throws.
		var icon = variable switch
		{
			ConditionVariables.Weight => ButtonConverter.Convert(ButtonIcons.Scale, targetType,
				MirusMaterialTheme.WeightBrush, culture) as System.Windows.FrameworkElement,
			ConditionVariables.Moisture => ButtonConverter.Convert(ButtonIcons.Moisture, targetType,
				MirusMaterialTheme.MoistureBrush, culture) as System.Windows.FrameworkElement,
			ConditionVariables.TestWeight => ButtonConverter.Convert(ButtonIcons.TestWeight, targetType,
				MirusMaterialTheme.TestWeightBrush, culture) as System.Windows.FrameworkElement,
			ConditionVariables.ID1 => ButtonConverter.Convert(ButtonIcons.UserInput, targetType, null,
				culture) as System.Windows.FrameworkElement,
			ConditionVariables.ID2 => ButtonConverter.Convert(ButtonIcons.UserInput, targetType, null,
				culture) as System.Windows.FrameworkElement,
			ConditionVariables.ID3 => ButtonConverter.Convert(ButtonIcons.UserInput, targetType, null,
				culture) as System.Windows.FrameworkElement,
			ConditionVariables.IsFlush => ButtonConverter.Convert(ButtonIcons.CycleCount, targetType, null,
				culture) as System.Windows.FrameworkElement,
			ConditionVariables.CycleCount => ButtonConverter.Convert(ButtonIcons.CycleCount, targetType, null,
				culture) as System.Windows.FrameworkElement,
			_ => throw new ArgumentOutOfRangeException()
		};
		
		// If the icon converter's result is not a FrameworkElement, the raw enum value is returned
		// and no grid is built.
		if (icon is null)
		{
			return value;
		}
		
		var result = new Grid();
		
		// The first column keeps the default star width and takes the leftover space. The auto
		// column is only as wide as the label.
		result.ColumnDefinitions.Add(new ColumnDefinition());
		result.ColumnDefinitions.Add(new ColumnDefinition() { Width = new System.Windows.GridLength(0, System.Windows.GridUnitType.Auto) });
		result.Children.Add(icon);
			
		// The 4-unit left margin keeps the label apart from the icon.
		var text = new TextBlock()
		{
			Margin = new System.Windows.Thickness(4, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center
		};

		// For ID2 the label is "ID2", since an enum's ToString gives its member name.
		text.Text = variable switch
		{
			ConditionVariables.Weight => Resources.Weight,
			ConditionVariables.Moisture => Resources.Moisture,
			ConditionVariables.TestWeight => Resources.Test_Weight,
			ConditionVariables.ID1 => variable.ToString(),
			ConditionVariables.ID2 => variable.ToString(),
			ConditionVariables.ID3 => variable.ToString(),
			ConditionVariables.IsFlush => Resources.Is_Flush_Cycle,
			ConditionVariables.CycleCount => Resources.Cycle_Count,
			_ => throw new ArgumentOutOfRangeException()
		};
		result.Children.Add(text);
		// The label goes to column 1, while the icon has no column set and stays in column 0.
		text.SetValue(Grid.ColumnProperty, 1);
		
		return result;
	}



	/// <summary>
	/// The converter only works one way.
	/// </summary>
	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
