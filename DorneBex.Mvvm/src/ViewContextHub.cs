/*
 * Holds the process-wide current view context and announces changes and cleanups through the
 * weakly referenced events of WeakEventManager. A change sets CurrentContext before raising the
 * event, and re-setting the same context raises nothing. Cleaning raises Cleaning, then Cleaned,
 * without altering CurrentContext.
 */
using AsyncAwaitBestPractices;

namespace DorneBex.Mvvm;

public static class ViewContextHub
{
	private static readonly WeakEventManager EventManager = new();
	public static ViewContext CurrentContext { get; private set; } = ViewContext.Application;


	public static event EventHandler<ViewContextChangedEventArgs>? CurrentViewContextChanged
	{
		add => EventManager.AddEventHandler(value);
		remove => EventManager.RemoveEventHandler(value);
	}

	public static event EventHandler<ViewContextCleanEventArgs>? ViewContextCleaned
	{
		add => EventManager.AddEventHandler(value);
		remove => EventManager.RemoveEventHandler(value);
	}

	public static event EventHandler<ViewContextCleanEventArgs>? ViewContextCleaning
	{
		add => EventManager.AddEventHandler(value);
		remove => EventManager.RemoveEventHandler(value);
	}

	public static async Task ChangeViewContextAsync(object sender, ViewContext context)
	{
		var oldContext = CurrentContext;
		// Equality is by name, so a different instance with the current name is also ignored.
		if (oldContext == context) return;
		CurrentContext = context;
		await RaiseCurrentViewContextChanged(new ViewContextChangedEventArgs(oldContext, CurrentContext));
	}

	public static void ChangeViewContext(object sender, ViewContext context)
	{
		var oldContext = CurrentContext;
		if (oldContext == context) return;
		CurrentContext = context;
		// SafeFireAndForget does not await the raise, so this returns before subscribers finish.
		RaiseCurrentViewContextChanged(new ViewContextChangedEventArgs(oldContext, CurrentContext)).SafeFireAndForget();
	}

	public static async Task CleanViewContext(object sender, ViewContext context)
	{
		await RaiseViewContextCleaning(context);
		// Cleaned is raised only after the awaited Cleaning raise completes.
		await RaiseViewContextCleaned(context);
	}

	private static async ValueTask RaiseCurrentViewContextChanged(ViewContextChangedEventArgs eventArgs) => await EventManager.InvokeAsync(
		(object?)null,
		nameof(CurrentViewContextChanged),
		eventArgs);


	private static async ValueTask RaiseViewContextCleaned(ViewContext context) => await EventManager.InvokeAsync(
		(object?)null,
		nameof(ViewContextCleaned),
		new ViewContextCleanEventArgs(context));

	private static async ValueTask RaiseViewContextCleaning(ViewContext context) => await EventManager.InvokeAsync(
		(object?)null,
		nameof(ViewContextCleaning),
		new ViewContextCleanEventArgs(context));
}
