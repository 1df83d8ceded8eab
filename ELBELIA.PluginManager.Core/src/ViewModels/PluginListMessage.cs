/*
 * Wraps navigation to the plugin list screen and passes each lifecycle step on to its
 * PluginListViewModel. Query attributes are URL-decoded into a NameValueCollection. They are
 * applied right away to the base and to any attached view model, and also kept until OnAppearing,
 * which gives them to the view model again after the base step and then clears them. On appearing,
 * the base runs before the view model. On appeared and disappeared, the view model runs first. On
 * disappearing, the view model can cancel and so skip the base step.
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
public class PluginListMessage : ScreenChangeMessage<PluginListViewModel>, IRoutableScreenRequest
{
	private NameValueCollection? _query;

	public string RouteName { get; } = "PluginList";

	public PluginListMessage()
		: base(ViewContext.None)
	{
	}

	private PluginListMessage(Uri uri)
		: base(uri)
	{
	}

	public static PluginListMessage Create(Uri uri) => new PluginListMessage(uri);

	public void ApplyQueryAttributes(IDictionary<string, string> parameters)
	{
		var query = new NameValueCollection();
		foreach (var kvp in parameters)
		{
			// Only values are URL-decoded. If a key appears more than once,
			// NameValueCollection.Add joins the values under that key.
			query.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
		}

		// Kept because the view model may not be attached yet. OnAppearing applies it once one is.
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

		// Cleared after use, so a later reshow with no new attributes does not apply the same
		// query twice.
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
			// When the view model sets Cancel, the base disappearing step is skipped and the
			// screen stays.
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

		// The null check covers calls from ApplyQueryAttributes made before a view model is
		// attached.
		ViewModel?.HandleQueryParameters(nameValueCollection);
	}
}
