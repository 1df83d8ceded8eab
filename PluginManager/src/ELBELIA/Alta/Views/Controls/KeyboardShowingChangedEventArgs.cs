/*
 * Carries the values of a keyboard showing change: the occluded rectangle, the current shift, and
 * whether it is showing. Handled lets a handler mark the event consumed.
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
