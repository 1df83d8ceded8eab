/*
 * Carries a CAN error with its optional frame and exception, copying the frame's data, sender and
 * receiver; without a frame these keep their defaults.
 */
namespace ELBELIA.Devices
{
	public class CanErrorReceivedEventArgs : AsyncEventArgs
	{
		public CanErrorReceivedEventArgs(CanError error, CanFrame frame, Exception exception = null)
		{
			Frame = frame;
			Exception = exception;

			if (Frame != null)
			{
				Data = Frame.Data;
				Sender = Frame.Sender;
				Reciever = Frame.Receiver;
			}

			Error = error;
		}

		public byte[] Data { get; }
		public CanError Error { get; }
		public Exception Exception { get; }
		public CanFrame Frame { get; }
		public byte Reciever { get; }
		public byte Sender { get; }
	}
}
