using System;

namespace DorneBex.Wpf.Controls
{
    /// <summary>
    /// Contains the new and old value of the intenger control.
    /// </summary>
    public class ValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="newValue">The new value of the intenger control.</param>
        /// <param name="oldValue">The previous value of the intenger control.</param>
        public ValueChangedEventArgs(string newValue, string oldValue)
        {
            NewValue = newValue;
            OldValue = oldValue;
        }

        /// <summary>
        /// The new value of the intenger control.
        /// </summary>
        public string NewValue { get; set; }

        /// <summary>
        /// The previous value of the intenger control.
        /// </summary>
        public string OldValue { get; set; }
    }
}
