/*
 * Thumb that sets the app-wide cursor to a horizontal resize arrow from left-button press until
 * release, so the arrow stays while dragging.
 */
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace DorneBex.Wpf.Views;

internal class GridViewColumnThumb : Thumb
{
	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		Mouse.OverrideCursor = Cursors.SizeWE;
		base.OnMouseLeftButtonDown(e);
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonUp(e);
		Mouse.OverrideCursor = null;
	}
}
