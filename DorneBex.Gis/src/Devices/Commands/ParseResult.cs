/*
 * Outcome codes for command parsing: unhandled, handled, partial, complete or failed variants.
 */
namespace DorneBex.Gis.Devices.Commands;

public enum ParseResult
{
	Unhandled,
	UnhandledWithRemainder,
	Handled,
	PartiallyHandled,
	Complete,
	CompleteWithRemainder,
	Failed,
	FailedCommandId
}
