/*
 * Gives buttons an attached Visibility setting, which takes effect by placing a
 * ButtonVisibilityBehavior in the button's behavior collection. When the setting changes, any
 * earlier behavior is removed. For a non-Default value, a new behavior is added whose two
 * properties are bound back to the button's attached Visibility and CollapseWhenCannotExecute
 * values. Later edits to either value therefore flow through the bindings without rebuilding the
 * behavior.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace DorneBex.Wpf;

public static class ButtonEnhancer
{
	public static readonly DependencyProperty VisibilityProperty = DependencyProperty.RegisterAttached(
		"Visibility",
		typeof(ButtonVisibility),
		typeof(ButtonEnhancer),
		new PropertyMetadata(ButtonVisibility.Default, WhenVisibilityChanged));

	public static ButtonVisibility GetVisibility(ButtonBase element)
	{
		return (ButtonVisibility)element.GetValue(VisibilityProperty);
	}

	public static void SetVisibility(ButtonBase element, ButtonVisibility value)
	{
		element.SetValue(VisibilityProperty, value);
	}

	private static void WhenVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		static void ClearBinding(DependencyObject element)
		{
			var behaviors = Interaction.GetBehaviors(element);
			var oldBehavior = behaviors.OfType<ButtonVisibilityBehavior>().FirstOrDefault();
			if (oldBehavior is not null)
			{
				behaviors.Remove(oldBehavior);
			}
		}

		// Only ButtonBase elements are handled; setting the property on anything else changes
		// nothing.
		if (d is not ButtonBase button) return;

		// Removing first keeps this code to one behavior per button; changing from one non-Default
		// value to another swaps the old behavior for a new one.
		ClearBinding(button);

		if (e.NewValue is not (ButtonVisibility visibility and not ButtonVisibility.Default))
		{
			// Going from another value back to Default restores Visible with SetCurrentValue,
			// which leaves any local value or binding on Visibility in place; going from Default
			// to Default touches nothing.
			if (e.OldValue is ButtonVisibility oldVisibility && oldVisibility != ButtonVisibility.Default)
			{
				button.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Visible);
			}
			return;
		}

		var wpfButtonStyleBehavior = new ButtonVisibilityBehavior();
		BindingOperations.SetBinding(
			wpfButtonStyleBehavior,
			ButtonVisibilityBehavior.ButtonVisibilityProperty,
			new Binding
			{
				Source = button,
				FallbackValue = ButtonVisibility.Always,
				Path = new PropertyPath(VisibilityProperty),
			});
		BindingOperations.SetBinding(
			wpfButtonStyleBehavior,
			ButtonVisibilityBehavior.CollapseWhenCannotExecuteProperty,
			new Binding
			{
				Source = button,
				FallbackValue = true,
				Path = new PropertyPath(CollapseWhenCannotExecuteProperty),
			});
		Interaction.GetBehaviors(button).Add(wpfButtonStyleBehavior);
	}

	public static readonly DependencyProperty CollapseWhenCannotExecuteProperty = DependencyProperty.RegisterAttached(
		"CollapseWhenCannotExecute",
		typeof(bool),
		typeof(ButtonEnhancer),
		new PropertyMetadata(true));

	public static bool GetCollapseWhenCannotExecute(DependencyObject element)
	{
		return (bool)element.GetValue(CollapseWhenCannotExecuteProperty);
	}

	public static void SetCollapseWhenCannotExecute(DependencyObject element, bool value)
	{
		element.SetValue(CollapseWhenCannotExecuteProperty, value);
	}
}
