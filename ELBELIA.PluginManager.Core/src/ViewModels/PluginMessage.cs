/*
 * Wraps navigation to a single plugin's screen and passes each lifecycle step on to its
 * PluginViewModel. URL-decoded query attributes go at once to the base and to any attached view
 * model. They are also kept and applied again during OnAppearing, after the base has run, and then
 * dropped. On appeared and disappeared, the view model is notified before the base. On
 * disappearing, a view model that cancels stops the base step.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;

using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.PluginManager.ViewModels;

[ScreenMessage]
public class PluginMessage : ScreenChangeMessage<PluginViewModel>, IRoutableScreenRequest
{
	private NameValueCollection? _query;

	public string RouteName { get; } = "Plugin";
	
	public PluginMessage()
		: base(ViewContext.None)
	{
	}

	private PluginMessage(Uri uri)
		: base(uri)
	{
	}

	public static PluginMessage Create(Uri uri) => new PluginMessage(uri);

	public void ApplyQueryAttributes(IDictionary<string, string> parameters)
	{
		var query = new NameValueCollection();
		foreach (var kvp in parameters)
		{
			// Values are URL-decoded but keys are not. A repeated key has its values joined by
			// NameValueCollection.Add.
			query.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
		}

		// Kept for OnAppearing, in case the view model is not attached yet.
		_query = query;

		HandleQueryParameters(query);
	}

	protected sealed override async Task OnAppearing(
#pragma warning disable CA1506 // Avoid excessive class coupling
		IViewNavigation viewHost,
#pragma warning restore CA1506

		IViewModel viewModel,
		bool isReshow)
	{
		await base.OnAppearing(viewHost, viewModel, isReshow)
			.ConfigureAwait(false);

		if (_query != null)
		{
			ViewModel!.HandleQueryParameters(_query);
		}

		// Reset so a reshow without new attributes does not apply the old query again.
		_query = null;
		await ViewModel!.OnAppearing(this).ConfigureAwait(false);
	}

	protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		await ViewModel!.OnAppeared(this).ConfigureAwait(false);
		await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
	}

	protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
	{
		if (ViewModel != null)
		{
			await ViewModel.OnDisappeared(this).ConfigureAwait(false);
		}

		await base.OnDisappeared(viewHost).ConfigureAwait(false);
	}
	protected sealed override async Task OnDisappearing(
		IViewNavigation viewHost,
		IViewModel viewModel,
		bool isReshow,
		CancelEventArgs cancelEventArgs)
	{
		if (ViewModel != null)
		{
			await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
			// When the view model sets Cancel, the base step is skipped and the plugin screen
			// stays open.
			if (cancelEventArgs.Cancel)
			{
				return;
			}
		}

		await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs)
			.ConfigureAwait(false);
	}

	protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
	{
		base.HandleQueryParameters(nameValueCollection);

		// ViewModel may still be null when this runs from ApplyQueryAttributes.
		ViewModel?.HandleQueryParameters(nameValueCollection);
	}
}
