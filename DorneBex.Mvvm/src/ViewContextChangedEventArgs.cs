/*
 * Carries the context before and after a view context switch.
 */
namespace DorneBex.Mvvm;

public class ViewContextChangedEventArgs(ViewContext previous, ViewContext current) : AsyncEventArgs
{
	public ViewContext Current { get; } = current;
	public ViewContext Previous { get; } = previous;
}
