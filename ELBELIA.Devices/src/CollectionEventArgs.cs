namespace ELBELIA.Devices
{
	/// <summary>
	/// The event arguments class for <see cref="Collector.CollectionReported"/>.
	/// </summary>
	public class CollectionEventArgs : AsyncEventArgs
	{
		/// <summary>
		/// Construct a new instance.
		/// </summary>
		/// <param name="observer">
		/// The observer.
		/// </param>
		/// <param name="currentCycle">
		/// The current cycle.
		/// </param>
		/// <param name="completedCycles">
		/// The completed cycles.
		/// </param>
		public CollectionEventArgs(int observer, int currentCycle, int completedCycles)
			: this(observer, currentCycle, completedCycles, false) { }

		/// <summary>
		/// Construct a new instance.
		/// </summary>
		/// <param name="observer">
		/// The observer.
		/// </param>
		/// <param name="currentCycle">
		/// The current cycle.
		/// </param>
		/// <param name="completedCycles">
		/// The completed cycles.
		/// </param>
		/// <param name="flushCycle">
		/// Flag indicating whether this event is occurring on a flush cycle.
		/// </param>
		public CollectionEventArgs(int observer, int currentCycle, int completedCycles, bool flushCycle)
		{
			// The four-argument form sets FlushCycle to false.
			this.Observer = observer;
			this.CurrentCycle = currentCycle;
			this.CompletedCycles = completedCycles;
			this.FlushCycle = flushCycle;
		}

		/// <summary>
		/// Gets or sets a value indicating whether or not the collection can proceed.
		/// </summary>
		public bool CanProceed { get; set; }

		/// <summary>
		/// Get the number of cycles completed.
		/// </summary>
		public int CompletedCycles { get; }

		/// <summary>
		/// Get the number of the current collection cycle.
		/// </summary>
		public int CurrentCycle { get; }

		/// <summary>
		/// Gets a value indicating whether this event occurred after a flush.
		/// </summary>
		public bool FlushCycle { get; }

		/// <summary>
		/// Get the number of the observer.
		/// </summary>
		public int Observer { get; }
	}
}
