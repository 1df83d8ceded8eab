using System;

namespace ELBELIA.Devices
{
	/// <summary>
	/// Thrown when a collection setup exception occurs.
	/// </summary>
	[Serializable]
	public class CollectionSetupException : Exception
	{
		/// <summary>
		/// Construct a new instance.
		/// </summary>
		public CollectionSetupException() { }

		/// <summary>
		/// Construct a new instance.
		/// </summary>
		/// <param name="message">
		/// The message.
		/// </param>
		public CollectionSetupException(string? message) : base(message) { }

		/// <summary>
		/// Construct a new instance.
		/// </summary>
		/// <param name="message">
		/// The message.
		/// </param>
		/// <param name="innerException">
		/// The inner exception.
		/// </param>
		public CollectionSetupException(string? message, Exception? innerException)
			: base(message, innerException)
		{
		}
	}
}
