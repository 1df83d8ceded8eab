/*
 * Templated control holding a glyph string in Text. AppIconView sets Text, FontFamily and
 * FontSize, and the default style keyed to this type draws it.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorneBex.Wpf.Views;

public class FontIcon : Control
{
	public static readonly DependencyProperty TextProperty;

	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	static FontIcon()
	{
		TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(FontIcon), new PropertyMetadata((object)null));
		DefaultStyleKeyProperty.OverrideMetadata(typeof(FontIcon), new FrameworkPropertyMetadata(typeof(FontIcon)));
	}
}
