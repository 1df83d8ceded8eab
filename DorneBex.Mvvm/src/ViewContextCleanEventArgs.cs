/*
 * Carries the context being cleaned; a null context throws immediately.
 */
namespace DorneBex.Mvvm;

public class ViewContextCleanEventArgs(ViewContext context) : AsyncEventArgs
{
	public ViewContext Context { get; } = context ?? throw new ArgumentNullException(nameof(context));
}
