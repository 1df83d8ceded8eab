using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices
{
	/// <summary>
	/// The serial CAN port control.
	/// </summary>
	public class SerialCanPortControl : ICanPortControl
	{
		/// <summary>
		/// A reference to the CAN port.
		/// </summary>
		private readonly SerialCanPort _canPort;

		/// <summary>
		/// Construct a new instance.
		/// </summary>
		/// <param name="canPort">
		/// The CAN port.
		/// </param>
		/// <param name="logger">
		/// A reference to a logging utility.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="logger"/> is null.
		/// </exception>
		public SerialCanPortControl(SerialCanPort canPort, ILogger<SerialCanPortControl> logger)
		{
			// No null check here, so a null port only fails on the first forwarded call.
			this._canPort = canPort;
			// The logger is required even though no member shown here writes to it.
			this.Logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		/// <summary>
		/// Gets a reference to the logger.
		/// </summary>
		protected ILogger<SerialCanPortControl> Logger { get; }

		/// <inheritdoc/>
		public ValueTask RaiseCanDataReceived(CanDataReceivedEventArgs arg) => this._canPort.RaiseCanDataReceived(arg);

		/// <inheritdoc/>
		public ValueTask RaiseCanErrorReceived(CanErrorReceivedEventArgs arg) => this._canPort.RaiseCanErrorReceived(arg);

		/// <inheritdoc/>
		public ValueTask Write(CanFrame frame) => this._canPort.Write(frame);

		/// <inheritdoc/>
		public ICanPort CanPort => this._canPort;

		/// <inheritdoc/>
		public bool IsDetectingModules => this._canPort.IsDetectingModules;
	}
}
