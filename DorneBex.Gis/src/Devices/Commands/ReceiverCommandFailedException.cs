/*
 * An exception that carries the ReceiverCommand that failed, with an optional message and inner
 * exception; Command returns whatever command was passed in.
 */
using System;

namespace DorneBex.Gis.Devices.Commands;

public class ReceiverCommandFailedException : Exception
{
	public ReceiverCommandFailedException(string message, ReceiverCommand command) : base(message)
	{
		Command = command;
	}

	public ReceiverCommandFailedException(ReceiverCommand command)
	{
		Command = command;
	}

	public ReceiverCommandFailedException(string message, Exception innerException, ReceiverCommand command) :
		base(message, innerException)
	{
		Command = command;
	}

	public ReceiverCommand Command { get; }
}
