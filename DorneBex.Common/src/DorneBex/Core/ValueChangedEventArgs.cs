using System;

namespace DorneBex.Core;

/// <summary>
/// Carries a value's new and old state; both properties stay settable by handlers.
/// </summary>
public class ValueChangedEventArgs<T> : EventArgs
{
	public ValueChangedEventArgs(T newValue, T oldValue)
	{
		NewValue = newValue;
		OldValue = oldValue;
	}

	public T NewValue { get; set; }
	public T OldValue { get; set; }
}
