namespace ELBELIA.Devices
{
    /// <summary>
    /// Represents the incoming can data and provides a way to cancel the response required event of the Can driver.
    /// </summary>
    public class CanDataReceivedEventArgs : AsyncEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CanDataReceivedEventArgs"/> class.
        /// </summary>
        /// <param name="data">The data.</param>
        public CanDataReceivedEventArgs(CanData data)
        {
            // The packet is stored as given, and every handler of the event sees the same
            // instance.
            Data = data;
        }

        /// <summary>
        /// Gets the can data associated with the event.
        /// </summary>
        /// <value>The can data.</value>
        public CanData Data
        {
            get;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the event was consumed and does not need any further processing.
        /// </summary>
        /// <value><c>true</c> if event handling has been completed; otherwise, <c>false</c> and the driver should execute its default behaviors.</value>
        public bool Handled
        {
            // Defaults to false, so the driver runs its default behaviour unless some handler sets
            // this.
            get;
            set;
        }
    }
}
