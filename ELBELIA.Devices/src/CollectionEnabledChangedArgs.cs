namespace ELBELIA.Devices
{
	/// <summary>
	/// The event args for a collection enabled state change event.
	/// </summary>
	public class CollectionEnabledChangedArgs : AsyncEventArgs
	{
		/// <summary>
		/// Construct a new instance.
		/// </summary>
		/// <param name="original">
		/// The original enabled state.
		/// </param>
		/// <param name="newValue">
		/// The new enabled state.
		/// </param>
		public CollectionEnabledChangedArgs(bool original, bool newValue)
		{
			// Both the old and the new state are kept so handlers can tell which way the state
			// changed.
			this.OriginalValue = original;
			this.NewValue = newValue;
		}

		/// <summary>
		/// Get the new value.
		/// </summary>
		public bool NewValue { get; }

		/// <summary>
		/// Get the original value.
		/// </summary>
		public bool OriginalValue { get; }
	}
}
