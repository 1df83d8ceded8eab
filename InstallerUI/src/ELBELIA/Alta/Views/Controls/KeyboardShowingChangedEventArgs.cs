using System.ComponentModel;
using System.Windows;

namespace ELBELIA.Alta.Views.Controls
{
    /// <summary>
    /// Event arguments for the keyboard showing changed event.
    /// </summary>
    internal class KeyboardShowingChangedEventArgs : HandledEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="KeyboardShowingChangedEventArgs"/> class.
        /// </summary>
        /// <param name="occludedRect">The occluded rect.</param>
        /// <param name="currentShift">The current shift.</param>
        /// <param name="isShowing">whether the touch screen is showing.</param>
        public KeyboardShowingChangedEventArgs(Rect occludedRect, double currentShift, bool isShowing)
        {
            // The values are captured once and exposed as get-only properties, so every handler
            // reads the same snapshot. Handlers report back only through the Handled flag
            // inherited from HandledEventArgs, which lets a later handler see that an earlier one
            // already dealt with the change.
            this.OccludedRect = occludedRect;
            this.CurrentShift = currentShift;
            this.IsShowing = isShowing;
        }

        /// <summary>
        /// Gets the current shift.
        /// </summary>
        /// <value>The current shift.</value>
        public double CurrentShift { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is showing.
        /// </summary>
        /// <value><see langword="true"/> if this instance is showing; otherwise, <see langword="false"/>.</value>
        public bool IsShowing { get; }

        /// <summary>
        /// Gets the occluded rect.
        /// </summary>
        /// <value>The occluded rect.</value>
        public Rect OccludedRect { get; }
    }
}
