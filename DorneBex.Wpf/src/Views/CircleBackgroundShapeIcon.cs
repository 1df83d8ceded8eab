/*
 * Templated control that holds only a Shape value; AppIconView creates it for shape icons that
 * need an ellipse background. All of its look comes from the default style keyed to this type.
 */
using System.Windows;
using System.Windows.Controls;
using DorneBex.Mvvm;

namespace DorneBex.Wpf.Views;

public class CircleBackgroundShapeIcon : Control
{
	public static readonly DependencyProperty ShapeProperty;

	static CircleBackgroundShapeIcon()
	{
		ShapeProperty = DependencyProperty.Register("Shape", typeof(SimpleShapeType), typeof(CircleBackgroundShapeIcon), new PropertyMetadata(default(SimpleShapeType)));
		DefaultStyleKeyProperty.OverrideMetadata(typeof(CircleBackgroundShapeIcon), new FrameworkPropertyMetadata(typeof(CircleBackgroundShapeIcon)));
	}

	public SimpleShapeType Shape
	{
		get => (SimpleShapeType)GetValue(ShapeProperty);
		set => SetValue(ShapeProperty, value);
	}
}
