/*
 * Carries one touch keyboard show or hide notification, with its occluded rectangle and current
 * content shift; setting Handled stops the decorator's own response.
 */
using System.Windows;
using System.ComponentModel;

namespace DorneBex.Wpf;

public class KeyboardShowingChangedEventArgs : HandledEventArgs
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
