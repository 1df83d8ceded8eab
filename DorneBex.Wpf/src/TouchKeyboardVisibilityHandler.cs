using System.Windows;

namespace DorneBex.Wpf
{
    /// <summary>
    /// Represents the method that will handle occlusion-related events of
    /// parent windows when a keyboard is visible or hidden.
    /// </summary>
    /// <param name="occludedWindow">The occluded window.</param>
    /// <param name="occludedRect">The occluded rectangle.</param>
    public delegate void TouchKeyboardVisibilityHandler(Window occludedWindow, Rect occludedRect);
}
