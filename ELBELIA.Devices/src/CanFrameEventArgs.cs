using System;
using System.Diagnostics;

namespace ELBELIA.Devices
{
    /// <summary>
    /// The CAN frame event arguments.
    /// </summary>
    public class CanFrameEventArgs : AsyncEventArgs
    {
        /// <summary>
        /// The stopwatch starts at construction, so Elapsed counts time since these args were
        /// created plus any time passed in.
        /// </summary>
        private readonly Stopwatch _timer;

        /// <summary>
        /// The elapsed time to note while processing.
        /// </summary>
        private TimeSpan elapsedTime;

        /// <summary>
        /// Construct a new instance.
        /// </summary>
        /// <param name="frame">
        /// The frame.
        /// </param>
        /// <param name="elapsed">
        /// The elapsed time already transpired.
        /// </param>
        public CanFrameEventArgs(CanFrame frame, TimeSpan elapsed = default)
        {
            // Time already spent before this event existed, for example 5 ms spent earlier plus 3
            // ms here gives an Elapsed of 8 ms.
            this.elapsedTime = elapsed;
            this._timer = Stopwatch.StartNew();
            this.Frame = frame;
        }

        /// <summary>
        /// Get the elapsed time as of <see cref="DateTime.Now"/>.
        /// </summary>
        public TimeSpan Elapsed => this._timer.Elapsed + this.elapsedTime;

        /// <summary>
        /// Get the payload data.
        /// </summary>
        public CanFrame Frame { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the event was handled or not.
        /// </summary>
        public bool Handled { get; set; }
    }
}
