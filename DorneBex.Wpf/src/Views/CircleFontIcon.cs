/*
 * FontIcon variant that differs only by pointing to its own default style.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorneBex.Wpf.Views;

public class CircleFontIcon : FontIcon
{
	static CircleFontIcon()
	{
		DefaultStyleKeyProperty.OverrideMetadata(typeof(CircleFontIcon), new FrameworkPropertyMetadata(typeof(CircleFontIcon)));
	}
}
