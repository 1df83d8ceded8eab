/*
 * Carries the on-screen keyboard's occluded rectangle, current shift and visibility. It derives
 * from HandledEventArgs, so a handler can set Handled.
 */
using System.ComponentModel;
using System.Windows;

namespace ELBELIA.Alta.Views.Controls;

internal class KeyboardShowingChangedEventArgs : HandledEventArgs
{
	public KeyboardShowingChangedEventArgs(Rect occludedRect, double currentShift, bool isShowing)
	{
		OccludedRect = occludedRect;
		CurrentShift = currentShift;
		IsShowing = isShowing;
	}

	public double CurrentShift { get; }

	public bool IsShowing { get; }

	public Rect OccludedRect { get; }
}
